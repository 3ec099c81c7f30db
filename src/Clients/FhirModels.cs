/*
 * Shapes for reading a FHIR Bundle with System.Text.Json: a bundle holds entries, each wrapping
 * one practitioner with identifiers, names and qualifications, which PractitionerMapper walks.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Zenmevo.PrestadoresAPI.Clients
{
    public class FhirBundle
    {
        [JsonPropertyName("entry")]
        public List<FhirEntry> Entry { get; set; } = new List<FhirEntry>();
    }

    public class FhirEntry
    {
        [JsonPropertyName("resource")]
        public FhirPractitioner Resource { get; set; }
    }

    public class FhirPractitioner
    {
        /// <summary>
        /// Like the other lists here, this starts empty, so JSON that omits the key leaves an empty
        /// list and the mapper's loops simply do nothing.
        /// </summary>
        [JsonPropertyName("identifier")]
        public List<FhirIdentifier> Identifier { get; set; } = new List<FhirIdentifier>();

        [JsonPropertyName("name")]
        public List<FhirHumanName> Name { get; set; } = new List<FhirHumanName>();

        [JsonPropertyName("qualification")]
        public List<FhirQualification> Qualification { get; set; } = new List<FhirQualification>();
    }
}
