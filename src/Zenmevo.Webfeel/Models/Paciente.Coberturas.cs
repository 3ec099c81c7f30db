using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models
{
    // Main (issue 8, Models/Pacientes.cs) has these same members: when the two meet, this file goes.
    public partial class Paciente
    {
        public List<CoberturaPaciente> Coberturas { get; set; }
    }

    /// <summary>Cobertura (financiador) de un paciente, con su plan y número de afiliado.</summary>
    public class CoberturaPaciente
    {
        public int? FinanciadorID { get; set; }
        public Cobertura Financiador { get; set; }
        public int? PlanID { get; set; }
        public Plan Plan { get; set; }
        public string NroAfiliado { get; set; }
    }
}
