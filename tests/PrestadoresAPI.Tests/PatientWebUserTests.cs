/*
 * Integration tests drive the patient web-account endpoints over HTTP and check the results
 * through status codes and, where needed, straight in the database. Each test registers a fresh
 * account with a unique alias and the password "inicial1". The activation or reset token is read
 * from the last mail captured for that address and then replayed to show it works once. Logins go
 * through api.PostToken with the "PacientesApp" client, and only the status code is compared.
 * Database checks read the EntityRole rows with RoleID 999 and their ConsolidatedXML.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dapper;
using Newtonsoft.Json.Linq;
using Xunit;
using static PrestadoresAPI.Tests.Api;

namespace PrestadoresAPI.Tests
{
    /// <summary>Patient-portal accounts (register, activate, reset and change the password, contact details).</summary>
    [Collection("api")]
    public class PatientWebUserTests
    {
        /// <summary>
        /// Supplied by xUnit through the constructor for the "api" collection, and used for HTTP
        /// calls, tokens and database connections.
        /// </summary>
        private readonly Api api;

        public PatientWebUserTests(Api api) { this.api = api; }

        /// <summary>The token of the last link mailed to that address.</summary>
        private async Task<string> MailedToken(string email)
        {
            // Asks the services endpoint for the mails sent to this address; mails.Last takes the
            // final entry of the returned array as the latest link.
            var mails = JArray.Parse(await api.Http.GetStringAsync(new Uri(api.Services, "_mail?to=" + email)));
            // The pattern captures hex digits, a dot and fourteen digits after "?t=", the
            // yyyyMMddHHmmss stamp that the reset test rewrites. Groups[1] leaves out the "?t="
            // prefix, and when no link matches, Value is an empty string.
            return Regex.Match((string)mails.Last["html"], @"\?t=([0-9a-f]+\.\d{14})").Groups[1].Value;
        }

        /// <summary>
        /// Tests compare this code with OK and BadRequest to tell accepted credentials from refused
        /// ones.
        /// </summary>
        private async Task<HttpStatusCode> Login(string alias, string password) =>
            (await api.PostToken(alias, password, "PacientesApp")).StatusCode;

        private Task<HttpResponseMessage> Post(string path) => api.Send(HttpMethod.Post, path, null);

        /// <summary>
        /// With dni left null, the request carries no document number. The alias and email come
        /// from Unique(), so repeated runs do not collide with the duplicate checks.
        /// </summary>
        private async Task<(string Alias, string Email)> Register(string dni = null)
        {
            string alias = "Web" + Unique(), email = alias + "@portal.local";
            var response = await api.Send(HttpMethod.Post, "api/Patient/RegisterPacienteUsuario", null,
                new { Alias = alias, Email = email, Clave = "inicial1", Celular = "1150000000", TipoDoc = "DNI", NroDoc = dni, Names = "Nora", SurNames = "Portal" });
            // Registration has to succeed before callers read the activation mail.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return (alias, email);
        }

        [Fact]
        public async Task RegisteringMailsAnActivationLinkThatWorksOnceAndLinksThePatient()
        {
            string dni = Dni();
            // The patient is created first and then found by document, so that registering with
            // the same DNI has a patient to link to.
            var patient = await api.CreatePatient(dni);
            var found = await api.Json(HttpMethod.Get, $"api/Patient/RegistrationSearch?NroDoc={dni}&TipoDoc=DNI", null);
            Assert.Equal((int)patient["EntRoleID"], (int)found["EntRoleID"]);

            var (alias, email) = await Register(dni);
            // The password is correct, but the account is not activated yet, so the login is
            // refused.
            Assert.Equal(HttpStatusCode.BadRequest, await Login(alias, "inicial1"));
            string token = await MailedToken(email);
            Assert.Equal(HttpStatusCode.OK, (await Post("api/Patient/ActivatePacienteUsuario?t=" + token)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, await Login(alias, "inicial1"));
            // The same token fails the second time, which shows that activation links are
            // single-use.
            Assert.Equal(HttpStatusCode.BadRequest, (await Post("api/Patient/ActivatePacienteUsuario?t=" + token)).StatusCode);
            // After activation, the patient's own EntityID carries a RoleID 999 row, so the web
            // account hangs off the patient entity. The IDs are compared ignoring case.
            using (var db = api.Db())
                Assert.Equal((string)patient["EntityID"], db.QuerySingle<string>("SELECT EntityID FROM EntityRole WHERE RoleID = 999 AND EntityID = @e", new { e = (string)patient["EntityID"] }), StringComparer.OrdinalIgnoreCase);

            // The upper-cased copy of a registered email is refused, which shows that the
            // duplicate check ignores email case.
            Assert.Equal(HttpStatusCode.BadRequest, (await api.Send(HttpMethod.Post, "api/Patient/RegisterPacienteUsuario", null,
                new { Alias = "Otro" + Unique(), Email = email.ToUpperInvariant(), Clave = "x" })).StatusCode);
            // The lower-cased alias counts as taken (400), while an unused name returns OK.
            Assert.Equal(HttpStatusCode.BadRequest, (await api.Get("api/Patient/CheckExistanceAliasOMail?aliasMail=" + alias.ToLowerInvariant(), null)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await api.Get("api/Patient/CheckExistanceAliasOMail?aliasMail=libre" + Unique(), null)).StatusCode);
        }

        [Fact]
        public async Task PasswordResetLinksWorkOnceAndExpire()
        {
            string dni = Dni();
            await api.CreatePatient(dni);
            var (alias, email) = await Register(dni);
            // A reset can be started by document number; the email path is used at 79.
            Assert.Equal(HttpStatusCode.OK, (await Post("api/Patient/InitResetPassword?docAliasMail=" + dni)).StatusCode);
            string token = await MailedToken(email);
            Assert.Equal(HttpStatusCode.OK, (await Post($"api/Patient/ResetPassword?t={token}&pwd=nueva22")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, await Login(alias, "nueva22"));
            // The reset token is single-use like the activation token.
            Assert.Equal(HttpStatusCode.BadRequest, (await Post($"api/Patient/ResetPassword?t={token}&pwd=otra33")).StatusCode);

            Assert.Equal(HttpStatusCode.OK, (await Post("api/Patient/InitResetPassword?docAliasMail=" + email)).StatusCode);
            token = await MailedToken(email);
            // Keeps the hex part before the dot and appends the local time one minute ago as
            // yyyyMMddHHmmss, giving a token that is otherwise valid but past its stamp.
            string expired = token.Split('.')[0] + "." + DateTime.Now.AddMinutes(-1).ToString("yyyyMMddHHmmss");
            // REPLACE needs text, so the xml column is cast to nvarchar(max). Only rows whose XML
            // holds this token change.
            using (var db = api.Db())
                db.Execute("UPDATE EntityRole SET ConsolidatedXML = REPLACE(CAST(ConsolidatedXML AS nvarchar(max)), @token, @expired) WHERE RoleID = 999", new { token, expired });
            Assert.Equal(HttpStatusCode.BadRequest, (await Post($"api/Patient/ResetPassword?t={expired}&pwd=otra33")).StatusCode);
            // The refused reset left the earlier password in place.
            Assert.Equal(HttpStatusCode.OK, await Login(alias, "nueva22"));
            // An unknown document, alias or mail returns NotFound rather than BadRequest.
            Assert.Equal(HttpStatusCode.NotFound, (await Post("api/Patient/InitResetPassword?docAliasMail=nadie" + Unique())).StatusCode);
        }

        [Fact]
        public async Task LoggedUsersChangeTheirPasswordAndContact()
        {
            var (alias, email) = await Register();
            // Activates the first account so it can log in; the second account exists only to own
            // an email that is already taken.
            await Post("api/Patient/ActivatePacienteUsuario?t=" + await MailedToken(email));
            var (_, otherEmail) = await Register();
            string token = await api.Token(alias, "inicial1", "PacientesApp");

            // A wrong current password refuses the change.
            Assert.Equal(HttpStatusCode.BadRequest, (await api.Send(HttpMethod.Post, "api/Patient/ChangePassword?alias=" + alias, token, new { currentPwd = "mala", newPwd = "x" })).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await api.Send(HttpMethod.Post, "api/Patient/ChangePassword?alias=" + alias, token, new { currentPwd = "inicial1", newPwd = "segunda2" })).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, await Login(alias, "inicial1"));
            Assert.Equal(HttpStatusCode.OK, await Login(alias, "segunda2"));

            // The email and phone travel in the query string, and the new email is the old one
            // with a prefix, so it is unused.
            Assert.Equal(HttpStatusCode.OK, (await api.Send(HttpMethod.Put, "api/Patient/UpdateContactoPacienteUsuario?email=nuevo." + email + "&celular=1166667777", token)).StatusCode);
            // An email that belongs to another account is refused.
            Assert.Equal(HttpStatusCode.BadRequest, (await api.Send(HttpMethod.Put, "api/Patient/UpdateContactoPacienteUsuario?email=" + otherEmail, token)).StatusCode);
            using (var db = api.Db())
            {
                // Finds this account's row by reading the Alias element of its XML with an XQuery
                // value() call.
                string xml = db.QuerySingle<string>("SELECT CAST(ConsolidatedXML AS nvarchar(max)) FROM EntityRole WHERE RoleID = 999 AND ConsolidatedXML.value('(/UsuarioWeb/Alias/text())[1]', 'nvarchar(200)') = @alias", new { alias });
                Assert.Contains("<Email>nuevo." + email + "</Email>", xml);
                Assert.Contains("<Celular>1166667777</Celular>", xml);
            }
        }
    }
}
