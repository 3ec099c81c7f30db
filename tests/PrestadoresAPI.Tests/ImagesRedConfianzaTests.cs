/*
 * Drives the Acts endpoints for imaging studies, the Red de Confianza invitations between doctor
 * and patient, and doctor self-registration. Helpers seed a doctor and patients straight into the
 * database. Invitar sends an invitation and pulls the link token out of the WhatsApp message that
 * the services host received. The tests then check the API answers together with rows in the Act,
 * relation and audit tables, and the outgoing requests and mails. Abre decodes a viewer token's
 * first segment so the test can assert the query string that the token carries.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Dapper;
using Newtonsoft.Json.Linq;
using Xunit;
using static PrestadoresAPI.Tests.Api;

namespace PrestadoresAPI.Tests
{
    /// <summary>Imaging studies, Red de Confianza invitations, doctors' self-registration.</summary>
    [Collection("api")]
    public class ImagesRedConfianzaTests
    {
        private readonly Api api;
        public ImagesRedConfianzaTests(Api api) { this.api = api; }

        /// <summary>A doctor (user 998 with name, sex and mail; professional 403 with licences) and their token.</summary>
        private async Task<(string token, int medico, string email)> Medico()
        {
            // CreateUser with roles 998 and 403 returns the entity id, which both updates below
            // key on.
            string alias = Unique("dr"), entity = api.CreateUser(alias, "clave1", 998, 403);
            using (var db = api.Db())
            {
                // Adds names and sex to the user XML by replacing its closing tag as text, which
                // assumes the XML still ends in "</Usuario>".
                db.Execute("UPDATE EntityRole SET ConsolidatedXML = REPLACE(CAST(ConsolidatedXML AS NVARCHAR(MAX)), '</Usuario>', '<Names>Laura</Names><SurNames>Medina</SurNames><SEX>F</SEX></Usuario>') WHERE EntityID = @entity AND RoleID = 998", new { entity });
                // OUTPUT INSERTED.EntRoleID returns the updated professional role's id. The two
                // licence types and numbers are kept as matching ";"-separated lists.
                int medico = db.ExecuteScalar<int>("UPDATE EntityRole SET ConsolidatedXML = '<Profesional><Tipo_Matricula>Nacional;Provincial</Tipo_Matricula><Nro_Matricula>55123;8080</Nro_Matricula><IdProfesionalEges>D-55</IdProfesionalEges></Profesional>' OUTPUT INSERTED.EntRoleID WHERE EntityID = @entity AND RoleID = 403", new { entity });
                return (await api.Token(alias, "clave1"), medico, alias + "@test.local");
            }
        }

        /// <summary>A patient (role 10) with the personal-data act (type 100) that holds their DNI and EGES id.</summary>
        private int Paciente(string dni, string eges)
        {
            string entity = Guid.NewGuid().ToString(), act = Guid.NewGuid().ToString();
            // CreateRole returns the new EntRoleID. A fixed entity id is passed so the act below
            // can be linked to the same patient.
            int paciente = api.CreateRole(10, $"<Paciente><Nombre>Eva</Nombre><Apellido>Sosa</Apellido><NumeroDocumento>{dni}</NumeroDocumento></Paciente>", "Eva", entityId: entity);
            using (var db = api.Db())
                db.Execute("INSERT INTO Act (ActID, ActTypeID, LastUpdateDT, XMLData) VALUES (@act, 100, GETDATE(), @xml); INSERT INTO Participation (ActID, EntRoleID, ParticipationType) VALUES (@act, @paciente, 10)",
                    new { act, paciente, xml = $"<Paciente><DadosPessoais><NumDoc>{dni}</NumDoc><EGESID>{eges}</EGESID></DadosPessoais></Paciente>" });
            return paciente;
        }

        private Task<JToken> Acts(string action, string token, object body) => api.Json(HttpMethod.Post, "api/Acts/" + action, token, body);

        /// <summary>
        /// Unlike Acts, this keeps the status code and parses only object bodies, so it can inspect
        /// refusals.
        /// </summary>
        private async Task<(HttpStatusCode, JToken)> Post(string action, string token, object body)
        {
            var r = await api.Send(HttpMethod.Post, "api/Acts/" + action, token, body);
            string text = await r.Content.ReadAsStringAsync();
            return (r.StatusCode, text.StartsWith("{") ? JToken.Parse(text) : text);
        }

        /// <summary>
        /// Treats the token's first "."-separated part as base64url. It maps "-" and "_" back to
        /// "+" and "/", then pads with "=" to a multiple of four. A 10-character part becomes
        /// (10+3)&amp;~3 = 12, so two "=" are added before decoding as UTF-8.
        /// </summary>
        private static string Abre(JToken token)
        {
            string b = ((string)token).Split('.')[0].Replace('-', '+').Replace('_', '/');
            return Encoding.UTF8.GetString(Convert.FromBase64String(b.PadRight(b.Length + 3 & ~3, '=')));
        }

        [Fact]
        public async Task ImagesArePulledFromHLServerIntoActsWithViewerTokensAndTheAllStudiesFlag()
        {
            var (token, medico, _) = await Medico();
            int paciente = Paciente("30111222", "5001"), otro = Paciente("28444555", "EGES-7002");
            // The patient accepts the doctor's invitation first, so a Red de Confianza link exists
            // before any study is fetched.
            Assert.True((bool)(await Acts("InsertarRedConfianza", null, new { Token = await Invitar(token, medico, paciente), AceptaRed = true }))["Success"]);

            Assert.Equal(2, (int)(await Acts("FetchImages", token, new { entRoleID = paciente, profesional = medico }))["imagesCount"]);   // the doctor's studies of the last five years
            // The EGES id from the personal-data act, not the DNI, is sent to the image server as
            // pacEgeId.
            Assert.Contains("\"pacEgeId\":\"5001\"", (string)(await api.Received("hlserver"))["body"]);
            using (var db = api.Db())
            {
                // Imaging studies are stored as acts of type 106374 linked to the doctor. One of
                // the two is stored with Inhibido True.
                var actos = db.Query<string>("SELECT CAST(a.XMLData AS NVARCHAR(MAX)) FROM Act a JOIN Participation p ON p.ActID = a.ActID AND p.EntRoleID = @medico WHERE a.ActTypeID = 106374", new { medico }).ToList();
                Assert.Equal(2, actos.Count);
                Assert.Contains(actos, x => x.Contains("<StudyId>100177</StudyId>") && x.Contains("Radiografía de tórax") && x.Contains("<Inhibido>False"));
                Assert.Contains(actos, x => x.Contains("<StudyId>200215</StudyId>") && x.Contains("<Inhibido>True"));
            }
            Assert.Null((await Acts("FetchImages", token, new { entRoleID = paciente, profesional = medico }))["imagesCount"]);   // 0, left out
            using (var db = api.Db())   // each study's act, refreshed, keeps what it had as its previous version
                Assert.Equal(2, db.ExecuteScalar<int>("SELECT COUNT(1) FROM ActRelation r JOIN Participation p ON p.ActID = r.ActID AND p.EntRoleID = @medico WHERE r.RelationTypeID = 2", new { medico }));
            using (var db = api.Db())   // the doctor-patient link and one per study
                Assert.Equal(3, db.ExecuteScalar<int>("SELECT COUNT(1) FROM EntityRelation r JOIN EntityRole p ON p.EntityID = r.EntityRelatedID WHERE p.EntRoleID = @paciente AND r.RelationType = 'medico_paciente'", new { paciente }));
            // Images are fetched per patient: the second patient, with EGES-7002, gets one study
            // of its own.
            Assert.Equal(1, (int)(await Acts("FetchImages", token, new { entRoleID = otro, profesional = medico }))["imagesCount"]);

            // the request's patientDni carries the patient's EntRoleID
            Assert.True((bool)await Acts("GetPatientAllImagesFlag", token, new { patientDni = paciente.ToString() }));
            Assert.False((bool)await Acts("GetPatientAllImagesFlag", token, new { patientDni = otro.ToString() }));
            // The decoded viewer token names the patient by DNI, read through the EntRoleID given
            // as patientDni.
            Assert.Equal("user_name=prestadores&patient_id=30111222&all_in_one=true",
                Abre(await Acts("GetPatientAllImages", token, new { patientDni = paciente.ToString() })));
            // The test expects accession number A1001 in the token for a request that sent "A100".
            Assert.Equal("user_name=prestadores&patient_id=30111222&accession_number=A1001",
                Abre(await Acts("GetPatientImages", token, new { patientDni = paciente.ToString(), accession_number = "A100" })));
            Assert.Equal(HttpStatusCode.BadRequest, (await Post("GetPatientImages", token, new { patientDni = paciente.ToString(), accession_number = "A4004" })).Item1);   // another patient's
        }

        [Fact]
        public async Task ListingAPatientsActsRenewsTheExpiredViewerTokensOfImagingStudies()
        {
            var (token, _, _) = await Medico();
            int paciente = Paciente("30999888", "EGES-Z");
            // Inserts an imaging act for the patient that already has a token and an expiry date
            // in dd/MM/yyyy form.
            string Acto(string studyId, DateTime vence)
            {
                string act = Guid.NewGuid().ToString();
                using (var db = api.Db())
                    db.Execute("INSERT INTO Act (ActID, ActTypeID, ActDateFrom, LastUpdateDT, XMLData) VALUES (@act, 106374, GETDATE(), GETDATE(), @xml); INSERT INTO Participation (ActID, EntRoleID, ParticipationType) VALUES (@act, @paciente, 10)",
                        new { act, paciente, xml = $"<ACT><StudyId>{studyId}</StudyId><Token>viejo</Token><ExpirationDate>{vence:dd/MM/yyyy}</ExpirationDate></ACT>" });
                return act;
            }
            // One study expired yesterday and the other expires today. A study dated today still
            // counts as valid.
            string vencido = Acto("S-1", DateTime.Today.AddDays(-1)), vigente = Acto("S-2", DateTime.Today);
            Assert.Equal(2, (await api.Json(HttpMethod.Get, $"api/Acts/GetAll?paciente={paciente}&actTypeIDs=106374", token)).Count());
            using (var db = api.Db())
            {
                string Xml(string act) => db.ExecuteScalar<string>("SELECT CAST(XMLData AS NVARCHAR(MAX)) FROM Act WHERE ActID = @act", new { act });
                var renovado = System.Xml.Linq.XElement.Parse(Xml(vencido));
                // Listing the acts renewed the expired study in the database, with a new expiry
                // three months from today and a new token.
                Assert.Equal(DateTime.Today.AddMonths(3).ToString("dd/MM/yyyy"), renovado.Element("ExpirationDate").Value);
                Assert.Equal("user_name=prestadores&patient_id=30999888&accession_number=S-1", Abre(renovado.Element("Token").Value));
                // The study that expires today keeps its old token.
                Assert.Contains("<Token>viejo</Token>", Xml(vigente));
            }
        }

        /// <summary>
        /// Sends an invitation and reads the WhatsApp message recorded by the services host. The
        /// local number "011 4444-5555" must go out as "5491144445555". The link is taken from
        /// after "ingresá aquí:" up to the line break, and its token is returned URL-decoded.
        /// </summary>
        private async Task<string> Invitar(string token, int medico, int paciente)
        {
            var r = await Acts("RedConfianza", token, new { PacienteEntRoleID = paciente, MedicoEntRoleID = medico, Nombre = "Eva Sosa", TelefonoCelular = "011 4444-5555" });
            Assert.True((bool)r["Exitoso"]);
            var m = JObject.Parse((string)(await api.Received("whatsapp"))["body"])["mensajes"][0];
            Assert.Equal("5491144445555", (string)m["numero_whatsapp"]);
            string link = ((string)m["mensaje"]).Split(new[] { "ingresá aquí:" }, StringSplitOptions.None)[1].Split('\r')[0];
            Assert.Contains("/#/red-de-confianza?token=", link);
            return HttpUtility.UrlDecode(link.Split(new[] { "token=" }, StringSplitOptions.None)[1]);
        }

        /// <summary>
        /// Lists the mails that the services host recorded for one recipient.
        /// </summary>
        private async Task<JArray> Mails(string to) => JArray.Parse(await api.Http.GetStringAsync(new Uri(api.Services, "_mail?to=" + to)));

        [Fact]
        public async Task ThePatientAcceptsARedDeConfianzaInvitationOnceAndTheDoctorIsTold()
        {
            var (token, medico, email) = await Medico();
            int paciente = Paciente("31000111", "EGES-X");
            var par = new { PacienteEntRoleID = paciente, MedicoEntRoleID = medico };
            string link = await Invitar(token, medico, paciente);

            // A second invitation while one is still pending is refused with 409 and the
            // ReenvioBloqueado code.
            var (status, body) = await Post("RedConfianza", token, new { par.PacienteEntRoleID, par.MedicoEntRoleID, TelefonoCelular = "1144445555" });
            Assert.Equal("Conflict RedConfianza.ReenvioBloqueado", status + " " + body["code"]);
            var estado = await Acts("EstadoSolicitudRedConfianza", token, par);
            Assert.Equal("True Pendiente", estado["Bloqueado"] + " " + estado["Estado"]);
            var consulta = await Acts("RedConfianza/Consultar", null, new { Token = link });
            Assert.Equal("Pendiente", (string)consulta["Estado"]);
            Assert.Equal("55123", (string)consulta["Medico"]["MatNacional"]);
            // Changing the token's first four characters makes it unknown, which gives 404.
            Assert.Equal(HttpStatusCode.NotFound, (await Post("RedConfianza/Consultar", null, new { Token = "AAAA" + link.Substring(4) })).Item1);
            Assert.Null((await Acts("CheckRedConfianza", token, par))["Existe"]);   // false, left out

            Assert.True((bool)(await Acts("InsertarRedConfianza", null, new { Token = link, AceptaRed = true }))["Success"]);
            var check = await Acts("CheckRedConfianza", token, par);
            Assert.True((bool)check["Existe"]);
            // An accepted network has no practical end: its validity runs more than fifty years
            // ahead.
            Assert.True((DateTime)check["VigenciaHasta"] > DateTime.Now.AddYears(50));
            Assert.Contains("aceptada", (string)(await Mails(email)).Single()["subject"]);
            // Once answered, the invitation reports YaRespondida and refuses a second answer.
            Assert.Equal("YaRespondida", (string)(await Acts("RedConfianza/Consultar", null, new { Token = link }))["Estado"]);
            Assert.Equal(HttpStatusCode.BadRequest, (await Post("InsertarRedConfianza", null, new { Token = link, AceptaRed = false })).Item1);
            using (var db = api.Db())
            {
                // Both audit tables record the request, then the acceptance, in insertion order.
                // Change entries are keyed as "RedConfianzaInvitacion:" plus the invitation id.
                Assert.Equal(new[] { "Solicitud", "Aceptacion" }, db.Query<string>("SELECT TipoEvento FROM RedConfianzaAuditoria WHERE PacienteEntRoleID = @paciente ORDER BY Id", new { paciente }));
                string entidad = "RedConfianzaInvitacion:" + db.ExecuteScalar<long>("SELECT Id FROM RedConfianzaInvitaciones WHERE PacienteEntRoleID = @paciente", new { paciente });
                Assert.Equal(new[] { "Crear solicitud", "Solicitud Aprobada" }, db.Query<string>("SELECT Accion FROM AuditoriaCambios WHERE EntidadId = @entidad ORDER BY Id", new { entidad }));
            }
        }

        [Fact]
        public async Task ADoctorRegisteredThroughTheAPIIsNamedInTheInvitationAndTheAudit()
        {
            string alias = Unique("dr"), dni = Dni();
            // Registers a doctor through the API with login, agendable data and one site. EntityID
            // from the answer is then used to find the role-403 row.
            string entity = (string)(await api.Json(HttpMethod.Post, "api/Account/RegisterAgendable", null, new { Usuario = new { Alias = alias, Clave = "clave1", Email = alias + "@test.local" },
                Agendable = new { Names = "Juan", SurNames = "Paz", Sexo = "M", DNI = dni, MatriculaTipo = "Nacional", MatriculaNro = "55124" }, Sedes = new[] { new { Description = "Sede" } } }))["EntityID"];
            int medico, paciente = Paciente("31000333", "EGES-Z");
            using (var db = api.Db()) medico = db.ExecuteScalar<int>("SELECT EntRoleID FROM EntityRole WHERE EntityID = @entity AND RoleID = 403", new { entity });
            await Invitar(await api.Token(alias, "clave1"), medico, paciente);
            Assert.Contains("Dr./Dra. Juan Paz te invita", (string)JObject.Parse((string)(await api.Received("whatsapp"))["body"])["mensajes"][0]["mensaje"]);
            // The audit row keeps the registered doctor's first name and DNI.
            using (var db = api.Db())
                Assert.Equal(("Juan", dni), db.QuerySingle<(string, string)>("SELECT MedicoNombre, MedicoDNI FROM RedConfianzaAuditoria WHERE PacienteEntRoleID = @paciente", new { paciente }));
        }

        [Fact]
        public async Task AnExpiredInvitationCanBeSentAgainAndARejectionLeavesNoNetwork()
        {
            var (token, medico, email) = await Medico();
            int paciente = Paciente("31000222", "EGES-Y");
            var par = new { PacienteEntRoleID = paciente, MedicoEntRoleID = medico };
            string vencido = await Invitar(token, medico, paciente);
            // Moves the invitation's expiry five minutes into the past so it counts as expired at
            // once.
            using (var db = api.Db())
                db.Execute("UPDATE RedConfianzaInvitaciones SET FechaExpiracionUtc = DATEADD(MINUTE, -5, GETUTCDATE()) WHERE PacienteEntRoleID = @paciente", new { paciente });
            var estado = await Acts("EstadoSolicitudRedConfianza", token, par);
            Assert.Null(estado["Bloqueado"]);   // false, left out
            Assert.Equal("Vencida", (string)estado["Estado"]);
            Assert.Equal("Vencida", (string)(await Acts("RedConfianza/Consultar", null, new { Token = vencido }))["Estado"]);
            // An expired invitation cannot be accepted, but unlike a pending one it does not block
            // sending a new invitation.
            Assert.Equal(HttpStatusCode.BadRequest, (await Post("InsertarRedConfianza", null, new { Token = vencido, AceptaRed = true })).Item1);

            string link = await Invitar(token, medico, paciente);
            // A rejection succeeds, leaves no network, and mails the doctor a rejection.
            Assert.True((bool)(await Acts("InsertarRedConfianza", null, new { Token = link, AceptaRed = false }))["Success"]);
            Assert.Null((await Acts("CheckRedConfianza", token, par))["Existe"]);   // false, left out
            Assert.Equal("Rechazada", (string)(await Acts("EstadoSolicitudRedConfianza", token, par))["Estado"]);
            Assert.Contains("rechazada", (string)(await Mails(email)).Single()["subject"]);
        }

        [Fact]
        public async Task ADoctorRegistersThroughTheBackofficeWhichRefusesDuplicates()
        {
            string dni = Dni();
            // The DNI is sent as a number, and the licence number is the DNI without its first two
            // digits. Sexo "male" must reach the backoffice as "M".
            object Registro(string mail) => new { DNI = int.Parse(dni), Nombre = "Juan", Apellido = "Paz", Sexo = "male", Emails = new[] { mail }, Password = "clave-1",
                Matricula = new[] { new { Numero = int.Parse(dni.Substring(2)), TipoMatricula = 2 } } };
            var ok = await Acts("RegisterMedicosDM", null, Registro("jpaz" + dni + "@medicos.local"));
            Assert.True((bool)ok["Ok"]);
            Assert.Equal("PendienteValidacion", (string)ok["Estado"]);
            Assert.Contains("\"sexo\":\"M\"", (string)(await api.Received("backoffice"))["body"]);

            // A second registration with the same DNI and licence is refused with DatosDuplicados.
            // The test expects it to list the DNI, e-mail and provincial licence errors in that
            // order.
            var dup = await Acts("RegisterMedicosDM", null, Registro("mruiz@clinica.example"));
            Assert.Null(dup["Ok"]);   // false, left out
            Assert.Equal("AutoRegistro.DatosDuplicados", (string)dup["Codigo"]);
            Assert.Equal(new[] { "DNI ya registrado", "Email ya registrado", "Matrícula provincial ya registrado" }, dup["Errores"].ToObject<string[]>());
        }
    }
}
