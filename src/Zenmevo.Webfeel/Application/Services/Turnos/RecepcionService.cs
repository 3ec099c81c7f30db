using Zenmevo.Webfeel.Application.ExternalIO.Services;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.Webfeel.Application.Services.Turnos
{
    /// <summary>
    /// La sala de espera de las sedes: da números (tickets de recepción, demanda espontánea, check-in de citas), los puestos de
    /// recepción y los médicos los llaman y atienden (ver RecepcionColaEstado), y la recepción confirma o cancela sus citas.
    /// También guarda los archivos adjuntos de las citas.
    /// </summary>
    public partial class RecepcionService
    {
        private readonly DBContext dbContext;
        private readonly PacientesExternalServices externalServices;

        public RecepcionService(DBContext dbContext, PacientesExternalServices externalServices)
        {
            this.dbContext = dbContext;
            this.externalServices = externalServices;
        }

        /// <summary>Da un número en la cola de una recepción de la sede; el paciente, si no viene, se busca por documento (nroDoc).</summary>
        public void NuevoTurnoRecepcion(RecepcionColaItem item, string idGuestPersonNotLogged, int idRecepcion)
        {
            if (Recepciones.GetEspacio(item.IdSede, idRecepcion, "Recepcion") == null) throw new BusinessException("La recepción no es de la sede.");
            item.IdRecepcion = idRecepcion;
            Nuevo(item, idGuestPersonNotLogged);
        }

        /// <summary>Da un número a un paciente sin cita (demanda espontánea), para el espacio físico de la sede que se dé.</summary>
        public void DemandaEspontanea(RecepcionColaItem item, string nroDoc, EspacioFisico espacio)
        {
            if (espacio != null)
            {
                if (Recepciones.GetEspacio(item.IdSede, espacio.ID, null) == null) throw new BusinessException("El espacio físico no es de la sede.");
                item.IdEspacioFisico = espacio.ID;
            }
            Nuevo(item, nroDoc);
        }
    }
}
