/*
 * Covers patient records: creation, reading, search, update, find-or-create, relations, imports
 * and exports with a clinic database, latest declarations, dental plan info and refusals for
 * unauthorised callers. Tests create patients through the Api fixture. Some also seed rows
 * straight into the main database or into an SGH catalog on the same server, then check the API's
 * answers. Document numbers from Dni(), with prefixes such as 1 or S, keep each test's rows apart
 * in the shared database.
 */
using System;
using System.Data.SqlClient;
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
    /// <summary>Patient master data and latest declarations.</summary>
    [Collection("api")]
    public class PatientTests
    {
        /// <summary>
        /// Shared fixture of the api collection.
        /// </summary>
        private readonly Api api;

        public PatientTests(Api api) { this.api = api; }

        /// <summary>
        /// Runs one patient through create, read, every supported search, update, find-or-create
        /// and relation lookup.
        /// </summary>
        [Fact]
        public async Task PatientsAreCreatedReadSearchedAndUpdated()
        {
            // The surname embeds the DNI so that name searches match only this patient.
            string token = await api.UserToken(), dni = Dni(), surname = "Zq" + dni;
            var created = await api.CreatePatient(dni, surname);
            int id = (int)created["EntRoleID"];

            var patient = await api.Json(HttpMethod.Get, "api/Patient/Get?EntRoleID=" + id, token);
            // Get returns documents, coverages with their funder, the email and the XMLData
            // already parsed into JSON.
            Assert.Equal(dni, (string)patient["Documentos"][0]["Value"]);
            Assert.Equal("Cobertura de prueba", (string)patient["Coberturas"][0]["Financiador"]["Description"]);
            Assert.Equal(dni + "@paciente.local", (string)patient["Email"]);
            Assert.Equal(dni, (string)patient["XMLData"]["ACT"]["DadosPessoais"]["NumDoc"]);

            int cobertura = (int)patient["Coberturas"][0]["FinanciadorID"];
            // Each criterion set must find exactly this patient: document with type or sex,
            // surnames with a name prefix, coverage, affiliate number (AF- plus DNI), document
            // with birth date, and a surname-name fullName. With SurNames given, fullName=x does
            // not exclude the patient.
            foreach (var query in new[] { "NroDoc=" + dni + "&TipoDoc=dni", "NroDoc=" + dni + "&Sexo=Fem", $"fullName=x&SurNames={surname}&Names=An",
                "IdCobertura=" + cobertura, "NroAfiliado=AF-" + dni, "NroDoc=" + dni + "&DOB=1990-02-03", $"fullName={surname}-An" })
                Assert.Equal(new[] { id }, (await api.Json(HttpMethod.Get, "api/Patient/Search?" + query, token)).Select(p => (int)p["EntRoleID"]));
            // Changing only the sex, the name prefix or the birth date by one day must find
            // nothing.
            foreach (var query in new[] { "NroDoc=" + dni + "&Sexo=M", $"fullName=x&SurNames={surname}&Names=Bea", "NroDoc=" + dni + "&DOB=1990-02-04" })
                Assert.Empty(await api.Json(HttpMethod.Get, "api/Patient/Search?" + query, token));
            // A name alone is too little to search on and is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await api.Get("api/Patient/Search?Names=Ana", token)).StatusCode);
            // The anonymous search by document needs no token.
            Assert.Single(await api.Json(HttpMethod.Get, "api/Patient/SearchAnonymous?NroDoc=" + dni, null));

            // The document is not sent in the update and must stay unchanged.
            var put = await api.Json(HttpMethod.Put, "api/Patient/Put", token, new { EntRoleID = id, Names = "Ana María", SurNames = surname, Sexo = "F", DOB = "1990-02-03", Email = "nuevo@paciente.local" });
            Assert.True((bool)put["success"]);
            patient = await api.Json(HttpMethod.Get, "api/Patient/Get?EntRoleID=" + id, token);
            Assert.Equal(new[] { "Ana María", "nuevo@paciente.local", dni }, new[] { (string)patient["Names"], (string)patient["Email"], (string)patient["Documentos"][0]["Value"] });

            // An existing DNI returns the existing patient instead of creating one.
            var found = await api.Json(HttpMethod.Post, "api/Patient/FindOrCreate", token, new { Documentos = new[] { new { Type = "DNI", Value = dni } } });
            Assert.Equal(id, (int)found["EntRoleID"]);
            string other = Dni();
            // A new DNI with names and a coverage creates a second patient, found by search
            // afterwards.
            var made = await api.Json(HttpMethod.Post, "api/Patient/FindOrCreate", token, new { Names = "Luis", SurNames = "Nuevo", Documentos = new[] { new { Type = "DNI", Value = other } }, Coberturas = new[] { new { FinanciadorID = cobertura } } });
            Assert.Single(await api.Json(HttpMethod.Get, "api/Patient/Search?NroDoc=" + other, token));
            Assert.NotEqual(id, (int)made["EntRoleID"]);

            // A Familiar relation between the two entities is written directly;
            // GetPatientRelations must return it, with the GUID text compared ignoring case.
            using (var db = api.Db())
                db.Execute("INSERT INTO EntityRelation (EntityID, RolID, EntityRelatedID, RolRelatedID, RelationType) VALUES (@a, 10, @b, 10, 'Familiar')", new { a = (string)created["EntityID"], b = (string)made["EntityID"] });
            var relations = await api.Json(HttpMethod.Get, "api/Patient/GetPatientRelations?entityId=" + created["EntityID"], token);
            Assert.Equal((string)made["EntityID"], (string)relations.Single()["EntityRelatedID"], StringComparer.OrdinalIgnoreCase);
        }

        [Fact]
        public async Task PatientsAreFoundByTheirAppointment()
        {
            // Inserts an appointment for the patient and returns its new ID through OUTPUT
            // INSERTED.ID.
            int Cita(int paciente) { using (var db = api.Db()) return db.ExecuteScalar<int>("INSERT INTO Cita (AgendaID, Fecha, Hora, PacienteID) OUTPUT INSERTED.ID VALUES (0, GETDATE(), '10:00', @paciente)", new { paciente }); }
            string token = await api.UserToken();
            // Each of two patients must be found through its own appointment only.
            foreach (int paciente in new[] { (int)(await api.CreatePatient(Dni()))["EntRoleID"], (int)(await api.CreatePatient(Dni()))["EntRoleID"] })
                Assert.Equal(new[] { paciente }, (await api.Json(HttpMethod.Get, "api/Patient/Search?IdCita=" + Cita(paciente), token)).Select(p => (int)p["EntRoleID"]));
            // An appointment ID that does not exist yields an empty list, not an error.
            Assert.Empty(await api.Json(HttpMethod.Get, "api/Patient/Search?IdCita=-1", token));
        }

        /// <summary>
        /// Every refused creation must leave no person behind, and a role-999 user is refused on
        /// every patient write.
        /// </summary>
        [Fact]
        public async Task CreationRefusesRepeatedDocumentsAndCoveragesAndRequiresACoverageAndAUser()
        {
            string dni = Dni(), token = await api.UserToken();
            var first = await api.CreatePatient(dni);
            // A second coverage is created so each case can name one that exists.
            int cobertura = api.CreateRole(600, "<Cobertura><DENOMINACION>Otra</DENOMINACION></Cobertura>");
            object Doc(string value) => new { Type = "DNI", Value = value };
            object Cob() => new { FinanciadorID = cobertura };
            // Each body breaks one rule: a registered document, the same document twice, the same
            // coverage twice, or no coverage.
            var cases = new (object Body, string Message)[]
            {
                (new { Names = "B", Documentos = new[] { Doc(dni) }, Coberturas = new[] { Cob() } }, "ya se encuentra registrado"),
                (new { Names = "B", Documentos = new[] { Doc("1" + dni), Doc("1" + dni) }, Coberturas = new[] { Cob() } }, "documentos duplicados"),
                (new { Names = "B", Documentos = new[] { Doc("2" + dni) }, Coberturas = new[] { Cob(), Cob() } }, "misma cobertura"),
                (new { Names = "B", Documentos = new[] { Doc("3" + dni) } }, "al menos una cobertura"),
            };
            foreach (var (body, message) in cases)
            {
                var result = await api.Json(HttpMethod.Post, "api/Patient/Crear", token, body);
                // estado is cast to the Resultado.Estado enum so the test compares the name ERROR,
                // not a number.
                Assert.Equal("ERROR", ((Zenmevo.Webfeel.Application.Resultado.Estado)(int)result["estado"]).ToString());
                Assert.Contains(message, (string)result["mensaje"]);
            }
            // None of the refused bodies may have written a person named B.
            using (var db = api.Db())
                Assert.Equal(0, db.ExecuteScalar<int>("SELECT COUNT(1) FROM Person WHERE Names = 'B'"));

            string alias = "web" + dni;
            api.CreateUser(alias, "clave1", 999);
            string webToken = await api.Token(alias, "clave1");
            foreach (string action in new[] { "Post", "Crear" })
                Assert.Equal("Usuario no autorizado.", (string)(await api.Json(HttpMethod.Post, "api/Patient/" + action, webToken, new { Documentos = new[] { Doc("4" + dni) }, Coberturas = new[] { Cob() } }))["mensaje"]);
            // FindOrCreate refuses the same user with 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await api.Send(HttpMethod.Post, "api/Patient/FindOrCreate", webToken, new { Documentos = new[] { Doc(dni) } })).StatusCode);
            // With a permitted token, FindOrCreate given two documents is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await api.Send(HttpMethod.Post, "api/Patient/FindOrCreate", await api.UserToken(), new { Documentos = new[] { Doc(dni), Doc("5" + dni) } })).StatusCode);
            Assert.Equal("Usuario no autorizado.", (string)(await api.Json(HttpMethod.Put, "api/Patient/Put", webToken, new { EntRoleID = (int)first["EntRoleID"] }))["mensaje"]);
        }

        /// <summary>
        /// Fetching the same external document twice must reuse the stored patient and overwrite
        /// local edits with the fetched data.
        /// </summary>
        [Fact]
        public async Task FetchFromEnfokeWritesEachPatientOnceAndRefreshesChangedData()
        {
            // The request is sent without a token.
            var request = new { tipoDocumento = "DNI", numeroDocumento = 30111222L };
            var first = await api.Json(HttpMethod.Post, "api/Patient/FetchFromEnfoke", null, request);
            Assert.Equal(1, (int)first["inserted"]);
            int id = (int)first["ids"][0];
            using (var db = api.Db())
                db.Execute("UPDATE Person SET Names = 'Cambiado' WHERE EntityID = (SELECT EntityID FROM EntityRole WHERE EntRoleID = @id)", new { id });

            var again = await api.Json(HttpMethod.Post, "api/Patient/FetchFromEnfoke", null, request);
            // The second fetch returns the same id, so no second patient is written.
            Assert.Equal(new[] { id }, again["ids"].Select(i => (int)i));
            var found = await api.Json(HttpMethod.Get, "api/Patient/Search?NroDoc=30111222&TipoDoc=DNI", await api.UserToken());
            // Name, email and EGESID are back to the fetched values.
            Assert.Equal(("Lucía", "lucia.fernandez@correo.local", "5001"), ((string)found.Single()["Names"], (string)found[0]["Email"], (string)found[0]["XMLData"]["ACT"]["DadosPessoais"]["EGESID"]));
            // The document number is forwarded to the hlserver service as a number.
            Assert.Equal(30111222L, (long)JObject.Parse((string)(await api.Received("hlserver"))["body"])["numeroDocumento"]);
            // A professional with a registration number is needed to fetch images for the patient.
            int medico = api.CreateRole(403, "<Profesional><Tipo_Matricula>Nacional</Tipo_Matricula><Nro_Matricula>99887</Nro_Matricula></Profesional>");
            Assert.Equal(1, (int?)(await api.Json(HttpMethod.Post, "api/Acts/FetchImages", await api.UserToken(), new { entRoleID = id, profesional = medico }))["imagesCount"]);   // its renal ultrasound

            // Document type PAS and number 0 are both refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await api.Send(HttpMethod.Post, "api/Patient/FetchFromEnfoke", null, new { tipoDocumento = "PAS", numeroDocumento = 1 })).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await api.Send(HttpMethod.Post, "api/Patient/FetchFromEnfoke", null, new { tipoDocumento = "DNI", numeroDocumento = 0 })).StatusCode);
        }

        /// <summary>
        /// Links a company to the SGH database, imports a patient from it, lists the clinics,
        /// exports a renamed patient back to it, then ends the company role.
        /// </summary>
        [Fact]
        public async Task ClinicSystemsImportExportAndShowThePatient()
        {
            string dni = Dni(), socio = "S" + dni, token = await api.UserToken();
            // The clinic database is the SGH catalog on the same server as the main database.
            var sgh = new SqlConnectionStringBuilder(api.Db().ConnectionString) { InitialCatalog = "SGH" }.ConnectionString;
            string empresaID = Guid.NewGuid().ToString(), coberturaID = Guid.NewGuid().ToString(), planID = Guid.NewGuid().ToString();
            // The company's XML holds the SGH connection string, so & is escaped as &amp;.
            int empresa = api.CreateRole(995, $"<Empresa><Description>Clínica Norte</Description><ConnectionString>{sgh.Replace("&", "&amp;")}</ConnectionString></Empresa>", entityId: empresaID);
            api.CreateRole(600, "<Cobertura><DENOMINACION>OSDE</DENOMINACION></Cobertura>", entityId: coberturaID);
            api.CreateRole(601, $"<Plan><PLAN>Plan 210</PLAN><Organizacion>{coberturaID}</Organizacion></Plan>", entityId: planID);
            // Maps the coverage to external code 77 and the plan to P210 for this company; the SGH
            // row below uses those codes.
            using (var db = api.Db())
                foreach (var (related, role, code) in new[] { (coberturaID, 600, "77"), (planID, 601, "P210") })
                    db.Execute("INSERT INTO EntityRelation (EntityID, RolID, EntityRelatedID, RolRelatedID, RelationType, XMLData) VALUES (@empresaID, 995, @related, @role, 'SistemaExternoAgendable', @xml)",
                        new { empresaID, related, role, xml = $"<EntityRelation><ExternalID>{code}</ExternalID></EntityRelation>" });
            // The patient exists only in SGH before the import.
            using (var db = new SqlConnection(sgh))
                db.Execute("INSERT INTO PACIENTES (tipo_doc, nro_doc, nombre, apellido, sexo, cobertura_id, planes, nro_afiliado, nro_socio) VALUES ('DNI', @dni, 'Juan', 'Externo', 'M', 77, 'P210', 'A-77', @socio)", new { dni, socio });
            try
            {
                var imported = await api.Json(HttpMethod.Get, "api/Patient/ImportPatient?NroDoc=" + dni, token);
                Assert.Equal(("Externo", dni), ((string)imported["SurNames"], (string)imported["Documentos"][0]["Value"]));
                // Import by member number must return the patient already imported by document,
                // not a new one.
                var bySocio = await api.Json(HttpMethod.Post, "api/Socios/ImportByDocument?nroSoc=" + socio, token);
                Assert.Equal((int)imported["EntRoleID"], (int)bySocio["EntRoleID"]);
                var patient = await api.Json(HttpMethod.Get, "api/Patient/Get?EntRoleID=" + imported["EntRoleID"], token);
                // The external codes are translated through the mapping into OSDE, Plan 210 and
                // the affiliate number.
                Assert.Equal(("OSDE", "Plan 210", "A-77"), ((string)patient["Coberturas"][0]["Financiador"]["Description"], (string)patient["PlanDescrip"], (string)patient["Coberturas"][0]["NroAfiliado"]));

                var clinicas = await api.Json(HttpMethod.Get, "api/Patient/GetPacienteClinicas?pacID=" + imported["EntRoleID"], token);
                // Other clinics may be listed, so only this test's company is picked.
                var clinica = clinicas.Single(c => (int)c["Empresa"]["EntRoleID"] == empresa);
                Assert.Equal(("77", "Plan 210"), ((string)clinica["Paciente"]["cobertura_id"], (string)clinica["MapeoCobertura"]["Planes"][0]["Description"]));
                Assert.Equal((coberturaID, empresaID), ((string)clinica["MapeoCobertura"]["EntityID"], (string)clinica["Relacion"]["EntityID"]));

                string nuevo = Dni();
                var created = await api.CreatePatient(nuevo, "Exportado");
                // The rename made through Put must reach SGH on export.
                await api.Json(HttpMethod.Put, "api/Patient/Put", token, new { EntRoleID = (int)created["EntRoleID"], Names = "Renombrada", SurNames = "Exportado" });
                var export = await api.Json(HttpMethod.Get, "api/Patient/ExportPatient?pacID=" + created["EntRoleID"], token);
                // A successful export returns the entity as contenido and no mensaje.
                Assert.Equal(((string)created["EntityID"], null), ((string)export["contenido"]["EntityID"], (string)export["mensaje"]));
                using (var db = new SqlConnection(sgh))
                    Assert.Equal("Renombrada", db.QuerySingle<string>("SELECT nombre FROM PACIENTES WHERE nro_doc = @nuevo", new { nuevo }));
                // A document absent from SGH is refused with 400.
                Assert.Equal(HttpStatusCode.BadRequest, (await api.Get("api/Patient/ImportPatient?NroDoc=1" + dni, token)).StatusCode);
            }
            finally
            {
                // Runs even when an assertion fails, setting DateTo on the company role so its
                // connection does not stay current for other tests.
                using (var db = api.Db()) db.Execute("UPDATE EntityRole SET DateTo = GETDATE() WHERE EntRoleID = @empresa", new { empresa });
            }
        }

        /// <summary>
        /// Checks the latest-declaration lookups by act type, the dental plan lookup and the
        /// Esperar echo.
        /// </summary>
        [Fact]
        public async Task LatestDeclarationsAndDentalPlanInfo()
        {
            string token = await api.UserToken();
            int id = (int)(await api.CreatePatient(Dni()))["EntRoleID"];
            // Two acts of type 10620 with different dates and one of type 10621, each linked to
            // the patient with participation type 10.
            using (var db = api.Db())
                foreach (var (act, type, date) in new[] { ("ds-old-" + id, 10620, "2024-01-01"), ("ds-new-" + id, 10620, "2024-06-01"), ("covid-" + id, 10621, "2024-03-01") })
                {
                    db.Execute("INSERT INTO Act (ActID, ActTypeID, CreationDT, LastUpdateDT, XMLData) VALUES (@act, @type, @date, @date, '<ACT><Respuesta>si</Respuesta></ACT>')", new { act, type, date });
                    db.Execute("INSERT INTO Participation (ActID, EntRoleID, ParticipationType) VALUES (@act, @id, 10)", new { act, id });
                }
            // GetLatestDS picks the later of the two 10620 acts.
            Assert.Equal("ds-new-" + id, (string)(await api.Json(HttpMethod.Get, "api/Patient/GetLatestDS?paciente=" + id, token))["ActID"]);
            Assert.Equal("covid-" + id, (string)(await api.Json(HttpMethod.Get, $"api/Patient/GetLatestByActType?paciente={id}&ActTypeID=10621", token))["ActID"]);
            var dsc = await api.Json(HttpMethod.Get, "api/Patient/GetLatestDSC?EntRolId=" + id, token);
            // The DSC date is the creation date of the 10621 act.
            Assert.Equal(new DateTime(2024, 3, 1), (DateTime)dsc["fechaCargaFormulario"]);
            // An id offset by 100000 is expected to have no declarations, which gives 400 with a
            // message.
            var none = await api.Get("api/Patient/GetLatestDSC?EntRolId=" + (id + 100000), token);
            Assert.Equal(HttpStatusCode.BadRequest, none.StatusCode);
            Assert.Contains("No se encontro ninguna declaración", await none.Content.ReadAsStringAsync());

            using (var db = api.Db())
                db.Execute("INSERT INTO InfoPlanOdontologico (Credencial, CodBeneficiario, Plano, Situacao, DataInicio) VALUES (@c, '01', 'Odonto Total', 'Ativo', '2023-01-01')", new { c = "C-" + id });
            // Plan info is matched on both credential and beneficiary code, so code 02 finds
            // nothing.
            var plan = await api.Json(HttpMethod.Get, $"api/Patient/GetPlanInfo?Credencial=C-{id}&CodBeneficiario=01", token);
            Assert.Equal(("Odonto Total", "Ativo"), ((string)plan.Single()["Plano"], (string)plan[0]["Situacao"]));
            Assert.Empty(await api.Json(HttpMethod.Get, $"api/Patient/GetPlanInfo?Credencial=C-{id}&CodBeneficiario=02", token));
            // Esperar answers with the tiempo it was given, as text.
            Assert.Equal("25", (string)await api.Json(HttpMethod.Post, "api/Patient/Esperar?tiempo=25", token));
        }

        [Fact]
        public async Task PatientsAndTheirDeclarationsAreNotGivenToAnonymousCallers()
        {
            string dni = Dni();
            int id = (int)(await api.CreatePatient(dni))["EntRoleID"];
            // Search, Crear, import by member number and both declaration lookups must all answer
            // 401 without a token.
            foreach (var (method, path) in new[] { (HttpMethod.Get, "api/Patient/Search?NroDoc=" + dni), (HttpMethod.Post, "api/Patient/Crear"), (HttpMethod.Post, "api/Socios/ImportByDocument?nroSoc=S" + dni),
                (HttpMethod.Get, $"api/Patient/GetLatestByActType?paciente={id}&ActTypeID=10621"), (HttpMethod.Get, "api/Patient/GetLatestDSC?EntRolId=" + id) })
                Assert.Equal(HttpStatusCode.Unauthorized, (await api.Send(method, path, null)).StatusCode);
        }
    }
}
