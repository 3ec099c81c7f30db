using System;
using System.Collections.Generic;
using System.Linq;
using Zenmevo.Webfeel.Application.Repositories.Turnos;
using Zenmevo.Webfeel.Models.Turnos;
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
            return new ReglasCitaDTO { CitaID = citaID, Reglas = GetReglas(GetAgenda(cita.AgendaID), cita.Fecha) };
        }

        internal List<Regla> GetReglas(Agenda agenda, DateTime fecha) =>
            new ReglasRepository(dbContext).GetAplicables(fecha, agenda.Sede.EntRoleID, agenda.Agendables.Select(a => a.EntRoleID).ToList(), agenda.Especialidades.Select(e => e.EntRoleID).ToList());

        /// <summary>
        /// Las reglas que valen para dar un turno de la agenda ese día: si alguna lo impide y no hay código de excepción, ReglaBusinessException
        /// con todas las que lo impiden; si no, las que aplican, como avisos.
        /// </summary>
        internal List<ReglaAplicada> Check(Agenda agenda, DateTime fecha, string codigoExcepcion)
        {
            var reglas = GetReglas(agenda, fecha);
            var impiden = reglas.Where(r => r.Bloqueante).Select(Aplicada).ToList();
            if (impiden.Count > 0 && string.IsNullOrWhiteSpace(codigoExcepcion)) throw new ReglaBusinessException(impiden);
            return reglas.Select(Aplicada).ToList();
        }

        private static ReglaAplicada Aplicada(Regla r) => new ReglaAplicada { Mensaje = r.Mensaje ?? r.Descripcion };
    }
}
