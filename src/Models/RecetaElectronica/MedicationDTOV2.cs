/*
 * Carries one medication line. Apart from Quantity and ProlongedTreatment, every field is a
 * string, including dates such as AuthoredOn, ValidoDesde and Validohasta, so their format is
 * whatever the caller writes and nothing here parses or checks it.
 */
namespace Zenmevo.PrestadoresAPI.Models.RecetaElectronica
{
    public class MedicationDTOV2
    {
        public string CodingAlfabeta { get; set; }

        public string Text { get; set; }

        public string AuthoredOn { get; set; }

        public string CodBarra { get; set; }

        public string Troquel { get; set; }

        public string ReasonCodeText { get; set; }

        public string DosageInstruction { get; set; }

        public string MedicationReference { get; set; }

        public string ValidoDesde { get; set; }

        public string Validohasta { get; set; }

        public string ReasonCodeCoding { get; set; }

        public string ReasonCodeDisplay { get; set; }

        public string CodePami { get; set; }

        public string CodeDroga { get; set; }

        public string NombreDroga { get; set; }

        public string ExtensionValue { get; set; }

        public string IdentifierUse { get; set; }

        public string IdentifierValue { get; set; }

        /// <summary>
        /// Quantity is 0 and ProlongedTreatment false when unset.
        /// </summary>
        public int Quantity { get; set; }

        public bool ProlongedTreatment { get; set; }
    }
}
