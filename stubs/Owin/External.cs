// Stand-in replacement for the packages Microsoft.Owin.Security.Cookies, Microsoft.Owin.Security.Google and
// Microsoft.Owin.Security.OpenIdConnect: options, providers and notifications as ExternalAuthPipeline uses them.
// The middlewares keep their options and let every request through; the sign-in round trips are not done here.
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.DataHandler;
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

    public class OpenIdConnectAuthenticationNotifications
    {
        public Func<RedirectToIdentityProviderNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>, Task> RedirectToIdentityProvider { get; set; } = n => Task.CompletedTask;
        public Func<SecurityTokenValidatedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>, Task> SecurityTokenValidated { get; set; } = n => Task.CompletedTask;
        public Func<AuthenticationFailedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>, Task> AuthenticationFailed { get; set; } = n => Task.CompletedTask;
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
            return app.Use(new AuthenticationMiddleware<CookieAuthenticationOptions>(options).Invoke);
        }

        /// <summary>Like Katana's, refuses empty ClientId/ClientSecret (ArgumentException).</summary>
        public static IAppBuilder UseGoogleAuthentication(this IAppBuilder app, GoogleOAuth2AuthenticationOptions options)
        {
            if (string.IsNullOrWhiteSpace(options.ClientId)) throw new ArgumentException("The 'ClientId' option must be provided.", nameof(options));
            if (string.IsNullOrWhiteSpace(options.ClientSecret)) throw new ArgumentException("The 'ClientSecret' option must be provided.", nameof(options));
            options.SignInAsAuthenticationType = options.SignInAsAuthenticationType ?? app.GetDefaultSignInAsAuthenticationType();
            return app.Use(new AuthenticationMiddleware<GoogleOAuth2AuthenticationOptions>(options).Invoke);
        }

        public static IAppBuilder UseOpenIdConnectAuthentication(this IAppBuilder app, OpenIdConnectAuthenticationOptions options)
        {
            options.SignInAsAuthenticationType = options.SignInAsAuthenticationType ?? app.GetDefaultSignInAsAuthenticationType();
            return app.Use(new AuthenticationMiddleware<OpenIdConnectAuthenticationOptions>(options).Invoke);
        }
    }
}
