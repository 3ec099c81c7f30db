// Stand-in for the outside services PrestadoresAPI calls (HLServer, CEP, Backoffice, ... and SMTP), used by the tests
// and the local start so that nothing leaves the machine.
//   dotnet Services.dll --port 18080 --smtp-port 18025 --data <folder>
// HTTP on 127.0.0.1:PORT, one path prefix per host ("/cep/...", "/hlserver/..."); SMTP on 127.0.0.1:SMTP_PORT.
// Prints "listening on PORT" once both listeners are up.
// Read-back: GET /_received?host=NAME (requests each host got, most recent last); GET /_mail[?to=ADDRESS].
using System.Net;
using System.Text;
using System.Text.Encodings.Web;

string Arg(string name, string def) { var i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : def; }
int port = int.Parse(Arg("--port", "18080")), smtpPort = int.Parse(Arg("--smtp-port", "18025"));
Stub.DataDir = Directory.CreateDirectory(Arg("--data", Path.Combine(Path.GetTempPath(), "services-standin"))).FullName;
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = new[] { "--hostBuilder:reloadConfigOnChange=false" },
    ContentRootPath = AppContext.BaseDirectory,
});
builder.Logging.ClearProviders().AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace).SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
var app = builder.Build();

app.Use(Stub.Record);
app.MapGet("/_received", (string host) => Stub.Log(host));

// One file per outside host: a static class whose Map(app) maps its routes under "/<host>/"; add it to this list.
Action<WebApplication>[] hosts = { Mail.Map, Cid.Map, SignIn.Map, HLServerAutorizacion.Map, HLServerEnfoke.Map, HLServerImagenes.Map, WhatsApp.Map, Backoffice.Map, Cep.Map, Sms.Map, Pad.Map, Recetas.Map, Farmalink.Map, Intuit.Map };
foreach (var map in hosts) map(app);

await app.StartAsync();
Mail.Start(smtpPort);
Console.WriteLine($"listening on {port}");
Console.Out.Flush();
await app.WaitForShutdownAsync();
