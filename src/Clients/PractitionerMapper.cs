/*
 * Turns a FHIR practitioner Bundle JSON string into a ProfesionalDto. It reads the first entry
 * that has a resource and takes its first name, the official REFEPS identifier, and the national
 * and provincial registration numbers, each chosen by a jurisdiction code in a qualification
 * extension.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace Zenmevo.PrestadoresAPI.Clients
{
public static class PractitionerMapper
    {
        private const string JurisdNacional = "02";
        private const string JurisdProvincial = "06";
        private const string UrlJurisd = "http://fhir.msal.gob.ar/StructureDefinition/JurisdMatricula";

        /// <summary>
        /// Property names match case-insensitively. A JSON null, a missing entry list or no entry
        /// with a resource gives null, while malformed JSON throws JsonException.
        /// </summary>
        public static ProfesionalDto FromJson(string json)
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var bundle = JsonSerializer.Deserialize<FhirBundle>(json, options);

            var practitioner = bundle?.Entry?
                .Find(e => e.Resource != null)?
                .Resource;

            return practitioner == null ? null : Map(practitioner);
        }

        private static ProfesionalDto Map(FhirPractitioner p)
        {
            var dto = new ProfesionalDto();

            // Only the first name is used, and with no names these fields keep their empty
            // defaults. Example: family X with given A and B gives Nombre 'A B' and NombreCompleto
            // 'X, A B'.
            var name = p.Name.Count > 0 ? p.Name[0] : null;
            if (name != null)
            {
                dto.Apellido = name.Family ?? string.Empty;
                dto.Nombre = string.Join(" ", name.Given);
                dto.NombreCompleto = dto.Apellido + ", " + dto.Nombre;
            }

             // Only the first identifier that is 'official' and whose system contains REFEPS in
             // any case is taken.
             foreach (var id in p.Identifier)
            {
                if (id.Use == "official" && id.System != null &&
                    id.System.IndexOf("REFEPS", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    dto.CodigoREFEPS = id.Value ?? string.Empty;
                    break;
                }
            }

            // A qualification whose jurisdiction code matches neither constant is ignored, and a
            // later qualification with the same code overwrites the earlier number.
            foreach (var qual in p.Qualification)
            {
                string jurisdCode = null;

                foreach (var ext in qual.Extension)
                {
                    if (ext.Url == UrlJurisd)
                    {
                        jurisdCode = ext.ValueCoding?.Code;
                        break;
                    }
                }

                var number = qual.Identifier.Count > 0 ? qual.Identifier[0].Value ?? string.Empty : string.Empty;

                if (jurisdCode == JurisdNacional)
                    dto.MatriculaNacional = number;
                else if (jurisdCode == JurisdProvincial)
                    dto.MatriculaProvincial = number;
            }

            return dto;
        }
    }
}
