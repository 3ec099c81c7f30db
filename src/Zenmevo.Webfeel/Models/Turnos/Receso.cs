using System;
using Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.Models.Turnos
{
    /// <summary>Días (FechaDesde a FechaHasta) y horario en que la agenda de un profesional en una sede no da turnos.</summary>
    public class Receso
    {
        public int IDReceso { get; set; }
        public int AgendaID { get; set; }
        public int IDSede { get; set; }
        public int IDProfesional { get; set; }
        /// <summary>0: todas las especialidades de la agenda.</summary>
        public int IDEspecialidad { get; set; }
        public DateTime FechaDesde { get; set; }
        public DateTime FechaHasta { get; set; }
        public TimeSpan HoraDesde { get; set; }
        public TimeSpan HoraHasta { get; set; }
        public Motivo Motivo { get; set; }
        /// <summary>Sólo se guarda y devuelve con RecesosConObservacion.</summary>
        public string Observacion { get; set; }
    }
}
