/*
 * Sets up the OWIN middleware for external sign-in through Google, Microsoft and Yahoo. All three
 * write their result into a shared passive "ExternalCookie", which is registered first and made
 * the default sign-in type. Each provider forwards a "prompt" query value from the incoming
 * request to the identity provider. Each tags the identity with a single LoginProvider claim via
 * AsignarProveedor. The Microsoft and Yahoo failures are recorded through a shared
 * AuditoriaService instance.
 */
using Zenmevo.PrestadoresAPI.Services;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Google;
using Microsoft.Owin.Security.OpenIdConnect;
using Microsoft.IdentityModel.Logging;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Owin;
using Microsoft.Owin.Security.Cookies;
using System;
using System.Configuration;
using System.Security.Claims;
using System.Threading;
using System.Web;

namespace Zenmevo.PrestadoresAPI.Utilities
{
    public static class ExternalAuthPipeline
    {
        /// <summary>
        /// A single static instance is shared by every request and provider callback.
        /// </summary>
        private static readonly AuditoriaService Auditoria = new AuditoriaService();

        public static void Register(IAppBuilder app)
        {
            // Middleware that does not set its own SignInAsAuthenticationType signs in with this
            // type, so its result lands in the cookie below.
            app.SetDefaultSignInAsAuthenticationType("ExternalCookie");

            // Passive mode means the cookie is read only when a caller asks for "ExternalCookie"
            // explicitly. SameSite None lets the cookie survive the cross-site redirect back from
            // a provider, and browsers accept that only with Secure, which Always guarantees.
            app.UseCookieAuthentication(new CookieAuthenticationOptions
            {
                AuthenticationType = "ExternalCookie",
                AuthenticationMode = Microsoft.Owin.Security.AuthenticationMode.Passive,
                CookieName = ".AspNet.ExternalCookie",
                CookieSecure = CookieSecureOption.Always,
                CookieSameSite = Microsoft.Owin.SameSiteMode.None,
                CookieHttpOnly = true
            });

            // Only calls the next middleware and changes nothing in the request or response.
            app.Use(async (ctx, next) =>
            {
                await next();
            });

            // --- Google ---
            app.UseGoogleAuthentication(new GoogleOAuth2AuthenticationOptions
            {
                ClientId = ConfigurationManager.AppSettings["Google:ClientId"],
                ClientSecret = ConfigurationManager.AppSettings["Google:ClientSecret"],
                SignInAsAuthenticationType = "ExternalCookie",
                AuthorizationEndpoint = "https://accounts.google.com/o/oauth2/v2/auth",
                TokenEndpoint = "https://oauth2.googleapis.com/token",
                UserInformationEndpoint = "https://openidconnect.googleapis.com/v1/userinfo",
                Provider = new GoogleOAuth2AuthenticationProvider
                {
                    OnApplyRedirect = ctx =>
                    {
                        // The caller can pass ?prompt=... to choose the prompt; without it,
                        // "select_account" makes Google show the account chooser.
                        var prompt = ctx.OwinContext.Request.Query.Get("prompt")
                                ?? "select_account";

                        // Picks the separator from the existing URL: ".../auth?client_id=x" gets
                        // "&prompt=select_account", and a URL without a query would get
                        // "?prompt=...".
                        var url = ctx.RedirectUri +
                              (ctx.RedirectUri.Contains("?") ? "&" : "?") +
                              "prompt=" + Uri.EscapeDataString(prompt);

                        ctx.Response.Redirect(url);
                    },
                    OnAuthenticated = ctx =>
                    {
                        // The email claim is added only when Google returned one and the identity
                        // does not already hold that exact value, which avoids duplicate claims.
                        if (!string.IsNullOrEmpty(ctx.Email) &&
                            !ctx.Identity.HasClaim(ClaimTypes.Email, ctx.Email))
                            ctx.Identity.AddClaim(new Claim(ClaimTypes.Email, ctx.Email));
                        AsignarProveedor(ctx.Identity, "Google");
                        return System.Threading.Tasks.Task.FromResult(0);
                    }
                },
                Scope = { "openid", "email", "profile" }
            });

            // --- Microsoft ---
            var msOpts = new OpenIdConnectAuthenticationOptions
            {
                AuthenticationType = "Microsoft",
                SignInAsAuthenticationType = "ExternalCookie",
                Authority = "https://login.microsoftonline.com/common/v2.0",
                ClientId = ConfigurationManager.AppSettings["MSA:ClientId"],
                ClientSecret = ConfigurationManager.AppSettings["MSA:ClientSecret"],
                RedirectUri = ConfigurationManager.AppSettings["Auth:BaseUrl"] + "/signin-microsoft",
                ResponseType = "code",
                Scope = "openid profile email offline_access User.Read",
                RedeemCode = true,
                TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = false,
                    NameClaimType = "name"
                },
                Notifications = new OpenIdConnectAuthenticationNotifications
                {
                    SecurityTokenValidated = n =>
                    {
                        // Runs after the ID token passes validation, so only validated identities
                        // get tagged.
                        AsignarProveedor(n.AuthenticationTicket.Identity, "Microsoft");
                        return System.Threading.Tasks.Task.FromResult(0);
                    },
                    AuthenticationFailed = async n =>
                    {
                        // Failures are only audited here. The response is not marked handled, so
                        // the middleware's own failure handling still runs afterwards.
                        await RegistrarErrorProveedorAsync("Microsoft");
                    },
                    RedirectToIdentityProvider = n =>
                    {
                        // Same prompt rule as Google. Clearing the domain and login hints keeps
                        // Microsoft from pre-selecting an account.
                        var prompt = n.OwinContext.Request.Query.Get("prompt")
                                ?? "select_account";
                        n.ProtocolMessage.Prompt = prompt;
                        n.ProtocolMessage.DomainHint = null;
                        n.ProtocolMessage.LoginHint = null;
                        return System.Threading.Tasks.Task.FromResult(0);
                    }
                }
            };

            // Middleware runs in registration order: cookie, Google, Microsoft, then Yahoo.
            app.UseOpenIdConnectAuthentication(msOpts);

            // --- Yahoo ---
            var yahooCfgManager = new ConfigurationManager<OpenIdConnectConfiguration>(
                "https://api.login.yahoo.com/.well-known/openid-configuration",
                new OpenIdConnectConfigurationRetriever(),
                new HttpDocumentRetriever { RequireHttps = true }
            );
            // Yahoo's discovery document and keys are re-fetched automatically every hour. A
            // requested refresh is honoured at most once every five minutes.
            yahooCfgManager.AutomaticRefreshInterval = TimeSpan.FromHours(1);
            yahooCfgManager.RefreshInterval = TimeSpan.FromMinutes(5);

            // This is a process-wide static setting, so it hides personal data in IdentityModel
            // log messages for every provider, not just Yahoo.
            IdentityModelEventSource.ShowPII = false;

            // The middleware only handles callbacks arriving at CallbackPath. The path of
            // RedirectUri, built from Auth:BaseUrl, therefore has to resolve to the same
            // "/signin-yahoo" endpoint, or Yahoo's response is never picked up.
            var yahooCallbackPath = ConfigurationManager.AppSettings["Yahoo:CallbackPath"];

            var yahooOpts = new OpenIdConnectAuthenticationOptions
            {
                AuthenticationType = "Yahoo",
                Caption = "Yahoo",
                Authority = "https://api.login.yahoo.com",
                ClientId = ConfigurationManager.AppSettings["Yahoo:ClientId"],
                ClientSecret = ConfigurationManager.AppSettings["Yahoo:ClientSecret"],

                ResponseType = "code",
                Scope = "openid profile email",

                CallbackPath = new Microsoft.Owin.PathString(yahooCallbackPath + "/signin-yahoo"),

                RedeemCode = true,
                SignInAsAuthenticationType = "ExternalCookie",
                RedirectUri = ConfigurationManager.AppSettings["Auth:BaseUrl"] + "/signin-yahoo",

                TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = true,
                    ValidIssuer = "https://api.login.yahoo.com",
                    ValidateAudience = true,
                    ValidAudience = ConfigurationManager.AppSettings["Yahoo:ClientId"],
                    ValidateIssuerSigningKey = true,
                    ClockSkew = TimeSpan.FromMinutes(5),
                    IssuerSigningKeyResolver = (token, secToken, kid, parms) =>
                    {
                        // This blocks synchronously on the configuration manager, which returns
                        // its cached metadata between refreshes. All signing keys are returned
                        // regardless of kid, and the validator tries them against the token.
                        var config = yahooCfgManager
                            .GetConfigurationAsync(CancellationToken.None)
                            .GetAwaiter().GetResult();
                        return config.SigningKeys;
                    }
                },
                ConfigurationManager = yahooCfgManager,
                Notifications = new OpenIdConnectAuthenticationNotifications
                {
                    SecurityTokenValidated = n =>
                    {
                        AsignarProveedor(
                            n.AuthenticationTicket.Identity,
                            "Yahoo"
                        );
                        return System.Threading.Tasks.Task.FromResult(0);
                    },
                    RedirectToIdentityProvider = n =>
                    {
                        // Unlike the other providers, the default prompt is "login". Together with
                        // max_age 0, this asks Yahoo for a fresh authentication even when a
                        // session exists.
                        var prompt = n.OwinContext.Request.Query.Get("prompt") ?? "login";
                        n.ProtocolMessage.Prompt = prompt;
                        n.ProtocolMessage.MaxAge = "0";
                        n.ProtocolMessage.LoginHint = null;
                        return System.Threading.Tasks.Task.FromResult(0);
                    },
                    AuthenticationFailed = async ctx =>
                    {
                        await RegistrarErrorProveedorAsync("Yahoo");
                        System.Diagnostics.Trace.TraceError(
                            $"OIDC Yahoo ERROR: {ctx.Exception?.ToString()}");
                        // HandleResponse stops the middleware from processing the failure further.
                        // The request then ends with a 500 whose body carries the exception
                        // message.
                        ctx.HandleResponse();
                        ctx.OwinContext.Response.StatusCode = 500;
                        await ctx.OwinContext.Response.WriteAsync(
                            $"OIDC Yahoo error: {ctx.Exception.Message}");
                    }
                }
            };

            app.UseOpenIdConnectAuthentication(yahooOpts);
            // A second pass-through that only forwards to the rest of the pipeline.
            app.Use(async (ctx, next) =>
            {
                await next();
            });
        }

        /// <summary>
        /// At failure time no user is known, so the audit entry is written with the fixed
        /// "DESCONOCIDO" values and a reason built from the provider name and "ErrorProveedor". The
        /// returned task is what the callers await.
        /// </summary>
        private static System.Threading.Tasks.Task RegistrarErrorProveedorAsync(string proveedor)
        {
            return Auditoria.RegistrarAsync(
                "DESCONOCIDO",
                "Login Prestadores",
                "SocialFallido",
                AuditoriaLogin.MotivoSocial(
                    proveedor,
                    "ErrorProveedor"),
                "DESCONOCIDO",
                null);
        }

        /// <summary>
        /// FindFirst returns one claim at a time, so the loop keeps removing until none is left.
        /// The identity then carries exactly one LoginProvider claim, even if an earlier step added
        /// some.
        /// </summary>
        private static void AsignarProveedor(ClaimsIdentity identity, string proveedor)
        {
            var existing = identity.FindFirst("LoginProvider");
            while (existing != null)
            {
                identity.RemoveClaim(existing);
                existing = identity.FindFirst("LoginProvider");
            }
            identity.AddClaim(new Claim("LoginProvider", proveedor));
        }
    }
}
