using System.Collections.Generic;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.Webfeel.Models.DTO
{
    /// <summary>Turnos que pasaron al agendable destino y los que no, con el motivo.</summary>
    public class TurnosReasignadosResultDTO
    {
        public string Mensaje { get; set; }
        public List<Cita> Reasignados { get; set; } = new List<Cita>();
        public List<TurnoNoReasignadoDTO> NoReasignados { get; set; } = new List<TurnoNoReasignadoDTO>();
    }

    public class TurnoNoReasignadoDTO
    {
        public Cita Cita { get; set; }
        public string Motivo { get; set; }
    }
}
