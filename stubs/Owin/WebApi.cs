// Stand-in replacement for the package Microsoft.AspNet.WebApi.Owin (UseWebApi: the OWIN to Web API bridge,
// GetOwinContext on a request) and for GetOwinContext(HttpContext) of Microsoft.Owin.Host.SystemWeb.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Routing;
using Microsoft.Owin;

namespace Owin
{
    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration) => app.UseWebApi(new HttpServer(configuration));

        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpServer server)
        {
            var invoker = new HttpMessageInvoker(server, false);
            if (app.Properties.TryGetValue("host.OnAppDisposing", out var token) && token is CancellationToken disposing)
                disposing.Register(() => { invoker.Dispose(); server.Dispose(); });
            return app.Use((ctx, next) => Invoke(ctx, invoker, server.Configuration));
        }

        private static async Task Invoke(IOwinContext ctx, HttpMessageInvoker invoker, HttpConfiguration configuration)
        {
            var owinRequest = ctx.Request;
            using (var request = new HttpRequestMessage(new HttpMethod(owinRequest.Method), owinRequest.Uri))
            {
                request.Content = new StreamContent(owinRequest.Body ?? Stream.Null);
                foreach (var header in owinRequest.Headers)
                    if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                        request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);

                request.Properties["MS_OwinContext"] = ctx;
                request.Properties["MS_OwinEnvironment"] = ctx.Environment;
                if (owinRequest.User == null) owinRequest.User = new ClaimsPrincipal(new ClaimsIdentity());
                bool isLocal = ctx.Get<bool>("server.IsLocal");
                request.SetRequestContext(new OwinRequestContext(ctx)
                {
                    Configuration = configuration,
                    IsLocal = isLocal,
                    IncludeErrorDetail = configuration.IncludeErrorDetailPolicy == IncludeErrorDetailPolicy.Always
                        || (configuration.IncludeErrorDetailPolicy != IncludeErrorDetailPolicy.Never && isLocal),
                    Url = new UrlHelper(request),
                    VirtualPathRoot = owinRequest.PathBase.HasValue ? owinRequest.PathBase.Value : "/",
                });
                Thread.CurrentPrincipal = owinRequest.User;

                try
                {
                    using (var response = await invoker.SendAsync(request, CancellationToken.None))
                    {
                        var owinResponse = ctx.Response;
                        owinResponse.StatusCode = (int)response.StatusCode;
                        owinResponse.ReasonPhrase = response.ReasonPhrase;
                        var headers = response.Content == null ? response.Headers : response.Headers.Concat(response.Content.Headers);
                        foreach (var header in headers) owinResponse.Headers.SetValues(header.Key, header.Value.ToArray());
                        if (response.Content != null) await response.Content.CopyToAsync(owinResponse.Body);
                    }
                }
                finally
                {
                    request.DisposeRequestResources(); // the controllers of the request (and what they dispose), as the Katana adapter does
                }
            }
        }

        /// <summary>The principal lives in the OWIN environment, so Web API and the middlewares see the same user.</summary>
        private sealed class OwinRequestContext : HttpRequestContext
        {
            private readonly IOwinContext context;
            public OwinRequestContext(IOwinContext context) { this.context = context; }

            public override IPrincipal Principal
            {
                get => context.Request.User;
                set { context.Request.User = value; Thread.CurrentPrincipal = value; }
            }
        }
    }
}

namespace System.Net.Http
{
    // Named as in Web API's OWIN package, beside (not instead of) System.Web.Http's HttpRequestMessageExtensions.
    public static class OwinHttpRequestMessageExtensions
    {
        public static IOwinContext GetOwinContext(this HttpRequestMessage request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            return request.Properties.TryGetValue("MS_OwinContext", out var context) ? context as IOwinContext : null;
        }
    }
}

namespace System.Web
{
    public static class HttpContextExtensions
    {
        /// <summary>
        /// There is no IIS here, so HttpContext.Current is null; the self host keeps the OWIN context of the request
        /// being served (it flows with the async calls), and that is what this answers.
        /// </summary>
        public static IOwinContext GetOwinContext(this HttpContext context) =>
            Microsoft.Owin.Hosting.WebApp.CurrentContext ?? throw new NotSupportedException("No OWIN request is being served on this call path.");
    }
}
