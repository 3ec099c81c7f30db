/*
 * Assembles one prescription from its number and optional date, string ids and descriptions for
 * coverage, plan, sede and empresa, and the nested patient, practitioner and medication list.
 */
using System;
using System.Collections.Generic;

namespace Zenmevo.PrestadoresAPI.Models.RecetaElectronica
{
    public class PrescriptionDTO
    {
        public long NumeroReceta { get; set; }

        public DateTime? FechaReceta { get; set; }

        public string CoberturaID { get; set; }

        public string PlanID { get; set; }

        public string SedeID { get; set; }

        public string SedeDescription { get; set; }

        public string EmpresaID { get; set; }

        public string EmpresaDescription { get; set; }

        public string EmpresaCUIT { get; set; }

        public string Diagnostico { get; set; }
    
        public PatientDTOV2 Patient { get; set; }

        public PractitionerDTOV2 Practitioner { get; set; }

        /// <summary>
        /// Null unless set, so callers must assign a list before adding items.
        /// </summary>
        public List<MedicationDTOV2> Medications { get; set; }
    }
}
