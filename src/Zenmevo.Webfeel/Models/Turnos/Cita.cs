using System;
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.Turnos
{
    /// <summary>Un turno dado en una agenda, en el horario de uno de sus esquemas.</summary>
    public class Cita
    {
        /// <summary>Estados de las citas que ya no ocupan su turno: suspendida y movida.</summary>
        public static readonly List<string> EstadosLiberados = new List<string> { "S", "M" };

        public int ID { get; set; }
        public int AgendaID { get; set; }
        public int? EsquemaID { get; set; }
        public DateTime Fecha { get; set; }
        public TimeSpan Hora { get; set; }
        public DateTime? FechaHora => Fecha.Add(Hora);
        public int? PacienteID { get; set; }
        public string Estado { get; set; }
        public DateTime FechaHora_Estado { get; set; }
        public bool Sobreturno { get; set; }
        public bool TurnoAcordado { get; set; }
        public string Observacion { get; set; }
        public string Usuario { get; set; }
    }
}
