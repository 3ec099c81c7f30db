using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Zenmevo.Webfeel.Models.Turnos
{
    /// <summary>Agenda de turnos de uno o más agendables en una sede, vigente de DateFrom a DateTo (sin fin si es nulo).</summary>
    public class Agenda
    {
        public int ID { get; set; }
        public Sede Sede { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        /// <summary>Si se ofrece para sacar turnos desde el portal.</summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        public bool Web { get; set; } = true;
        public List<Agendable> Agendables { get; set; }
        public List<Especialidad> Especialidades { get; set; }
        public List<Esquema> Esquemas { get; set; }
    }

    /// <summary>Sedes, especialidades y agendables que participan de las agendas vigentes.</summary>
    public class ParticipantesAgenda
    {
        public List<Sede> Sedes { get; set; }
        public List<Especialidad> Especialidades { get; set; }
        public List<Agendable> Agendables { get; set; }
    }
}
