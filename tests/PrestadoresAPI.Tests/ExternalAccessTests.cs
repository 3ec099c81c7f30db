/*
 * Covers the external launch flow. A client system calls Launch with its key and the
 * professional's and patient's document numbers, and gets a 302 to the front end carrying a
 * one-time code. It then exchanges that code at /Token with the external_launch grant for an
 * access token tied to the patient. Helpers seed patients by DNI and professionals found either
 * through a GenericKey row or through an agendable CUIT. The tests then check each refusal's
 * status and error code. One test temporarily changes the static clinical-record permission and
 * always restores it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Dapper;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenmevo.PrestadoresAPI;
using Zenmevo.PrestadoresAPI.Models.ExternalAccess;
using Zenmevo.PrestadoresAPI.Services.ExternalAccess;
using static PrestadoresAPI.Tests.Api;

namespace PrestadoresAPI.Tests
{
    /// <summary>A trusted system launches a professional into a patient's documents (launch code, then a token).</summary>
    [Collection("api")]
    public class ExternalAccessTests
    {
        /// <summary>
        /// The key is sent in clear text on each launch; the config holds only its hash, so a wrong
        /// key must be refused.
        /// </summary>
        private const string ClientId = "HCE-EXTERNA", Key = "clave-integracion-local";   // src/App.config keeps the key's hash
        private readonly Api api;

        public ExternalAccessTests(Api api) { this.api = api; }

        /// <summary>
        /// Inserts an Entity and a patient EntityRole whose XML holds the document type and number
        /// that Launch searches by, and returns the new EntRoleID.
        /// </summary>
        private int Patient(string dni)
        {
            string entityId = Guid.NewGuid().ToString();
            using (var db = api.Db())
            {
                db.Execute("INSERT INTO Entity (EntityID) VALUES (@entityId)", new { entityId });
                return db.ExecuteScalar<int>("INSERT INTO EntityRole (EntityID, RoleID, ConsolidatedXML) VALUES (@entityId, 10, @xml); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    new { entityId, xml = $"<Paciente><TipoDocumento>DNI</TipoDocumento><NumeroDocumento>{dni}</NumeroDocumento></Paciente>" });
            }
        }

        /// <summary>A professional user whose DNI is in the GenericKey table, pointing at the professional role.</summary>
        private string ProfessionalWithDocumentKey(string dni)
        {
            // CreateUser returns the entity id. The GenericKey row then maps the DNI to that
            // entity's role-403 EntRoleID, stored as text in TargetId.
            string alias = "medico" + dni, entityId = api.CreateUser(alias, "clave123", 998, 403);
            using (var db = api.Db())
                db.Execute("INSERT INTO GenericKey (KeyField, KeyValue, TargetType, TargetId) SELECT 'Documento.DNI', @dni, 1, CAST(EntRoleID AS NVARCHAR(50)) FROM EntityRole WHERE EntityID = @entityId AND RoleID = 403",
                    new { dni, entityId });
            return alias;
        }

        /// <summary>An agendable-only professional whose CUIT (in the agendable role's XML) holds the DNI.</summary>
        private void AgendableWithCuit(string dni, string cuit)
        {
            // Adds a role-200 row to a role-998 user, with the given CUIT in its XML.
            string entityId = api.CreateUser("agendable" + dni, "clave123", 998);
            using (var db = api.Db())
                db.Execute("INSERT INTO EntityRole (EntityID, RoleID, ConsolidatedXML) VALUES (@entityId, 200, @xml)", new { entityId, xml = $"<Agendable><CUIT>{cuit}</CUIT></Agendable>" });
        }

        /// <summary>
        /// Only the key is URL-escaped. The correlation id is built from the patient DNI, so each
        /// test can recognise it in the redirect and in the token answer.
        /// </summary>
        private Task<HttpResponseMessage> Launch(string professionalDni, string patientDni, string key = Key, string professionalType = "DNI") =>
            api.Http.GetAsync("api/ExternalAccess/Launch?client_id=" + ClientId + "&integration_key=" + Uri.EscapeDataString(key)
                + "&professional_document_type=" + professionalType + "&professional_document_number=" + professionalDni
                + "&patient_document_type=DNI&patient_document_number=" + patientDni + "&correlation_id=corr-" + patientDni);

        /// <summary>
        /// The code sits in the fragment's query part. For
        /// "#/external/patient-documents?code=X&amp;client_id=…", splitting on "?" leaves
        /// "code=X&amp;client_id=…" and yields X.
        /// </summary>
        private static string Code(HttpResponseMessage launch) => HttpUtility.ParseQueryString(launch.Headers.Location.Fragment.Split('?')[1])["code"];

        /// <summary>
        /// Posts the form-encoded launch code to /Token. The client id can be overridden so a test
        /// can try another client.
        /// </summary>
        private Task<HttpResponseMessage> Exchange(string code, string clientId = ClientId) =>
            api.Http.PostAsync("Token", new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "external_launch", ["client_id"] = clientId, ["launch_code"] = code }));

        /// <summary>The status and one field of a JSON error: "error" of a launch, "error_description" of /Token.</summary>
        private static async Task<(HttpStatusCode, string)> Error(HttpResponseMessage response, string field = "error") =>
            (response.StatusCode, (string)JObject.Parse(await response.Content.ReadAsStringAsync())[field]);

        [Fact]
        public async Task LaunchGivesAOneTimeCodeThatBecomesATokenForThePatient()
        {
            string medicoDni = Dni(), pacienteDni = Dni();
            ProfessionalWithDocumentKey(medicoDni);
            int paciente = Patient(pacienteDni);

            var launch = await Launch(medicoDni, pacienteDni);
            Assert.Equal(HttpStatusCode.Found, launch.StatusCode);
            // The redirect carries no-store so the one-time code is not cached.
            Assert.True(launch.Headers.CacheControl.NoStore);
            Assert.StartsWith("https://127.0.0.1:44301/#/external/patient-documents?code=", launch.Headers.Location.ToString());
            Assert.EndsWith("&client_id=" + ClientId + "&correlation_id=corr-" + pacienteDni, launch.Headers.Location.ToString());

            var token = await Exchange(Code(launch));
            var body = JObject.Parse(await token.Content.ReadAsStringAsync());
            Assert.Equal((paciente.ToString(), "corr-" + pacienteDni), ((string)body["patient_ent_role_id"], (string)body["correlation_id"]));
            // The issued token is a normal bearer token and works on an unrelated endpoint.
            Assert.Equal(HttpStatusCode.OK, (await api.Get("api/Motivos/GetMotivosCita", (string)body["access_token"])).StatusCode);

            // Exchanging the same code a second time fails, so a code is good for one use only.
            Assert.Equal((HttpStatusCode.BadRequest, "El acceso venció o ya fue utilizado."), await Error(await Exchange(Code(launch)), "error_description"));
        }

        [Fact]
        public async Task TokenRefusesExpiredUnknownAndForeignCodes()
        {
            string medicoDni = Dni(), pacienteDni = Dni(), alias = ProfessionalWithDocumentKey(medicoDni);
            Patient(pacienteDni);
            // Builds a ticket directly in the store with an expiry one second in the past, so
            // expiry is tested without waiting.
            string expired = ExternalLaunchTicketStore.Create(new ExternalLaunchTicket
            {
                ClientId = ClientId, UserAlias = alias, PatientEntRoleId = 1, CorrelationId = "vencido", ExpiresAtUtc = DateTimeOffset.UtcNow.AddSeconds(-1),
            });
            Assert.Equal((HttpStatusCode.BadRequest, "El acceso venció o ya fue utilizado."), await Error(await Exchange(expired), "error_description"));
            Assert.Equal((HttpStatusCode.BadRequest, "El acceso venció o ya fue utilizado."), await Error(await Exchange("no-es-un-codigo"), "error_description"));

            // another client may not use the code, which stays for its own client
            string code = Code(await Launch(medicoDni, pacienteDni));
            Assert.Equal((HttpStatusCode.BadRequest, "No fue posible validar la integración."), await Error(await Exchange(code, "OTRO-SISTEMA"), "error_description"));
            // The code survives the foreign client's attempt and still works for its own client
            // afterwards.
            Assert.Equal(HttpStatusCode.OK, (await Exchange(code)).StatusCode);
        }

        [Fact]
        public async Task LaunchRefusesBadKeysUnknownPeopleAndProfessionalsWithoutClinicalRecordAccess()
        {
            string medicoDni = Dni(), pacienteDni = Dni(), agendableDni = Dni(), malCuitDni = Dni();
            ProfessionalWithDocumentKey(medicoDni);
            Patient(pacienteDni);
            // The first CUIT has the DNI between a two-digit prefix and a final digit. The second
            // adds a hyphen and no final digit, and the test expects that one to end in 422.
            AgendableWithCuit(agendableDni, "20" + agendableDni + "3");
            AgendableWithCuit(malCuitDni, "20-" + malCuitDni);

            // Each launch changes one thing: a wrong key, an unsupported document type, an unknown
            // patient DNI, an unknown professional DNI, or a CUIT that does not match.
            Assert.Equal((HttpStatusCode.Unauthorized, "invalid_client_credentials"), await Error(await Launch(medicoDni, pacienteDni, key: "otra-clave")));
            Assert.Equal((HttpStatusCode.BadRequest, "invalid_document_parameters"), await Error(await Launch(medicoDni, pacienteDni, professionalType: "PASAPORTE")));
            Assert.Equal((HttpStatusCode.NotFound, "patient_not_found"), await Error(await Launch(medicoDni, Dni())));
            Assert.Equal((HttpStatusCode.NotFound, "professional_not_found"), await Error(await Launch(Dni(), pacienteDni)));
            Assert.Equal(((HttpStatusCode)422, "professional_cuit_incompatible"), await Error(await Launch(malCuitDni, pacienteDni)));

            // the agendable found by its CUIT may open the clinical record only while the permission names agendables
            var historiaClinica = Startup.appPermissions.HistoriaClinica;
            string access = historiaClinica.Access;
            try
            {
                historiaClinica.Access = "Profesional";
                Assert.Equal((HttpStatusCode.Forbidden, "history_permission_denied"), await Error(await Launch(agendableDni, pacienteDni)));
                // The permission is restored just long enough to get a code, then revoked again.
                // That shows the /Token exchange checks the permission itself rather than trusting
                // the earlier launch.
                historiaClinica.Access = access;
                string code = Code(await Launch(agendableDni, pacienteDni));
                historiaClinica.Access = "Profesional";
                Assert.Equal((HttpStatusCode.BadRequest, "El profesional no posee acceso a Historia Clínica."), await Error(await Exchange(code), "error_description"));
            }
            finally { historiaClinica.Access = access; }
        }
    }
}
