using System.Linq;
using Zenmevo.Webfeel.Application.Repositories.Turnos;
using Zenmevo.Webfeel.Models.Turnos.DTOs;

namespace Zenmevo.Webfeel.Application.Services.Turnos
{
    /// <summary>Las reglas de turnos que valen para una cita.</summary>
    public class ReglasCheckCita : TurnosRepositoryBase
    {
        public ReglasCheckCita(DBContext dbContext) : base(dbContext) { }

        /// <summary>Reglas vigentes el día de la cita para la sede, los agendables y las especialidades de su agenda.</summary>
        public ReglasCitaDTO GetReglasCita(int citaID, bool useCollate = false)
        {
            var cita = Citas("c.ID = @citaID", new { citaID }).SingleOrDefault() ?? throw new BusinessException(Textos.CitaNoEncontrada);
            var agenda = GetAgenda(cita.AgendaID);
            return new ReglasCitaDTO
            {
                CitaID = citaID,
                Reglas = new ReglasRepository(dbContext).GetAplicables(cita.Fecha, agenda.Sede.EntRoleID,
                    agenda.Agendables.Select(a => a.EntRoleID).ToList(), agenda.Especialidades.Select(e => e.EntRoleID).ToList()),
            };
        }
    }
}
