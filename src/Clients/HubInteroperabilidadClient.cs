/*
 * Calls a health-data interoperability hub over HTTP to look up practitioners and their
 * registration numbers. There are three lookups: an unauthenticated DNI post to the hub base URI,
 * a referring-doctor search that first fetches a user/password token, and a FHIR practitioner
 * query by DNI and sex. The FHIR path gets its access token by signing an HS256 JWT with the
 * configured secret and exchanging it at the auth endpoint, then caches that token in instance
 * fields until its reported expiry. The returned Bundle is parsed by PractitionerMapper and
 * flattened into HubSisaResponse. All settings are read from AppSettings when the client is built.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Newtonsoft.Json;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.IO;
using System.Threading.Tasks;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.PrestadoresAPI.Models;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Zenmevo.PrestadoresAPI.Clients
{
    // Cliente hub de interoperabilidad
    public class HubInteroperabilidadClient
    {
        /// <summary>
        /// Both base URIs are stored without a trailing slash because every path appended below
        /// begins with '/'.
        /// </summary>
        private readonly string baseUri;
        private readonly string hlServerUri;

        /// <summary>
        /// Shared by every call except ObtenerMedicosDerivantes; requests sent through it give up
        /// after 60 seconds.
        /// </summary>
        private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        private readonly string jwtSecret;
        private readonly string authUrl;

        /// <summary>
        /// Token cache used only by ObtenerAccessTokenAsync; _tokenExpiry starts at MinValue, so
        /// the first call always fetches a token.
        /// </summary>
        private string _cachedToken;
        private DateTimeOffset _tokenExpiry = DateTimeOffset.MinValue;

        public HubInteroperabilidadClient()
        {
            // A missing HUBINTEROPERABILIDAD:URI becomes empty and is rejected below; HLSERVER:URI
            // is not checked here, and the JWT secret is checked only when a JWT is built.
            baseUri = (ConfigurationManager.AppSettings["HUBINTEROPERABILIDAD:URI"] ?? string.Empty)
                .TrimEnd('/');

            if (string.IsNullOrWhiteSpace(baseUri))
                throw new InvalidOperationException("HUBINTEROPERABILIDAD:URI no configurado");

            hlServerUri = (ConfigurationManager.AppSettings["HLSERVER:URI"] ?? string.Empty).TrimEnd('/');
            jwtSecret = ConfigurationManager.AppSettings["HUBINTEROPERABILIDAD:JWTSECRET"];
            authUrl = hlServerUri + "/autHub";
        }

        /// <summary>
        /// Posts the document number as JSON to the SISA endpoint with no authorization header. Any
        /// non-success status throws HttpRequestException; otherwise Newtonsoft reads the body into
        /// HubSisaResponse, whose 'matricula' key goes through SingleOrArrayConverter.
        /// </summary>
        public async Task<HubSisaResponse> ObtenerPorDniAsync(string dni)
        {
            var url = baseUri + "/apiProj/SISA-obtener/post";

            // IMPORTANTE: el hub exige {"numeroDocumento": "..."}
            var bodyObj = new { numeroDocumento = dni };

            var json = JsonConvert.SerializeObject(bodyObj);

            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var resp = await http.PostAsync(url, content);

            resp.EnsureSuccessStatusCode();

            var jsonResp = await resp.Content.ReadAsStringAsync();
            var response = JsonConvert.DeserializeObject<HubSisaResponse>(jsonResp);

            return response;
        }

        /// <summary>
        /// Logs in with the HUBINTEROPERABILIDAD:USER and PASSWORD settings at '/auth/token' on
        /// hlServerUri; nothing is cached, so each call makes a new token request.
        /// </summary>
        public async Task<TokenDiagnosticoSolveza> ObtenerTokenDiagnosticoSolveza()
        {
            var url = hlServerUri + "/auth/token";

            // JSON exacto que requiere el hub
            var bodyObj = new
            {
                userName = ConfigurationManager.AppSettings["HUBINTEROPERABILIDAD:USER"],
                password = ConfigurationManager.AppSettings["HUBINTEROPERABILIDAD:PASSWORD"]
            };

            string body = JsonConvert.SerializeObject(bodyObj);

            var content = new StringContent(body, Encoding.UTF8, "application/json");

            var resp = await http.PostAsync(url, content);
            resp.EnsureSuccessStatusCode();

            var jsonResp = await resp.Content.ReadAsStringAsync();


            var tokenResp = JsonConvert.DeserializeObject<TokenDiagnosticoSolveza>(jsonResp);

            return tokenResp;
        }

        /// <summary>
        /// Fetches a fresh token on every call, then posts the national and provincial registration
        /// numbers to '/obtenerDerivantes' with that token as Bearer.
        /// </summary>
        public async Task<EgesResponseMatriculas> ObtenerMedicosDerivantes(RequestRegisterDMDTO requestRegister)
        {
            // Llamo al método para obtener el token
            var tokenResp = await ObtenerTokenDiagnosticoSolveza();

            var url = hlServerUri + "/obtenerDerivantes";

            // Find returns the first registration of each type; when there is none, the ?. yields
            // null and Newtonsoft writes that field as null in the body.
            var Nacional = requestRegister.Matricula.Find(x => x.TipoMatricula == TipoMatriculaDM.Nacional)?.Numero.ToString();
            var Provincial = requestRegister.Matricula.Find(x => x.TipoMatricula == TipoMatriculaDM.Provincial)?.Numero.ToString();

            // Crear el objeto JSON
            var bodyObj = new
            {
                nacional = Nacional,
                provincial = Provincial
            };

            var body = JsonConvert.SerializeObject(bodyObj);

            // A per-call HttpClient carries the Bearer header in DefaultRequestHeaders, which
            // keeps it off the shared client; this client uses the default timeout rather than 60
            // seconds.
            using (var httpClient = new HttpClient())
            {
                // Añadir el token de autorización al encabezado
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokenResp.AccessToken);

                // Crear el contenido de la solicitud
                var content = new StringContent(body, Encoding.UTF8, "application/json");

                // Enviar la solicitud POST
                var response = await httpClient.PostAsync(url, content);

                // Asegurarse que la respuesta sea exitosa (lanzará una excepción si no lo es)
                response.EnsureSuccessStatusCode();

                // Leer y retornar la respuesta
                var result = await response.Content.ReadAsStringAsync();

                var matriculas = JsonConvert.DeserializeObject<EgesResponseMatriculas>(result);

                return matriculas;
            }
        }

        /// <summary>
        /// Queries '/practitionerHub' by DNI identifier and gender. It sends Basic user credentials
        /// and also the cached hub token in a custom 'AccesToken' header.
        /// </summary>
        public async Task<HubSisaResponse> ObtenerPorDniSexoAsync(string DNI, string sexo)
        {
            var token = await ObtenerAccessTokenAsync();

            // escapar system-url|identifier
            var distingTypeSep = Uri.EscapeDataString("https://www.renaper.org.ar/dni" + "|" + DNI);
            var url = hlServerUri +
                      "/practitionerHub?identifier=" + distingTypeSep +
                      "&gender=" + sexo;

            var req = new HttpRequestMessage(HttpMethod.Get, url);


            var basicAuth = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{ConfigurationManager.AppSettings["HUBINTEROPERABILIDAD:USER"]}:{ConfigurationManager.AppSettings["HUBINTEROPERABILIDAD:PASSWORD"]}"));
            req.Headers.Authorization = new AuthenticationHeaderValue("Basic", basicAuth);

            req.Headers.TryAddWithoutValidation("AccesToken", token);

            var response = await http.SendAsync(req);
            // The body is read before any status check so EsProfesionalNoEncontrado can inspect
            // error bodies; a not-found case returns NO_ENCONTRADO with that body as the message
            // instead of throwing.
            var responseBody = await response.Content.ReadAsStringAsync();

            if (EsProfesionalNoEncontrado(response, responseBody))
            {
                return HubSisaResponse.NoEncontrado(responseBody);
            }

            // Any other non-success status throws here. A success body that holds no practitioner
            // resource throws InvalidOperationException naming the DNI.
            response.EnsureSuccessStatusCode();

            var profesional = PractitionerMapper.FromJson(responseBody)
                ?? throw new InvalidOperationException(
                       $"La respuesta no contiene un Practitioner válido. DNI: {DNI}");


            return MapToHubSisaResponse(profesional);
        }

        /// <summary>
        /// Decides from status and body whether the hub failed only because the practitioner is
        /// unknown. Example: a 404 with a plain-text body returns true, while a 404 whose body
        /// starts with '{' returns false and later throws in EnsureSuccessStatusCode.
        /// </summary>
        private static bool EsProfesionalNoEncontrado(HttpResponseMessage response, string body)
        {
            // Caso mas comun: el hub responde con un operation outcome legible,
            // por ejemplo: "El DNI 22333444 no se encuentra en el padrón de Salud.".
            if (!string.IsNullOrWhiteSpace(body) && body.IndexOf("no se encuentra", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // El contrato del hub hoy no devuelve un error estandarizado para este caso.
            // Si el padron SISA no lo encuentra, responde con una falla de dependencia y no con el JSON esperado.
            // El practitioner correcto cuando si existe llega como Bundle JSON FHIR, no como texto plano.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound && !body.TrimStart().StartsWith("{"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the flat response with one item per non-blank registration, national first. For
        /// example, MatriculaNacional '1234' with a blank provincial number yields a single
        /// 'Nacional' item; resultado here is always 'OK'.
        /// </summary>
        private static HubSisaResponse MapToHubSisaResponse(ProfesionalDto dto)
        {
            var items = new System.Collections.Generic.List<HubMatricula>();
            if (!string.IsNullOrWhiteSpace(dto.MatriculaNacional))
                items.Add(new HubMatricula { matricula = dto.MatriculaNacional, tipo = "Nacional" });
            if (!string.IsNullOrWhiteSpace(dto.MatriculaProvincial))
                items.Add(new HubMatricula { matricula = dto.MatriculaProvincial, tipo = "Provincial" });

            return new HubSisaResponse
            {
                resultado = "OK",
                codigo = dto.CodigoREFEPS,
                Nombre = dto.Nombre,
                Apellido = dto.Apellido,
                matriculas = new HubMatriculas { Items = items }
            };
        }



        /// <summary>
        /// Returns the cached token while UtcNow is before _tokenExpiry; otherwise it gets new
        /// token JSON and reads the trimmed accessToken and expiresIn in seconds. Example:
        /// expiresIn 300 lets the token be reused for the next 300 seconds.
        /// </summary>
        private async Task<string> ObtenerAccessTokenAsync()
        {
            // Si ya tengo token válido, lo devuelvo
            if (_cachedToken != null && DateTimeOffset.UtcNow < _tokenExpiry)
                return _cachedToken;

            string json = await GetTokenAsync();

            // Dynamic member access on the parsed object uses the exact names, so the JSON must
            // carry 'accessToken' and 'expiresIn'.
            dynamic token = JsonConvert.DeserializeObject(json);
            _cachedToken = ((string)token.accessToken).Trim();

            _tokenExpiry = DateTimeOffset.UtcNow.AddSeconds((double)token.expiresIn);

            return _cachedToken;

        }


        /// <summary>
        /// Signs a new JWT and returns the auth endpoint's raw JSON unparsed; it does not read or
        /// update the token cache.
        /// </summary>
        public async Task<string> GetTokenAsync()
        {
            var jwtSigned = BuildSignedJwt();

            Console.WriteLine("JWT generado");

            var result = await RequestAccessTokenAsync(jwtSigned);

            return result;
        }

        /// <summary>
        /// Produces a compact HS256 JWT made of base64url(header), '.', base64url(payload), '.',
        /// and the base64url HMAC-SHA256 of the first two parts keyed with the UTF-8 bytes of the
        /// secret.
        /// </summary>
        private string BuildSignedJwt()
        {
            // Base64url as JWT needs it: the '=' padding is removed, '+' becomes '-' and '/'
            // becomes '_'.
            string Encode(object obj)
            {
                var json = JsonConvert.SerializeObject(obj);
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(json))
                    .TrimEnd('=')
                    .Replace('+', '-')
                    .Replace('/', '_');
            }

            // Times are Unix seconds; exp is 6,000,000 seconds after iat, about 69 days.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            var header = new { typ = "JWT", alg = "HS256" };

            var jwt = new
            {
                iss = "https://www.provider-portal.example",
                iat = now,
                exp = now + 6000000,
                aud = "aud",
                sub = "sub",
                name = "name",
                ident = "ident",
                role = "role"
            };

            var encodedHeader = Encode(header);
            var encodedPayload = Encode(jwt);

            var data = encodedHeader + "." + encodedPayload;

            // The secret is checked after the claims are encoded but before signing, so a blank
            // secret throws before any request is sent.
            if (string.IsNullOrWhiteSpace(jwtSecret))
                throw new InvalidOperationException("HUBINTEROPERABILIDAD:JWTSECRET no configurado");

            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(jwtSecret)))
            {
                var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(data)))
                    .TrimEnd('=')
                    .Replace('+', '-')
                    .Replace('/', '_');

                var jwtSigned = data + "." + signature;

                return jwtSigned;
            }
        }

        private async Task<string> RequestAccessTokenAsync(string jwtSigned)
        {
            // The grant is sent as a JSON body, not form-encoded. It requests client_credentials
            // for Practitioner read scope, with the signed JWT as a jwt-bearer client assertion.
            var payload = new
            {
                grant_type = "client_credentials",
                scope = "Practitioner/*.read",
                client_assertion_type = "urn:ietf:params:oauth:client-assertion-type:jwt-bearer",
                client_assertion = jwtSigned
            };

            var req = new HttpRequestMessage(HttpMethod.Post, authUrl);

            // The setting follows 'Basic' unchanged, so it has to hold the already base64-encoded
            // client credentials.
            string credentialsBase64 = ConfigurationManager.AppSettings["HUBINTEROPERABILIDAD:CLIENTCREDENTIALS"];

            req.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentialsBase64);

            req.Content = new StringContent(
                content: JsonConvert.SerializeObject(payload),
                encoding: Encoding.UTF8,
                mediaType: "application/json"
            );

            var response = await http.SendAsync(req);
            // The body is read first, but on a failure status EnsureSuccessStatusCode throws and
            // the body is not returned.
            var result = await response.Content.ReadAsStringAsync();
            response.EnsureSuccessStatusCode();
            return result;
        }


    }
}
