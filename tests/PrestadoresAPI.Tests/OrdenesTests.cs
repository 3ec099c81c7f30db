/*
 * Exercises the medical orders endpoints: generic and laboratory orders, PDF prescriptions, the V2
 * e-prescription flow, mailing and Farmalink submission. Each test first calls Setup, which
 * creates a patient, a prescriber role, a site role and a parent consultation act straight in the
 * database. The test then drives the HTTP API through the shared Api fixture. It checks both the
 * replies and what the API sent out, read back through api.Received or through the mail inbox
 * under api.Services. The parent act's diagnosis and medicine rows are what later prescriptions
 * copy into their outbound payloads.
 */
using System;
using System.IO;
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
    /// <summary>Medical orders and prescriptions (PDF, e-prescription API, Farmalink, mail).</summary>
    [Collection("api")]
    public class OrdenesTests
    {
        /// <summary>
        /// Fixture through which every test reaches the HTTP client, the database and the helpers
        /// for tokens, patients, roles and received outbound requests.
        /// </summary>
        private readonly Api api;

        /// <summary>
        /// xUnit supplies the fixture of the "api" collection here, so all classes in that
        /// collection share one Api instance and do not run in parallel with each other.
        /// </summary>
        public OrdenesTests(Api api) { this.api = api; }

        /// <summary>A token, a patient with a coverage and mail, a prescriber, a CABA site and a consultation act with a diagnosis and a medicine.</summary>
        private async Task<(string token, int patient, string email, int agendable, int sede, string parentAct)> Setup()
        {
            // The patient's mail address returned at the end is built from this document number,
            // so tests can later look up the patient's inbox.
            string dni = Dni();
            var patient = await api.CreatePatient(dni);
            // The prescriber carries registration number MN123, which the V2 test expects in
            // Prestador.MatriculaNro of the outbound prescription.
            int agendable = api.CreateRole(200, "<Agendable><Tipo_Matricula>1</Tipo_Matricula><Nro_Matricula>MN123</Nro_Matricula></Agendable>", "Laura");
            // The site's CABA locality is what the Farmalink test later expects in the outbound
            // path.
            int sede = api.CreateRole(994, "<Sede><Description>Sede Centro</Description><Domicilio><Direccion>Av. 1</Direccion><Localidad>CABA</Localidad></Domicilio></Sede>");
            // A fresh GUID per call keeps each test's parent act and its medicine row apart in the
            // shared database.
            string parentAct = Guid.NewGuid().ToString();
            // The assessment text Asma becomes the "Diag:" observation of V2 prescriptions. The
            // ActMedicament row reuses the act's GUID as its EntityID, so passing parentAct as a
            // medication ID selects this Salbutamol row with code A1.
            using (var db = api.Db())
                db.Execute(@"INSERT INTO Act (ActID, ActTypeID, XMLData) VALUES (@parentAct, 10636, '<ACT><ASSESMENT><AssesmentObs>Asma</AssesmentObs></ASSESMENT></ACT>');
INSERT INTO ActMedicament (EntityID, ActID, PatientEntRoleID, CodingAlfabeta, Text, ReasonCodeText) VALUES (@parentAct, @parentAct, @p, 'A1', 'Salbutamol', 'Asma')",
                    new { parentAct, p = (int)patient["EntRoleID"] });
            // Every test deconstructs this tuple in this order, discarding with _ the parts it
            // does not use.
            return (await api.UserToken(), (int)patient["EntRoleID"], dni + "@paciente.local", agendable, sede, parentAct);
        }

        /// <summary>
        /// POSTs the optional body with the given token and returns the reply already parsed by
        /// api.Json.
        /// </summary>
        private async Task<JToken> Post(string path, string token, object body = null) => await api.Json(HttpMethod.Post, path, token, body);

        /// <summary>Resultado.estado (OK = 0, which the API leaves out).</summary>
        private static int Estado(JToken res) => (int?)res["estado"] ?? 0;

        /// <summary>
        /// Follows one generic order from creation to deletion, with a PDF prescription in between
        /// to check the barcode, the path lookup and the history filter.
        /// </summary>
        [Fact]
        public async Task OrdersArePrintedNumberedCheckedAndDeleted()
        {
            var (token, patient, _, agendable, sede, parentAct) = await Setup();
            var generica = new { PacienteID = patient, AgendableID = agendable, Observacion = "En ayunas", Practicas = new[] { new { ServiceID = 1, Name = "Hemograma" } } };
            // The same request without a token must be refused with 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await api.Send(HttpMethod.Post, $"api/Ordenes/PostGenericOrder?parentActID={parentAct}", null, generica)).StatusCode);
            var orden = await Post($"api/Ordenes/PostGenericOrder?parentActID={parentAct}", token, generica);
            string nro = (string)orden["NroOrden"];
            // Order numbers are 13 digits with the fixed prefix 9209.
            Assert.Matches("^9209[0-9]{9}$", nro);
            // The last digit is a check digit over the first twelve, weighted 1,3,1,3,... by
            // position. If the weighted sum is 87 the expected digit is (10 - 7) % 10 = 3; a sum
            // of 90 gives (10 - 0) % 10 = 0.
            int suma = nro.Take(12).Select((c, i) => (c - '0') * (i % 2 == 0 ? 1 : 3)).Sum();
            Assert.Equal((10 - suma % 10) % 10, nro[12] - '0');
            // The PDF is expected as a file in a pdf folder under the current directory, named by
            // the returned PDFPath. The path is kept to prove later that deletion removes the
            // file.
            string pdf = Path.Combine(Environment.CurrentDirectory, "pdf", (string)orden["PDFPath"]);
            // A PDF file begins with the %PDF header.
            Assert.StartsWith("%PDF", File.ReadAllText(pdf).Substring(0, 4));

            var receta = await Post($"api/Ordenes/PostReceta?parentActID={parentAct}", token,
                new { PacienteID = patient, AgendableID = agendable, Medicamentos = new[] { new { TradeName = "Aerotina", GenericName = "salbutamol", Quantity = 2 } } });
            // The barcode comes as a data URI, so the prefix is stripped before the base64 payload
            // is decoded.
            var jpeg = Convert.FromBase64String(((string)receta["Barcode64"]).Replace("data:image/jpeg;base64,", ""));
            // FF D8 is the JPEG start-of-image marker.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2));
            string recetaAct = (string)receta["ActID"];
            // GetPDFPath answers with the bare path string, which must equal the one from the
            // create reply.
            Assert.Equal((string)receta["PDFPath"], (string)await api.Json(HttpMethod.Get, "api/Ordenes/GetPDFPath?actID=" + recetaAct, token));
            // Filtering by type Receta returns only the prescription act, not the generic order
            // made under the same parent.
            var historia = await api.Json(HttpMethod.Get, $"api/Ordenes/GetOrderHistory?actID={recetaAct}&tiposOrdenes=Receta", token);
            Assert.Equal(new[] { recetaAct }, historia.Select(o => (string)o["ActID"]));
            // The analysis catalogue is readable without a token.
            Assert.Contains(await api.Json(HttpMethod.Get, "api/Ordenes/GetAnalisis", null), a => (string)a["Descripcion"] == "Glucemia");

            // Vigencia: ActExpirationDateInDays (30) desde la creación; vencida sólo se muestra con skipValidation.
            Assert.Equal(30, (int)await api.Json(HttpMethod.Get, "api/Ordenes/GetConfiguratedExpirationDate", token));
            // The order is looked up by its number instead of its ActID, with fromExternal=true
            // and no token.
            var check = await api.Json(HttpMethod.Get, "api/Ordenes/GetOrderParticipationData?actID=" + nro + "&fromExternal=true", null);
            Assert.True((bool)check["Vigente"]);
            Assert.Equal(parentAct, (string)check["ParentActID"]);
            // Expiry is the creation date plus 30 days, compared to three decimal places of a day.
            Assert.Equal(30, ((DateTime)check["FechaVencimiento"] - (DateTime)check["Fecha"]).TotalDays, 3);
            // Moving the creation date back 31 days leaves the order one day past its 30-day
            // validity.
            using (var db = api.Db()) db.Execute("UPDATE Act SET CreationDT = DATEADD(day, -31, GETDATE()) WHERE ActID = @a", new { a = (string)orden["ActID"] });
            // Without skipValidation an expired order is refused with a non-success status.
            Assert.False((await api.Get("api/Ordenes/GetOrderParticipationData?actID=" + orden["ActID"], null)).IsSuccessStatusCode);
            var vencida = await api.Json(HttpMethod.Get, $"api/Ordenes/GetOrderParticipationData?actID={orden["ActID"]}&skipValidation=true", null);
            // With skipValidation the data comes back; a missing Vigente counts as false.
            Assert.False((bool?)vencida["Vigente"] ?? false);

            // Deletion must remove both the PDF file and the act, so GetPDFPath fails afterwards.
            Assert.Equal(HttpStatusCode.OK, (await api.Send(HttpMethod.Delete, "api/Ordenes/DeleteOrder?actID=" + orden["ActID"], token)).StatusCode);
            Assert.False(File.Exists(pdf));
            Assert.False((await api.Get("api/Ordenes/GetPDFPath?actID=" + orden["ActID"], token)).IsSuccessStatusCode);
        }

        /// <summary>
        /// The V2 prescription goes through the service captured under recetas, then is resent to
        /// the patient, and catalogue medicines are sent separately.
        /// </summary>
        [Fact]
        public async Task V2PrescriptionsComeFromTheEPrescriptionApi()
        {
            var (token, patient, email, agendable, sede, parentAct) = await Setup();
            // The prescriptions app token must be present and non-empty.
            Assert.False(string.IsNullOrEmpty((string)(await api.Json(HttpMethod.Get, "api/Ordenes/GetRecetasAppToken", token))["Token"]));
            var receta = await Post($"api/Ordenes/PostRecetaV2Async?parentActID={parentAct}&sedeId={sede}", token,
                new { PacienteID = patient, AgendableID = agendable, PacienteExterno = new { Plan = "Plan 210" }, Medicamentos = new[] { new { TradeName = "Aerotina", GenericName = "salbutamol", Quantity = 1 } } });
                        // The V2 PDF comes back base64-encoded in the body, not as a file under
                        // the pdf folder.
                        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String((string)receta["Base64Pdf"])));
            // api.Received gives the request seen by the recetas service; its body is JSON text,
            // parsed here.
            var sent = JObject.Parse((string)(await api.Received("recetas"))["body"]);
            // The observation is "Diag: " plus the parent act's assessment written in Setup.
            Assert.Equal("Diag: Asma", (string)sent["Observacion"]);
            Assert.Equal("MN123", (string)sent["Prestador"]["MatriculaNro"]);
            // The file name comes from the order number: order N gives Prescription_N.pdf.
            Assert.Equal("Prescription_" + receta["NroOrden"] + ".pdf", (string)receta["PDFPath"]);

            // The body carries no mail address, so the address checked below has to come from the
            // act's patient.
            var res = await Post("api/Ordenes/SendPrescriptionToPatientV2", token, new { ActID = receta["ActID"], SedeERID = sede, FileNames = new[] { "x.pdf" }, Medicamentos = new[] { new { TradeName = "Aerotina", Quantity = 1 } } });
            Assert.Equal(0, Estado(res));
            Assert.Equal(email, (string)JObject.Parse((string)(await api.Received("recetas"))["body"])["PacienteEmail"]);

            // The first EntityID is Setup's ActMedicament row; the second matches no row, yet the
            // call still returns estado 0.
            res = await Post("api/Ordenes/SendRecetaElectronicaAsync", token, new { actID = parentAct, Medications = new[] { new { EntityID = parentAct, Quantity = 1 }, new { EntityID = "fuera-del-catalogo", Quantity = 1 } } });
            Assert.Equal(0, Estado(res));
            // codingAlfabeta A1 is read from the stored medicine row, since the request only gave
            // an EntityID.
            Assert.Equal("A1", (string)JObject.Parse((string)(await api.Received("recetas"))["body"])["Medications"][0]["codingAlfabeta"]);
            // An empty medicament list gets a "No hay medicamentos" message instead of a send.
            res = await Post("api/Ordenes/SendRecetaElectronicaAPI", token, new { ActID = parentAct, EntRoleSede = sede, Medicaments = new string[0] });
            Assert.Contains("No hay medicamentos", res.ToString());
        }

        /// <summary>
        /// A SOAP note created through the API serves as parent act, and its Assessment becomes the
        /// prescription's diagnosis.
        /// </summary>
        [Fact]
        public async Task AV2PrescriptionCarriesTheDiagnosisOfASoapNote()
        {
            var (token, patient, _, agendable, sede, _) = await Setup();
            // The note's ActID is passed as parentActID in place of Setup's act.
            var nota = await Post("api/SoapNote/PostAsync?paciente=" + patient, token, new { Assessment = "Bronquitis" });
            await Post($"api/Ordenes/PostRecetaV2Async?parentActID={nota["ActID"]}&sedeId={sede}", token,
                new { PacienteID = patient, AgendableID = agendable, PacienteExterno = new { Plan = "Plan 210" }, Medicamentos = new[] { new { TradeName = "Aerotina", Quantity = 1 } } });
            Assert.Equal("Diag: Bronquitis", (string)JObject.Parse((string)(await api.Received("recetas"))["body"])["Observacion"]);
        }

        /// <summary>
        /// Uses a prescriber and site made by anonymous self-registration instead of Setup's roles,
        /// and checks that the prescriber's full name reaches the service.
        /// </summary>
        [Fact]
        public async Task APrescriptionRegistersForAPrescriberAndASiteSetUpThroughTheApi()
        {
            var (token, patient, _, _, _, parentAct) = await Setup();
            string alias = Unique("rx");
            // Registration needs no token and returns the new prescriber's EntityID.
            string medico = (string)(await Post("api/Account/RegisterAgendable", null, new { Usuario = new { Alias = alias, Clave = "clave1" },
                Agendable = new { Names = "Luis", SurNames = "Paz", MatriculaTipo = "Nacional", MatriculaNro = "MN77" }, Sedes = new[] { new { Description = "Sede Sur" } } }))["EntityID"];
            int sede;
            using (var db = api.Db())
            {
                // Gives the registered entity a role 201, then links the parent act to its
                // role-998 EntRole (participation type 998) and to the patient (participation type
                // 10).
                db.Execute(@"INSERT INTO EntityRole (EntityID, RoleID, ConsolidatedXML) VALUES (@medico, 201, '<Agendable/>');
INSERT INTO Participation (ActID, EntRoleID, ParticipationType) SELECT @parentAct, EntRoleID, 998 FROM EntityRole WHERE EntityID = @medico AND RoleID = 998;
INSERT INTO Participation (ActID, EntRoleID, ParticipationType) VALUES (@parentAct, @patient, 10)", new { medico, parentAct, patient });
                // Finds the site made at registration: the role 994 reached from the prescriber
                // through a SedeAgendable relation and then an InstanciaSede relation.
                sede = db.ExecuteScalar<int>(@"SELECT s.EntRoleID FROM EntityRole s JOIN EntityRelation i ON i.EntityRelatedID = s.EntityID AND i.RelationType = 'InstanciaSede'
JOIN EntityRelation a ON a.EntityID = i.EntityID AND a.EntityRelatedID = @medico AND a.RelationType = 'SedeAgendable' WHERE s.RoleID = 994", new { medico });
            }
            // Medicaments lists parentAct because Setup's ActMedicament row uses that GUID as its
            // EntityID.
            Assert.Equal(0, Estado(await Post("api/Ordenes/SendRecetaElectronicaAPI", token, new { ActID = parentAct, EntRoleSede = sede, Medicaments = new[] { parentAct } })));
            // EmpresaDescription is the registered names and surnames joined by one space.
            Assert.Equal("Luis Paz", (string)JObject.Parse((string)(await api.Received("recetas"))["body"])["EmpresaDescription"]);
        }

        /// <summary>
        /// Mails orders and a prescription to their recipients and submits the prescription to
        /// Farmalink.
        /// </summary>
        [Fact]
        public async Task OrdersAreMailedAndSentToFarmalink()
        {
            var (token, patient, email, agendable, sede, parentAct) = await Setup();
            // Orders may be created without a parentActID.
            var orden = await Post("api/Ordenes/PostGenericOrder", token, new { PacienteID = patient, AgendableID = agendable, Practicas = new[] { new { ServiceID = 1, Name = "Hemograma" } } });
            var lab = await Post("api/Ordenes/PostOrderLaboratorio", token, new { PacienteID = patient, AgendableID = agendable, Analisis = new[] { new { Codigo = "GLU", Descripcion = "Glucemia" } } });
            // Mailed by sedeId, the generic order reaches the patient. Mailed with an explicit
            // email, the lab order goes to the laboratory mailbox instead, as the inbox checks
            // below show.
            Assert.Equal(0, Estado(await Post($"api/Ordenes/SendOrderByMail?actID={orden["ActID"]}&sedeId={sede}", token)));
            Assert.Equal(0, Estado(await Post($"api/Ordenes/SendOrderByMail?actID={lab["ActID"]}&email={email}", token)));
            // The inbox under api.Services is read as a JSON array filtered by recipient.
            var mails = JArray.Parse(await api.Http.GetStringAsync(new Uri(api.Services, "_mail?to=" + email)));
            Assert.Contains(mails, m => ((string)m["subject"]).Contains((string)orden["NroOrden"]) && ((string)m["html"]).Contains("Hemograma"));
            // The lab order is absent from the patient's inbox even though the patient's address
            // was passed.
            Assert.DoesNotContain(mails, m => ((string)m["subject"]).Contains((string)lab["NroOrden"]));
            mails = JArray.Parse(await api.Http.GetStringAsync(new Uri(api.Services, "_mail?to=laboratorio@prestadores.local")));
            Assert.Contains(mails, m => ((string)m["subject"]).Contains((string)lab["NroOrden"]));

            var receta = await Post($"api/Ordenes/PostReceta?parentActID={parentAct}", token, new { PacienteID = patient, AgendableID = agendable });
            // This endpoint takes act, file names and medicines in the query string, not in a
            // body.
            Assert.Equal(0, Estado(await Post($"api/Ordenes/SendPrescriptionToPatient?actID={receta["ActID"]}&fileNames={receta["PDFPath"]}&medicamentos=Aerotina", token)));
            Assert.Contains(JArray.Parse(await api.Http.GetStringAsync(new Uri(api.Services, "_mail?to=" + email))), m => ((string)m["html"]).Contains("Aerotina"));

            int id;
            // Farmalink takes the act's numeric ID column, not its GUID, so the ID is read from
            // the database.
            using (var db = api.Db()) id = db.ExecuteScalar<int>("SELECT ID FROM Act WHERE ActID = @a", new { a = (string)receta["ActID"] });
            var res = await Post("api/Ordenes/SendFarmalink", token, new { ActID = id, IdSede = sede, NroReceta = receta["NroOrden"], Medicaments = new[] { new { codingAlfabeta = "A1", text = "Aerotina", Quantity = 2 } } });
            Assert.Equal(0, Estado(res));
            var sent = await api.Received("farmalink");
            // The expected path holds caba, the locality of the site made in Setup.
            Assert.Contains("/farmalink/caba/recetas", (string)sent["path"]);
            // The prescription's order number is forwarded as NroReceta.
            Assert.Equal((string)receta["NroOrden"], (string)JObject.Parse((string)sent["body"])["NroReceta"]);
        }
    }
}
