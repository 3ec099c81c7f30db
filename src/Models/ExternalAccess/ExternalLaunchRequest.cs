/*
 * Carries a client id, an integration key, and a document type and number for both a professional
 * and a patient; the types can be checked with the matching ExternalAccessSettings methods.
 */
namespace Zenmevo.PrestadoresAPI.Models.ExternalAccess
{
    public sealed class ExternalLaunchRequest
    {
        public string ClientId { get; set; }

        public string IntegrationKey { get; set; }

        public string ProfessionalDocumentType { get; set; }

        public string ProfessionalDocumentNumber { get; set; }

        public string PatientDocumentType { get; set; }

        public string PatientDocumentNumber { get; set; }

        public string CorrelationId { get; set; }
    }
}
