using System;
using System.Collections.Generic;
using System.Linq;
using Zenmevo.Webfeel.Application.Repositories.Turnos;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.Webfeel.Application.Services.Turnos.Expreso
{
    /// <summary>Búsqueda de turnos libres ("expreso") en todas las agendas que cumplen un criterio.</summary>
    public class ExpresoService : TurnosRepositoryBase
    {
        /// <summary>Hasta cuántos días adelante se busca el próximo turno libre, si el criterio no dice hasta cuándo.</summary>
        private const int DiasProximoDisponible = 90;

        public ExpresoService(DBContext dbContext) : base(dbContext) { }

        /// <summary>Los horarios libres (y los ocupados, si se piden) del período, por fecha y hora.</summary>
        public ExpresoResultadoDTO GetExpreso(CriterioExpresoDTO criterio, bool forzarReglas, bool incluirOcupados) =>
            new ExpresoResultadoDTO { Slots = Buscar(criterio, criterio.Desde, criterio.Hasta, forzarReglas, incluirOcupados, false) };

        /// <summary>El primer horario libre desde el comienzo del criterio (o desde ahora).</summary>
        public ExpresoResultadoDTO GetProximoDisponible(CriterioExpresoDTO criterio, bool forzarReglas)
        {
            var desde = criterio.Desde == default(DateTime) ? DateTime.Now : criterio.Desde;
            return new ExpresoResultadoDTO { Slots = Buscar(criterio, desde, criterio.Hasta == default(DateTime) ? desde.AddDays(DiasProximoDisponible) : criterio.Hasta, forzarReglas, false, true) };
        }

        /// <summary>
        /// Recorre los días del período en las agendas vigentes de las empresas que cumplen los filtros, salteando los feriados y, sin forzar
        /// las reglas, los días en que una regla impide dar turnos; los horarios libres ya pasados no se ofrecen.
        /// </summary>
        private List<Slot> Buscar(CriterioExpresoDTO criterio, DateTime desde, DateTime hasta, bool forzarReglas, bool incluirOcupados, bool soloPrimero)
        {
            var empresas = criterio.Empresas?.Select(e => e.EntityID).ToList();
            var agendas = Agendas("a.DateFrom <= @hasta AND (a.DateTo IS NULL OR a.DateTo >= @desde)" + EnEmpresas(empresas, false)
                + FiltrosAgenda(criterio.idSede, criterio.idEspecialidad, criterio.idAgendable),
                new { desde = desde.Date, hasta = hasta.Date, empresas, sede = criterio.idSede, especialidad = criterio.idEspecialidad, agendable = criterio.idAgendable });
            var slots = new SlotsService(dbContext, false);
            var reglas = new ReglasCheckCita(dbContext);
            var desdeCuando = desde > DateTime.Now ? desde : DateTime.Now;
            var resultado = new List<Slot>();
            for (var dia = desde.Date; dia <= hasta.Date && !(soloPrimero && resultado.Count > 0); dia = dia.AddDays(1))
                foreach (var agenda in agendas.Where(a => a.DateFrom.Date <= dia && (a.DateTo == null || a.DateTo.Value.Date >= dia)))
                    if (slots.Feriados(agenda, dia).Count == 0 && (forzarReglas || !reglas.GetReglas(agenda, dia).Any(r => r.Bloqueante)))
                        resultado.AddRange(slots.Slots(agenda, dia, false, false).Where(s => s.ID == 0 ? s.Fecha.Add(s.Hora) >= desdeCuando : incluirOcupados));
            var ordenados = resultado.OrderBy(s => s.Fecha).ThenBy(s => s.Hora).ToList();
            return soloPrimero ? ordenados.Take(1).ToList() : ordenados;
        }
    }
}
