using System;

namespace Zenmevo.Webfeel.Models.Turnos
{
    /// <summary>
    /// Un número de la sala de espera de una sede (tabla RecepcionCola): un ticket de recepción, una demanda espontánea o el
    /// check-in de una cita. Se numera por sede, letra y día (Letra + Numero), y pasa por los estados de RecepcionColaEstado.
    /// </summary>
    public class RecepcionColaItem
    {
        public int Id { get; set; }
        public int IdSede { get; set; }
        public int? IdRecepcion { get; set; }
        /// <summary>El espacio físico de la sede que pidió la demanda espontánea.</summary>
        public int? IdEspacioFisico { get; set; }
        /// <summary>El puesto de recepción (o el consultorio, si llama el médico) que lo llamó.</summary>
        public int? IdPuesto { get; set; }
        public int? IdPaciente { get; set; }
        public int? IdCita { get; set; }
        public string Letra { get; set; }
        public int Numero { get; set; }
        public string Servicio { get; set; }
        public string Estado { get; set; }
        public DateTime FechaGenerado { get; set; }
        public DateTime FechaEstado { get; set; }
        public string Usuario { get; set; }
        /// <summary>Datos del pedido en JSON (documento, cobertura, motivo, comentarios...).</summary>
        public string ExtraInfo { get; set; }
        public Cita Cita { get; set; }
    }

    /// <summary>
    /// Estados de un número de la cola: espera en la recepción (EnCola), lo llama un puesto (Llamado) y lo atiende (EnAtencion);
    /// terminada la recepción (AtendidoOK) espera al médico, que lo llama (LlamadoPorMedico, se ve en el llamador) y lo recibe.
    /// Cancelado: se canceló su cita en la recepción.
    /// </summary>
    public static class RecepcionColaEstado
    {
        public const string EnCola = "EnCola", Llamado = "Llamado", EnAtencion = "EnAtencion", AtendidoOK = "AtendidoOK",
            LlamadoPorMedico = "LlamadoPorMedico", AtendidoPorMedico = "AtendidoPorMedico", Cancelado = "Cancelado";
    }

    /// <summary>Estados de las citas que maneja la recepción.</summary>
    public static partial class CitaEstados
    {
        /// <summary>El paciente llegó y su cita quedó confirmada.</summary>
        public const string ConfirmadoEnEspera = "C";
        public const string Atendido = "A";
        public const string Suspendido = "S";
    }
}
