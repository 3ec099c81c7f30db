// Stand-in replacement for the packages Microsoft.Owin.Hosting and Microsoft.Owin.Host.HttpListener:
// WebApp.Start serves an OWIN pipeline over System.Net.HttpListener (Mono's), http or https.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        /// <summary>
        /// Not a member of the real WebApp class, which has no such accessor; here each Serve call
        /// sets it before it runs the pipeline, so code further down that call path can reach the
        /// request.
        /// </summary>
        private static readonly AsyncLocal<IOwinContext> Current = new AsyncLocal<IOwinContext>();

        /// <summary>The OWIN context of the request that this call path is serving, or null.</summary>
        public static IOwinContext CurrentContext => Current.Value;

        /// <summary>Creates TStartup, calls its Configuration(IAppBuilder) and serves the pipeline at <paramref name="url"/>
        /// (e.g. "https://127.0.0.1:8443/"; https needs PORT.cer and PORT.pvk in ~/.config/.mono/httplistener/). Dispose the result to stop.</summary>
        public static IDisposable Start<TStartup>(string url) => Start(url, app =>
        {
            try { typeof(TStartup).GetMethod("Configuration", new[] { typeof(IAppBuilder) }).Invoke(Activator.CreateInstance<TStartup>(), new object[] { app }); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        });

        public static IDisposable Start(string url, Action<IAppBuilder> startup)
        {
            var app = new AppBuilder();
            var disposing = new CancellationTokenSource();
            app.Properties["host.OnAppDisposing"] = disposing.Token;
            startup(app);
            return new ListenerServer(url, app.Build(), disposing);
        }

        /// <summary>Buffers each request and answer in memory, so middleware may set status and headers at any time.</summary>
        private sealed class ListenerServer : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            private readonly Func<IOwinContext, Task> app;
            private readonly CancellationTokenSource disposing;
            private readonly string pathBase;

            public ListenerServer(string url, Func<IOwinContext, Task> app, CancellationTokenSource disposing)
            {
                this.app = app;
                this.disposing = disposing;
                string prefix = url.EndsWith("/") ? url : url + "/";
                pathBase = new Uri(prefix.Replace("://+", "://localhost").Replace("://*", "://localhost")).AbsolutePath.TrimEnd('/');
                listener.Prefixes.Add(prefix);
                listener.Start();
                Task.Run(AcceptLoop);
            }

            private async Task AcceptLoop()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync().ConfigureAwait(false); }
                    catch (Exception) when (!listener.IsListening) { return; }
                    catch (HttpListenerException) { continue; }
                    var _ = Task.Run(() => Serve(context));
                }
            }

            private async Task Serve(HttpListenerContext listenerContext)
            {
                HttpListenerRequest rq = listenerContext.Request;
                HttpListenerResponse rs = listenerContext.Response;
                var requestHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
                // Each header becomes a one-element array holding the collection's comma-joined
                // value, while the Katana listener host gives the header's separate values.
                foreach (string key in rq.Headers.AllKeys) requestHeaders[key] = new[] { rq.Headers[key] };
                var responseHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
                var requestBody = new MemoryStream();
                var responseBody = new MemoryStream();
                string path = Uri.UnescapeDataString(rq.Url.AbsolutePath);
                if (pathBase.Length > 0 && path.StartsWith(pathBase, StringComparison.OrdinalIgnoreCase)) path = path.Substring(pathBase.Length);
                int q = rq.RawUrl.IndexOf('?');
                // Only these keys are set here; the Katana host also supplies keys such as
                // owin.CallCancelled, owin.Version, server.LocalIpAddress and server.LocalPort,
                // which are absent in this environment.
                var context = new OwinContext(new Dictionary<string, object>
                {
                    ["owin.RequestMethod"] = rq.HttpMethod,
                    ["owin.RequestScheme"] = rq.IsSecureConnection ? "https" : "http",
                    ["owin.RequestPathBase"] = pathBase,
                    ["owin.RequestPath"] = path.Length == 0 ? "/" : path,
                    ["owin.RequestQueryString"] = q < 0 ? "" : rq.RawUrl.Substring(q + 1),
                    ["owin.RequestHeaders"] = requestHeaders,
                    ["owin.RequestBody"] = requestBody,
                    ["owin.ResponseHeaders"] = responseHeaders,
                    ["owin.ResponseBody"] = responseBody,
                    ["server.RemoteIpAddress"] = rq.RemoteEndPoint?.Address.ToString(),
                    ["server.IsLocal"] = rq.IsLocal,
                });
                try
                {
                    if (rq.HasEntityBody) await rq.InputStream.CopyToAsync(requestBody).ConfigureAwait(false);
                    requestBody.Position = 0;
                    Current.Value = context;
                    try { await app(context).ConfigureAwait(false); }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("OWIN host: unhandled exception for " + rq.HttpMethod + " " + rq.RawUrl + ": " + e);
                        responseHeaders.Clear();
                        responseBody.SetLength(0);
                        context.Response.StatusCode = 500;
                    }

                    rs.StatusCode = context.Response.StatusCode;
                    if (context.Response.ReasonPhrase != null) rs.StatusDescription = context.Response.ReasonPhrase;
                    foreach (var header in responseHeaders)
                    {
                        string name = header.Key.ToLowerInvariant();
                        if (name == "content-type") rs.ContentType = string.Join(",", header.Value);
                        else if (name != "content-length" && name != "transfer-encoding" && name != "connection" && name != "keep-alive")
                            foreach (var value in header.Value) rs.Headers.Add(header.Key, value);
                    }
                    bool noBody = rq.HttpMethod == "HEAD" || rs.StatusCode == 204 || rs.StatusCode == 304 || rs.StatusCode < 200;
                    // The whole answer goes out at once with a Content-Length and is never
                    // chunked, unlike the Katana host, which streams the body and fixes the
                    // headers on the first write.
                    rs.ContentLength64 = noBody ? 0 : responseBody.Length;
                    if (!noBody && responseBody.Length > 0) await rs.OutputStream.WriteAsync(responseBody.GetBuffer(), 0, (int)responseBody.Length).ConfigureAwait(false);
                    rs.Close();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("OWIN host: could not answer " + rq.HttpMethod + " " + rq.RawUrl + ": " + e.Message);
                    try { rs.Abort(); } catch { }
                }
            }

            public void Dispose()
            {
                if (!listener.IsListening) return;
                listener.Stop();
                listener.Close();
                disposing.Cancel();
                disposing.Dispose();
            }
        }
    }
}
