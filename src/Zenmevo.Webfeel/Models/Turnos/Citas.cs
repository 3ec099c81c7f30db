using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Zenmevo.Webfeel.Models.Turnos
{
    /// <summary>Qué datos traer con cada cita, además de su agenda, prácticas y seguimiento.</summary>
    [Flags]
    public enum TraerDatos
    {
        SOLO_TURNO = 0,
        /// <summary>Nombre, documento y demás datos personales del paciente.</summary>
        DatosPersonales = 1,
        /// <summary>La cobertura del paciente (la de su última cita que la registra).</summary>
        DatosPaciente = 2,
        Sesiones = 4,
        /// <summary>Los nombres con que piden los datos del paciente el portal y la recepción.</summary>
        SOLO_TURNO_Y_PACIENTES = DatosPersonales,
        CamposAdicionalesYDatosPaciente = DatosPersonales | DatosPaciente
    }

    /// <summary>SoloParticular: sólo las citas dadas fuera de las reglas de turnos, que el paciente paga como particular.</summary>
    public enum FueraRango
    {
        SoloParticular
    }

    public enum AgruparCitas
    {
        Sede
    }

    /// <summary>Filtros de búsqueda de citas; los que son null no filtran.</summary>
    public class CriterioBuscaCitasDTO
    {
        public int idCita { get; set; }
        public int? idPaciente { get; set; }
        public int? idAgendable { get; set; }
        public int? idEspecialidad { get; set; }
        public int? idSede { get; set; }
        public List<int> Sedes { get; set; }
        public DateTime? desde { get; set; }
        public DateTime? hasta { get; set; }
        /// <summary>El día (a las 0 horas) o el día y la hora exactos.</summary>
        public DateTime? fechaHora { get; set; }
        public List<string> estados { get; set; }
        public List<string> excluirEstadosCita { get; set; }
        /// <summary>Sin él, sólo las citas de hoy en adelante.</summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        public bool incluirHistorialCitas { get; set; } = true;
        /// <summary>EntityID de la cobertura y del plan registrados para la cita.</summary>
        public string Cobertura { get; set; }
        public string Plan { get; set; }
        public FueraRango? FueraRango { get; set; }
        public TraerDatos TraerDatos { get; set; }
        public int start { get; set; }
        public int limit { get; set; }
        public bool orderDescending { get; set; }
    }

    public class CitasAgrupadas
    {
        public int IdSede { get; set; }
        public string DescripSede { get; set; }
        public int Cantidad { get; set; }
    }

    /// <summary>Un mensaje del seguimiento de una cita.</summary>
    public class MensajeCita
    {
        public int ID { get; set; }
        public int IDCita { get; set; }
        public DateTime Fecha { get; set; }
        public string Usuario { get; set; }
        public string Mensaje { get; set; }
    }

    /// <summary>Horarios (libres u ocupados) de una o más agendas y los feriados de esos días.</summary>
    public class ExpresoResultadoDTO
    {
        public List<Slot> Slots { get; set; } = new List<Slot>();
        public List<Feriado> Feriados { get; set; }
    }

    /// <summary>Qué horarios libres buscar: del período, en las agendas de las empresas con la sede, especialidad y agendable dados.</summary>
    public class CriterioExpresoDTO
    {
        public DateTime Desde { get; set; }
        public DateTime Hasta { get; set; }
        public int? idSede { get; set; }
        public int? idEspecialidad { get; set; }
        public int? idAgendable { get; set; }
        /// <summary>Si se ofrecen también los días en que una regla impide dar turnos.</summary>
        public bool ForzarReglas { get; set; }
        public IEnumerable<Empresa> Empresas { get; set; }
    }

    /// <summary>Sesiones periódicas de un paciente en una agenda: un día de la semana (1 domingo .. 7 sábado) a una hora, de VigenciaDesde a VigenciaHasta.</summary>
    public class Sesion
    {
        public int IdSesion { get; set; }
        public int AgendaID { get; set; }
        public int PacienteID { get; set; }
        public Paciente Paciente { get; set; }
        public int DiaSemana { get; set; }
        public TimeSpan Hora { get; set; }
        public DateTime VigenciaDesde { get; set; }
        public DateTime VigenciaHasta { get; set; }
        /// <summary>S semanal, Q quincenal, M mensual (la misma semana del mes en que empieza).</summary>
        public string Periodicidad { get; set; }
        public bool Activa { get; set; }
        public List<DateTime> Fechas { get; set; }

        /// <summary>Si la fecha está en la vigencia y le toca sesión según su periodicidad (o, si no tiene, la dada).</summary>
        public bool CorrespondePeriodicidad(DateTime fecha, char periodicidadPorDefecto)
        {
            if (fecha.Date < VigenciaDesde.Date || fecha.Date > VigenciaHasta.Date) return false;
            switch (string.IsNullOrEmpty(Periodicidad) ? periodicidadPorDefecto : Periodicidad[0])
            {
                case 'Q': return (fecha.Date - VigenciaDesde.Date).Days / 7 % 2 == 0;
                case 'M': return (fecha.Day - 1) / 7 == (VigenciaDesde.Day - 1) / 7;
                default: return true;
            }
        }

        /// <summary>La cita (sin guardar) de la sesión en esa fecha.</summary>
        public Cita GetCita(DateTime fecha, string origen) => new Cita
        {
            AgendaID = AgendaID, Fecha = fecha.Date, Hora = Hora, PacienteID = PacienteID, IdSesion = IdSesion, Origen = origen,
            Pacientes = Paciente == null ? null : new List<Paciente> { Paciente }
        };
    }

    [Flags]
    public enum TraerDatosSesiones
    {
        SOLO_SESIONES_Y_PACIENTES = 0,
        DatosPersonales = 1,
        DatosPaciente = 2
    }

    public class CriterioBuscaSesiones
    {
        public int PacienteID { get; set; }
        public int? AgendableID { get; set; }
        public int DiaSemana { get; set; }
        public DateTime Desde { get; set; }
        public DateTime Hasta { get; set; }
        public bool SoloActivas { get; set; }
        public TraerDatosSesiones TraerDatos { get; set; }
        public int ActTypeIDDatosPersonales { get; set; }
    }
}

namespace Zenmevo.Webfeel.Models.Turnos.DTOs
{
    /// <summary>Las prácticas de una cita.</summary>
    public class PrestacionesCitaDTO
    {
        public int IdCita { get; set; }
        public List<CitaPrestacion> Prestaciones { get; set; }
    }

    public class UpdateObservacionesRequest
    {
        public string Observaciones { get; set; }
    }
}

namespace Zenmevo.Webfeel.Models.Models
{
    /// <summary>Un registro del log de turnos: qué operación hizo quién sobre qué cita y cómo terminó.</summary>
    public class LogItem
    {
        public DateTime Fecha { get; set; }
        public int? IdCita { get; set; }
        public string Usuario { get; set; }
        public string Aplicacion { get; set; }
        public string Metodo { get; set; }
        public int? IdSede { get; set; }
        public int? IdPaciente { get; set; }
        public int? IdAgendable { get; set; }
        public string FechaTurno { get; set; }
        public string Estado { get; set; }
        public string Mensaje { get; set; }
        public string Oficina { get; set; }
    }
}
