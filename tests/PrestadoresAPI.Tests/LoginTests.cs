/*
 * Drives the token endpoint and the bearer check end to end through the shared Api fixture. Each
 * test gives its users fresh aliases from Unique and sometimes seeds rows straight into the
 * database with Dapper. It then logs in and checks status codes, JSON fields or audit rows. Token
 * is used where a login is meant to go through, and PostToken where the raw response is inspected,
 * so refusals are always checked through PostToken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Dapper;
using Newtonsoft.Json.Linq;
using Xunit;
using static PrestadoresAPI.Tests.Api;

namespace PrestadoresAPI.Tests
{
    /// <summary>/Token for each client branch, and the bearer token on the first authorized lists.</summary>
    [Collection("api")]
    public class LoginTests
    {
        /// <summary>
        /// xUnit supplies this through the "api" collection, so every test in this class works
        /// against the same server and database.
        /// </summary>
        private readonly Api api;

        public LoginTests(Api api) { this.api = api; }

        [Fact]
        public async Task PasswordLoginOpensTheReasonListsAndBadTokensAreRefused()
        {
            // Seeds one reason of each Tipo, so each list endpoint below can be shown to pick only
            // its own kind.
            using (var db = api.Db())
                db.Execute("INSERT INTO Motivo (Id, Descripcion, Tipo) VALUES ('R1', 'Vacaciones', 'Receso'), ('C1', 'Paciente ausente', 'Cita')");
            string alias = Unique("user");
            api.CreateUser(alias, "secreto1");
            string token = await api.Token(alias, "secreto1");

            // The Receso list is only checked with Contains, while the Cita list must hold exactly
            // C1, so no other Cita reason may exist when this runs.
            var receso = JArray.Parse(await (await api.Get("api/Motivos/GetMotivosReceso", token)).Content.ReadAsStringAsync());
            Assert.Contains("Vacaciones", receso.Select(m => (string)m["Descripcion"]));
            var cita = JArray.Parse(await (await api.Get("api/Motivos/GetMotivosCita", token)).Content.ReadAsStringAsync());
            Assert.Equal(new[] { "C1" }, cita.Select(m => (string)m["Id"]));

            // Without a bearer token the same list answers 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await api.Get("api/Motivos/GetMotivosCita", null)).StatusCode);
            // Swaps the last four characters for a different run. For example, a token ending
            // "xyAAAA" becomes "xyBBBB" and any other ending gets "AAAA", so the tampered token
            // always differs from the real one.
            string tampered = token.Substring(0, token.Length - 4) + (token.EndsWith("AAAA") ? "BBBB" : "AAAA");
            Assert.Equal(HttpStatusCode.Unauthorized, (await api.Get("api/Motivos/GetMotivosCita", tampered)).StatusCode);
        }

        [Fact]
        public async Task WrongPasswordAnswersInvalidGrant()
        {
            string alias = Unique("user");
            api.CreateUser(alias, "secreto1");
            var response = await api.PostToken(alias, "otra");
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            // A wrong password is a 400 whose JSON body has error "invalid_grant".
            Assert.Equal("invalid_grant", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["error"]);
        }

        [Fact]
        public async Task ExpiresInSetsTheTokenLifetimeInDays()
        {
            string alias = Unique("user");
            api.CreateUser(alias, "secreto1");
            var response = await api.PostToken(alias, "secreto1", query: "?expires_in=3");
            // expires_in in the query is a number of days, answered in seconds: 3 days gives
            // 259200. The 60-second slack covers time that passes between issuing and reading the
            // token.
            Assert.InRange((int)JObject.Parse(await response.Content.ReadAsStringAsync())["expires_in"], 3 * 86400 - 60, 3 * 86400);

            // logins at the same time, each with its own lifetime, keep their own
            string medico = Unique("medico");
            api.CreateUser(medico, "clave123", 998, 403);
            // All twelve logins start before any is awaited, so they overlap. i % 3 asks for 1, 2,
            // 3, 1, 2, 3 … days, and login i = 4 must answer between 172740 and 172800, so a
            // lifetime leaking from one request to another would fail.
            var logins = Enumerable.Range(0, 12).Select(i => api.PostToken(medico, "clave123", "PrestadoresCALVEVIA", query: "?expires_in=" + (1 + i % 3))).ToList();
            for (int i = 0; i < logins.Count; i++)
                Assert.InRange((int)JObject.Parse(await (await logins[i]).Content.ReadAsStringAsync())["expires_in"], (1 + i % 3) * 86400 - 60, (1 + i % 3) * 86400);
        }

        [Fact]
        public async Task WebUsersLogInOnlyThroughThePatientsAppOrTheDefaultClient()
        {
            string web = Unique("web");
            api.CreateUser(web, "clave123", 999, 10);
            await api.Token(web, "clave123", "PacientesApp");
            await api.Token(web, "clave123");
            // The user with roles 999 and 10 logs in through PacientesApp and the default client,
            // but PrestadoresApp answers 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await api.PostToken(web, "clave123", "PrestadoresApp")).StatusCode);

            string user = Unique("user");
            api.CreateUser(user, "clave123");
            await api.Token(user, "clave123", "PrestadoresApp");
            // The reverse holds for a user created without extra roles: PrestadoresApp works and
            // PacientesApp answers 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await api.PostToken(user, "clave123", "PacientesApp")).StatusCode);
        }

        [Fact]
        public async Task ExternalCodesLogInWithTheirUsersPassword()
        {
            // webFeelTurnos: cod_prestador is the user's EntRoleID
            string alias = Unique("user");
            string entityId = api.CreateUser(alias, "secreto1", 998, 200);
            int entRoleId;
            using (var db = api.Db())
            {
                entRoleId = db.ExecuteScalar<int>("SELECT EntRoleID FROM EntityRole WHERE EntityID = @entityId AND RoleID = 998", new { entityId });
                // Relates the entity 'O2K' (role 701) to the user's entity (role 405) with the
                // alias as ExternalID. The FenrolorPrestadoresWeb and OmarBR logins below resolve
                // the alias through this relation.
                db.Execute("INSERT INTO EntityRelation (EntityID, RolID, EntityRelatedID, RolRelatedID, RelationType, XMLData) VALUES ('O2K', 701, @entityId, 405, 'SistemaExternoProfesional', @xml)",
                    new { entityId, xml = "<EntityRelation><ExternalID>" + alias + "</ExternalID></EntityRelation>" });
            }
            // The username "x" plays no part: the fourth argument is the code that picks the user,
            // and the password must be that user's. An empty password and an unknown code are both
            // refused.
            await api.Token("x", "secreto1", "webFeelTurnos", entRoleId.ToString());
            Assert.Equal(HttpStatusCode.BadRequest, (await api.PostToken("x", "", "webFeelTurnos", entRoleId.ToString())).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await api.PostToken("x", "", "webFeelTurnos", "999999")).StatusCode);

            // FenrolorPrestadoresWeb: the agendable that O2K knows by that code, then its user
            await api.Token("x", "secreto1", "FenrolorPrestadoresWeb", alias);
            Assert.Equal(HttpStatusCode.BadRequest, (await api.PostToken("x", "otra", "FenrolorPrestadoresWeb", alias)).StatusCode);
            var unknown = await api.PostToken("x", "", "FenrolorPrestadoresWeb", "no-existe");
            // An unknown code is refused with this message in the body.
            Assert.Contains("No se encontró ese agendable.", await unknown.Content.ReadAsStringAsync());

            // OmarBR: the user of the professional that O2K knows by that code
            await api.Token("x", "secreto1", "OmarBR", alias);
            Assert.Equal(HttpStatusCode.BadRequest, (await api.PostToken("x", "", "OmarBR", alias)).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await api.PostToken("x", "", "OmarBR", "no-existe")).StatusCode);
        }

        [Fact]
        public async Task CalveviaNeedsAnActiveProfessionalRoleAndAuditsEachAttempt()
        {
            string medico = Unique("medico");
            string entityId = api.CreateUser(medico, "clave123", 998, 403);
            // Role 403 is what lets this user in through PrestadoresCALVEVIA.
            string token = await api.Token(medico, "clave123", "PrestadoresCALVEVIA");
            Assert.Equal(HttpStatusCode.OK, (await api.Get("api/Motivos/GetMotivosCita", token)).StatusCode);

            Assert.Equal(HttpStatusCode.BadRequest, (await api.PostToken(medico, "mala", "PrestadoresCALVEVIA")).StatusCode);

            string solo = Unique("solo");
            api.CreateUser(solo, "clave123");
            // A user with a valid password but without role 403 is refused on this client.
            Assert.Equal(HttpStatusCode.BadRequest, (await api.PostToken(solo, "clave123", "PrestadoresCALVEVIA")).StatusCode);

            // the bearer check re-reads the roles: once the professional role ends, the same token is refused
            using (var db = api.Db())
                db.Execute("UPDATE EntityRole SET DateTo = GETDATE() WHERE EntityID = @entityId AND RoleID = 403", new { entityId });
            // The same token now answers 401, so the role check runs on each request and not only
            // at login.
            Assert.Equal(HttpStatusCode.Unauthorized, (await api.Get("api/Motivos/GetMotivosCita", token)).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await api.PostToken(medico, "clave123", "PrestadoresCALVEVIA")).StatusCode);

            using (var db = api.Db())
            {
                // Ordered by Id so rows follow the order of the attempts. The tuple takes the
                // columns in the order selected.
                var audit = db.Query<(string Username, string Accion, string Motivo)>(
                    "SELECT Username, Accion, Motivo FROM AuditoriaCambios WHERE Username IN (@medico, @solo) ORDER BY Id", new { medico, solo }).ToList();
                // Four login attempts, four rows: the failed attempts are recorded with their
                // reason. The GET calls, including the refused one, add no rows.
                Assert.Equal(new[]
                {
                    (medico, "TradicionalExitoso", "Tradicional-Exitoso"),
                    (medico, "TradicionalFallido", "Tradicional-CredencialesInvalidas"),
                    (solo, "TradicionalFallido", "Tradicional-CredencialesInvalidas"),
                    (medico, "TradicionalFallido", "Tradicional-ProfesionalInactivo"),
                }, audit);
            }
        }
    }
}
