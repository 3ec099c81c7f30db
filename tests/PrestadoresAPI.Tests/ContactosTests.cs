/*
 * Covers the patient contact log end to end: catalogues, creation, listing, status changes through
 * Put, and detail with history. Each test uses UserAndPatient to get a fresh user and a new
 * patient row, so the tests share no contacts. Call returns the status together with the body,
 * parsed when it is JSON, which lets a test read the "error" code of a refusal as easily as a
 * success body. The tests expect the contact's motive to set the responsible party, due date and
 * starting state, and field validation to run before any lookup.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Dapper;
using Newtonsoft.Json.Linq;
using Xunit;
using static PrestadoresAPI.Tests.Api;

namespace PrestadoresAPI.Tests
{
    /// <summary>The patient contact log, with the catalogue of src/ContactosCatalog.json.</summary>
    [Collection("api")]
    public class ContactosTests
    {
        private readonly Api api;

        public ContactosTests(Api api) { this.api = api; }

        /// <summary>
        /// Creates a unique login, then an Entity, a Person named Ana Paz and a patient EntityRole
        /// for that entity. It returns the login's token and the new role's id.
        /// </summary>
        private async Task<(string token, int patient)> UserAndPatient()
        {
            string alias = Unique("contactos");
            api.CreateUser(alias, "secreto1");
            string entityId = Guid.NewGuid().ToString();
            using (var db = api.Db())
            {
                db.Execute("INSERT INTO Entity (EntityID) VALUES (@entityId); INSERT INTO Person (EntityID, Names, SurNames) VALUES (@entityId, 'Ana', 'Paz')", new { entityId });
                // SCOPE_IDENTITY in the same batch returns the EntRoleID that the insert just
                // generated, which every call then uses as PatientEntRoleID.
                int patient = db.ExecuteScalar<int>("INSERT INTO EntityRole (EntityID, RoleID, ConsolidatedXML) VALUES (@entityId, 10, '<Paciente/>'); SELECT CAST(SCOPE_IDENTITY() AS int)", new { entityId });
                return (await api.Token(alias, "secreto1"), patient);
            }
        }

        private async Task<(HttpStatusCode status, JToken body)> Call(HttpMethod method, string path, string token, object body = null)
        {
            var response = await api.Send(method, path, token, body);
            string text = await response.Content.ReadAsStringAsync();
            // Only bodies that start with "{" or "[" are parsed. Any other text is kept as a plain
            // string token, so a non-JSON error body cannot throw here.
            return (response.StatusCode, text.StartsWith("{") || text.StartsWith("[") ? JToken.Parse(text) : text);
        }

        [Fact]
        public async Task RecordsListsShowsAndAnswersAContact()
        {
            var (token, patient) = await UserAndPatient();
            var catalogos = (await Call(HttpMethod.Get, "api/Contactos/GetCatalogos", token)).body;
            // The catalogue must hold six motives, and motive "1" must be flagged to assign the
            // responsible automatically.
            Assert.Equal(6, catalogos["Motivos"].Count());
            Assert.True((bool)catalogos["Motivos"].Single(m => (string)m["ID"] == "1")["ResponsableAutomatico"]);
            // The catalogue response must not expose XmlPaths.
            Assert.Null(catalogos["XmlPaths"]);

            var (status, creado) = await Call(HttpMethod.Post, "api/Contactos/Post", token,
                new { PatientEntRoleID = patient, MotivoID = "2", ContactadoPorID = "2", Detalle = "La hija reclama por la demora del turno", LocalRespuestaID = "1" });
            Assert.Equal(HttpStatusCode.OK, status);
            // The ids sent in the request come back as display names, so the answer joins the
            // catalogue. The responsible role and the "Pendiente" state come from motive "2"
            // alone.
            Assert.Equal(new[] { "Reclamo", "Familiar", "Teléfono", "Atención al paciente", "Pendiente" },
                new[] { "Motivo", "ContactadoPor", "LocalRespuesta", "ResponsableRol", "Estado" }.Select(k => (string)creado[k]));
            // For this motive the due date is today plus five days.
            Assert.Equal(DateTime.Today.AddDays(5), (DateTime)creado["Vencimiento"]);
            string actId = (string)creado["ActID"];

            var lista = (await Call(HttpMethod.Get, "api/Contactos?patientEntRoleID=" + patient, token)).body;
            Assert.Equal(actId, (string)lista.Single()["ActID"]);

            // Sending EstadoID "3" moves the contact to "En curso". The next Put carries no
            // EstadoID and closes it as "Realizado".
            var enCurso = (await Call(HttpMethod.Put, "api/Contactos/Put", token, new { ActID = actId, PatientEntRoleID = patient, EstadoID = "3", ObservacionRespuesta = "Se llamó, se reprograma" })).body;
            Assert.Equal("En curso", (string)enCurso["Estado"]);
            var realizado = (await Call(HttpMethod.Put, "api/Contactos/Put", token, new { ActID = actId, PatientEntRoleID = patient, ObservacionRespuesta = "Turno reprogramado" })).body;
            Assert.Equal("Realizado", (string)realizado["Estado"]);

            var detalle = (await Call(HttpMethod.Get, $"api/Contactos/GetDetalle?actID={actId}&patientEntRoleID={patient}", token)).body;
            Assert.Equal("Turno reprogramado", (string)detalle["ObservacionRespuesta"]);
            // The history holds only the earlier states in order. The current "Realizado" state is
            // not listed there.
            Assert.Equal(new[] { "Pendiente", "En curso" }, detalle["Historial"].Select(h => (string)h["Estado"]));
            // The detail is scoped to the patient: the right ActID under another patient's id
            // gives 404.
            Assert.Equal(HttpStatusCode.NotFound, (await Call(HttpMethod.Get, $"api/Contactos/GetDetalle?actID={actId}&patientEntRoleID={patient + 1000}", token)).status);
        }

        [Fact]
        public async Task TheMotiveDecidesTheResponsibleAndTheInitialState()
        {
            var (token, patient) = await UserAndPatient();
            // Builds a new-contact body for a motive and an optional responsible role, while the
            // other fields stay fixed.
            object Nuevo(string motivo, string rol = null) => new { PatientEntRoleID = patient, MotivoID = motivo, ContactadoPorID = "1", Detalle = "Pide el resultado del estudio", ResponsableRolID = rol };

            var delUsuario = (await Call(HttpMethod.Post, "api/Contactos/Post", token, Nuevo("1"))).body;
            // Motive "1" makes the calling user responsible. Only the first nine characters, the
            // length of "contactos", are compared, so anything after that prefix is ignored.
            Assert.Equal("contactos", ((string)delUsuario["ResponsableUsuario"]).Substring(0, 9));
            var porRol = (await Call(HttpMethod.Post, "api/Contactos/Post", token, Nuevo("6", "403"))).body;
            Assert.Equal("Profesional", (string)porRol["ResponsableRol"]);
            // Request numbers rise by one between consecutive creations. Tests in the "api"
            // collection run one at a time under xUnit, which keeps these two consecutive.
            Assert.Equal((int)delUsuario["NumeroSolicitud"] + 1, (int)porRol["NumeroSolicitud"]);

            var informado = (await Call(HttpMethod.Post, "api/Contactos/Post", token, Nuevo("5"))).body;
            // Motive "5" is created already closed, with a response date set.
            Assert.Equal("Realizado", (string)informado["Estado"]);
            Assert.NotNull(informado["FechaRespuesta"]);
            // Answering a closed contact is refused with the "ContactoCerrado" code.
            var (status, error) = await Call(HttpMethod.Put, "api/Contactos/Put", token, new { ActID = (string)informado["ActID"], PatientEntRoleID = patient, ObservacionRespuesta = "otra vez" });
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("ContactoCerrado", (string)error["error"]);
        }

        [Fact]
        public async Task AContactWithoutItsRequiredFieldsIsRefusedWithTheFieldsCode()
        {
            var (token, patient) = await UserAndPatient();
            // Each body leaves out or spoils exactly one field and is paired with the error code
            // expected for it. The last case points at a patient id that does not exist.
            var casos = new (object body, string code)[]
            {
                (new { PatientEntRoleID = patient, ContactadoPorID = "1", Detalle = "x" }, "MotivoRequerido"),
                (new { PatientEntRoleID = patient, MotivoID = "99", ContactadoPorID = "1", Detalle = "x" }, "MotivoInvalido"),
                (new { PatientEntRoleID = patient, MotivoID = "2", Detalle = "x" }, "ContactadoPorRequerido"),
                (new { PatientEntRoleID = patient, MotivoID = "2", ContactadoPorID = "1", Detalle = " " }, "DetalleRequerido"),
                (new { PatientEntRoleID = patient, MotivoID = "6", ContactadoPorID = "1", Detalle = "x" }, "ResponsableRolRequerido"),
                (new { PatientEntRoleID = patient + 1000, MotivoID = "2", ContactadoPorID = "1", Detalle = "x" }, "PacienteInexistente"),
            };
            foreach (var (body, code) in casos)
            {
                var (status, error) = await Call(HttpMethod.Post, "api/Contactos/Post", token, body);
                Assert.Equal(HttpStatusCode.BadRequest, status);
                Assert.Equal(code, (string)error["error"]);
            }
            // With no ObservacionRespuesta the required-field error is returned even for an
            // unknown ActID, so validation runs before the contact is looked up. Once the field is
            // supplied, the unknown ActID gives 404.
            var respuesta = await Call(HttpMethod.Put, "api/Contactos/Put", token, new { ActID = "no-existe", PatientEntRoleID = patient });
            Assert.Equal("ObservacionRespuestaRequerida", (string)respuesta.body["error"]);
            Assert.Equal(HttpStatusCode.NotFound, (await Call(HttpMethod.Put, "api/Contactos/Put", token, new { ActID = "no-existe", PatientEntRoleID = patient, ObservacionRespuesta = "x" })).status);
            // None of the refused posts stored a contact for this patient.
            Assert.Empty((await Call(HttpMethod.Get, "api/Contactos?patientEntRoleID=" + patient, token)).body);
        }
    }
}
