/*
 * Tests external sign-in over HTTP: a fresh client per sign-in plays the browser and follows the
 * challenge, the sign-in page, the provider's answer and auth/callback by hand, reading each
 * redirect's Location. Results are judged on the final redirect to the front end, carrying
 * access_token or oauth_error, and on AuditoriaCambios rows read with Dapper. Further tests cover
 * a provider-reported error, an unsupported provider and the auth/hash endpoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Dapper;
using Xunit;
using Zenmevo.Webfeel.Application.Services;
using static PrestadoresAPI.Tests.Api;

namespace PrestadoresAPI.Tests
{
    /// <summary>Sign-in with Google, Microsoft or Yahoo through the sign-in stand-in, then a bearer token for the front end.</summary>
    [Collection("api")]
    public class SocialLoginTests
    {
        /// <summary>
        /// Return address the tests expect to be accepted; any other address gets no token.
        /// </summary>
        private const string Front = "https://127.0.0.1:44301/app";
        private readonly Api api;

        public SocialLoginTests(Api api) { this.api = api; }

        /// <summary>What a browser does: the program's challenge, the stand-in's page where the person types the e-mail,
        /// the provider's answer to the program's callback path, then auth/callback. Answers the challenge's redirect and
        /// where the program finally sends the browser.</summary>
        private async Task<(Uri Authorize, Uri Final)> SignIn(HttpClient browser, string provider, string email, string returnUrl = Front)
        {
            // returnUrl is escaped because it is a full URL carried inside the query.
            var challenge = await browser.GetAsync($"auth/external/{provider}?returnUrl={Uri.EscapeDataString(returnUrl)}");
            Assert.Equal(HttpStatusCode.Found, challenge.StatusCode);
            var authorize = challenge.Headers.Location;
            // The sign-in page must offer a login_hint field; the next request fills it with the
            // e-mail, as the person would.
            Assert.Contains("name=\"login_hint\"", await (await browser.GetAsync(authorize)).Content.ReadAsStringAsync());
            // The authorize URL already has a query, so the hint is appended with &.
            var answer = await browser.GetAsync(authorize + "&login_hint=" + Uri.EscapeDataString(email));
            var callback = await browser.GetAsync(answer.Headers.Location);
            Assert.Equal(HttpStatusCode.Found, callback.StatusCode);
            // Returns the authorize URL for inspection and the Location of auth/callback's answer,
            // which is null when it does not redirect.
            return (authorize, (await browser.GetAsync(callback.Headers.Location)).Headers.Location);
        }

        /// <summary>
        /// Audit rows of one username in insertion order.
        /// </summary>
        private List<(string Username, string Accion, string Motivo)> Audit(string username)
        {
            using (var db = api.Db())
                return db.Query<(string, string, string)>("SELECT Username, Accion, Motivo FROM AuditoriaCambios WHERE Username = @username ORDER BY Id", new { username }).ToList();
        }

        [Fact]
        public async Task GoogleSignInGivesTheProfessionalABearerToken()
        {
            string medico = Unique("medico");
            api.CreateUser(medico, "clave123", 998, 403);
            using (var browser = Api.Client(api.BaseUrl))
            {
                // The e-mail is upper-cased, so matching it to the lower-case username must ignore
                // case; the audit still records the username as created.
                var (authorize, final) = await SignIn(browser, "google", medico.ToUpperInvariant() + "@TEST.local");

                var asked = HttpUtility.ParseQueryString(authorize.Query);
                Assert.StartsWith(api.Services + "signin/accounts.google.com/o/oauth2/v2/auth?", authorize.ToString());
                // Expected client id, the program's signin-google callback path, and the
                // authorization-code response type.
                Assert.Equal(("prestadores-google", api.BaseUrl + "signin-google", "code"), (asked["client_id"], asked["redirect_uri"], asked["response_type"]));
                Assert.NotEmpty(asked["state"]);

                Assert.StartsWith(Front + "?access_token=", final.ToString());
                var answer = HttpUtility.ParseQueryString(final.Query);
                // expires_in 86400 seconds is one day.
                Assert.Equal(("bearer", "86400"), (answer["token_type"], answer["expires_in"]));
                // The issued token must be accepted by a protected API call.
                Assert.Equal(HttpStatusCode.OK, (await api.Get("api/Motivos/GetMotivosCita", answer["access_token"])).StatusCode);
                Assert.Equal(new[] { (medico, "SocialExitoso", "Google-Exitoso") }, Audit(medico));

                // the external cookie served once: it is deleted with the token's redirect, and without it there is no login
                var again = await browser.GetAsync($"auth/callback?returnUrl={Uri.EscapeDataString(Front)}&loginProvider=Google");
                Assert.Equal(Front + "?oauth_error=access_denied", again.Headers.Location.ToString());
            }
            // a return address outside the configured front ends gets no token
            using (var browser = Api.Client(api.BaseUrl))
                Assert.Null((await SignIn(browser, "google", medico + "@test.local", "https://otro.test/app")).Final);
        }

        [Fact]
        public async Task MicrosoftSignInRefusesUnknownUnavailableAndInactiveProfessionals()
        {
            string nadie = Unique("nadie") + "@test.local", solo = Unique("solo"), inactivo = Unique("inactivo");
            api.CreateUser(solo, "clave123");
            // CreateUser returns the entity id, used to find the user's role rows.
            string inactivoId = api.CreateUser(inactivo, "clave123", 998, 403);
            using (var db = api.Db())
                db.Execute("UPDATE EntityRole SET DateTo = GETDATE() WHERE EntityID = @inactivoId AND RoleID = 403", new { inactivoId });

            // Each case gives the e-mail, the expected oauth_error and the username audited; an
            // unknown e-mail is audited under the e-mail itself.
            foreach (var (email, error, audited) in new[]
            {
                (nadie, "user_not_exists", nadie), (solo + "@test.local", "user_unavailable", solo), (inactivo + "@test.local", "professional_inactive", inactivo),
            })
                using (var browser = Api.Client(api.BaseUrl))
                {
                    var (authorize, final) = await SignIn(browser, "microsoft", email);
                    Assert.StartsWith(api.Services + "signin/login.microsoftonline.com/common/v2.0/authorize?", authorize.ToString());
                    Assert.Equal(Front + "?oauth_error=" + error, final.ToString());
                    // Exactly one failed-login row per user.
                    Assert.Equal("SocialFallido", Audit(audited).Single().Accion);
                }
            Assert.Equal("Microsoft-ProfesionalInactivo", Audit(inactivo).Single().Motivo);
        }

        [Fact]
        public async Task ProviderErrorsAndUnsupportedProvidersEndInTheErrorBranches()
        {
            // Rows under DESCONOCIDO may already exist, so they are counted first and only new
            // ones are compared.
            int desconocidos = Audit("DESCONOCIDO").Count;
            using (var browser = Api.Client(api.BaseUrl))
            {
                // An error sent by the provider to the callback goes straight to the error
                // redirect with the same code.
                Assert.Equal(Front + "?oauth_error=server_error", (await browser.GetAsync($"auth/callback?returnUrl={Uri.EscapeDataString(Front)}&loginProvider=Microsoft&error=server_error")).Headers.Location.ToString());
                // facebook is refused with 400 and adds no audit row, since only the Microsoft
                // error row is new.
                Assert.Equal(HttpStatusCode.BadRequest, (await browser.GetAsync($"auth/external/facebook?returnUrl={Uri.EscapeDataString(Front)}")).StatusCode);
            }
            Assert.Equal(new[] { "Microsoft-ErrorProveedor" }, Audit("DESCONOCIDO").Skip(desconocidos).Select(a => a.Motivo));
        }

        [Fact]
        public async Task HashGivesAPasswordHashForEachTextAndRefusesAnEmptyList()
        {
            string token = await api.UserToken();
            // One hash per text, in the order sent, each checked against its own text.
            var hashes = (await api.Json(HttpMethod.Post, "auth/hash", token, new[] { "uno", "dos" })).ToObject<string[]>();
            Assert.True(SecurityService.VerifyHashedPassword(hashes[0], "uno") && SecurityService.VerifyHashedPassword(hashes[1], "dos"));
            // An empty list is a bad request; without a bearer token the call is unauthorized.
            Assert.Equal(HttpStatusCode.BadRequest, (await api.Send(HttpMethod.Post, "auth/hash", token, new string[0])).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await api.Http.PostAsJsonAsync("auth/hash", new[] { "uno" })).StatusCode);
        }
    }
}
