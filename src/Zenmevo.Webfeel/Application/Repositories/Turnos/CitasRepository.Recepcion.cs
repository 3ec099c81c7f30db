using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.Webfeel.Application.Repositories.Turnos
{
    public partial class CitasRepository
    {
        /// <summary>La cita con su agenda (y sus pacientes, según traerDatos).</summary>
        public Cita Get(int id, TraerDatos traerDatos, bool includesNavProps) =>
            GetCitasFiltered(new CriterioBuscaCitasDTO { idCita = id, TraerDatos = traerDatos }, includesNavProps).FirstOrDefault() ?? throw new BusinessException(Textos.CitaNoEncontrada);

        /// <summary>
        /// Deja en la fila de la cita del data warehouse (DWCitas, la que leen las autorizaciones) la cobertura y el plan (EntityID)
        /// y el número de afiliado de su primera prestación y el prestador (rol Prestador de la entidad prestadorEID; ninguno sin ella);
        /// con la práctica, guarda también las prestaciones de la cita.
        /// </summary>
        public void UpdateCitaPrestacion(Cita cita, string prestadorEID)
        {
            Get(cita.ID, TraerDatos.SOLO_TURNO, false);
            var prestacion = cita.Prestaciones.First();
            Execute(@"INSERT INTO DWCitas (IDCita) SELECT @idCita WHERE NOT EXISTS (SELECT 1 FROM DWCitas WHERE IDCita = @idCita);
UPDATE DWCitas SET IDClient = @idClient, IDPlan = @idPlan, NroAfiliado = @nroAfiliado, ProviderID = (SELECT TOP 1 EntRoleID FROM EntityRole WHERE EntityID = @prestadorEID AND RoleID = @rol) WHERE IDCita = @idCita",
                new { idCita = cita.ID, idClient = prestacion.Cobertura?.EntityID, idPlan = prestacion.Plan?.EntityID, prestacion.NroAfiliado, prestadorEID, rol = (int)Roles.Prestador });
            if (!string.IsNullOrEmpty(prestacion.Prestacion?.EntityID)) GuardarPrestaciones(cita.ID, cita.Prestaciones);
        }
    
        /// <summary>Los actos de la cita (CitaAct), con sus participaciones y su tipo. Los actos de las citas no tienen estado ni
        /// especialista: enumActStatus y traerDatosEspecialidadEspecialista no cambian la consulta.</summary>
        public Task<List<Act>> GetActsAsync(int idCita, object enumActStatus = null, bool traerDatosEspecialidadEspecialista = false)
        {
            var acts = new ActRepository(dbContext);
            return Task.FromResult(Query<string>("SELECT ActID FROM CitaAct WHERE IDCita = @idCita", new { idCita }).Select(acts.Get).Where(a => a != null).ToList());
        }

        internal void RelacionarActo(int idCita, string actID) => Execute("INSERT INTO CitaAct (IDCita, ActID) VALUES (@idCita, @actID)", new { idCita, actID });
    }
}
