using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.Turnos
{
    public partial class Cita
    {
        /// <summary>Estados de las citas que el paciente ya no tiene: suspendida y movida.</summary>
        public static List<string> EstadosCitasUnicas => EstadosLiberados;
    }
}
