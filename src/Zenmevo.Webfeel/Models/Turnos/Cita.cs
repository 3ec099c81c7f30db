using System;
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.Turnos
{
    /// <summary>Un horario de una agenda: libre (ID 0) o el de la cita que lo ocupa.</summary>
    public class Slot
    {
        public int ID { get; set; }
        public int AgendaID { get; set; }
        public Agenda Agenda { get; set; }
        public Esquema Esquema { get; set; }
        public DateTime Fecha { get; set; }
        public TimeSpan Hora { get; set; }
        public string Estado { get; set; }
        public string Observacion { get; set; }
        public bool Sobreturno { get; set; }
        /// <summary>Si cae en un receso de la agenda.</summary>
        public bool EnReceso { get; set; }
        public List<CitaPrestacion> Prestaciones { get; set; }
    }

    /// <summary>
    /// Un turno dado en una agenda, en el horario de uno de sus esquemas. Estado: R reservada, null dada, C confirmada, A atendida,
    /// O horario ocupado (bloqueado, sin paciente), S suspendida (cancelada), M movida a otra cita.
    /// </summary>
    public partial class Cita : Slot
    {
        /// <summary>Estados de las citas que ya no ocupan su turno: suspendida y movida.</summary>
        public static readonly List<string> EstadosLiberados = new List<string> { "S", "M" };

        public static readonly List<string> Estados = new List<string> { "R", "C", "A", "O", "S", "M" };

        public int? EsquemaID { get; set; }
        public DateTime FechaHora => Fecha.Add(Hora);
        public int? PacienteID { get; set; }
        public DateTime FechaHora_Estado { get; set; }
        public bool TurnoAcordado { get; set; }
        public string Usuario { get; set; }
        public string Origen { get; set; }
        /// <summary>El horario elegido en la grilla, cuando la cita se pide así (agenda, fecha y hora salen de él).</summary>
        public Slot Slot { get; set; }
        public List<Paciente> Pacientes { get; set; }
        /// <summary>Los mensajes de seguimiento; null si no tiene.</summary>
        public List<MensajeCita> Mensajeria { get; set; }
        public int? IdSesion { get; set; }
        /// <summary>Llegada del paciente a la recepción.</summary>
        public DateTime? Hora_Real { get; set; }
        /// <summary>Código con que se dio la cita por encima de una regla que la impedía.</summary>
        public string CodigoExcepcion { get; set; }
        /// <summary>Si se dio fuera de las reglas de turnos (con avisos o con código de excepción).</summary>
        public bool FueraRango { get; set; }
        public string MotivoID { get; set; }
    }
}
