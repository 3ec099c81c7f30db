using System;
using Newtonsoft.Json;

namespace Zenmevo.Webfeel.Models.Turnos
{
    /// <summary>Regla de turnos de un tipo (Schema) con sus Parametros, para un efector, especialidad y sede (nulos: todos), vigente de FechaDesde a FechaHasta.</summary>
    public class Regla
    {
        public int ID { get; set; }
        public string Schema { get; set; }
        public string Descripcion { get; set; }
        /// <summary>Lo que se informa cuando la regla aplica a un turno.</summary>
        public string Mensaje { get; set; }
        public string Parametros { get; set; }
        public int? EfectorID { get; set; }
        public int? EspecialidadID { get; set; }
        public int? SedeID { get; set; }
        public DateTime FechaDesde { get; set; }
        public DateTime? FechaHasta { get; set; }
        /// <summary>Si impide dar el turno (si no, sólo avisa); va y viene siempre en el JSON, que omite los valores por defecto, para poder darlo en false.</summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        public bool Bloqueante { get; set; } = true;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        public bool Activa { get; set; } = true;
        public bool ProcesoExterno { get; set; }
        public string Usuario { get; set; }
        public DateTime FechaModificacion { get; set; }
    }
}
