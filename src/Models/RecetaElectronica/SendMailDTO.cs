/*
 * Carries ActID, FileNames, SedeERID, MedicationIndication items and an email address; FileNames
 * and Medicamentos are sequences that may be null.
 */
using Zenmevo.Webfeel.Models.DTO;
using System.Collections.Generic;

namespace Zenmevo.PrestadoresAPI.Models.RecetaElectronica
{
    public class SendMailDTO
    {
        public string ActID { get; set; }
        public IEnumerable<string> FileNames { get; set; }
        public int SedeERID { get; set; }
        public IEnumerable<MedicationIndication> Medicamentos { get; set; }
        public string Email { get; set; }
    }
}
