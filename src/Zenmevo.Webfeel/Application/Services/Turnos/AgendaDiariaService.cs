using System;
using System.Linq;
using Zenmevo.Webfeel.Application.Repositories.Turnos;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.Webfeel.Application.Services.Turnos
{
    /// <summary>La agenda de un día, como la ve el turnero.</summary>
    public class AgendaDiariaService : TurnosRepositoryBase
    {
        public AgendaDiariaService(DBContext dbContext) : base(dbContext) { }

        /// <summary>
        /// Los horarios de la agenda en la fecha (con direccion "siguiente" o "anterior", en el primer día con horarios después o antes de ella),
        /// con sus citas completas (con los datos del paciente, si se piden datos completos, y la llegada a la recepción, si se pide), los libres
        /// en recesos si se piden, y los feriados del día si se piden.
        /// </summary>
        public ExpresoResultadoDTO GetAgendaDiaria(int agendaID, DateTime fecha, string direccion, bool datosCompletos, bool useCollate, bool castEntroleString,
            bool incluirLlegada, bool incluirFeriado, bool incluirRecesos)
        {
            var agenda = GetAgenda(agendaID);
            var slots = new SlotsService(dbContext, false);
            int paso = string.Equals(direccion, "siguiente", StringComparison.OrdinalIgnoreCase) ? 1 : string.Equals(direccion, "anterior", StringComparison.OrdinalIgnoreCase) ? -1 : 0;
            var dia = fecha.Date.AddDays(paso);
            var resultado = slots.Slots(agenda, dia, true, incluirRecesos);
            for (int i = 0; paso != 0 && resultado.Count == 0 && i < 366 && dia.AddDays(paso) >= agenda.DateFrom.Date && (agenda.DateTo == null || dia.AddDays(paso) <= agenda.DateTo); i++)
            {
                dia = dia.AddDays(paso);
                resultado = slots.Slots(agenda, dia, true, incluirRecesos);
            }
            var citas = resultado.OfType<Cita>().ToList();
            new CitasRepository(dbContext).Completar(citas, datosCompletos ? TraerDatos.DatosPersonales | TraerDatos.DatosPaciente : TraerDatos.SOLO_TURNO);
            if (incluirLlegada && citas.Count > 0)
            {
                var llegadas = Query<(int IdCita, DateTime Llegada)>("SELECT IdCita, FechaGenerado FROM RecepcionCola WHERE IdCita IN @ids ORDER BY FechaGenerado DESC",
                    new { ids = citas.Select(c => c.ID).ToList() }).GroupBy(l => l.IdCita).ToDictionary(g => g.Key, g => g.Last().Llegada);
                citas.ForEach(c => c.Hora_Real = llegadas.TryGetValue(c.ID, out var llegada) ? llegada : (DateTime?)null);
            }
            return new ExpresoResultadoDTO { Slots = resultado, Feriados = incluirFeriado ? slots.Feriados(agenda, dia) : null };
        }
    }
}
