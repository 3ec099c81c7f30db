// Stand-in replacement for the packages Microsoft.Owin.Security.Cookies, Microsoft.Owin.Security.Google and
// Microsoft.Owin.Security.OpenIdConnect, written from ExternalAuthPipeline, AuthController and ChallengeResult.
// - Cookies: a sign-in of the middleware's type writes the ticket, protected, in its cookie; AuthenticateAsync reads it
//   back; a sign-out deletes it.
// - Google (OAuth 2.0) and OpenID Connect: a 401 challenge naming the middleware redirects to the provider's authorize
//   endpoint with the client id, the redirect URI, the scope and the protected properties as state (a correlation cookie
//   ties the answer to the browser that asked). On the callback path the code is redeemed at the token endpoint; Google
//   then reads the user-information endpoint, OpenID Connect validates the id_token with the options'
//   TokenValidationParameters (a token taken from the back channel need not be signed, as in Katana's code flow). The
//   provider's notifications run, the identity is signed in as SignInAsAuthenticationType and the browser goes on to the
//   properties' RedirectUri. The code is always redeemed (RedeemCode), the only flow the callers use.
// - appSetting "owin:SignInStandIn" (a base URL): the provider URLs that the options name, https://HOST/PATH, go to
//   BASE/HOST/PATH instead, where a sign-in stand-in answers (so do OpenID Connect metadata built from the Authority;
//   a ConfigurationManager that the application gives is used as it is).
// Unlike Katana, an OpenID Connect challenge that cannot get the provider's metadata is reported to AuthenticationFailed
// (the exception still escapes unless the notification handles the response).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.DataHandler.Encoder;
using Microsoft.Owin.Security.DataProtection;
using Microsoft.Owin.Security.Google;
using Microsoft.Owin.Security.Infrastructure;
using Microsoft.Owin.Security.Notifications;
using Microsoft.Owin.Security.OpenIdConnect;
using Microsoft.Owin.Security.Provider;
using Newtonsoft.Json.Linq;

namespace Microsoft.Owin.Security.Cookies
{
    public enum CookieSecureOption { SameAsRequest, Never, Always }

    public class CookieAuthenticationOptions : AuthenticationOptions
    {
        public CookieAuthenticationOptions() : base("Cookies") { }
        public string CookieName { get; set; }
        public bool CookieHttpOnly { get; set; } = true;
        public CookieSecureOption CookieSecure { get; set; }
        public SameSiteMode? CookieSameSite { get; set; }
        public TimeSpan ExpireTimeSpan { get; set; } = TimeSpan.FromDays(14);
        public ISecureDataFormat<AuthenticationTicket> TicketDataFormat { get; set; }
    }

    internal class CookieAuthenticationMiddleware : AuthenticationMiddleware<CookieAuthenticationOptions>
    {
        public CookieAuthenticationMiddleware(CookieAuthenticationOptions options) : base(options) { }

        public override async Task Invoke(IOwinContext ctx, Func<Task> next)
        {
            // Katana's cookie middleware is Active by default, so it reads the cookie on every
            // request and sets Request.User. This stub only registers a reader, so the cookie is
            // read only when AuthenticateAsync names this type.
            AuthenticationManager.Register(ctx, Options.AuthenticationType, () => Task.FromResult(Read(ctx)));
            await next();
            var cookie = new CookieOptions
            {
                HttpOnly = Options.CookieHttpOnly,
                Secure = Options.CookieSecure == CookieSecureOption.Always || (Options.CookieSecure == CookieSecureOption.SameAsRequest && ctx.Request.IsSecure),
                SameSite = Options.CookieSameSite,
            };
            var grant = ctx.Authentication.AuthenticationResponseGrant;
            var identity = grant?.Principal.Identities.FirstOrDefault(i => i.AuthenticationType == Options.AuthenticationType);
            if (identity != null)
            {
                grant.Properties.IssuedUtc = DateTimeOffset.UtcNow;
                grant.Properties.ExpiresUtc = grant.Properties.IssuedUtc.Value.Add(Options.ExpireTimeSpan);
                // The cookie gets no Expires, so it lasts for the browser session, and it is never
                // renewed as it ages. Katana sets Expires for persistent properties and by default
                // reissues the cookie under sliding expiration.
                ctx.Response.Cookies.Append(Options.CookieName, Options.TicketDataFormat.Protect(new AuthenticationTicket(identity, grant.Properties)), cookie);
            }
            else if (ctx.Authentication.AuthenticationResponseRevoke?.AuthenticationTypes.Contains(Options.AuthenticationType) == true)
                ctx.Response.Cookies.Delete(Options.CookieName, cookie);
        }

        private AuthenticateResult Read(IOwinContext ctx)
        {
            var ticket = Options.TicketDataFormat.Unprotect(ctx.Request.Cookies[Options.CookieName]);
            return ticket?.Identity == null || ticket.Properties.ExpiresUtc < DateTimeOffset.UtcNow ? null : new AuthenticateResult(ticket.Identity, ticket.Properties);
        }
    }
}

namespace Microsoft.Owin.Security.Infrastructure
{
    /// <summary>What the Google and OpenID Connect middlewares share: the challenge's state and correlation cookie, the
    /// callback that signs the identity in, the back channel and the addresses of the sign-in stand-in.</summary>
    internal abstract class ExternalSignInMiddleware<TOptions> : AuthenticationMiddleware<TOptions> where TOptions : AuthenticationOptions
    {
        private static readonly HttpClient Backchannel = new HttpClient();
        private const string CorrelationKey = ".xsrf";
        private readonly TicketDataFormat state;

        protected ExternalSignInMiddleware(TOptions options) : base(options)
        {
            state = new TicketDataFormat(new AesHmacDataProtector(GetType().FullName + "|" + options.AuthenticationType + "|v1"));
        }

        protected abstract PathString CallbackPath { get; }
        protected abstract string SignInAsAuthenticationType { get; }
        protected abstract Task Challenge(IOwinContext ctx, AuthenticationProperties properties);
        /// <summary>The identity the provider vouches for (null: it refused), or Handled when a notification answered.</summary>
        protected abstract Task<(bool Handled, ClaimsIdentity Identity)> Authenticate(IOwinContext ctx, AuthenticationProperties properties);

        public override async Task Invoke(IOwinContext ctx, Func<Task> next)
        {
            // Here a callback whose state or correlation cookie does not match goes on to the next
            // middleware. Katana's Google handler answers such a callback with status 500.
            if (CallbackPath.HasValue && ctx.Request.Path == CallbackPath && Unprotect(ctx) is AuthenticationProperties properties)
            {
                var (handled, identity) = await Authenticate(ctx, properties);
                if (handled) return;
                if (identity != null)
                    ctx.Authentication.SignIn(properties, new ClaimsIdentity(identity.Claims, SignInAsAuthenticationType, identity.NameClaimType, identity.RoleClaimType));
                string redirect = properties.RedirectUri;
                ctx.Response.Redirect(identity != null ? redirect : redirect + (redirect.Contains("?") ? "&" : "?") + "error=access_denied");
                return;
            }
            await next();
            var challenge = ctx.Authentication.AuthenticationResponseChallenge;
            if (ctx.Response.StatusCode == 401 && challenge != null && challenge.AuthenticationTypes.Contains(Options.AuthenticationType))
                await Challenge(ctx, challenge.Properties);
        }

        protected static string BaseUri(IOwinContext ctx) => ctx.Request.Scheme + "://" + ctx.Request.Headers.Get("Host") + ctx.Request.PathBase;

        protected static string CurrentUri(IOwinContext ctx) => BaseUri(ctx) + ctx.Request.Path + ctx.Request.QueryString;

        private static CookieOptions CorrelationCookie(IOwinContext ctx) => new CookieOptions { HttpOnly = true, Secure = ctx.Request.IsSecure };

        private string CorrelationName => ".AspNet.Correlation." + Options.AuthenticationType;

        /// <summary>The state for the provider: the properties, with a random value that a cookie also keeps.</summary>
        protected string Protect(IOwinContext ctx, AuthenticationProperties properties)
        {
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            properties.Dictionary[CorrelationKey] = TextEncodings.Base64Url.Encode(bytes);
            ctx.Response.Cookies.Append(CorrelationName, properties.Dictionary[CorrelationKey], CorrelationCookie(ctx));
            return state.Protect(new AuthenticationTicket(new ClaimsIdentity(), properties));
        }

        /// <summary>The properties of the answer's state, or null when it is not an answer to this browser's challenge.</summary>
        private AuthenticationProperties Unprotect(IOwinContext ctx)
        {
            var properties = state.Unprotect(ctx.Request.Query.Get("state"))?.Properties;
            string cookie = ctx.Request.Cookies[CorrelationName];
            if (cookie != null) ctx.Response.Cookies.Delete(CorrelationName, CorrelationCookie(ctx));
            if (properties == null || !properties.Dictionary.TryGetValue(CorrelationKey, out var expected) || expected != cookie) return null;
            properties.Dictionary.Remove(CorrelationKey);
            return properties;
        }

        /// <summary>A provider URL, or where the sign-in stand-in that the appSetting owin:SignInStandIn names answers it.</summary>
        protected static string Address(string url)
        {
            string standIn = ConfigurationManager.AppSettings["owin:SignInStandIn"]?.TrimEnd('/');
            if (string.IsNullOrEmpty(standIn) || string.IsNullOrEmpty(url) || url.StartsWith(standIn, StringComparison.OrdinalIgnoreCase)) return url;
            var uri = new Uri(url);
            return standIn + "/" + uri.Authority + uri.PathAndQuery;
        }

        protected static async Task<JObject> Send(HttpRequestMessage request)
        {
            using (request)
            using (var response = await Backchannel.SendAsync(request))
            {
                string body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode) throw new HttpRequestException($"{request.RequestUri} answered {(int)response.StatusCode}: {body}");
                return JObject.Parse(body);
            }
        }

        protected static Task<JObject> PostForm(string url, IDictionary<string, string> form) =>
            Send(new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(form) });
    }
}

namespace Microsoft.Owin.Security.Google
{
    public class GoogleOAuth2AuthenticationOptions : AuthenticationOptions
    {
        public GoogleOAuth2AuthenticationOptions() : base("Google") { Caption = "Google"; AuthenticationMode = AuthenticationMode.Passive; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string AuthorizationEndpoint { get; set; }
        public string TokenEndpoint { get; set; }
        public string UserInformationEndpoint { get; set; }
        public PathString CallbackPath { get; set; } = new PathString("/signin-google");
        public string SignInAsAuthenticationType { get; set; }
        public IList<string> Scope { get; } = new List<string>();
        public GoogleOAuth2AuthenticationProvider Provider { get; set; } = new GoogleOAuth2AuthenticationProvider();
    }

    public class GoogleOAuth2AuthenticationProvider
    {
        public Action<GoogleOAuth2ApplyRedirectContext> OnApplyRedirect { get; set; } = context => context.Response.Redirect(context.RedirectUri);
        public Func<GoogleOAuth2AuthenticatedContext, Task> OnAuthenticated { get; set; } = context => Task.CompletedTask;
        public virtual void ApplyRedirect(GoogleOAuth2ApplyRedirectContext context) => OnApplyRedirect(context);
        public virtual Task Authenticated(GoogleOAuth2AuthenticatedContext context) => OnAuthenticated(context);
    }

    public class GoogleOAuth2ApplyRedirectContext : BaseContext<GoogleOAuth2AuthenticationOptions>
    {
        public GoogleOAuth2ApplyRedirectContext(IOwinContext context, GoogleOAuth2AuthenticationOptions options, AuthenticationProperties properties, string redirectUri)
            : base(context, options) { Properties = properties; RedirectUri = redirectUri; }
        public string RedirectUri { get; }
        public AuthenticationProperties Properties { get; }
    }

    public class GoogleOAuth2AuthenticatedContext : BaseContext<GoogleOAuth2AuthenticationOptions>
    {
        public GoogleOAuth2AuthenticatedContext(IOwinContext context, GoogleOAuth2AuthenticationOptions options, JObject user, string accessToken)
            : base(context, options) { User = user ?? new JObject(); AccessToken = accessToken; }
        public JObject User { get; }
        public string AccessToken { get; }
        public string Id => (string)(User["sub"] ?? User["id"]);
        public string Name => (string)User["name"];
        public string Email => (string)User["email"];
        public ClaimsIdentity Identity { get; set; }
        public AuthenticationProperties Properties { get; set; }
    }

    internal class GoogleOAuth2AuthenticationMiddleware : ExternalSignInMiddleware<GoogleOAuth2AuthenticationOptions>
    {
        public GoogleOAuth2AuthenticationMiddleware(GoogleOAuth2AuthenticationOptions options) : base(options) { }

        protected override PathString CallbackPath => Options.CallbackPath;
        protected override string SignInAsAuthenticationType => Options.SignInAsAuthenticationType;

        /// <summary>As Katana: access_type, approval_prompt, prompt, login_hint and include_granted_scopes come from the properties.</summary>
        protected override Task Challenge(IOwinContext ctx, AuthenticationProperties properties)
        {
            if (string.IsNullOrEmpty(properties.RedirectUri)) properties.RedirectUri = CurrentUri(ctx);
            var query = new Dictionary<string, string>
            {
                ["response_type"] = "code",
                ["client_id"] = Options.ClientId,
                ["redirect_uri"] = BaseUri(ctx) + Options.CallbackPath,
                ["scope"] = Options.Scope.Count > 0 ? string.Join(" ", Options.Scope) : "openid profile email",
            };
            foreach (string name in new[] { "access_type", "approval_prompt", "prompt", "login_hint", "include_granted_scopes" })
                if (properties.Dictionary.TryGetValue(name, out var value)) { query[name] = value; properties.Dictionary.Remove(name); }
            query["state"] = Protect(ctx, properties);
            string url = Address(Options.AuthorizationEndpoint) + "?" + string.Join("&", query.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
            Options.Provider.ApplyRedirect(new GoogleOAuth2ApplyRedirectContext(ctx, Options, properties, url));
            return Task.CompletedTask;
        }

        /// <summary>As Katana, a failure anywhere (no code, a refused code, no user information) is a refusal.</summary>
        protected override async Task<(bool, ClaimsIdentity)> Authenticate(IOwinContext ctx, AuthenticationProperties properties)
        {
            try
            {
                var token = await PostForm(Address(Options.TokenEndpoint), new Dictionary<string, string>
                {
                    ["grant_type"] = "authorization_code",
                    ["code"] = ctx.Request.Query.Get("code"),
                    ["redirect_uri"] = BaseUri(ctx) + Options.CallbackPath,
                    ["client_id"] = Options.ClientId,
                    ["client_secret"] = Options.ClientSecret,
                });
                string accessToken = (string)token["access_token"];
                var request = new HttpRequestMessage(HttpMethod.Get, Address(Options.UserInformationEndpoint));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                var context = new GoogleOAuth2AuthenticatedContext(ctx, Options, await Send(request), accessToken)
                {
                    Identity = new ClaimsIdentity(Options.AuthenticationType, ClaimsIdentity.DefaultNameClaimType, ClaimsIdentity.DefaultRoleClaimType),
                    Properties = properties,
                };
                // Only these three claims are added. Katana's Google handler also adds given-name
                // and surname claims.
                foreach (var (type, value) in new[] { (ClaimTypes.NameIdentifier, context.Id), (ClaimTypes.Name, context.Name), (ClaimTypes.Email, context.Email) })
                    if (!string.IsNullOrEmpty(value)) context.Identity.AddClaim(new Claim(type, value, ClaimValueTypes.String, Options.AuthenticationType));
                await Options.Provider.Authenticated(context);
                return (false, context.Identity);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Google sign-in refused: " + e.Message);
                return (false, null);
            }
        }
    }
}

namespace Microsoft.Owin.Security.Notifications
{
    public class BaseNotification<TOptions> : BaseContext<TOptions>
    {
        public BaseNotification(IOwinContext context, TOptions options) : base(context, options) { }
        public bool HandledResponse { get; private set; }
        public void HandleResponse() => HandledResponse = true;
    }

    public class RedirectToIdentityProviderNotification<TMessage, TOptions> : BaseNotification<TOptions>
    {
        public RedirectToIdentityProviderNotification(IOwinContext context, TOptions options) : base(context, options) { }
        public TMessage ProtocolMessage { get; set; }
    }

    public class SecurityTokenValidatedNotification<TMessage, TOptions> : BaseNotification<TOptions>
    {
        public SecurityTokenValidatedNotification(IOwinContext context, TOptions options) : base(context, options) { }
        public AuthenticationTicket AuthenticationTicket { get; set; }
        public TMessage ProtocolMessage { get; set; }
    }

    public class AuthenticationFailedNotification<TMessage, TOptions> : BaseNotification<TOptions>
    {
        public AuthenticationFailedNotification(IOwinContext context, TOptions options) : base(context, options) { }
        public Exception Exception { get; set; }
        public TMessage ProtocolMessage { get; set; }
    }
}

namespace Microsoft.Owin.Security.OpenIdConnect
{
    public class OpenIdConnectAuthenticationOptions : AuthenticationOptions
    {
        public OpenIdConnectAuthenticationOptions() : base("OpenIdConnect") { Caption = "OpenIdConnect"; AuthenticationMode = AuthenticationMode.Passive; }
        public string Authority { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string RedirectUri { get; set; }
        public PathString CallbackPath { get; set; }
        public string ResponseType { get; set; } = "code id_token";
        public string Scope { get; set; } = "openid profile";
        public bool RedeemCode { get; set; }
        public string SignInAsAuthenticationType { get; set; }
        public TokenValidationParameters TokenValidationParameters { get; set; } = new TokenValidationParameters();
        public IConfigurationManager<OpenIdConnectConfiguration> ConfigurationManager { get; set; }
        public OpenIdConnectAuthenticationNotifications Notifications { get; set; } = new OpenIdConnectAuthenticationNotifications();
    }

    /// <summary>
    /// Of Katana's OpenID Connect notifications, only these three are raised here. MessageReceived,
    /// SecurityTokenReceived and AuthorizationCodeReceived never run.
    /// </summary>
    public class OpenIdConnectAuthenticationNotifications
    {
        public Func<RedirectToIdentityProviderNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>, Task> RedirectToIdentityProvider { get; set; } = n => Task.CompletedTask;
        public Func<SecurityTokenValidatedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>, Task> SecurityTokenValidated { get; set; } = n => Task.CompletedTask;
        public Func<AuthenticationFailedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>, Task> AuthenticationFailed { get; set; } = n => Task.CompletedTask;
    }

    internal class OpenIdConnectAuthenticationMiddleware : ExternalSignInMiddleware<OpenIdConnectAuthenticationOptions>
    {
        private const string RedirectUriKey = "OpenIdConnect.Code.RedirectUri";

        /// <summary>As Katana: the callback path is the redirect URI's path, the audience the client id, the metadata
        /// the Authority's (through the sign-in stand-in when one is named).</summary>
        public OpenIdConnectAuthenticationMiddleware(OpenIdConnectAuthenticationOptions options) : base(options)
        {
            if (!options.CallbackPath.HasValue && !string.IsNullOrEmpty(options.RedirectUri)) options.CallbackPath = new PathString(new Uri(options.RedirectUri).AbsolutePath);
            var parameters = options.TokenValidationParameters;
            if (string.IsNullOrEmpty(parameters.ValidAudience) && !string.IsNullOrEmpty(options.ClientId)) parameters.ValidAudience = options.ClientId;
            parameters.AuthenticationType = parameters.AuthenticationType ?? options.SignInAsAuthenticationType;
            if (options.ConfigurationManager == null)
            {
                string metadata = Address(options.Authority.TrimEnd('/') + "/.well-known/openid-configuration");
                options.ConfigurationManager = new ConfigurationManager<OpenIdConnectConfiguration>(metadata, new OpenIdConnectConfigurationRetriever(),
                    new HttpDocumentRetriever { RequireHttps = metadata.StartsWith("https:", StringComparison.OrdinalIgnoreCase) });
            }
        }

        protected override PathString CallbackPath => Options.CallbackPath;
        protected override string SignInAsAuthenticationType => Options.SignInAsAuthenticationType;

        protected override async Task Challenge(IOwinContext ctx, AuthenticationProperties properties)
        {
            if (string.IsNullOrEmpty(properties.RedirectUri)) properties.RedirectUri = CurrentUri(ctx);
            if (!string.IsNullOrWhiteSpace(Options.RedirectUri)) properties.Dictionary[RedirectUriKey] = Options.RedirectUri;
            OpenIdConnectConfiguration configuration;
            try { configuration = await Options.ConfigurationManager.GetConfigurationAsync(CancellationToken.None); }
            catch (Exception e)
            {
                if (await Failed(ctx, null, e)) return;
                throw;
            }
            // No nonce is sent or checked here. Katana's protocol validator requires one by
            // default and keeps it in a cookie.
            var notification = new RedirectToIdentityProviderNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>(ctx, Options)
            {
                ProtocolMessage = new OpenIdConnectMessage
                {
                    ClientId = Options.ClientId,
                    IssuerAddress = configuration.AuthorizationEndpoint ?? "",
                    RedirectUri = Options.RedirectUri,
                    RequestType = OpenIdConnectRequestType.Authentication,
                    ResponseType = Options.ResponseType,
                    Scope = Options.Scope,
                    State = Protect(ctx, properties),
                },
            };
            await Options.Notifications.RedirectToIdentityProvider(notification);
            if (!notification.HandledResponse) ctx.Response.Redirect(notification.ProtocolMessage.CreateAuthenticationRequestUrl());
        }

        protected override async Task<(bool, ClaimsIdentity)> Authenticate(IOwinContext ctx, AuthenticationProperties properties)
        {
            var message = new OpenIdConnectMessage(ctx.Request.Query);
            try
            {
                if (!string.IsNullOrWhiteSpace(message.Error))
                    throw new OpenIdConnectProtocolException($"OpenIdConnectMessage.Error was not null, indicating an error. Error: '{message.Error}'. Error_Description (may be empty): '{message.ErrorDescription}'. Error_Uri (may be empty): '{message.ErrorUri}'.");
                if (!Options.RedeemCode) throw new NotSupportedException("Only the authorization code flow with RedeemCode is replaced here.");
                var configuration = await Options.ConfigurationManager.GetConfigurationAsync(CancellationToken.None);
                properties.Dictionary.TryGetValue(RedirectUriKey, out var redirectUri);
                properties.Dictionary.Remove(RedirectUriKey);
                var tokens = await PostForm(configuration.TokenEndpoint, new Dictionary<string, string>
                {
                    ["client_id"] = Options.ClientId,
                    ["client_secret"] = Options.ClientSecret,
                    ["code"] = message.Code,
                    ["grant_type"] = "authorization_code",
                    ["redirect_uri"] = redirectUri,
                });
                var parameters = Options.TokenValidationParameters.Clone();
                parameters.RequireSignedTokens = false;
                if (string.IsNullOrEmpty(parameters.ValidIssuer) && parameters.ValidIssuers == null) parameters.ValidIssuer = configuration.Issuer;
                parameters.IssuerSigningKeys = (parameters.IssuerSigningKeys ?? Enumerable.Empty<SecurityKey>()).Concat(configuration.SigningKeys);
                var principal = new JwtSecurityTokenHandler().ValidateToken((string)tokens["id_token"], parameters, out _);
                var notification = new SecurityTokenValidatedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>(ctx, Options)
                {
                    AuthenticationTicket = new AuthenticationTicket((ClaimsIdentity)principal.Identity, properties),
                    ProtocolMessage = message,
                };
                await Options.Notifications.SecurityTokenValidated(notification);
                return (notification.HandledResponse, notification.AuthenticationTicket.Identity);
            }
            catch (Exception e)
            {
                if (await Failed(ctx, message, e)) return (true, null);
                throw;
            }
        }

        private async Task<bool> Failed(IOwinContext ctx, OpenIdConnectMessage message, Exception e)
        {
            var notification = new AuthenticationFailedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>(ctx, Options) { Exception = e, ProtocolMessage = message };
            await Options.Notifications.AuthenticationFailed(notification);
            return notification.HandledResponse;
        }
    }
}

namespace Owin
{
    public static class ExternalAuthenticationExtensions
    {
        public static IAppBuilder UseCookieAuthentication(this IAppBuilder app, CookieAuthenticationOptions options)
        {
            options.CookieName = options.CookieName ?? ".AspNet." + options.AuthenticationType;
            options.TicketDataFormat = options.TicketDataFormat ?? new TicketDataFormat(new AesHmacDataProtector("Microsoft.Owin.Security.Cookies|" + options.AuthenticationType + "|v1"));
            return app.Use(new CookieAuthenticationMiddleware(options).Invoke);
        }

        /// <summary>Like Katana's, refuses empty ClientId/ClientSecret (ArgumentException).</summary>
        public static IAppBuilder UseGoogleAuthentication(this IAppBuilder app, GoogleOAuth2AuthenticationOptions options)
        {
            if (string.IsNullOrWhiteSpace(options.ClientId)) throw new ArgumentException("The 'ClientId' option must be provided.", nameof(options));
            if (string.IsNullOrWhiteSpace(options.ClientSecret)) throw new ArgumentException("The 'ClientSecret' option must be provided.", nameof(options));
            options.SignInAsAuthenticationType = options.SignInAsAuthenticationType ?? app.GetDefaultSignInAsAuthenticationType();
            return app.Use(new GoogleOAuth2AuthenticationMiddleware(options).Invoke);
        }

        public static IAppBuilder UseOpenIdConnectAuthentication(this IAppBuilder app, OpenIdConnectAuthenticationOptions options)
        {
            options.SignInAsAuthenticationType = options.SignInAsAuthenticationType ?? app.GetDefaultSignInAsAuthenticationType();
            return app.Use(new OpenIdConnectAuthenticationMiddleware(options).Invoke);
        }
    }
}
