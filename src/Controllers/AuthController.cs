/*
 * Signs staff in through an external OAuth provider and hands them a bearer token. ExternalLogin
 * maps the provider name to an OWIN authentication type and returns a ChallengeResult whose
 * redirect leads back to ExternalCallback. The callback checks returnUrl against an allow-list,
 * reads the identity from the external cookie, finds the user by e-mail and checks the user's
 * roles. It then redirects to returnUrl with either an oauth_error or the token in the query
 * string. Every redirect outcome is audited, and once an identity has been read, each normal exit
 * signs out the external cookie. HashPasswords separately hashes strings for authorized callers.
 */
using Microsoft.AspNet.Identity;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Zenmevo.PrestadoresAPI.Security;
using Zenmevo.PrestadoresAPI.Services;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Enums;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace Zenmevo.PrestadoresAPI.Controllers
{
    [RoutePrefix("auth")]
    public class AuthController : ApiController
    {
        private IAuthenticationManager Auth => HttpContext.Current.GetOwinContext().Authentication;
        /// <summary>
        /// One instance is shared by all requests and is used only through
        /// RegistrarAuditoriaSocialAsync.
        /// </summary>
        private static readonly AuditoriaService Auditoria = new AuditoriaService();

        // 1️⃣ Redirige al proveedor externo
        [AllowAnonymous]
        [HttpGet]
        [Route("external/{provider}")]
        public IHttpActionResult ExternalLogin(string provider, string returnUrl)
        {
            // Matching ignores case, so "GOOGLE" becomes "Google". The result must equal an
            // authentication type registered in OWIN, or the challenge finds no handler.
            var authenticationType = provider.Equals("google", StringComparison.OrdinalIgnoreCase) ? "Google"
                : provider.Equals("microsoft", StringComparison.OrdinalIgnoreCase) ? "Microsoft"
                : provider.Equals("yahoo", StringComparison.OrdinalIgnoreCase) ? "Yahoo"
                : null;

            if (authenticationType == null)
                return BadRequest("Proveedor no soportado");

            // Callback al que redirigirá el proveedor
            var baseUrl = ConfigurationManager.AppSettings["Auth:BaseUrl"]?.TrimEnd('/');
            // Trimming the trailing slash avoids a double slash before /auth. If Auth:BaseUrl is
            // missing, baseUrl is null and the result is the relative "/auth/callback?...".
            var redirectUri = baseUrl + $"/auth/callback?returnUrl={HttpUtility.UrlEncode(returnUrl)}&loginProvider={HttpUtility.UrlEncode(authenticationType)}";

            var properties = new AuthenticationProperties { RedirectUri = redirectUri };
            // This entry is stored with the external sign-in and read back in the callback by
            // ObtenerProveedor.
            properties.Dictionary["LoginProvider"] = authenticationType;

            return new Controllers.Auth.ChallengeResult(authenticationType, this, properties);
        }

        // 2️⃣ Callback después de login en el proveedor
        [AllowAnonymous]
        [HttpGet]
        [Route("callback")]
        public async Task<IHttpActionResult> ExternalCallback(string returnUrl, string error = null, string error_description = null, string loginProvider = null)
        {
            // This runs before anything else because every later exit, including the one that
            // carries the token, redirects to returnUrl.
            if (!RetornoPermitido(returnUrl))
                return BadRequest("Dirección de retorno no permitida");

            // Set from the query first so that failures before an identity exists can still be
            // audited. It is replaced once the identity is read.
            var proveedor = AuditoriaLogin.NormalizarProveedor(loginProvider);

            if (!string.IsNullOrWhiteSpace(error))
            {
                // Only access_denied counts as a user refusal, and any other code is audited as a
                // provider error. The raw code is still passed back to the front end.
                var razon = string.Equals(error, "access_denied", StringComparison.OrdinalIgnoreCase)
                    ? "AccesoDenegado"
                    : "ErrorProveedor";

                await RegistrarAuditoriaSocialAsync(proveedor, "SocialFallido", razon);
                return Redirect(AppendQuery(returnUrl, "oauth_error=" + HttpUtility.UrlEncode(error)));
            }

            // A null result or identity means the provider round trip left no external cookie, so
            // there is nothing to sign out on this exit.
            var result = await Request.GetOwinContext().Authentication.AuthenticateAsync(DefaultAuthenticationTypes.ExternalCookie);
            if (result?.Identity == null)
            {
                await RegistrarAuditoriaSocialAsync(proveedor, "SocialFallido", "AccesoDenegado");
                return Redirect(AppendQuery(returnUrl, "oauth_error=access_denied"));
            }

            var identity = result.Identity;
            // The provider comes from the LoginProvider claim first, then from the entry
            // ExternalLogin put in the properties, then from the query parameter.
            proveedor = AuditoriaLogin.NormalizarProveedor(identity.FindFirst("LoginProvider")?.Value ?? ObtenerProveedor(result.Properties, loginProvider));
            // Providers put the e-mail under different claim types, so the first claim found wins.
            // If that claim's value is empty, the check below rejects it with no_email rather than
            // trying the next claim.
            var email = identity.FindFirst(ClaimTypes.Email)?.Value
                       ?? identity.FindFirst("email")?.Value
                       ?? identity.FindFirst("preferred_username")?.Value
                       ?? identity.FindFirst("upn")?.Value;

            if (string.IsNullOrWhiteSpace(email))
            {
                await RegistrarAuditoriaSocialAsync(proveedor, "SocialFallido", "AccesoDenegado");
                Request.GetOwinContext().Authentication.SignOut(DefaultAuthenticationTypes.ExternalCookie);
                return Redirect(AppendQuery(returnUrl, "oauth_error=no_email"));
            }

            using (var ctx = new DBContext())
            {
                var usuarios = new PrestadorServices(ctx);

                var u = usuarios.GetByEmail(email);
                if (u == null)
                {
                    await RegistrarAuditoriaSocialAsync(proveedor, "SocialFallido", "AccesoDenegado", emailIntentado: email);
                    Request.GetOwinContext().Authentication.SignOut(DefaultAuthenticationTypes.ExternalCookie);
                    return Redirect(AppendQuery(returnUrl, "oauth_error=user_not_exists"));
                }

                var personRoleRepository = new PersonRoleRepository(ctx);
                // The roles are materialized once, because both the count and the search below use
                // them.
                List<PersonRole> roles = personRoleRepository.GetRoles(u.EntityID).ToList();
                PersonRole roleProfesional = roles.FirstOrDefault(role => role.RoleID == (int)Roles.Profesional);

                // Two roles are required, one of them Profesional. A user whose only role is
                // Profesional is rejected as user_unavailable.
                if (roles.Count < 2 || roleProfesional == null)
                {
                    await RegistrarAuditoriaSocialAsync(proveedor, "SocialFallido", "AccesoDenegado", u);
                    Request.GetOwinContext().Authentication.SignOut(DefaultAuthenticationTypes.ExternalCookie);
                    return Redirect(AppendQuery(returnUrl, "oauth_error=user_unavailable"));
                }

                // Any non-null DateTo counts as inactive, whatever date it holds.
                if (roleProfesional.DateTo != null)
                {
                    await RegistrarAuditoriaSocialAsync(proveedor, "SocialFallido", "ProfesionalInactivo", u);
                    Request.GetOwinContext().Authentication.SignOut(DefaultAuthenticationTypes.ExternalCookie);
                    return Redirect(AppendQuery(returnUrl, "oauth_error=professional_inactive"));
                }

                // A missing setting defaults to one day. A non-numeric value throws
                // FormatException, which leaves the action with no audit entry and no sign-out.
                // dias sets the claims, the token lifetime and expires_in.
                int dias = int.Parse(ConfigurationManager.AppSettings["DiasToken"] ?? "1");
                IEnumerable<Claim> claims = TokenFactory.BuildClaimsForUser(ctx, u, dias);
                // token is dynamic, so its access_token member is only resolved at run time, in
                // the cast below.
                dynamic token = TokenFactory.IssueBearerToken(claims, dias);
                await RegistrarAuditoriaSocialAsync(proveedor, "SocialExitoso", "Exitoso", u);

                // The external cookie is no longer needed once the bearer token exists.
                Request.GetOwinContext().Authentication.SignOut(DefaultAuthenticationTypes.ExternalCookie);

                // expires_in is in seconds: dias 1 gives 86400 and dias 7 gives 604800.
                string redirect = AppendQuery(
                    returnUrl,
                    "access_token=" + HttpUtility.UrlEncode((string)token.access_token) +
                    $"&token_type=bearer" +
                    $"&expires_in={(int)TimeSpan.FromDays(dias).TotalSeconds}"
                );
                return Redirect(redirect);
            }
        }

        /// <summary>
        /// Falls back to the fallback value when properties or its Dictionary is null, or when the
        /// key was never set.
        /// </summary>
        private static string ObtenerProveedor(AuthenticationProperties properties, string fallback)
        {
            string provider;
            return properties?.Dictionary != null && properties.Dictionary.TryGetValue("LoginProvider", out provider)
                ? provider
                : fallback;
        }

        /// <summary>
        /// The audit user is the Alias when the user is known, otherwise the attempted e-mail. Both
        /// it and the entity ID pass through AuditoriaLogin.ValorODesconocido, which handles the
        /// null case.
        /// </summary>
        private static Task RegistrarAuditoriaSocialAsync(string proveedor, string accion, string resultado, Webfeel.Models.Usuario usuario = null, string emailIntentado = null)
        {
            return Auditoria.RegistrarAsync(
                AuditoriaLogin.ValorODesconocido(usuario?.Alias ?? emailIntentado),
                "Login Prestadores",
                accion,
                AuditoriaLogin.MotivoSocial(proveedor, resultado),
                AuditoriaLogin.ValorODesconocido(usuario?.EntityID));
        }

        // Sólo se vuelve a los front ends de Auth:ReturnUrls (se comparan esquema, host y puerto)
        private static bool RetornoPermitido(string returnUrl) =>
            Uri.TryCreate(returnUrl, UriKind.Absolute, out Uri destino) &&
            (ConfigurationManager.AppSettings["Auth:ReturnUrls"] ?? "").Split(',').Any(u =>
                Uri.TryCreate(u.Trim(), UriKind.Absolute, out Uri permitido) &&
                Uri.Compare(destino, permitido, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0);

        /// <summary>
        /// query is appended as given, so callers encode their values. The separator depends only
        /// on whether '?' appears anywhere in url: "/login" gets "?oauth_error=no_email", and
        /// "/login?a=1" gets "&amp;oauth_error=no_email".
        /// </summary>
        private static string AppendQuery(string url, string query)
        {
            string sep = url.Contains("?") ? "&" : "?";
            return url + sep + query;
        }

        /// <summary>
        /// Needs an authenticated caller. A null or empty body gives 400, and ToList makes every
        /// hash run inside the action.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("hash")]
        public IEnumerable<string> HashPasswords([FromBody] List<string> passwords)
        {
            if (passwords == null || !passwords.Any())
                throw new HttpResponseException(HttpStatusCode.BadRequest);

            return
                passwords
                    .Select(p => SecurityService.HashPassword(p))
                    .ToList();
        }
    }
}
