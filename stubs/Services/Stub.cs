// Stand-in for the outside services used by the tests and the local start: what the host files share.
// Every request under "/<host>/..." is kept (host = first path segment) for GET /_received; its body stays readable
// by the handler through ctx.BodyText() / ctx.BodyJson(). Host data files live in stubs/Services/data/ (Stub.File).
using System.Text;
using System.Text.Json.Nodes;

public record Received(string Host, string Method, string Path, Dictionary<string, string> Headers, string Body)
{
    public int Status { get; set; }
}

public static class Stub
{
    public static string DataDir;   // --data: where the stand-in writes (mail/*.eml, host state)
    static readonly List<Received> log = new();
    static readonly HashSet<string> noise = new(StringComparer.OrdinalIgnoreCase)
        { "Host", "Connection", "Content-Length", "Accept-Encoding", "Expect", "User-Agent" };

    public static async Task Record(HttpContext c, RequestDelegate next)
    {
        var path = c.Request.Path.Value ?? "/";
        var host = path.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        if (host == "" || host.StartsWith('_')) { await next(c); return; }
        c.Request.EnableBuffering();
        var body = await new StreamReader(c.Request.Body, Encoding.UTF8, false, 4096, leaveOpen: true).ReadToEndAsync();
        c.Request.Body.Position = 0;
        c.Items["body"] = body;
        var r = new Received(host.ToLowerInvariant(), c.Request.Method, path + c.Request.QueryString,
            c.Request.Headers.Where(h => !noise.Contains(h.Key)).ToDictionary(h => h.Key, h => h.Value.ToString()), body);
        lock (log) log.Add(r);
        await next(c);
        r.Status = c.Response.StatusCode;
    }

    static bool Is(Received r, string host) => host == null || r.Host == host.ToLowerInvariant();
    public static List<Received> Log(string host) { lock (log) return log.Where(r => Is(r, host)).ToList(); }

    public static string BodyText(this HttpContext c) => c.Items["body"] as string ?? "";
    public static JsonNode BodyJson(this HttpContext c) { try { return JsonNode.Parse(c.BodyText()); } catch { return null; } }

    // A host's own data file (stubs/Services/data/NAME, copied next to the program on build).
    public static string File(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);
    public static JsonNode DataJson(string name) => JsonNode.Parse(System.IO.File.ReadAllText(File(name)));
}
