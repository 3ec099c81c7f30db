/*
 * Exercises the clinical-record HTTP endpoints end to end against live databases, through the
 * shared Api fixture of the "api" collection. Each test first makes its own signed-in user and
 * patient with Setup, and where it needs them seeds catalogue rows straight into the
 * ManualFarmaceutico, GED or main database with Dapper. It then drives the API through Call or Ok
 * and checks the returned JSON, the database rows and the deletion log files. Unique codes and
 * names let tests run repeatedly on the same databases without colliding with earlier rows.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using Newtonsoft.Json.Linq;
using Xunit;
using static PrestadoresAPI.Tests.Api;

namespace PrestadoresAPI.Tests
{
    /// <summary>Acts, SOAP notes, files and attachments, the clinical summary and the clinical catalogues.</summary>
    [Collection("api")]
    public class ClinicalRecordTests
    {
        /// <summary>
        /// Shared fixture supplying the HTTP client, database connections, user creation and
        /// tokens; xUnit injects it because of the collection attribute.
        /// </summary>
        private readonly Api api;

        public ClinicalRecordTests(Api api) { this.api = api; }

        /// <summary>A user (role 998 plus the given roles) with a token, and a new patient.</summary>
        private async Task<(string token, int patient, int user)> Setup(params int[] roles)
        {
            // A unique alias lets repeated runs create fresh users without clashing with rows left
            // by earlier runs.
            string alias = "hc" + Unique();
            string entityId = api.CreateUser(alias, "secreto1", 998, roles);
            using (var db = api.Db())
            {
                string patientEntity = Guid.NewGuid().ToString();
                // The patient gets role 10 with a '<Paciente/>' record; SCOPE_IDENTITY returns the
                // identity of the last insert in the batch, the EntityRole row, so patient is the
                // EntRoleID the endpoints take as paciente.
                int patient = db.ExecuteScalar<int>(@"INSERT INTO Entity (EntityID) VALUES (@patientEntity); INSERT INTO Person (EntityID, Names, SurNames) VALUES (@patientEntity, 'Eva', 'Sosa');
INSERT INTO EntityRole (EntityID, RoleID, ConsolidatedXML) VALUES (@patientEntity, 10, '<Paciente/>'); SELECT CAST(SCOPE_IDENTITY() AS int)", new { patientEntity });
                // The user's EntRoleID for role 998 is what the SoapNote PUT takes as usuario and
                // what later appears in Participation rows of type 998.
                int user = db.ExecuteScalar<int>("SELECT EntRoleID FROM EntityRole WHERE EntityID = @entityId AND RoleID = 998", new { entityId });
                return (await api.Token(alias, "secreto1"), patient, user);
            }
        }

        /// <summary>
        /// Returns the status, the body and the raw response, so tests can assert on failures
        /// without throwing.
        /// </summary>
        private async Task<(HttpStatusCode status, JToken body, HttpResponseMessage response)> Call(HttpMethod method, string path, string token, object body = null)
        {
            var response = await api.Send(method, path, token, body);
            string text = await response.Content.ReadAsStringAsync();
            // Parses the body as JSON only when it starts with '{', '[' or '"'; any other text,
            // such as a bare act id or plain error message, is kept as a string value, so body can
            // always be indexed or cast.
            return (response.StatusCode, text.Length > 0 && "{[\"".Contains(text[0]) ? JToken.Parse(text) : text, response);
        }

        private async Task<JToken> Ok(HttpMethod method, string path, string token, object body = null)
        {
            var (status, json, _) = await Call(method, path, token, body);
            // On a non-200 answer the message carries the path, status and body, which makes a
            // failing call readable in the test output.
            Assert.True(status == HttpStatusCode.OK, path + " answered " + status + ": " + json);
            return json;
        }

        /// <summary>A medicine in the pharmaceutical manual and a diagnosis in the CIE catalogue, with unique codes.</summary>
        private (string medicine, string problem) Catalogues(string name)
        {
            // Separate unique codes for the medicine and the diagnosis keep each test's catalogue
            // rows apart, and the name prefix makes the returned text predictable, such as "Soap
            // inhalador".
            string medicine = "M" + Unique(), problem = "P" + Unique();
            using (var manual = api.Db("ManualFarmaceutico"))
                manual.Execute("INSERT INTO Medicamento (Codigo, Nombre, PrincipioActivo, Presentacion) VALUES (@medicine, @nombre, 'salbutamol', 'aerosol 200 dosis')", new { medicine, nombre = name + " inhalador" });
            using (var db = api.Db())
                db.Execute("INSERT INTO ProblemCatalog (Clave, Descripcion) VALUES (@problem, @desc)", new { problem, desc = name + " asma bronquial" });
            return (medicine, problem);
        }

        private async Task<string> SoapNote(string token, int patient, string subjective, string medicine = null, string problem = null)
        {
            // Posts a SOAP note for the patient; Medicaments and Problems are sent as null when
            // not given, so a note can carry neither.
            var act = await Ok(HttpMethod.Post, "api/SoapNote/PostAsync?paciente=" + patient, token, new
            {
                Subjective = subjective, Objective = "Sibilancias", Assessment = "Crisis leve", Plan = "Control en 7 días",
                Medicaments = medicine == null ? null : new[] { new { codingAlfabeta = medicine, Quantity = 2, DosageInstruction = "2 disparos cada 8 h" } },
                Problems = problem == null ? null : new[] { new { Code = problem } }
            });
            // Every note made through this helper must come back as act type 10636, the type whose
            // description the paged-listing test checks.
            Assert.Equal(10636, (int)act["ActTypeID"]);
            return (string)act["ActID"];
        }

        private string PreviousVersion(string actId)
        {
            // Relation type 2 links the current act to an older copy; ordering by the related
            // act's ID makes QueryFirst return the earliest such copy when several exist.
            using (var db = api.Db())
                return db.QueryFirst<string>("SELECT r.RelatedActID FROM ActRelation r JOIN Act a ON a.ActID = r.RelatedActID WHERE r.ActID = @actId AND r.RelationTypeID = 2 ORDER BY a.ID", new { actId });
        }

        [Fact]
        public async Task SoapNotesAreWrittenReadAndUpdatedKeepingTheirPreviousVersion()
        {
            // The user gets only role 998, which is enough to write and update notes.
            var (token, patient, user) = await Setup();
            var (medicine, problem) = Catalogues("Soap");
            string actId = await SoapNote(token, patient, "Tos de tres días", medicine, problem);

            var note = await Ok(HttpMethod.Get, "api/SoapNote?actID=" + actId, token);
            Assert.Equal("Tos de tres días", (string)note["Subjective"]);
            // Reads three fields of the first medicament; the posted Quantity 2 comes back and is
            // compared as the string "2".
            Assert.Equal(new[] { "Soap inhalador", "salbutamol", "2" }, new[] { "text", "GenericName", "Quantity" }.Select(k => (string)note["Medicaments"][0][k]));
            Assert.Equal("Soap asma bronquial", (string)note["Problems"][0]["Text"]);
            Assert.Equal(medicine, (string)(await Ok(HttpMethod.Get, "api/Medicament/GetAllFromPatient?paciente=" + patient, token)).Single()["codingAlfabeta"]);
            Assert.Equal(problem, (string)(await Ok(HttpMethod.Get, "api/Problem/GetByAct?ActID=" + actId, token)).Single()["Code"]);

            // The update replaces the medicament with a free-text one and marks the diagnosis
            // inactive by sending the same code with Active false.
            await Ok(HttpMethod.Put, $"api/SoapNote/PutAsync?actID={actId}&paciente={patient}&usuario={user}", token,
                new { Subjective = "Tos que mejora", Medicaments = new[] { new { GenericName = "paracetamol", Quantity = 1 } }, Problems = new[] { new { Code = problem, Active = false } } });
            note = await Ok(HttpMethod.Get, "api/SoapNote?actID=" + actId, token);
            Assert.Equal("Tos que mejora", (string)note["Subjective"]);
            Assert.Equal("paracetamol", (string)note["Medicaments"].Single()["GenericName"]);
            Assert.False((bool)note["Problems"].Single()["Active"]);
            // A PUT that omits Medicaments must leave the stored medicament list as it was, so a
            // single entry remains.
            await Ok(HttpMethod.Put, $"api/SoapNote/PutAsync?actID={actId}&paciente={patient}&usuario={user}", token, new { Subjective = "Tos que mejora" });
            Assert.Single((await Ok(HttpMethod.Get, "api/SoapNote?actID=" + actId, token))["Medicaments"]);

            // After the update the note's ActID is unchanged, and its earlier content lives in a
            // separate act linked by relation type 2.
            string previous = PreviousVersion(actId);
            // Acts/Get on the older id returns that version's own XML, still holding the first
            // Subjective text.
            Assert.Equal("Tos de tres días", (string)(await Ok(HttpMethod.Get, "api/Acts/Get?actID=" + previous, token))["XMLData"]["ACT"]["Subjective"]);
            // GetDS on the older id is expected to yield the current content, not the stored copy.
            var last = await Ok(HttpMethod.Get, "api/Acts/GetDS?actID=" + previous, token);
            Assert.Equal("Tos que mejora", (string)last["Content"]["ACT"]["Subjective"]);
            // GetAll for the patient lists only the current note, not its stored older version.
            Assert.Equal(actId, (string)(await Ok(HttpMethod.Get, "api/SoapNote/GetAll?paciente=" + patient, token)).Single()["ActID"]);
        }

        [Fact]
        public async Task SoapNotesAreWrittenByTheSignedInUserOnly()
        {
            var (token, patient, user) = await Setup();
            string actId = await SoapNote(token, patient, "Cefalea");
            // The usuario parameter points at another EntRoleID, yet the author participation must
            // still be the signed-in user's, so the query string cannot change who wrote the note.
            await Ok(HttpMethod.Put, $"api/SoapNote/PutAsync?actID={actId}&paciente={patient}&usuario={user + 1}", token, new { Subjective = "Cefalea leve" });
            using (var db = api.Db())
                Assert.Equal(user, db.QuerySingle<int>("SELECT EntRoleID FROM Participation WHERE ActID = @actId AND ParticipationType = 998", new { actId }));
            string alias = Unique("web");
            // A user holding only role 999 must be refused with 401 when writing a note.
            api.CreateUser(alias, "clave1", 999);
            Assert.Equal(HttpStatusCode.Unauthorized, (await Call(HttpMethod.Post, "api/SoapNote/PostAsync?paciente=" + patient, await api.Token(alias, "clave1"), new { Subjective = "x" })).status);
        }

        [Fact]
        public async Task ActsArePostedAgainstTheirSchemaListedPagedAndShownAsADocumentTree()
        {
            // Role 403 is needed later for GetAvailableActs, once act types are granted to it.
            var (token, patient, user) = await Setup(403);
            string Xml(string text) => $"<ACT><Subjective>{text}</Subjective></ACT>";
            // Builds a type-10636 act dated in March 2024 on the given day, with the patient as
            // participation type 10 and the user as type 998.
            object NewAct(string xml, int day) => new
            {
                ActTypeID = 10636, DateFrom = new DateTime(2024, 3, day), XMLData = xml,
                Participations = new[] { new { EntRoleID = patient, ParticipationType = 10 }, new { EntRoleID = user, ParticipationType = 998 } }
            };
            Assert.Equal(HttpStatusCode.Unauthorized, (await Call(HttpMethod.Post, "api/Acts/PostAsync", null, NewAct(Xml("Anónimo"), 1))).status);
            // Posts three acts for days 1, 2 and 3; each answer body is the new ActID as a string.
            var ids = new[] { 1, 2, 3 }.Select(day => (string)(Call(HttpMethod.Post, "api/Acts/PostAsync", token, NewAct(Xml("Día " + day), day)).Result.body)).ToList();
            // An element the note schema does not allow is rejected with 400, and the message
            // names the schema file.
            var (status, error, _) = await Call(HttpMethod.Post, "api/Acts/PostAsync", token, NewAct("<ACT><Diagnostico>x</Diagnostico></ACT>", 4));
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Contains("TeleConsulta_Seguimiento_V1.xsd", (string)error);

            var all = await Ok(HttpMethod.Get, $"api/Acts/GetAll?paciente={patient}&actTypeIDs=10636", token);
            // GetAll returns the acts in reverse posting order, which here is also newest DateFrom
            // first.
            Assert.Equal(ids.AsEnumerable().Reverse(), all.Select(a => (string)a["ActID"]));
            // Propio is true because the listing user wrote the act.
            Assert.True((bool)all[0]["Propio"]);
            Assert.Equal("Teleconsulta: nota de seguimiento", (string)all[0]["ActTypeDesc"]);
            Assert.Empty(await Ok(HttpMethod.Get, $"api/Acts/GetAll?paciente={patient}&actTypeIDs=3", token));
            // With three acts, newest first and two per page, page 1 holds ids[2] and ids[1], so
            // page 2 holds only ids[0].
            var page = await Ok(HttpMethod.Get, $"api/Acts/GetAllPaginated?paciente={patient}&page=2&pageSize=2", token);
            Assert.Equal(3, (int)page["Total"]);
            Assert.Equal(ids[0], (string)page["Items"].Single()["ActID"]);

            // The attachment goes under the newest act, ids[2], which is why it appears on the
            // first item of the document tree.
            var upload = new
            {
                ActParentID = ids[2],
                Attachments = new[] { new { FileName = "placa.png", ContentType = "image/png", Data = Convert.ToBase64String(new byte[] { 1, 2, 3 }) } },
                Participations = new[] { new { EntRoleID = patient, ParticipationType = 10 } }
            };
            Assert.Equal(HttpStatusCode.Unauthorized, (await Call(HttpMethod.Post, "api/Attachments/Upload", null, upload)).status);
            await Ok(HttpMethod.Post, "api/Attachments/Upload", token, upload);
            // The tree still totals three, so the attachment hangs under its parent rather than
            // counting as a top-level item.
            var tree = await Ok(HttpMethod.Get, $"api/Acts/GetDocumentTreePaginated?paciente={patient}&pageSize=10", token);
            Assert.Equal(3, (int)tree["Total"]);
            var attachment = tree["Items"][0]["Adjuntos"].Single();
            // Attachments are stored as act type 3, the same type Files/Create uses in the file
            // test.
            Assert.Equal(3, (int)attachment["ActTypeID"]);
            Assert.Equal("AQID", (string)(await Ok(HttpMethod.Get, "api/Files/Get?actId=" + (string)attachment["ActID"], token))["Data"]);
            // An unknown parent act is refused with 400 even when the attachment list is empty.
            Assert.Equal(HttpStatusCode.BadRequest, (await Call(HttpMethod.Post, "api/Attachments/Upload", token, new { ActParentID = "no-existe", Attachments = new object[0] })).status);

            // Grants act types 134 and 3 to role 403 only where no such row exists, so repeated
            // runs never add duplicates.
            using (var db = api.Db())
                db.Execute("INSERT INTO ActTypeRole (ActTypeID, RoleID) SELECT 134, 403 WHERE NOT EXISTS (SELECT 1 FROM ActTypeRole WHERE ActTypeID = 134 AND RoleID = 403);"
                    + " INSERT INTO ActTypeRole (ActTypeID, RoleID) SELECT 3, 403 WHERE NOT EXISTS (SELECT 1 FROM ActTypeRole WHERE ActTypeID = 3 AND RoleID = 403)");
            var available = await Ok(HttpMethod.Get, "api/Acts/GetAvailableActs", token);
            // Of all labels returned, only these two are compared, and they must appear in this
            // order.
            Assert.Equal(new[] { "Constancia", "Remisión" }, available.Select(a => (string)a["Label"]).Where(l => l == "Constancia" || l == "Remisión"));
            // A fresh user without role 403 sees no available acts.
            Assert.Empty(await Ok(HttpMethod.Get, "api/Acts/GetAvailableActs", (await Setup()).token));
        }

        [Fact]
        public async Task DeletingAnActNeedsThePermissionAndTakesItsDataVersionsAndALogLine()
        {
            // Role 1 is what allows deletion; the second user made below lacks it.
            var (token, patient, user) = await Setup(1);
            var (medicine, problem) = Catalogues("Borrar");
            string actId = await SoapNote(token, patient, "Control", medicine, problem);
            // The update creates the older version that the deletion must also remove.
            await Ok(HttpMethod.Put, $"api/SoapNote/PutAsync?actID={actId}&paciente={patient}&usuario={user}", token,
                new { Subjective = "Control 2", Medicaments = new[] { new { codingAlfabeta = medicine } }, Problems = new[] { new { Code = problem } } });
            string previous = PreviousVersion(actId);

            var (other, _, _) = await Setup();
            // The user without the permission gets 403, and the act is confirmed to still exist
            // afterwards.
            Assert.Equal(HttpStatusCode.Forbidden, (await Call(HttpMethod.Post, "api/Acts/Delete?actID=" + actId, other)).status);
            Assert.NotNull((await Ok(HttpMethod.Get, "api/Acts/Get?actID=" + actId, token))["ActID"]);

            // Built by hand so it can carry X-Correlation-ID, which the deletion log records as
            // TraceId and the test later searches for.
            var request = new HttpRequestMessage(HttpMethod.Post, "api/Acts/Delete?actID=" + actId);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            request.Headers.Add("X-Correlation-ID", "borrado-" + actId);
            var result = JObject.Parse(await (await api.Http.SendAsync(request)).Content.ReadAsStringAsync());
            Assert.True((bool)result["success"]);
            using (var db = api.Db())
            {
                // Both the current act and its older version must be gone.
                Assert.Equal(0, db.ExecuteScalar<int>("SELECT COUNT(1) FROM Act WHERE ActID IN (@actId, @previous)", new { actId, previous }));
                // Problems, medicaments and participations of the act are summed, and all three
                // must have been removed.
                Assert.Equal(0, db.ExecuteScalar<int>("SELECT (SELECT COUNT(1) FROM ActProblem WHERE ActID = @actId) + (SELECT COUNT(1) FROM ActMedicament WHERE ActID = @actId) + (SELECT COUNT(1) FROM Participation WHERE ActID = @actId)", new { actId }));
            }
            // Deleting the act again still answers 200, but success must not be true; the nullable
            // cast also accepts a missing success field.
            Assert.NotEqual(true, (bool?)(await Ok(HttpMethod.Post, "api/Acts/Delete?actID=" + actId, token))["success"]);

            // Reads every deletion log file with FileShare.ReadWrite, so files the running server
            // still holds open for writing can be read.
            string logs = string.Concat(Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "Logs", "ActDeletion"))
                .Select(f => { using (var r = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) return r.ReadToEnd(); }));
            var lines = logs.Split('\n').Where(l => l.Contains("TraceId=borrado-" + actId)).ToList();
            // The removal line reports one problem, one medication and one version, matching what
            // this test created.
            Assert.Contains(lines, l => l.Contains("Event=DeletionDataRemoved") && l.Contains("Problems=1, Medications=1, Versions=1, ActRemoved=True"));
            Assert.Contains(lines, l => l.Contains("Event=DeletionRequestCompleted") && l.Contains("Success=True"));
        }

        [Fact]
        public async Task FilesAreCreatedAndReadFromTblFilesOrFromGED()
        {
            var (token, patient, user) = await Setup();
            byte[] content = Encoding.UTF8.GetBytes("informe de laboratorio");
            // Creates a file act for the patient from base64 content; the act is then found by
            // listing act type 3.
            await Ok(HttpMethod.Post, "api/Files/Create", token, new
            {
                FileCategory = 1, Usuario = "hc", File = new { FileName = "informe.pdf", ContentType = "application/pdf", FileDesc = "Laboratorio", Data = Convert.ToBase64String(content) },
                Participations = new[] { new { EntRoleID = patient, ParticipationType = 10 } }
            });
            string actId = (string)(await Ok(HttpMethod.Get, $"api/Acts/GetAll?paciente={patient}&actTypeIDs=3", token)).Single()["ActID"];
            var file = await Ok(HttpMethod.Get, "api/Files/Get?actId=" + actId, token);
            Assert.Equal(new[] { "informe.pdf", "Laboratorio", "application/pdf" }, new[] { "FileName", "FileDesc", "ContentType" }.Select(k => (string)file[k]));
            // The bytes read back must equal the UTF-8 bytes that were sent.
            Assert.Equal(content, Convert.FromBase64String((string)file["Data"]));

            // A random document number links a GED image row to the tblFiles row through
            // ExternalId.
            int documento = new Random().Next(100000, 999999);
            string gedActId = Guid.NewGuid().ToString();
            using (var ged = api.Db("GED"))
                ged.Execute("INSERT INTO GED_DocumentoImagem (id_Documento, im_DocumentoImagem) VALUES (@documento, @imagen)", new { documento, imagen = new byte[] { 9, 8, 7 } });
            using (var db = api.Db())
            {
                // The tblFiles row holds no data, only ExternalId, so the read must fetch the
                // bytes from GED.
                int dbid = db.ExecuteScalar<int>("INSERT INTO tblFiles (FileName, ContentType, ExternalId) OUTPUT INSERTED.id VALUES ('constancia.pdf', 'application/pdf', @documento)", new { documento });
                // The type-134 act's XML names the tblFiles row by DBID, which is how Files/Get
                // finds the file for this act.
                db.Execute("INSERT INTO Act (ActID, ActTypeID, ActMood, CreationDT, LastUpdateDT, XMLData) VALUES (@gedActId, 134, 10, GETDATE(), GETDATE(), @xml)",
                    new { gedActId, xml = $"<ACT><Files><File><FileName>constancia.pdf</FileName><DBID>{dbid}</DBID></File></Files></ACT>" });
            }
            // The returned Data must be the base64 form of the image bytes stored in GED.
            Assert.Equal("CQgH", (string)(await Ok(HttpMethod.Get, "api/Files/Get?actId=" + gedActId, token))["Data"]);

            string note = await SoapNote(token, patient, "No es un archivo");
            // Asking Files/Get for a SOAP note, which holds no file, answers 500.
            Assert.Equal(HttpStatusCode.InternalServerError, (await Call(HttpMethod.Get, "api/Files/Get?actId=" + note, token)).status);
        }

        [Fact]
        public async Task TheClinicalSummaryNeedsTheClinicalRecordPermissionAndMapsTheNotesThroughTheirSchema()
        {
            // Role 403 is what the clinical summary checks; the second user made below lacks it
            // and is refused.
            var (token, patient, user) = await Setup(403);
            var (medicine, problem) = Catalogues("Resumen");
            await SoapNote(token, patient, "Disnea", medicine, problem);

            var (forbidden, _, _) = await Setup();
            var (status, error, _) = await Call(HttpMethod.Get, "api/ClinicalSummary?patientEntRoleId=" + patient, forbidden);
            Assert.Equal(HttpStatusCode.Forbidden, status);
            // Errors carry an errorCode field naming the reason for refusal.
            Assert.Equal("SUMMARY_FORBIDDEN", (string)error["errorCode"]);
            Assert.Equal("SUMMARY_PATIENT_NOT_FOUND", (string)(await Call(HttpMethod.Get, "api/ClinicalSummary?patientEntRoleId=99999999", token)).body["errorCode"]);
            Assert.Equal("SUMMARY_INVALID_DATE_RANGE", (string)(await Call(HttpMethod.Get, $"api/ClinicalSummary?patientEntRoleId={patient}&dateFrom=2024-05-02&dateTo=2024-05-01", token)).body["errorCode"]);
            // A dateTo far before the note's creation leaves Entries empty, yet still answers 200.
            Assert.Empty((await Ok(HttpMethod.Get, $"api/ClinicalSummary?patientEntRoleId={patient}&dateTo=2000-01-01", token))["Entries"]);

            var request = new HttpRequestMessage(HttpMethod.Get, "api/ClinicalSummary?patientEntRoleId=" + patient);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            request.Headers.Add("X-Correlation-ID", "resumen-1");
            var response = await api.Http.SendAsync(request);
            // The correlation id sent in the request is echoed back in the response header.
            Assert.Equal("resumen-1", response.Headers.GetValues("X-Correlation-ID").Single());
            var summary = JObject.Parse(await response.Content.ReadAsStringAsync());
            var items = summary["Entries"].Single()["Items"];
            // The note's Subjective is shown under the label "Motivo de consulta", taken from the
            // note's schema mapping.
            Assert.Equal(new[] { "Motivo de consulta", "Disnea" }, new[] { (string)items[0]["Label"], (string)items[0]["Value"] });
            // Relevants come from the note's problems and Medications from its medicaments.
            Assert.Equal("Resumen asma bronquial", (string)summary["Relevants"].Single()["Text"]);
            Assert.Equal("Resumen inhalador", (string)summary["Medications"].Single()["text"]);
        }

        [Fact]
        public async Task TheClinicalSummaryListsEachProblemByItsLatestRecord()
        {
            var (token, patient, user) = await Setup(403);
            var (_, problem) = Catalogues("Alta");
            string actId = await SoapNote(token, patient, "Disnea", null, problem);
            // A second note carries a problem given only by Text, with no catalogue code.
            await Ok(HttpMethod.Post, "api/SoapNote/PostAsync?paciente=" + patient, token, new { Subjective = "Dolor", Problems = new[] { new { Text = "Gastritis" } } });
            // An inactive record of the same diagnosis, dated one minute later, becomes the latest
            // record for that code, so the summary must drop the active one and list only
            // Gastritis.
            using (var db = api.Db())   // a later record of the diagnosis, inactive
                db.Execute("INSERT INTO ActProblem (EntityID, ActID, PatientEntRoleID, Code, Text, Active, CreationDT) VALUES (@id, @actId, @patient, @problem, 'Alta', 0, DATEADD(MINUTE, 1, GETDATE()))",
                    new { id = Guid.NewGuid().ToString(), actId, patient, problem });
            Assert.Equal(new[] { "Gastritis" }, (await Ok(HttpMethod.Get, "api/ClinicalSummary?patientEntRoleId=" + patient, token))["Relevants"].Select(p => (string)p["Text"]));
        }

        [Fact]
        public async Task TheCataloguesAreSearchedAndPaged()
        {
            var (token, patient, user) = await Setup();
            string name = Unique();
            using (var manual = api.Db("ManualFarmaceutico"))
            {
                // A random base id for Via and Forma rows; the second Via uses id + 1.
                int id = new Random().Next(1000, 1000000);
                // Three medicines: A has both a Forma and a Via, B has neither, and C shares
                // neither the name nor the active ingredient, so searches by name or ingredient
                // match only A and B.
                manual.Execute(@"INSERT INTO Via (ID, Descripcion, Alfabeta) VALUES (@id, @oral, 1), (@id + 1, @propia, 0);
INSERT INTO Forma (ID, Descripcion, Alfabeta) VALUES (@id, @comp, 1);
INSERT INTO Medicamento (Codigo, Nombre, PrincipioActivo, IDForma, IDVia) VALUES (@a, @n1, @pa, @id, @id), (@b, @n2, @pa, NULL, NULL), (@c, 'Otro', 'otra droga', NULL, NULL)",
                    new { id, oral = "Oral " + name, propia = "Propia " + name, comp = "Comprimido " + name, a = "A" + name, b = "B" + name, c = "C" + name, n1 = name + " 500", n2 = name + " 1 g", pa = "droga" + name });
            }
            // Via and Forma lists are fetched without a token; Via/GetAll must include the route
            // with Alfabeta 1 and leave out the one with Alfabeta 0.
            var vias = (await Ok(HttpMethod.Get, "api/Via/GetAll", null)).Select(v => (string)v["Descripcion"]).ToList();
            Assert.Contains("Oral " + name, vias);
            Assert.DoesNotContain("Propia " + name, vias);
            Assert.Contains("Comprimido " + name, (await Ok(HttpMethod.Get, "api/Forma/GetAll", null)).Select(f => (string)f["Descripcion"]));

            var search = await Ok(HttpMethod.Get, $"api/Medicament/Search?start=1&limit=1&desc={name}", token);
            // Total counts both name matches even though limit is 1 and only one item is returned.
            Assert.Equal(2, (int)search["Total"]);
            Assert.Equal(name + " 500", (string)search["Items"].Single()["Nombre"]);
            var byDrug = await Ok(HttpMethod.Get, $"api/Medicament/SearchPrincipioActivo?start=0&limit=10&desc=droga{name}", token);
            // Reversed, the Via list reads the oral route first and then null, because medicine B
            // has no route.
            Assert.Equal(new[] { "Oral " + name, null }, byDrug["Items"].Select(m => (string)m["Via"]).Reverse());
            // At least the three medicines inserted above exist, and other runs may add more, so
            // only a lower bound is checked.
            Assert.True((int)(await Ok(HttpMethod.Get, "api/Medicament/GetAll?start=0&limit=2", token))["Total"] >= 3);

            using (var db = api.Db())
                db.Execute("INSERT INTO ProblemCatalog (Clave, Descripcion) VALUES (@c1, @d), (@c2, 'Hipertensión')", new { c1 = "X" + name, c2 = "Y" + name, d = "Fiebre " + name });
            // The lowercase search text still finds the description beginning "Fiebre".
            Assert.Equal("X" + name, (string)(await Ok(HttpMethod.Get, $"api/Problem/GetAll?start=0&limit=5&desc=fiebre {name}", token))["Items"].Single()["Clave"]);
            // Repeated claves keys are bound as a list; the unknown key Z matches nothing, leaving
            // two results.
            Assert.Equal(2, (await Ok(HttpMethod.Get, $"api/Problem/GetByCECode?claves=X{name}&claves=Y{name}&claves=Z", token)).Count());

            var indicacion = await Ok(HttpMethod.Post, "api/Indicacion/Post", token, new { CodItem = "A" + name, Descripcion = "Tomar con agua" });
            Assert.True((int)indicacion["ID"] > 0);
            Assert.Equal("Tomar con agua", (string)(await Ok(HttpMethod.Get, $"api/Indicacion/GetAll?start=0&limit=5&cod_item=A{name}", token))["Items"].Single()["Descripcion"]);
            // An indication without Descripcion is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await Call(HttpMethod.Post, "api/Indicacion/Post", token, new { CodItem = "A" + name })).status);

            using (var db = api.Db())
            {
                string entity = Guid.NewGuid().ToString();
                // A coverage role 600 whose XML sets a maximum of 3 medicines per prescription.
                int cobertura = db.ExecuteScalar<int>("INSERT INTO Entity (EntityID) VALUES (@entity); INSERT INTO EntityRole (EntityID, RoleID, ConsolidatedXML) VALUES (@entity, 600, '<Cobertura><DENOMINACION>OS</DENOMINACION><CantMaxMedicamentosReceta>3</CantMaxMedicamentosReceta></Cobertura>'); SELECT CAST(SCOPE_IDENTITY() AS int)", new { entity });
                // A second coverage role on the same entity with no maximum in its XML.
                int sinMaximo = db.ExecuteScalar<int>("INSERT INTO EntityRole (EntityID, RoleID, ConsolidatedXML) VALUES (@entity, 600, '<Cobertura><DENOMINACION>OS 2</DENOMINACION></Cobertura>'); SELECT CAST(SCOPE_IDENTITY() AS int)", new { entity });
                Assert.Equal(3, (int)await Ok(HttpMethod.Get, "api/Medicament/GetMaximoMedicamentosByCobertura?CoberturaID=" + cobertura, token));
                // Without the maximum element the endpoint answers 100.
                Assert.Equal(100, (int)await Ok(HttpMethod.Get, "api/Medicament/GetMaximoMedicamentosByCobertura?CoberturaID=" + sinMaximo, token));
            }
        }
    }
}
