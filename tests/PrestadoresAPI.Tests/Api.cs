/*
 * A shared test fixture that starts a local SQL server process and an outside-services process
 * with dotnet on a fresh temp data folder. It then hosts the program's OWIN Startup on the
 * configured HTTPS URL inside this process. Ports are read from the test app config, so the stubs
 * listen where the program's connection strings and service addresses point. The same instance
 * offers helpers that insert users and roles straight into the database, get bearer tokens from
 * /Token and send JSON requests. Dispose stops the host, kills the processes and deletes the data
 * folder, and the constructor calls it if startup fails part way.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Web.Hosting;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenmevo.PrestadoresAPI;
using Zenmevo.Webfeel.Application.Services;

namespace PrestadoresAPI.Tests
{
    /// <summary>Starts the SQL Server stand-in on a fresh data folder and the program's Startup over HTTPS, once for all tests.</summary>
    public sealed class Api : IDisposable
    {
        /// <summary>
        /// The nearest ancestor of the test output folder that contains a db folder; the stub
        /// binaries and schemas are found under it.
        /// </summary>
        public static readonly string Root = FindRoot();
        private readonly List<Process> processes = new List<Process>();
        /// <summary>
        /// The temp folder handed to both processes, which Dispose deletes.
        /// </summary>
        private string data;
        private IDisposable app;
        public readonly Uri BaseUrl = new Uri(ConfigurationManager.AppSettings["ApiUrl"]);
        public HttpClient Http { get; private set; }
        /// <summary>The outside-services stand-in: GET _received?host=NAME and GET _mail read back what it was sent.</summary>
        public Uri Services { get; private set; }

        public Api()
        {
            // Dispose copes with whatever Start managed to set up before failing, and then the
            // original exception is rethrown.
            try { Start(); }
            catch { Dispose(); throw; }
        }

        private void Start()
        {
            data = Path.Combine(Path.GetTempPath(), "prestadores-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            int sqlPort = int.Parse(new SqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["webfeelHC"].ConnectionString).DataSource.Split(',')[1]);
            Start(Path.Combine(Root, "stubs/SqlServer/bin/Release/net10.0/SqlServer.dll"), $"--port {sqlPort} --data {data} --schemas {Path.Combine(Root, "db")}");
            // Only the scheme, host and port of the configured remote address are kept, and the
            // services process listens on that port.
            Services = new Uri(new Uri(ConfigurationManager.AppSettings["HLServer.RemoteAddress"]).GetLeftPart(UriPartial.Authority));
            // The second comma-separated field of the mail setting is taken as the SMTP port for
            // the services process.
            string smtpPort = ConfigurationManager.AppSettings["WebUserActivation.EmailConfig"].Split(',')[1];
            Start(Path.Combine(Root, "stubs/Services/bin/Release/net10.0/Services.dll"), $"--port {Services.Port} --smtp-port {smtpPort} --data {data}");
            UseProgramFolder();
            Http = Client(BaseUrl);
            // Attempts 0 to 2 swallow a failed first request and retry. On attempt 3 the filter
            // fails and the AggregateException escapes, so the host starts at most four times.
            for (int attempt = 0; ; attempt++)
            {
                EnsureCertificate(BaseUrl.Port);
                app = WebApp.Start<Startup>(BaseUrl.ToString());
                // Wait wraps a connection failure in an AggregateException, while a response of
                // any status ends the loop.
                try { Http.GetAsync("api/Version/GetVersionBuildInfo").Wait(); break; }
                catch (AggregateException) when (attempt < 3)
                {
                    // now and then makecert writes a key that Mono's listener cannot use: make the certificate again
                    app.Dispose();
                    string certs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");
                    // Deleting the pair makes EnsureCertificate create a new one on the next
                    // attempt.
                    File.Delete(Path.Combine(certs, BaseUrl.Port + ".cer"));
                    File.Delete(Path.Combine(certs, BaseUrl.Port + ".pvk"));
                }
            }
        }

        /// <summary>Mono's HttpListener serves https on PORT once PORT.cer and PORT.pvk are in ~/.config/.mono/httplistener/.
        /// When either is missing, this has makecert write a self-signed server certificate for CN=127.0.0.1 there.</summary>
        private static void EnsureCertificate(int port)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");
            string cer = Path.Combine(dir, port + ".cer"), pvk = Path.Combine(dir, port + ".pvk");
            // If both files exist there is nothing to do. If only one exists, both are removed so
            // that makecert writes a matching pair.
            if (File.Exists(cer) && File.Exists(pvk)) return;
            Directory.CreateDirectory(dir);
            File.Delete(cer);
            File.Delete(pvk);
            var info = new ProcessStartInfo("makecert", $"-r -eku 1.3.6.1.5.5.7.3.1 -n \"CN=127.0.0.1\" -sv {port}.pvk {port}.cer")
            { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(info))
            {
                // Closing standard input means makecert cannot wait for typed input.
                process.StandardInput.Close();
                // Standard error is drained in the background while standard output is read, so
                // neither pipe can fill up and block the process.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A zero exit code alone is not enough: both files must also exist.
                if (process.ExitCode != 0 || !File.Exists(cer) || !File.Exists(pvk))
                    throw new InvalidOperationException($"makecert failed ({process.ExitCode}) in {dir}: {output} {error.Result}");
            }
        }

        /// <summary>
        /// Sets the program folder as Program.Main does. In the AppDomain that xunit creates, Mono's web hosting then swaps
        /// the configuration system for one that loses this domain's config file, so the original one is put back.
        /// </summary>
        private static void UseProgramFolder()
        {
            var configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
            // Captured before the hosting environment is touched, since reading it below is what
            // replaces the field.
            object original = configSystem.GetValue(null);
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            // Reading this property sets up the hosting environment from the .appPath set just
            // above.
            _ = HostingEnvironment.ApplicationPhysicalPath;
            configSystem.SetValue(null, original);
        }

        public static HttpClient Client(Uri baseUrl) =>
            new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true, AllowAutoRedirect = false }) { BaseAddress = baseUrl };

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "db"))) dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>Starts a stand-in with dotnet and waits for its "listening" line.</summary>
        private void Start(string dll, string args)
        {
            var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {args}") { UseShellExecute = false, RedirectStandardOutput = true });
            // Tracked before waiting, so Dispose kills the process even if it never reports ready.
            processes.Add(process);
            // Returns true at the first line containing listening, or false if the output closes
            // first.
            var ready = Task.Run(() => { string line; while ((line = process.StandardOutput.ReadLine()) != null) if (line.Contains("listening")) return true; return false; });
            // Gives up after 60 seconds, or when the process's output ends without that line.
            if (!ready.Wait(TimeSpan.FromSeconds(60)) || !ready.Result) throw new InvalidOperationException(dll + " did not start");
        }

        /// <summary>
        /// A new, unopened connection on each call; Dapper opens and closes it around each command.
        /// </summary>
        public SqlConnection Db(string name = "webfeelHC") =>
            new SqlConnection(ConfigurationManager.ConnectionStrings[name].ConnectionString);

        /// <summary>Creates a person with a user role (or a web-user role) and any other roles; returns the EntityID.</summary>
        public string CreateUser(string alias, string password, int userRole = 998, params int[] otherRoles)
        {
            string entityId = Guid.NewGuid().ToString();
            // Role 999 keeps its data under a UsuarioWeb element, and any other user role under
            // Usuario.
            string tag = userRole == 999 ? "UsuarioWeb" : "Usuario";
            using (var db = Db())
            {
                db.Execute("INSERT INTO Entity (EntityID) VALUES (@entityId)", new { entityId });
                db.Execute("INSERT INTO Person (EntityID, Names, SurNames, Sex, DOB) VALUES (@entityId, @alias, 'Test', 'F', '1980-05-01')", new { entityId, alias });
                db.Execute("INSERT INTO EntityRole (EntityID, RoleID, ConsolidatedXML) VALUES (@entityId, @userRole, @xml)",
                    new { entityId, userRole, xml = $"<{tag}><Alias>{alias}</Alias><Clave>{SecurityService.HashPassword(password)}</Clave><Email>{alias}@test.local</Email></{tag}>" });
                // Each extra role gets an empty Rol element.
                foreach (int role in otherRoles)
                    db.Execute("INSERT INTO EntityRole (EntityID, RoleID, ConsolidatedXML) VALUES (@entityId, @role, '<Rol/>')", new { entityId, role });
            }
            return entityId;
        }

        /// <summary>Creates an entity (with a person when names are given) with one role (a site, an agendable, a specialty ...) valid since 2020; returns the EntRoleID.</summary>
        public int CreateRole(int roleId, string xml = "<Rol/>", string names = null, DateTime? dateTo = null, string entityId = null)
        {
            entityId = entityId ?? Guid.NewGuid().ToString();
            using (var db = Db())
                return db.ExecuteScalar<int>(@"INSERT INTO Entity (EntityID) VALUES (@entityId);
INSERT INTO Person (EntityID, Names, SurNames) SELECT @entityId, @names, 'Test' WHERE @names IS NOT NULL;
INSERT INTO EntityRole (EntityID, RoleID, ConsolidatedXML, DateFrom, DateTo) OUTPUT INSERTED.EntRoleID VALUES (@entityId, @roleId, @xml, '2020-01-01', @dateTo)",
                    new { entityId, roleId, xml, names, dateTo });
        }

        public async Task<HttpResponseMessage> PostToken(string user, string password, string clientId = null, string codPrestador = null, string query = "")
        {
            // Form fields of the OAuth password grant; client_id and cod_prestador are added only
            // when given.
            var form = new Dictionary<string, string> { ["grant_type"] = "password", ["username"] = user, ["password"] = password };
            if (clientId != null) form["client_id"] = clientId;
            if (codPrestador != null) form["cod_prestador"] = codPrestador;
            return await Http.PostAsync("Token" + query, new FormUrlEncodedContent(form));
        }

        public async Task<string> Token(string user, string password, string clientId = null, string codPrestador = null)
        {
            var response = await PostToken(user, password, clientId, codPrestador);
            string body = await response.Content.ReadAsStringAsync();
            // Throws with the status and body instead of returning, so tests that expect a refusal
            // call PostToken.
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException("/Token answered " + (int)response.StatusCode + ": " + body);
            return (string)JObject.Parse(body)["access_token"];
        }

        public async Task<HttpResponseMessage> Get(string path, string token)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, path);
            // A null token sends the request without an Authorization header.
            if (token != null) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            return await Http.SendAsync(request);
        }

        /// <summary>Sends a request with a JSON body (when given) and the bearer token.</summary>
        public async Task<HttpResponseMessage> Send(HttpMethod method, string path, string token, object body = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null) request.Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json");
            if (token != null) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            return await Http.SendAsync(request);
        }

        /// <summary>Sends a request and reads the JSON answer, failing on an error status.</summary>
        public async Task<JToken> Json(HttpMethod method, string path, string token, object body = null)
        {
            var response = await Send(method, path, token, body);
            string text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException(path + " answered " + (int)response.StatusCode + ": " + text);
            // An empty body gives null, as Ok does in the account tests.
            return text.Length == 0 ? null : JToken.Parse(text);
        }

        /// <summary>
        /// Shared by all threads, so Dni takes a lock on it, because Random is not thread-safe.
        /// </summary>
        private static readonly Random random = new Random();

        /// <summary>A name that no other test takes: the prefix and eight hex digits.</summary>
        public static string Unique(string prefix = "") => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>A random eight-digit document number.</summary>
        public static string Dni() { lock (random) return random.Next(10000000, 99999999).ToString(); }

        /// <summary>A new user's bearer token.</summary>
        public async Task<string> UserToken()
        {
            string alias = Unique("usr");
            // Each call creates a fresh role 998 user, so no two tokens share a user.
            CreateUser(alias, "clave1");
            return await Token(alias, "clave1");
        }

        /// <summary>The last request the services stand-in got for that host.</summary>
        public async Task<JToken> Received(string host) => JArray.Parse(await Http.GetStringAsync(new Uri(Services, "_received?host=" + host))).Last;

        /// <summary>Creates a patient with a DNI and a new coverage through api/Patient/Crear, as a new user; returns the created patient.</summary>
        public async Task<JObject> CreatePatient(string dni, string surNames = "Paciente", object xmlData = null)
        {
            // A new role 600 entity for the coverage, so each patient gets its own FinanciadorID.
            int cobertura = CreateRole(600, "<Cobertura><DENOMINACION>Cobertura de prueba</DENOMINACION></Cobertura>");
            var result = await Json(HttpMethod.Post, "api/Patient/Crear", await UserToken(), new
            {
                Names = "Ana", SurNames = surNames, Sexo = "F", DOB = "1990-02-03", Email = dni + "@paciente.local", TelefonoCelular = "1144440000",
                Documentos = new[] { new { Type = "DNI", Value = dni } }, Coberturas = new[] { new { FinanciadorID = cobertura, NroAfiliado = "AF-" + dni } }, XMLData = xmlData
            });
            // Crear reports failure in a success flag on a successful response, so the flag is
            // checked here.
            if (!(bool)result["success"]) throw new InvalidOperationException("Crear: " + result);
            return (JObject)result["contenido"];
        }

        public void Dispose()
        {
            app?.Dispose();
            // Only processes still running are killed, and each is waited for before the data
            // folder is deleted.
            foreach (var process in processes.Where(p => !p.HasExited)) { process.Kill(); process.WaitForExit(); }
            // data is null when Start failed before creating the folder.
            if (data != null && Directory.Exists(data)) Directory.Delete(data, true);
        }
    }

    /// <summary>
    /// Every test class marked Collection("api") gets this one Api instance, created before the
    /// first of those classes runs and disposed after the last.
    /// </summary>
    [CollectionDefinition("api")]
    public class ApiCollection : ICollectionFixture<Api> { }
}
