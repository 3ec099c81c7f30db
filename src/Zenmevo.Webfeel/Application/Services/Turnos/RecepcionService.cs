using System.Linq;
using Zenmevo.Webfeel.Application.ExternalIO.Services;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.IO.Turnos;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.Webfeel.Application.Services.Turnos
{
    /// <summary>La cola de la recepción de las sedes.</summary>
    public partial class RecepcionService
    {
        private readonly DBContext dbContext;
        private readonly PacientesExternalServices externalServices;

        public RecepcionService(DBContext dbContext, PacientesExternalServices externalServices)
        {
            this.dbContext = dbContext;
            this.externalServices = externalServices;
        }

        /// <summary>Un turno de demanda espontánea (sin cita) en la cola de la sede, para el espacio físico si se da.</summary>
        public void DemandaEspontanea(RecepcionColaItem turno, string nroDoc, EspacioFisico espacio)
        {
            turno.IdEspacioFisico = espacio?.ID;
            Encolar(turno, nroDoc);
        }

        /// <summary>Un turno en la cola de una recepción; idGuestPersonNotLogged: el documento de quien lo pide sin estar identificado.</summary>
        public void NuevoTurnoRecepcion(RecepcionColaItem turno, string idGuestPersonNotLogged, int idRecepcion)
        {
            turno.IdRecepcion = idRecepcion;
            Encolar(turno, idGuestPersonNotLogged);
        }

        /// <summary>Sin paciente, lo busca por el documento.</summary>
        private void Encolar(RecepcionColaItem turno, string nroDoc)
        {
            if (turno.IdPaciente == null && !string.IsNullOrWhiteSpace(nroDoc))
                turno.IdPaciente = new PatientRepository(dbContext).Search(nroDoc).FirstOrDefault()?.EntRoleID;
            new RecepcionColaIO(dbContext.Connection, dbContext.Transaction).Insert(turno);
        }
    }
}
