/*
 * Carries ActID, NroReceta as a long, the Medicaments strings and EntRoleSede; Medicaments is a
 * plain IEnumerable and may be null.
 */
using System.Collections.Generic;

namespace Zenmevo.PrestadoresAPI.Models.RecetaElectronica
{
    public class RecetaElectronicaDTO
    {
        public string ActID { get; set; }

        public bool EsDiabeticos { get; set; }

        public long NroReceta { get; set; }

        public IEnumerable<string> Medicaments { get; set; }

        public int EntRoleSede { get; set; }

        public string Diagnostico { get; set; }
    }
}
