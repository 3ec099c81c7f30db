// Stand-in replacement for the package Microsoft.Owin.Security.OAuth (the token endpoint of the authorization
// server and the bearer-token authentication), written from the project's callers.
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.DataProtection;
using Microsoft.Owin.Security.OAuth;
using Microsoft.Owin.Security.Provider;
using Newtonsoft.Json.Linq;

namespace Microsoft.Owin.Security.OAuth
{
    public static class OAuthDefaults
    {
        public const string AuthenticationType = "Bearer";
    }

    public class OAuthAuthorizationServerOptions : AuthenticationOptions
    {
        public OAuthAuthorizationServerOptions() : base(OAuthDefaults.AuthenticationType) { }
        public bool AllowInsecureHttp { get; set; }
        public PathString TokenEndpointPath { get; set; }
        public TimeSpan AccessTokenExpireTimeSpan { get; set; } = TimeSpan.FromMinutes(20);
        /// <summary>
        /// These options carry only the token-endpoint settings; the real class also has the
        /// authorize-endpoint path, the refresh-token and authorization-code providers and a system
        /// clock, none of which exist here.
        /// </summary>
        public OAuthAuthorizationServerProvider Provider { get; set; } = new OAuthAuthorizationServerProvider();
        /// <summary>Set by UseOAuthAuthorizationServer when left empty; the app's bearer middleware uses the same.</summary>
        public ISecureDataFormat<AuthenticationTicket> AccessTokenFormat { get; set; }
    }

    public class OAuthBearerAuthenticationOptions : AuthenticationOptions
    {
        public OAuthBearerAuthenticationOptions() : base(OAuthDefaults.AuthenticationType) { }
        public OAuthBearerAuthenticationProvider Provider { get; set; } = new OAuthBearerAuthenticationProvider();
        public ISecureDataFormat<AuthenticationTicket> AccessTokenFormat { get; set; }
    }

    /// <summary>
    /// Only four notifications exist here, while the real provider also has others such as
    /// GrantClientCredentials, GrantRefreshToken, ValidateClientRedirectUri and
    /// TokenEndpointResponse.
    /// </summary>
    public class OAuthAuthorizationServerProvider
    {
        public virtual Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context) => Task.CompletedTask;
        public virtual Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context) => Task.CompletedTask;
        public virtual Task GrantCustomExtension(OAuthGrantCustomExtensionContext context) => Task.CompletedTask;
        public virtual Task TokenEndpoint(OAuthTokenEndpointContext context) => Task.CompletedTask;
    }

    /// <summary>
    /// Only ValidateIdentity exists here; the real provider also has RequestToken and
    /// ApplyChallenge, so in this stub a token can come only from the Authorization header.
    /// </summary>
    public class OAuthBearerAuthenticationProvider
    {
        public virtual Task ValidateIdentity(OAuthValidateIdentityContext context) => Task.CompletedTask;
    }

    public abstract class BaseValidatingContext<TOptions> : BaseContext<TOptions>
    {
        protected BaseValidatingContext(IOwinContext context, TOptions options) : base(context, options) { }
        public bool IsValidated { get; private set; }
        public string Error { get; private set; }
        public string ErrorDescription { get; private set; }
        public bool Validated() { IsValidated = true; Error = ErrorDescription = null; return true; }
        public void Rejected() => IsValidated = false;
        public void SetError(string error, string errorDescription = null) { Error = error; ErrorDescription = errorDescription; Rejected(); }
    }

    public abstract class BaseValidatingTicketContext<TOptions> : BaseValidatingContext<TOptions>
    {
        protected BaseValidatingTicketContext(IOwinContext context, TOptions options, AuthenticationTicket ticket) : base(context, options) { Ticket = ticket; }
        public AuthenticationTicket Ticket { get; private set; }
        public bool Validated(AuthenticationTicket ticket) { Ticket = ticket; return Validated(); }
        public bool Validated(ClaimsIdentity identity) => Validated(new AuthenticationTicket(identity, Ticket?.Properties));
    }

    /// <summary>
    /// Unlike the real context, this one has no TryGetBasicCredentials, TryGetFormCredentials or
    /// Validated(clientId), so a provider here can only validate or reject without naming the
    /// client.
    /// </summary>
    public class OAuthValidateClientAuthenticationContext : BaseValidatingContext<OAuthAuthorizationServerOptions>
    {
        public OAuthValidateClientAuthenticationContext(IOwinContext context, OAuthAuthorizationServerOptions options, IReadableStringCollection parameters)
            : base(context, options) { Parameters = parameters; }
        public IReadableStringCollection Parameters { get; }
        public string ClientId => Parameters.Get("client_id");
    }

    public class OAuthGrantResourceOwnerCredentialsContext : BaseValidatingTicketContext<OAuthAuthorizationServerOptions>
    {
        public OAuthGrantResourceOwnerCredentialsContext(IOwinContext context, OAuthAuthorizationServerOptions options, IReadableStringCollection parameters)
            : base(context, options, null) { Parameters = parameters; }
        public IReadableStringCollection Parameters { get; }
        public string ClientId => Parameters.Get("client_id");
        public string UserName => Parameters.Get("username");
        public string Password => Parameters.Get("password");
    }

    public class OAuthGrantCustomExtensionContext : BaseValidatingTicketContext<OAuthAuthorizationServerOptions>
    {
        public OAuthGrantCustomExtensionContext(IOwinContext context, OAuthAuthorizationServerOptions options, IReadableStringCollection parameters)
            : base(context, options, null) { Parameters = parameters; }
        public IReadableStringCollection Parameters { get; }
        public string ClientId => Parameters.Get("client_id");
        public string GrantType => Parameters.Get("grant_type");
    }

    public class OAuthTokenEndpointContext : BaseContext<OAuthAuthorizationServerOptions>
    {
        public OAuthTokenEndpointContext(IOwinContext context, OAuthAuthorizationServerOptions options, AuthenticationTicket ticket)
            : base(context, options) { Identity = ticket.Identity; Properties = ticket.Properties; }
        public ClaimsIdentity Identity { get; }
        public AuthenticationProperties Properties { get; }
        public IDictionary<string, object> AdditionalResponseParameters { get; } = new Dictionary<string, object>();
    }

    /// <summary>Starts validated: a provider that returns without a word accepts the ticket.</summary>
    public class OAuthValidateIdentityContext : BaseValidatingTicketContext<OAuthBearerAuthenticationOptions>
    {
        public OAuthValidateIdentityContext(IOwinContext context, OAuthBearerAuthenticationOptions options, AuthenticationTicket ticket)
            : base(context, options, ticket) { Validated(); }
    }

    internal static class OAuthMiddleware
    {
        /// <summary>The app's access-token format: the one a middleware of the app already holds, else a new one
        /// (from the process key and a fixed purpose, so any two of one process read each other's tokens).</summary>
        internal static ISecureDataFormat<AuthenticationTicket> Format(global::Owin.IAppBuilder app, ISecureDataFormat<AuthenticationTicket> own)
        {
            const string key = "security.OAuth#AccessTokenFormat";
            var format = own ?? (app.Properties.TryGetValue(key, out var f) ? f as ISecureDataFormat<AuthenticationTicket> : null)
                ?? new TicketDataFormat(new AesHmacDataProtector("Microsoft.Owin.Security.OAuth|Access_Token|v1"));
            if (!app.Properties.ContainsKey(key)) app.Properties[key] = format;
            return format;
        }

        /// <summary>
        /// POST to the token path. With AllowInsecureHttp false a plain-http request is not taken here: it passes on
        /// down the pipeline (where nothing answers it, so 404), as Katana's server did.
        /// </summary>
        internal static async Task TokenEndpoint(IOwinContext ctx, Func<Task> next, OAuthAuthorizationServerOptions options)
        {
            var request = ctx.Request;
            if (!options.TokenEndpointPath.HasValue || request.Path != options.TokenEndpointPath || request.Method != "POST"
                || (!options.AllowInsecureHttp && !request.IsSecure))
            {
                await next();
                return;
            }

            var form = await request.ReadFormAsync();
            var client = new OAuthValidateClientAuthenticationContext(ctx, options, form);
            await options.Provider.ValidateClientAuthentication(client);
            if (!client.IsValidated) { await Json(ctx, 400, Error(client.Error ?? "invalid_client", client.ErrorDescription)); return; }

            BaseValidatingTicketContext<OAuthAuthorizationServerOptions> grant;
            string grantType = form.Get("grant_type");
            if (string.IsNullOrEmpty(grantType)) { await Json(ctx, 400, Error("invalid_request", "grant_type is missing")); return; }
            // Only password has its own notification here; any other grant type,
            // client_credentials and refresh_token included, goes to GrantCustomExtension, whereas
            // the real server sends those to GrantClientCredentials and GrantRefreshToken.
            if (grantType == "password")
                await options.Provider.GrantResourceOwnerCredentials((OAuthGrantResourceOwnerCredentialsContext)(grant = new OAuthGrantResourceOwnerCredentialsContext(ctx, options, form)));
            else
                await options.Provider.GrantCustomExtension((OAuthGrantCustomExtensionContext)(grant = new OAuthGrantCustomExtensionContext(ctx, options, form)));
            if (!grant.IsValidated || grant.Ticket?.Identity == null)
            {
                await Json(ctx, 400, Error(grant.Error ?? (grantType == "password" ? "invalid_grant" : "unsupported_grant_type"), grant.ErrorDescription));
                return;
            }

            // The lifetime is read after the grant (a provider may change it); dates that a grant set itself are kept.
            var ticket = grant.Ticket;
            var now = DateTimeOffset.UtcNow;
            if (ticket.Properties.IssuedUtc == null) ticket.Properties.IssuedUtc = now;
            if (ticket.Properties.ExpiresUtc == null) ticket.Properties.ExpiresUtc = ticket.Properties.IssuedUtc.Value.Add(options.AccessTokenExpireTimeSpan);
            var endpoint = new OAuthTokenEndpointContext(ctx, options, ticket);
            await options.Provider.TokenEndpoint(endpoint);

            var json = new JObject
            {
                ["access_token"] = options.AccessTokenFormat.Protect(ticket),
                ["token_type"] = "bearer",
                ["expires_in"] = (long)Math.Max(0, Math.Round((ticket.Properties.ExpiresUtc.Value - now).TotalSeconds)),
            };
            foreach (var p in endpoint.AdditionalResponseParameters) json[p.Key] = p.Value == null ? JValue.CreateNull() : JToken.FromObject(p.Value);
            await Json(ctx, 200, json);
        }

        private static JObject Error(string error, string description) =>
            description == null ? new JObject { ["error"] = error } : new JObject { ["error"] = error, ["error_description"] = description };

        private static Task Json(IOwinContext ctx, int status, JObject json)
        {
            var response = ctx.Response;
            response.StatusCode = status;
            response.ContentType = "application/json;charset=UTF-8";
            response.Headers.Set("Cache-Control", "no-cache");
            response.Headers.Set("Pragma", "no-cache");
            response.Headers.Set("Expires", "-1");
            return response.WriteAsync(Encoding.UTF8.GetBytes(json.ToString(Newtonsoft.Json.Formatting.None)));
        }

        /// <summary>Reads "Authorization: Bearer ...". A missing, unreadable, expired or rejected token leaves the request anonymous.</summary>
        internal static async Task Bearer(IOwinContext ctx, Func<Task> next, OAuthBearerAuthenticationOptions options)
        {
            AuthenticationTicket ticket = null;
            string header = ctx.Request.Headers.Get("Authorization");
            if (header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                var candidate = options.AccessTokenFormat.Unprotect(header.Substring(7).Trim());
                if (candidate?.Identity != null && !(candidate.Properties.ExpiresUtc < DateTimeOffset.UtcNow))
                {
                    var validate = new OAuthValidateIdentityContext(ctx, options, candidate);
                    await options.Provider.ValidateIdentity(validate);
                    if (validate.IsValidated && validate.Ticket?.Identity != null) ticket = validate.Ticket;
                }
            }

            AuthenticationManager.Register(ctx, options.AuthenticationType, () => Task.FromResult(ticket == null ? null : new AuthenticateResult(ticket.Identity, ticket.Properties)));
            if (ticket != null && options.AuthenticationMode == AuthenticationMode.Active)
            {
                var principal = new ClaimsPrincipal(ticket.Identity);
                foreach (var id in ctx.Authentication.User?.Identities ?? new ClaimsIdentity[0]) if (id.IsAuthenticated) principal.AddIdentity(id);
                ctx.Authentication.User = principal;
            }

            await next();
            var challenge = ctx.Authentication.AuthenticationResponseChallenge;
            bool challenged = challenge == null ? options.AuthenticationMode == AuthenticationMode.Active : Array.IndexOf(challenge.AuthenticationTypes, options.AuthenticationType) >= 0;
            if (ctx.Response.StatusCode == 401 && challenged && !ctx.Response.Headers.ContainsKey("WWW-Authenticate"))
                ctx.Response.Headers.Append("WWW-Authenticate", "Bearer");
        }
    }
}

namespace Owin
{
    public static class OAuthAuthorizationServerExtensions
    {
        public static IAppBuilder UseOAuthAuthorizationServer(this IAppBuilder app, OAuthAuthorizationServerOptions options)
        {
            options.AccessTokenFormat = OAuthMiddleware.Format(app, options.AccessTokenFormat);
            return app.Use((ctx, next) => OAuthMiddleware.TokenEndpoint(ctx, next, options));
        }
    }

    public static class OAuthBearerAuthenticationExtensions
    {
        public static IAppBuilder UseOAuthBearerAuthentication(this IAppBuilder app, OAuthBearerAuthenticationOptions options)
        {
            options.AccessTokenFormat = OAuthMiddleware.Format(app, options.AccessTokenFormat);
            return app.Use((ctx, next) => OAuthMiddleware.Bearer(ctx, next, options));
        }
    }
}
