using System;
using System.Collections.Generic;
using System.Linq;
using Zenmevo.Webfeel.Application.Repositories.Turnos;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.Webfeel.Application.Services.Turnos
{
    /// <summary>Los horarios de las agendas: los que dan sus esquemas, libres u ocupados por sus citas, y su bloqueo.</summary>
    public class SlotsService : TurnosRepositoryBase
    {
        private readonly bool forzar;

        /// <summary>forzar: ocupar el horario aunque ya esté dado.</summary>
        public SlotsService(DBContext dbContext, bool forzar) : base(dbContext)
        {
            this.forzar = forzar;
        }

        /// <summary>Bloquea el horario con una cita sin paciente en estado O (ocupado) y esa observación; devuelve la cita.</summary>
        public Cita Ocupar(Slot slot, string usuario, string observacion, string origen = null) => EnTransaccion(() =>
        {
            var cita = new Cita { AgendaID = slot.Agenda?.ID ?? slot.AgendaID, EsquemaID = slot.Esquema?.ID, Fecha = slot.Fecha.Date, Hora = slot.Hora };
            if (slot is Cita pedida) Ubicar(pedida, cita);
            if (!forzar && Ocupado(cita.AgendaID, cita.Fecha, cita.Hora)) throw new BusinessException("El turno ya está dado.");
            cita.Estado = "O";
            cita.Observacion = observacion;
            cita.Usuario = usuario;
            cita.Origen = origen;
            new CitasRepository(dbContext).Insert(cita);
            return cita;
        });

        /// <summary>Pasa a la cita dónde cae: del horario elegido (Slot), o de la agenda que trae; el esquema, si no lo dice, lo busca quien la da.</summary>
        internal static void Ubicar(Cita pedida, Cita cita)
        {
            var slot = pedida.Slot ?? pedida;
            cita.AgendaID = slot.Agenda?.ID ?? (slot.AgendaID != 0 ? slot.AgendaID : pedida.Agenda?.ID ?? pedida.AgendaID);
            cita.EsquemaID = slot.Esquema?.ID > 0 ? slot.Esquema.ID : pedida.EsquemaID;
            cita.Fecha = slot.Fecha.Date;
            cita.Hora = slot.Hora;
        }

        internal bool Ocupado(int agendaID, DateTime fecha, TimeSpan hora) =>
            CitasActivas("c.AgendaID = @agendaID AND c.Fecha = @fecha AND c.Hora = @hora AND c.Sobreturno = 0", new { agendaID, fecha = fecha.Date, hora }).Count > 0;

        /// <summary>
        /// Los horarios de la agenda en el día, por hora: los de sus esquemas (también los de turnos acordados, si se piden), libres o con la cita
        /// que los ocupa, y las demás citas activas (sobreturnos); los libres que caen en un receso, sólo si se piden.
        /// </summary>
        internal List<Slot> Slots(Agenda agenda, DateTime dia, bool acordados, bool incluirRecesos)
        {
            dia = new DateTime(dia.Year, dia.Month, dia.Day);
            var esquemas = Esquemas("e.AgendaID = @ID", new { agenda.ID }).Where(e => e.Incluye(dia, e.HoraDesde) && (acordados || !e.TurnoAcordado)).ToList();
            var citas = CitasActivas("c.AgendaID = @ID AND c.Fecha = @dia", new { agenda.ID, dia });
            var recesos = new RecesosRepository(dbContext).GetRecesosByAgenda(agenda.ID, dia, dia).ToList();
            var slots = new List<Slot>();
            foreach (var e in esquemas)
                for (var hora = e.HoraDesde; hora < e.HoraHasta; hora += TimeSpan.FromMinutes(e.Frecuencia))
                {
                    var slot = citas.FirstOrDefault(c => c.Hora == hora && !c.Sobreturno && !slots.Contains(c)) ?? new Slot { Fecha = dia, Hora = hora };
                    slot.Esquema = e;
                    slots.Add(slot);
                }
            slots.AddRange(citas.Where(c => !slots.Contains(c)));
            foreach (var s in slots)
            {
                s.Agenda = agenda;
                s.AgendaID = agenda.ID;
                s.Esquema = s.Esquema ?? esquemas.FirstOrDefault(e => e.Incluye(dia, s.Hora)) ?? new Esquema();
                s.EnReceso = recesos.Any(r => s.Hora >= r.HoraDesde && s.Hora < r.HoraHasta);
            }
            return slots.Where(s => incluirRecesos || !s.EnReceso || s.ID != 0).OrderBy(s => s.Hora).ThenBy(s => s.ID).ToList();
        }

        /// <summary>Los feriados del día que valen para la agenda: los globales y los de su sede, sus agendables o sus especialidades.</summary>
        internal List<Feriado> Feriados(Agenda agenda, DateTime dia) =>
            new FeriadosRepository(dbContext).Get(null, dia, dia).Where(f => (f.IDSede == null || f.IDSede == agenda.Sede.EntRoleID)
                && (f.IDAgendable == null || agenda.Agendables.Any(a => a.EntRoleID == f.IDAgendable))
                && (f.IDEspecialidad == null || agenda.Especialidades.Any(e => e.EntRoleID == f.IDEspecialidad))).ToList();
    }
}
