/*
 * Exercises the authorization, eligibility, voucher and co-payment endpoints against an external
 * claims service whose last received request the fixture can return, seeding entities, roles,
 * relations and co-payment rows straight into the database. Rol and Relacion write the raw entity
 * graph; Cobertura ties a coverage to the external system by its code and adds a plan, and
 * CitaConCopago adds a DWCitas row and a flat co-payment on top. Appointment IDs come from an
 * in-process counter, not from the API. Call returns status and body without asserting, while Post
 * requires 200.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PrestadoresAPI.Tests
{
    /// <summary>Claims through the HLServer stand-in (whose coverages are in stubs/Services/data/hlserver-coberturas.json), vouchers and co-payments.</summary>
    [Collection("api")]
    public class ClaimsTests
    {
        private readonly Api api;
        /// <summary>
        /// Start for appointment IDs: a random multiple of 1000 from 1,000,000 to 8,999,000, so
        /// different runs on one database are unlikely to reuse an ID.
        /// </summary>
        private static int ultimaCita = new Random().Next(1000, 9000) * 1000;

        public ClaimsTests(Api api) { this.api = api; }

        /// <summary>
        /// Sends without checking the status; the body is parsed as JSON only when it starts with {
        /// or [, otherwise it stays a string value, so answers such as true, null or 1200.0 are
        /// compared through ToString().
        /// </summary>
        private async Task<(HttpStatusCode status, JToken body)> Call(HttpMethod method, string path, string token, object body = null)
        {
            var response = await api.Send(method, path, token, body);
            string text = await response.Content.ReadAsStringAsync();
            return (response.StatusCode, text.StartsWith("{") || text.StartsWith("[") ? JToken.Parse(text) : text);
        }

        /// <summary>
        /// Fails with the path and body as the message unless the status is 200, then returns the
        /// body.
        /// </summary>
        private async Task<JToken> Post(string path, string token, object body)
        {
            var (status, result) = await Call(HttpMethod.Post, path, token, body);
            Assert.True(status == HttpStatusCode.OK, path + ": " + result);
            return result;
        }

        /// <summary>An entity with one role; returns its EntityID and EntRoleID.</summary>
        private (string Entity, int Id) Rol(int role, string xml = "<Rol/>")
        {
            // The GUID is the entity key that relations point to; OUTPUT INSERTED.EntRoleID
            // returns the generated role ID from the same statement.
            string entity = Guid.NewGuid().ToString();
            using (var db = api.Db())
            {
                db.Execute("INSERT INTO Entity (EntityID) VALUES (@entity)", new { entity });
                return (entity, db.ExecuteScalar<int>("INSERT INTO EntityRole (EntityID, RoleID, ConsolidatedXML) OUTPUT INSERTED.EntRoleID VALUES (@entity, @role, @xml)", new { entity, role, xml }));
            }
        }

        /// <summary>
        /// externalID, when given, is wrapped in an EntityRelation/ExternalID XML fragment;
        /// otherwise XMLData stays NULL.
        /// </summary>
        private void Relacion(string entity, int role, string related, int relatedRole, string type, string externalID = null)
        {
            using (var db = api.Db())
                db.Execute("INSERT INTO EntityRelation (EntityID, RolID, EntityRelatedID, RolRelatedID, RelationType, XMLData) VALUES (@entity, @role, @related, @relatedRole, @type, @xml)",
                    new { entity, role, related, relatedRole, type, xml = externalID == null ? null : $"<EntityRelation><ExternalID>{externalID}</ExternalID></EntityRelation>" });
        }

        /// <summary>A coverage that HLServer knows by that code, with one plan.</summary>
        private ((string Entity, int Id) Cobertura, (string Entity, int Id) Plan) Cobertura(string codigo)
        {
            // The code goes into the coverage XML and, through a relation from the external
            // system's entity, becomes the coverage's external ID, which the authorization request
            // then carries; the plan role is not related to the coverage here.
            var cobertura = Rol(600, "<Cobertura><DENOMINACION>" + codigo + "</DENOMINACION></Cobertura>");
            Relacion("HLSERVER", 700, cobertura.Entity, 600, "SistemaExternoAgendable", codigo);
            return (cobertura, Rol(601, "<Plan><PLAN>Plan 210</PLAN></Plan>"));
        }

        /// <summary>
        /// Inserts a practice under a new GUID and returns it in the JObject shape that request
        /// bodies embed under Prestacion.
        /// </summary>
        private JObject Practica(int code)
        {
            var practica = new JObject { ["EntityID"] = Guid.NewGuid().ToString(), ["Code"] = code, ["Description"] = "Práctica " + code };
            using (var db = api.Db())
                db.Execute("INSERT INTO Prestacion (EntityID, Code, Description) VALUES (@EntityID, @Code, @Description)",
                    new { EntityID = (string)practica["EntityID"], Code = code, Description = (string)practica["Description"] });
            return practica;
        }

        /// <summary>
        /// The atomic increment gives every call a new ID.
        /// </summary>
        private static int NuevaCita() => Interlocked.Increment(ref ultimaCita);

        /// <summary>A new appointment billed to the OSDE plan, whose co-payment is costo for any practice.</summary>
        private (int Cita, ((string Entity, int Id) Cobertura, (string Entity, int Id) Plan) Cobertura) CitaConCopago(int costo)
        {
            // The appointment exists only as a DWCitas row holding the coverage and plan
            // EntityIDs; the CopagoPlan row with a NULL practice is the plan's cost for practices
            // without their own row.
            int cita = NuevaCita();
            var cobertura = Cobertura("OSDE");
            using (var db = api.Db())
            {
                db.Execute("INSERT INTO DWCitas (IDCita, IDClient, IDPlan) VALUES (@cita, @c, @p)", new { cita, c = cobertura.Cobertura.Entity, p = cobertura.Plan.Entity });
                db.Execute("INSERT INTO CopagoPlan (IDPlan, IDPrestacion, Costo) VALUES (@plan, NULL, @costo)", new { plan = cobertura.Plan.Id, costo });
            }
            return (cita, cobertura);
        }

        /// <summary>
        /// Shared body for the authorization endpoints: coverage and plan by EntRoleID, provider
        /// and patient fixed at 1, a fixed user and the given practice lines.
        /// </summary>
        private static object Pedido(((string Entity, int Id) Cobertura, (string Entity, int Id) Plan) cobertura, string afiliado, params object[] practicas) =>
            new { HealthCoverageID = cobertura.Cobertura.Id, HealthPlanID = cobertura.Plan.Id, ProviderID = 1, PatientID = 1, AffiliateNumber = afiliado, UserID = "usuario-claims", Prestaciones = practicas };

        /// <summary>
        /// Body of the last request the fixture recorded for the external service.
        /// </summary>
        private async Task<string> UltimoEnviado() => (string)(await api.Received("hlserver"))["body"];

        /// <summary>
        /// Authorizes one practice, checks the control code and that the coverage went out under
        /// its external code, then reads the stored answer back by appointment.
        /// </summary>
        [Fact]
        public async Task AuthorizesAndKeepsTheAnswerOnTheAppointment()
        {
            string token = await api.UserToken();
            int cita = NuevaCita();
            var respuesta = await Post("api/Authorization/Authorize?idCita=" + cita, token,
                Pedido(Cobertura("OSDE"), "12345678901", new { Prestacion = Practica(420101), Cantidad = 1 }));
            string codigo = (string)respuesta["AuthorizationControlCode"];
            Assert.True((bool)respuesta["IsAuthorized"]);
            // Codes from the external service start with HL, while manual authorizations below
            // start with MAN.
            Assert.StartsWith("HL", codigo);
            Assert.Contains("<Cobertura>OSDE</Cobertura>", await UltimoEnviado());

            var guardada = (await Call(HttpMethod.Get, "api/Authorization/CheckAuthorization?idCita=" + cita, token)).body;
            Assert.Equal((codigo, true, 1m), ((string)guardada["AuthorizationControlCode"], (bool)guardada["IsAuthorized"], (decimal)guardada["AuthorizedQuantity"]));
        }

        [Fact]
        public async Task EligibilityFollowsTheCoverageAndTheAffiliate()
        {
            string token = await api.UserToken();
            var osde = Cobertura("OSDE");
            // Same coverage with two affiliates: the first is expected eligible and the second
            // reported as removed; a missing ElegibilityStatus reads as false.
            foreach (var (cobertura, afiliado, elegible, mensaje) in new[] { (osde, "12345678901", true, "Afiliado habilitado"), (osde, "60000000099", false, "dado de baja") })
            {
                var respuesta = await Post("api/Authorization/CheckElegibility", token, Pedido(cobertura, afiliado));
                Assert.Equal(elegible, (bool?)respuesta["ElegibilityStatus"] ?? false);
                Assert.Contains(mensaje, (string)respuesta["Message"]);
            }
        }

        /// <summary>
        /// Authorizes three practices in one call; the forced one is kept locally and not sent, and
        /// CheckAuthorizationMulti lists each with its own state, quantity and message.
        /// </summary>
        [Fact]
        public async Task AuthorizeMultiAuthorisesEachPracticeUpToItsLimitAndKeepsLocalOnes()
        {
            string token = await api.UserToken();
            int cita = NuevaCita();
            var cobertura = Cobertura("OSDE");
            var prestador = Rol(610, "<Prestador><Description>Clínica Norte</Description></Prestador>");
            // Links the appointment to the coverage, plan, affiliate and provider, whose
            // Description the multi check later returns.
            using (var db = api.Db())
                db.Execute("INSERT INTO DWCitas (IDCita, IDClient, IDPlan, NroAfiliado, ProviderID) VALUES (@cita, @c, @p, '12345678901', @prestador)",
                    new { cita, c = cobertura.Cobertura.Entity, p = cobertura.Plan.Entity, prestador = prestador.Id });
            var respuesta = await Post("api/Authorization/AuthorizeMulti?idCita=" + cita, token, Pedido(cobertura, "12345678901",
                new { Prestacion = Practica(660475), Cantidad = 5 }, new { Prestacion = Practica(180104), Cantidad = 1 },
                new { Prestacion = Practica(420101), Cantidad = 1, AuthorizationStatus = "Forzada", MotivoDeForzado = "Urgencia", AuthorizationCode = "F-1" }));
            Assert.True((bool)respuesta["IsAuthorized"]);
            Assert.Null(respuesta["XMLResponse"]);
            // Only two <Practica elements reach the external service, because the forced practice
            // is not sent.
            Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(await UltimoEnviado(), "<Practica ").Count);

            var practicas = (await Call(HttpMethod.Get, "api/Authorization/CheckAuthorizationMulti?idCita=" + cita, token)).body;
            // Of the 5 units asked for the first practice, 3 are authorized; the second is
            // rejected and the forced one keeps quantity 1 with a fixed message. A missing
            // AuthorizedQuantity counts as 0.
            Assert.Equal(new[] { ("OK", 3m, "Autorización parcial: 3 de 5"), ("Rechazada", 0m, "Práctica no cubierta"), ("Forzada", 1m, "Autorizacion Forzada") },
                practicas.Select(p => ((string)p["AuthorizationStatus"], (decimal?)p["AuthorizationResponse"]["AuthorizedQuantity"] ?? 0, (string)p["AuthorizationResponse"]["ResponseMessage"])));
            Assert.Equal("Urgencia", (string)practicas[2]["MotivoDeForzado"]);
            Assert.Equal((cobertura.Plan.Id, cobertura.Cobertura.Id, "Clínica Norte"),
                ((int)practicas[0]["Plan"]["EntRoleID"], (int)practicas[0]["Cobertura"]["EntRoleID"], (string)practicas[0]["Provider"]["Description"]));
        }

        /// <summary>
        /// Stores a manual authorization with practices in the Manual, Forzada and Cancelada
        /// states, and checks that each is read back with its own fields.
        /// </summary>
        [Fact]
        public async Task ManualAuthorizationStoresEachPracticeByItsState()
        {
            string token = await api.UserToken();
            int cita = NuevaCita();
            var respuesta = await Post("api/Authorization/ManualAuthorization?idCita=" + cita, token, Pedido(Cobertura("SWISS"), "SM-123456",
                new { Prestacion = Practica(420101), Cantidad = 2, AuthorizationStatus = "Manual", NroBono = 77, Copago = 350.5m },
                new { Prestacion = Practica(660475), Cantidad = 1, AuthorizationStatus = "Forzada", MotivoDeForzado = "Sin sistema" },
                new { Prestacion = Practica(180104), Cantidad = 1, AuthorizationStatus = "Cancelada", MotivoCancelacion = "Paciente ausente" }));
            Assert.StartsWith("MAN", (string)respuesta["AuthorizationControlCode"]);

            var practicas = (await Call(HttpMethod.Get, "api/Authorization/CheckAuthorizationMulti?idCita=" + cita, token)).body;
            // Manual is stored as OK, while Forzada and Cancelada keep their names.
            Assert.Equal(new[] { "OK", "Forzada", "Cancelada" }, practicas.Select(p => (string)p["AuthorizationStatus"]));
            // The voucher number and co-payment given on the manual line come back in its
            // response.
            Assert.Equal((77, 350.5m), ((int)practicas[0]["AuthorizationResponse"]["NumeroBono"], (decimal)practicas[0]["AuthorizationResponse"]["Copago"]));
            Assert.Equal("Sin sistema", (string)practicas[1]["MotivoDeForzado"]);
            // The cancelled practice's message is built from its MotivoCancelacion.
            Assert.Equal("Prestación cancelada: Paciente ausente", (string)practicas[2]["AuthorizationResponse"]["ResponseMessage"]);
            Assert.Equal(2, (int)practicas[0]["Cantidad"]);
            Assert.True((bool)(await Call(HttpMethod.Get, "api/Authorization/CheckAuthorization?idCita=" + cita, token)).body["IsAuthorized"]);

            int vacia = NuevaCita();   // without practices: no Cita/Autorizacion to read
            await Post("api/Authorization/ManualAuthorization?idCita=" + vacia, token, Pedido(Cobertura("SWISS"), "SM-123456"));
            // Even with no practice rows the check answers 200.
            Assert.Equal(HttpStatusCode.OK, (await Call(HttpMethod.Get, "api/Authorization/CheckAuthorization?idCita=" + vacia, token)).status);
        }

        /// <summary>
        /// Cancels an external and a manual authorization twice each, plus an unknown code, and
        /// then checks the external code's history and the count of cancellations by affiliate.
        /// </summary>
        [Fact]
        public async Task AnAuthorizationIsCancelledOnlyOnceAndTheQueryShowsItsHistory()
        {
            string token = await api.UserToken();
            var cobertura = Cobertura("OSDE");
            // An 11-character affiliate number new to this run, so the count by affiliate sees
            // only this test's requests.
            string afiliado = "5" + new Random().Next(100000000, 999999999) + "0";
            var (cita, citaManual, practica) = (NuevaCita(), NuevaCita(), Practica(420101));
            var autorizada = await Post("api/Authorization/Authorize?idCita=" + cita, token, Pedido(cobertura, afiliado, new { Prestacion = practica, Cantidad = 1 }));
            string codigo = (string)autorizada["AuthorizationControlCode"];
            string manual = (string)(await Post("api/Authorization/ManualAuthorization?idCita=" + citaManual, token,
                Pedido(cobertura, afiliado, new { Prestacion = practica, Cantidad = 1 })))["AuthorizationControlCode"];

            // The cases run in order; each second cancel of a code expects the 'already cancelled'
            // answer left by the first.
            foreach (var (code, anulada, mensaje) in new[] { (codigo, true, "Autorización anulada"), (codigo, false, "ya fue anulada"), (manual, true, "manual anulada"),
                (manual, false, "ya fue anulada"), ("HL000", false, "No hay una autorización") })
            {
                var respuesta = await Post("api/Authorization/CancelAuthorization", token, new { AuthorizationControlCode = code, Observations = "Turno cancelado" });
                Assert.Equal(anulada, (bool?)respuesta["Success"] ?? false);
                Assert.Contains(mensaje, (string)respuesta["Message"]);
            }
            // After cancellation neither appointment reads as authorized, and generating a voucher
            // for it is refused with 400.
            foreach (int anulada in new[] { cita, citaManual })
            {
                Assert.Null((await Call(HttpMethod.Get, "api/Authorization/CheckAuthorization?idCita=" + anulada, token)).body["IsAuthorized"]);   // false, left out
                Assert.Equal(HttpStatusCode.BadRequest, (await Call(HttpMethod.Post, "api/Bono/GenerarBono", token, new { IDCita = anulada, PrestacionID = (string)practica["EntityID"] })).status);
            }

            var historia = await Post("api/Authorization/Query", token, new { AuthorizationControlCode = codigo });
            // The external code's history lists newest first: the failed second cancel, the
            // successful cancel, then the original authorization, which is marked Cancelled.
            Assert.Equal(new[] { ("C", false), ("C", true), ("A", true) }, historia.Select(h => ((string)h["RequestType"], (bool?)h["Success"] ?? false)));
            Assert.True((bool)historia.Last()["Cancelled"]);
            // Four cancel requests were made under this affiliate, two per code; the request with
            // the unknown code is not among them.
            Assert.Equal(4, (await Post("api/Authorization/Query", token, new { AffiliateNumber = afiliado, RequestType = "C" })).Count());
        }

        /// <summary>
        /// A user's query returns his own requests and those for providers serving his company's
        /// site, but not other users' requests for unrelated providers.
        /// </summary>
        [Fact]
        public async Task TheQueryOfAUserShowsHisRequestsAndThoseOfHisProviders()
        {
            string token = await api.UserToken();
            var cobertura = Cobertura("OSDE");
            var empresa = Rol(995);
            var sede = Rol(994);
            var (propio, ajeno) = (Rol(610), Rol(610));
            var usuario = Guid.NewGuid().ToString();
            // Chain: user to company through UsuarioPermisoEmpresa, company to site through
            // InstanciaSede, and propio serving the site through PrestadorEfector; ajeno has no
            // link.
            Relacion(empresa.Entity, 995, usuario, 998, "UsuarioPermisoEmpresa");
            Relacion(empresa.Entity, 995, sede.Entity, 994, "InstanciaSede");
            Relacion(propio.Entity, 610, sede.Entity, 994, "PrestadorEfector");
            string afiliado = "4" + new Random().Next(100000000, 999999999) + "0";
            // Three eligibility requests: another user for propio, the user for ajeno, and another
            // user for ajeno.
            foreach (var (prestador, quien) in new[] { (propio.Id, "otro"), (ajeno.Id, usuario), (ajeno.Id, "otro") })
                await Post("api/Authorization/CheckElegibility", token, new { HealthCoverageID = cobertura.Cobertura.Id, ProviderID = prestador, AffiliateNumber = afiliado, UserID = quien });

            var todas = await Post("api/Authorization/Query", token, new { AffiliateNumber = afiliado });
            Assert.Equal(3, todas.Count());
            var suyas = await Post("api/Authorization/Query", token, new { AffiliateNumber = afiliado, UserID = usuario });
            // The user's query keeps his own request for ajeno and the other user's one for
            // propio, in that order, and drops the other user's request for ajeno.
            Assert.Equal(new[] { (ajeno.Id, usuario), (propio.Id, "otro") }, suyas.Select(s => ((int)s["ProviderID"], (string)s["UserID"])));
        }

        [Fact]
        public async Task ConnectivityAndTheProviderOfAnAppointmentDependOnTheSite()
        {
            string token = await api.UserToken();
            var cobertura = Cobertura("OSDE");
            var (sede, otraSede, agendable) = (Rol(994), Rol(994), Rol(200));
            var (deLaSede, delProfesional, delPlan) = (Rol(610), Rol(610), Rol(610));
            Relacion(deLaSede.Entity, 610, cobertura.Cobertura.Entity, 600, "PrestadorCobertura");
            Relacion(deLaSede.Entity, 610, sede.Entity, 994, "PrestadorEfector");
            Relacion(delProfesional.Entity, 610, cobertura.Cobertura.Entity, 600, "PrestadorCobertura");
            Relacion(delProfesional.Entity, 610, agendable.Entity, 200, "PrestadorEfector");
            Relacion(delPlan.Entity, 610, cobertura.Plan.Entity, 601, "PrestadorCobertura");
            Relacion(delPlan.Entity, 610, otraSede.Entity, 994, "PrestadorEfector");
            // Conectividad lives behind the separate authorizationDB connection; only deLaSede at
            // sede gets a row.
            using (var db = api.Db("authorizationDB"))
                db.Execute("INSERT INTO Conectividad (HealthCoverageID, ProviderID, SedeID) VALUES (@c, @p, @s)", new { c = cobertura.Cobertura.Id, p = deLaSede.Id, s = sede.Id });

            // Returns the provider's EntRoleID, or null when the call fails or the body is not a
            // JSON object.
            async Task<int?> Prestador(int agendableID, int sedeID)
            {
                var (status, body) = await Call(HttpMethod.Get, $"api/Authorization/GetPrestadorCita?coberturaID={cobertura.Cobertura.Id}&planID={cobertura.Plan.Id}&agendableID={agendableID}&sedeID={sedeID}", token);
                return status == HttpStatusCode.OK && body is JObject p ? (int)p["EntRoleID"] : null;
            }
            // The agendable's provider takes precedence over the site's; with agendable 0 the
            // site's provider is used, at otraSede the plan's provider, and at a new unlinked site
            // no provider is found.
            Assert.Equal(delProfesional.Id, await Prestador(agendable.Id, sede.Id));
            Assert.Equal(deLaSede.Id, await Prestador(0, sede.Id));
            Assert.Equal(delPlan.Id, await Prestador(0, otraSede.Id));
            Assert.Null(await Prestador(0, Rol(994).Id));

            // Connectivity is true only at the site named in the Conectividad row and false at the
            // other; the plain-text body is compared as given.
            foreach (var (sedeID, conectada) in new[] { (sede.Id, "true"), (otraSede.Id, "false") })
                Assert.Equal(conectada, (await Call(HttpMethod.Get, $"api/Authorization/CheckConnectivity?coberturaID={cobertura.Cobertura.Id}&prestadorID={deLaSede.Id}&sedeID={sedeID}", token)).body.ToString());
        }

        /// <summary>
        /// A practice-specific CopagoPlan row overrides the plan's general one, the voucher keeps
        /// that co-payment, and UpdateCopago multiplies it by the quantity.
        /// </summary>
        [Fact]
        public async Task AVoucherCarriesTheCoPaymentOfThePlan()
        {
            string token = await api.UserToken();
            var (cita, cobertura) = CitaConCopago(500);
            var (consulta, estudio) = (Practica(420101), Practica(660475));
            using (var db = api.Db())
                db.Execute("INSERT INTO CopagoPlan (IDPlan, IDPrestacion, Costo) VALUES (@plan, @estudio, 1200)", new { plan = cobertura.Plan.Id, estudio = (string)estudio["EntityID"] });
            // The estudio practice has its own 1200 row, consulta falls back to the 500 row with a
            // NULL practice, and a plan with no rows yields null.
            foreach (var (plan, practica, costo) in new[] { (cobertura.Plan.Id, estudio, "1200.0"), (cobertura.Plan.Id, consulta, "500.0"), (Rol(601).Id, estudio, "null") })
                Assert.Equal(costo, (await Call(HttpMethod.Post, "api/Copago/Calcular", token, new { PlanID = plan, PrestacionID = (string)practica["EntityID"] })).body.ToString());

            // The voucher number comes back as the body and is also written to DWCitas.NroFactura.
            int bono = (int)await Post("api/Bono/GenerarBono", token, new { IDCita = cita, AuthCondIVA = "Exento", NroCola = "T-12", CodServicio = "AMB", PrestacionID = (string)estudio["EntityID"] });
            object Linea(int cantidad = 0) => new { CitaID = cita, NroBono = bono, Ticket = "T-12", CodServicio = "AMB", PrestacionCode = 660475, Cantidad = cantidad };
            Assert.Equal(1200m, (decimal)await Post("api/Copago/GetFromBono", token, Linea()));
            // Quantity 2 doubles 1200 to 2400, which GetFromBono then returns; Linea() sends
            // Cantidad 0 for reads.
            Assert.Equal(2400m, (decimal)await Post("api/Copago/UpdateCopago", token, Linea(2)));
            Assert.Equal(2400m, (decimal)await Post("api/Copago/GetFromBono", token, Linea()));
            // A different ticket matches no voucher line and returns null.
            Assert.Equal("null", (await Call(HttpMethod.Post, "api/Copago/GetFromBono", token, new { CitaID = cita, NroBono = bono, Ticket = "T-99", PrestacionCode = 660475 })).body.ToString());
            using (var db = api.Db())
                Assert.Equal(bono, db.ExecuteScalar<int>("SELECT NroFactura FROM DWCitas WHERE IDCita = @cita", new { cita }));
        }

        /// <summary>
        /// Authorizes a covered and an uncovered practice together; only the authorized one gets a
        /// voucher, with the co-payment multiplied by its quantity.
        /// </summary>
        [Fact]
        public async Task AMultiAppointmentGetsAVoucherOnlyForAnAuthorisedPractice()
        {
            string token = await api.UserToken();
            var (cita, cobertura) = CitaConCopago(300);
            var (estudio, noCubierta) = (Practica(660475), Practica(180104));
            await Post("api/Authorization/AuthorizeMulti?idCita=" + cita, token, Pedido(cobertura, "12345678901",
                new { Prestacion = estudio, Cantidad = 2 }, new { Prestacion = noCubierta, Cantidad = 1 }));

            object Bono(JObject practica) => new { IDCita = cita, AuthCondIVA = "Gravado", CodServicio = "AMB", CoberturaID = cobertura.Cobertura.Id, PrestacionID = (string)practica["EntityID"], IvaPaciente = "CF", CuitCuil = "20123456789" };
            int bono = (int)await Post("api/Bono/GenerarBonoMulti", token, Bono(estudio));
            var (status, error) = await Call(HttpMethod.Post, "api/Bono/GenerarBonoMulti", token, Bono(noCubierta));
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Contains("no está autorizada", error.ToString());

            var practicas = (await Call(HttpMethod.Get, "api/Authorization/CheckAuthorizationMulti?idCita=" + cita, token)).body;
            // A co-payment of 300 for 2 units gives 600, stored with the voucher number on the
            // first practice, while the rejected practice has no voucher number.
            Assert.Equal((bono, 600m), ((int)practicas[0]["AuthorizationResponse"]["NumeroBono"], (decimal)practicas[0]["AuthorizationResponse"]["Copago"]));
            Assert.Null(practicas[1]["AuthorizationResponse"]["NumeroBono"]);
        }
    }
}
