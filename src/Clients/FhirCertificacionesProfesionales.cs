/*
 * JSON shapes for parts of a FHIR practitioner resource: identifiers, a human name, and
 * qualifications whose extensions carry coded values. The JsonPropertyName attributes map the
 * lowercase FHIR keys onto PascalCase properties. The list properties start as empty lists, so
 * when the JSON leaves out "given", "extension" or "identifier", callers get an empty list rather
 * than null. A FhirQualification groups FhirExtension entries, and each extension holds one
 * FhirCoding with a code and display text.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Zenmevo.PrestadoresAPI.Clients {
    public class FhirIdentifier {
        [JsonPropertyName("use")]
        public string Use { get; set; }

        [JsonPropertyName("system")]
        public string System { get; set; }

        [JsonPropertyName("value")]
        public string Value { get; set; }
    }

    public class FhirHumanName {
        [JsonPropertyName("family")]
        public string Family { get; set; }

        [JsonPropertyName("given")]
        public List<string> Given { get; set; } = new List<string>();
    }

    public class FhirQualification {
        [JsonPropertyName("extension")]
        public List<FhirExtension> Extension { get; set; } = new List<FhirExtension>();

        [JsonPropertyName("identifier")]
        public List<FhirIdentifier> Identifier { get; set; } = new List<FhirIdentifier>();
    }

    public class FhirExtension {
        [JsonPropertyName("url")]
        public string Url { get; set; }

        [JsonPropertyName("valueCoding")]
        public FhirCoding ValueCoding { get; set; }
    }

    public class FhirCoding {

        [JsonPropertyName("code")]
        public string Code { get; set; }

        [JsonPropertyName("display")]
        public string Display { get; set; }
    }
}
