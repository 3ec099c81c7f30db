/*
 * Criteria for a patient search; the document number and birth date are nullable so either can be
 * left unset.
 */
using System;

namespace Zenmevo.PrestadoresAPI.Models
{
    public class EnfokePatientSearchRequest
    {
        public string Nombre { get; set; }
        public string Apellido { get; set; }
        public string TipoDocumento { get; set; }
        public long? NumeroDocumento { get; set; }
        public DateTime? FechaNacimiento { get; set; }
        public string Genero { get; set; }
    }
}
