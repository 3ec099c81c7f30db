using System;

namespace Zenmevo.Webfeel.Models.Turnos
{
    /// <summary>Turnos de Frecuencia minutos entre HoraDesde y HoraHasta un día de la semana (1 domingo .. 7 sábado), de DateFrom a DateTo.</summary>
    public class Esquema
    {
        public int ID { get; set; }
        public int IDAgenda { get; set; }
        public int DiaSemana { get; set; }
        public TimeSpan HoraDesde { get; set; }
        public TimeSpan HoraHasta { get; set; }
        public int Frecuencia { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public EspacioFisico EspacioFisico { get; set; }
        /// <summary>Esquema de turnos acordados con el paciente, fuera de la oferta normal.</summary>
        public bool TurnoAcordado { get; set; }

        /// <summary>Si la fecha y hora caen en un turno del esquema.</summary>
        public bool Incluye(DateTime fecha, TimeSpan hora) =>
            (int)fecha.DayOfWeek + 1 == DiaSemana && fecha.Date >= DateFrom.Date && (DateTo == null || fecha.Date <= DateTo.Value.Date)
            && hora >= HoraDesde && hora < HoraHasta;
    }
}
