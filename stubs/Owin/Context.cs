// Stand-in replacement for the packages Owin and Microsoft.Owin (IAppBuilder, the OWIN context, request,
// response and their helper types), written from the project's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Security;

namespace Owin
{
    /// <summary>Collects middleware; Build chains them, the last one falling through to a 404.</summary>
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
        /// <summary>
        /// Only a typed function of context and next is accepted, and Build returns that function
        /// chain. Owin's IAppBuilder instead takes Use(object, params object[]), which also accepts
        /// middleware types with constructor arguments, and has Build(Type).
        /// </summary>
        IAppBuilder Use(Func<IOwinContext, Func<Task>, Task> middleware);
        Func<IOwinContext, Task> Build();
    }

    public class AppBuilder : IAppBuilder
    {
        private readonly List<Func<IOwinContext, Func<Task>, Task>> items = new List<Func<IOwinContext, Func<Task>, Task>>();
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public IAppBuilder Use(Func<IOwinContext, Func<Task>, Task> middleware)
        {
            items.Add(middleware ?? throw new ArgumentNullException(nameof(middleware)));
            return this;
        }

        public Func<IOwinContext, Task> Build()
        {
            Func<IOwinContext, Task> app = ctx => { ctx.Response.StatusCode = 404; return Task.CompletedTask; };
            for (int i = items.Count - 1; i >= 0; i--)
            {
                var middleware = items[i];
                var next = app;
                app = ctx => middleware(ctx, () => next(ctx));
            }
            return app;
        }
    }

    public static class AppBuilderSecurityExtensions
    {
        private const string Key = "security.DefaultSignInAsAuthenticationType";

        public static void SetDefaultSignInAsAuthenticationType(this IAppBuilder app, string authenticationType) =>
            app.Properties[Key] = string.IsNullOrEmpty(authenticationType) ? throw new ArgumentNullException(nameof(authenticationType)) : authenticationType;

        /// <summary>
        /// This gives null when nothing was set, whereas Microsoft.Owin.Security throws
        /// InvalidOperationException for a missing default sign-in type.
        /// </summary>
        public static string GetDefaultSignInAsAuthenticationType(this IAppBuilder app) => app.Properties.TryGetValue(Key, out var v) ? v as string : null;
    }
}

namespace Microsoft.Owin
{
    public enum SameSiteMode { None, Lax, Strict }

    public interface IOwinContext
    {
        IDictionary<string, object> Environment { get; }
        IOwinRequest Request { get; }
        IOwinResponse Response { get; }
        IAuthenticationManager Authentication { get; }
        T Get<T>(string key);
        IOwinContext Set<T>(string key, T value);
    }

    public interface IOwinRequest
    {
        string Method { get; set; }
        string Scheme { get; set; }
        bool IsSecure { get; }
        PathString PathBase { get; set; }
        PathString Path { get; set; }
        QueryString QueryString { get; set; }
        IReadableStringCollection Query { get; }
        Uri Uri { get; }
        IHeaderDictionary Headers { get; }
        RequestCookieCollection Cookies { get; }
        Stream Body { get; set; }
        string RemoteIpAddress { get; set; }
        IPrincipal User { get; set; }
        Task<IFormCollection> ReadFormAsync();
    }

    public interface IOwinResponse
    {
        int StatusCode { get; set; }
        string ReasonPhrase { get; set; }
        string ContentType { get; set; }
        IHeaderDictionary Headers { get; }
        ResponseCookieCollection Cookies { get; }
        Stream Body { get; set; }
        void Redirect(string location);
        void Write(string text);
        Task WriteAsync(string text);
        Task WriteAsync(byte[] data);
    }

    /// <summary>Context, request and response over one environment dictionary with the standard OWIN keys.</summary>
    public class OwinContext : IOwinContext, IOwinRequest, IOwinResponse
    {
        public OwinContext() : this(new Dictionary<string, object>()) { }

        public OwinContext(IDictionary<string, object> environment)
        {
            Environment = environment ?? throw new ArgumentNullException(nameof(environment));
            Authentication = new AuthenticationManager(this);
        }

        public IDictionary<string, object> Environment { get; }
        public IOwinRequest Request => this;
        public IOwinResponse Response => this;
        public IAuthenticationManager Authentication { get; }
        /// <summary>
        /// A stored value of another type gives default here, unlike Microsoft.Owin's
        /// OwinContext.Get, which casts it and throws InvalidCastException.
        /// </summary>
        public T Get<T>(string key) => Environment.TryGetValue(key, out var value) && value is T typed ? typed : default(T);
        public IOwinContext Set<T>(string key, T value) { Environment[key] = value; return this; }

        private IHeaderDictionary Headers(string key)
        {
            var store = Get<IDictionary<string, string[]>>(key);
            if (store == null) Set(key, store = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase));
            return new ReadableStringCollection(store);
        }

        // IOwinRequest
        string IOwinRequest.Method { get => Get<string>("owin.RequestMethod"); set => Set("owin.RequestMethod", value); }
        string IOwinRequest.Scheme { get => Get<string>("owin.RequestScheme"); set => Set("owin.RequestScheme", value); }
        bool IOwinRequest.IsSecure => string.Equals(Request.Scheme, "https", StringComparison.OrdinalIgnoreCase);
        PathString IOwinRequest.PathBase { get => new PathString(Get<string>("owin.RequestPathBase")); set => Set("owin.RequestPathBase", value.Value ?? ""); }
        PathString IOwinRequest.Path { get => new PathString(Get<string>("owin.RequestPath")); set => Set("owin.RequestPath", value.Value ?? ""); }
        QueryString IOwinRequest.QueryString { get => new QueryString(Get<string>("owin.RequestQueryString")); set => Set("owin.RequestQueryString", value.Value ?? ""); }
        IReadableStringCollection IOwinRequest.Query => new ReadableStringCollection(UrlEncoded.Parse(Request.QueryString.Value));
        Uri IOwinRequest.Uri => new Uri(Request.Scheme + "://" + (Request.Headers.Get("Host") ?? "localhost") + Request.PathBase.Value + Request.Path.Value + Request.QueryString);
        IHeaderDictionary IOwinRequest.Headers => Headers("owin.RequestHeaders");
        RequestCookieCollection IOwinRequest.Cookies => new RequestCookieCollection(Request.Headers.Get("Cookie"));
        Stream IOwinRequest.Body { get => Get<Stream>("owin.RequestBody"); set => Set("owin.RequestBody", value); }
        string IOwinRequest.RemoteIpAddress { get => Get<string>("server.RemoteIpAddress"); set => Set("server.RemoteIpAddress", value); }
        IPrincipal IOwinRequest.User { get => Get<IPrincipal>("server.User"); set => Set("server.User", value); }

        /// <summary>Reads the body as an url-encoded form once (rewinding it when it can) and keeps the result.</summary>
        async Task<IFormCollection> IOwinRequest.ReadFormAsync()
        {
            var form = Get<IFormCollection>("Microsoft.Owin.Form#collection");
            if (form != null) return form;
            var body = Request.Body;
            string text = body == null ? "" : await new StreamReader(body, Encoding.UTF8, true, 4096, true).ReadToEndAsync().ConfigureAwait(false);
            if (body != null && body.CanSeek) body.Position = 0;
            Set("Microsoft.Owin.Form#collection", form = new ReadableStringCollection(UrlEncoded.Parse(text)));
            return form;
        }

        // IOwinResponse
        int IOwinResponse.StatusCode { get => Environment.TryGetValue("owin.ResponseStatusCode", out var s) && s is int i ? i : 200; set => Set("owin.ResponseStatusCode", value); }
        string IOwinResponse.ReasonPhrase { get => Get<string>("owin.ResponseReasonPhrase"); set => Set("owin.ResponseReasonPhrase", value); }
        string IOwinResponse.ContentType { get => Response.Headers.Get("Content-Type"); set => Response.Headers.Set("Content-Type", value); }
        IHeaderDictionary IOwinResponse.Headers => Headers("owin.ResponseHeaders");
        ResponseCookieCollection IOwinResponse.Cookies => new ResponseCookieCollection(Response.Headers);
        Stream IOwinResponse.Body { get => Get<Stream>("owin.ResponseBody"); set => Set("owin.ResponseBody", value); }
        void IOwinResponse.Redirect(string location) { Response.StatusCode = 302; Response.Headers.Set("Location", location); }
        void IOwinResponse.Write(string text) { var data = Encoding.UTF8.GetBytes(text ?? ""); Response.Body.Write(data, 0, data.Length); }
        Task IOwinResponse.WriteAsync(string text) => Response.WriteAsync(Encoding.UTF8.GetBytes(text ?? ""));
        Task IOwinResponse.WriteAsync(byte[] data) => Response.Body.WriteAsync(data, 0, data.Length);
    }

    public struct PathString : IEquatable<PathString>
    {
        public PathString(string value)
        {
            if (!string.IsNullOrEmpty(value) && value[0] != '/') throw new ArgumentException("The path must start with '/'.", nameof(value));
            Value = value;
        }

        public string Value { get; }
        public bool HasValue => !string.IsNullOrEmpty(Value);
        public bool Equals(PathString other) => string.Equals(Value ?? "", other.Value ?? "", StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => obj is PathString p && Equals(p);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Value ?? "");
        public override string ToString() => Value ?? "";
        public static bool operator ==(PathString a, PathString b) => a.Equals(b);
        public static bool operator !=(PathString a, PathString b) => !a.Equals(b);
    }

    /// <summary>The escaped query without its leading '?'.</summary>
    public struct QueryString
    {
        public QueryString(string value) { Value = value; }
        public string Value { get; }
        public bool HasValue => !string.IsNullOrEmpty(Value);
        public override string ToString() => HasValue ? "?" + Value : "";
    }

    public interface IReadableStringCollection : IEnumerable<KeyValuePair<string, string[]>>
    {
        string this[string key] { get; }
        string Get(string key);
        IList<string> GetValues(string key);
    }

    public interface IFormCollection : IReadableStringCollection { }

    public interface IHeaderDictionary : IReadableStringCollection
    {
        new string this[string key] { get; set; }
        void Set(string key, string value);
        void SetValues(string key, params string[] values);
        void Append(string key, string value);
        bool ContainsKey(string key);
    }

    /// <summary>Query, form and headers: a view over a name → values dictionary (several values read as "a,b").</summary>
    public class ReadableStringCollection : IFormCollection, IHeaderDictionary
    {
        private readonly IDictionary<string, string[]> store;
        public ReadableStringCollection(IDictionary<string, string[]> store) { this.store = store; }
        public string this[string key] { get => Get(key); set => Set(key, value); }
        public string Get(string key) => store.TryGetValue(key, out var v) && v != null ? string.Join(",", v) : null;
        public IList<string> GetValues(string key) => store.TryGetValue(key, out var v) ? v : null;
        public void Set(string key, string value) { if (value == null) store.Remove(key); else store[key] = new[] { value }; }
        public void SetValues(string key, params string[] values) => store[key] = values;
        public void Append(string key, string value) => store[key] = (GetValues(key) ?? new string[0]).Concat(new[] { value }).ToArray();
        public bool ContainsKey(string key) => store.ContainsKey(key);
        public IEnumerator<KeyValuePair<string, string[]>> GetEnumerator() => store.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class RequestCookieCollection
    {
        private readonly Dictionary<string, string> cookies = new Dictionary<string, string>();

        public RequestCookieCollection(string cookieHeader)
        {
            foreach (var part in (cookieHeader ?? "").Split(';').Where(p => p.IndexOf('=') > 0))
            {
                string name = part.Substring(0, part.IndexOf('=')).Trim();
                if (!cookies.ContainsKey(name)) cookies[name] = Uri.UnescapeDataString(part.Substring(part.IndexOf('=') + 1).Trim());
            }
        }

        public string this[string key] => cookies.TryGetValue(key, out var v) ? v : null;
    }

    public class CookieOptions
    {
        public string Domain { get; set; }
        public string Path { get; set; } = "/";
        public DateTime? Expires { get; set; }
        public bool Secure { get; set; }
        public bool HttpOnly { get; set; }
        public SameSiteMode? SameSite { get; set; }
    }

    /// <summary>Writes Set-Cookie headers.</summary>
    public class ResponseCookieCollection
    {
        private readonly IHeaderDictionary headers;
        public ResponseCookieCollection(IHeaderDictionary headers) { this.headers = headers; }
        public void Append(string key, string value) => Append(key, value, new CookieOptions());

        public void Append(string key, string value, CookieOptions o) => headers.Append("Set-Cookie",
            Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value ?? "")
            + (string.IsNullOrEmpty(o.Domain) ? "" : "; domain=" + o.Domain) + (string.IsNullOrEmpty(o.Path) ? "" : "; path=" + o.Path)
            + (o.Expires.HasValue ? o.Expires.Value.ToUniversalTime().ToString("'; expires='ddd, dd-MMM-yyyy HH:mm:ss 'GMT'", System.Globalization.CultureInfo.InvariantCulture) : "")
            + (o.Secure ? "; secure" : "") + (o.HttpOnly ? "; HttpOnly" : "") + (o.SameSite.HasValue ? "; SameSite=" + o.SameSite : ""));

        /// <summary>
        /// Deleting here only appends an expired cookie, with path "/" from the default options.
        /// Any Set-Cookie for the same key appended earlier in this response stays.
        /// Microsoft.Owin's Delete first removes those earlier values from the header.
        /// </summary>
        public void Delete(string key) => Delete(key, new CookieOptions());

        public void Delete(string key, CookieOptions o) => Append(key, "", new CookieOptions
        {
            Domain = o.Domain, Path = o.Path, Secure = o.Secure, HttpOnly = o.HttpOnly, SameSite = o.SameSite, Expires = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc),
        });
    }

    internal static class UrlEncoded
    {
        /// <summary>
        /// Pairs are split only on '&amp;', for the query and the form alike, whereas
        /// Microsoft.Owin also accepts ';' as a separator in query strings.
        /// </summary>
        public static IDictionary<string, string[]> Parse(string text) => (text ?? "").TrimStart('?').Split('&').Where(p => p.Length > 0)
            .Select(p => p.Split(new[] { '=' }, 2)).Select(kv => new { Key = Decode(kv[0]), Value = kv.Length > 1 ? Decode(kv[1]) : "" })
            .GroupBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Select(kv => kv.Value).ToArray(), StringComparer.OrdinalIgnoreCase);

        private static string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
    }
}
