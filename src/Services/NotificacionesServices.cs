/*
 * Sends a push notification when a document is created for a patient. DocumentoCreado checks the
 * enable flag and allowed document types from app settings, then reads the patient's
 * Operadora_Matricula value from their XML data. It builds a deep link whose unit parameter is
 * that value encrypted by Encrypt, posts the JSON message with Basic authentication, and reports
 * results through a Resultado. Setting checks, missing data and HTTP failures come back as errors
 * in that Resultado, while configuration errors raised while building the link are thrown.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Zenmevo.PrestadoresAPI.Models;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace Zenmevo.PrestadoresAPI.Services
{
    public class NotificacionesServices : ServiceWithDbContext
    {
        private readonly DBContext _dbContext;
        /// <summary>
        /// Encrypt refills these static fields from the configured strings on every call before
        /// using them.
        /// </summary>
        private static byte[] _encryptKey;
        private static byte[] _encryptIV;

        public NotificacionesServices(DBContext dbContext) : base(dbContext)
        {
            _dbContext = dbContext;
        }

        public async Task<Resultado<HttpResponseMessage>> DocumentoCreado(DocumentDTO req, CancellationToken ct)
        {
            var r = new Resultado<HttpResponseMessage>();

            // Feature flag
            var enableRaw = ConfigurationManager.AppSettings["Notifications.Enable"];
            var enable = false;
            // A missing or unparseable value leaves enable false, so notifications stay off unless
            // the setting parses as true.
            bool.TryParse(enableRaw, out enable);
            if (!enable)
            {
                r.setError("Notificación Push no habilitada");
                return r;
            }

            // Filtrado por tipo de documento permitido
            var allowedRaw = ConfigurationManager.AppSettings["Notifications.DocumentsAllowed"] ?? "";
            // The setting is a semicolon-separated list, with blank entries and surrounding spaces
            // dropped. Matching ignores case, so "A; b" admits DocumentType "B".
            var allowedList = allowedRaw.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim())
                .ToList();
            var isAllowed = allowedList.Contains(req.DocumentType, StringComparer.OrdinalIgnoreCase);
            if (!isAllowed)
            {
                r.setError("El tipo de documento a notificar no está habilitado");
                return r;
            }

            var patientRepository = new PatientRepository(this._dbContext);

            var paciente = patientRepository.GetConDatosPers(req.PatientEntRoleID);
            //solo los 10 priemros digitos para encriptar. - Ticket 8893397
            var codigoMatricula = "";
            // With no patient the null-conditional yields null, so the block is skipped and the
            // empty code is rejected below.
            if (!string.IsNullOrEmpty(paciente?.XMLData.ToString()))
            {
                codigoMatricula = paciente?.XMLData.Descendants("ACT").Descendants("DadosPessoais")
                    .Elements("Operadora_Matricula").FirstOrDefault()?.Value;

                // Codes of 13 or more characters keep only their first 10. For example, a
                // 15-character code becomes its first 10, while a 12-character one is kept whole.
                if (!string.IsNullOrEmpty(codigoMatricula) && codigoMatricula.Length >= 13)
                    codigoMatricula = codigoMatricula.Substring(0, 10);
            }

            if (string.IsNullOrWhiteSpace(codigoMatricula))
            {
                r.setError("El paciente no posee matrícula");
                return r;
            }

            // Construir URL de deep link con unit encriptada
            var redirectUrl = BuildRedirectUrl(codigoMatricula);

            var title = ConfigurationManager.AppSettings["Notifications.Title"];
            var typeCode = ConfigurationManager.AppSettings["Notifications.TypeCode"];
            var message =
                $"Médico Online – Nuevo/a {req.DocumentType} disponible. {ConfigurationManager.AppSettings["Notifications.Message"]}";
            var tooltipMessage = ConfigurationManager.AppSettings["Notifications.TooltipMessage"];
            var isInternal = ConfigurationManager.AppSettings["Notifications.IsInternal"];

            // The truncated code goes into the message itself as well as, encrypted, into the
            // link.
            var mensaje = new NotificacionPushDTO("push", codigoMatricula, typeCode,
                new PushElement(redirectUrl, message, tooltipMessage, isInternal), title);

            try
            {
                // Endpoint y auth
                var url = ConfigurationManager.AppSettings["Notifications.UrlPAD"];
                var json = JsonConvert.SerializeObject(mensaje);

                // Timeout
                var timeoutSeconds = 5;
                // TryParse sets the out value to 0 on failure, so the value is reset to 5. For
                // example, "abc" gives a 5-second timeout and "10" gives 10.
                if (!int.TryParse(ConfigurationManager.AppSettings["Notifications.Timeout"], out timeoutSeconds))
                    timeoutSeconds = 5;

                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
                    var scheme = ConfigurationManager.AppSettings["Notifications.AuthScheme"];
                    var user = ConfigurationManager.AppSettings["Notifications.User"] ?? "";
                    var pass = ConfigurationManager.AppSettings["Notifications.Pass"] ?? "";
                    var concatUserPass = user + ":" + pass;
                    var authentication = Convert.ToBase64String(Encoding.UTF8.GetBytes(concatUserPass));
                    // The header carries the Base64 of user:pass, and missing settings become
                    // empty strings, so the encoded text is ":" at worst.
                    httpClient.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Basic", authentication);
                    using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                    {
                        var response = await httpClient.PostAsync(url, content, ct);
                        // The response is returned as OK whatever its HTTP status. Only exceptions
                        // such as a timeout or cancellation reach the catch.
                        r.setOK(response);
                        return r;
                    }
                }
            }
            catch (Exception ex)
            {
                r.setError("Error en el envío de la notificación: ", ex);
                return r;
            }
        }

        private string BuildRedirectUrl(string targetClientId)
        {
            var baseUrl = ConfigurationManager.AppSettings["Notifications.UrlRedirect"];
            if (string.IsNullOrEmpty(baseUrl))
                throw new Exception("No se encontró Notifications.UrlRedirect en el archivo de configuración");
            var encryptKey = ConfigurationManager.AppSettings["Notifications.EncryptKey"];
            var encryptIv = ConfigurationManager.AppSettings["Notifications.EncryptIV"];
            if (string.IsNullOrEmpty(encryptKey) || string.IsNullOrEmpty(encryptIv))
                throw new Exception(
                    "Faltan Notifications.EncryptKey o Notifications.EncryptIV en el archivo de configuración");
            var encryptedUnit = Encrypt(targetClientId, encryptKey, encryptIv);

            // The Base64 text may contain '+', '/', '=' and line breaks, which EscapeDataString
            // percent-encodes so the value survives as a query parameter.
            return baseUrl + "unit?unit=" + Uri.EscapeDataString(encryptedUnit);
        }

        public static string Encrypt(string value, string encriptkey, string encriptIV)
        {
            try
            {
                // The key and IV strings become bytes through ASCII, one byte per character. The
                // byte lengths must be a valid Rijndael key size and the block size, otherwise
                // assigning them throws and the error is wrapped below.
                Encode(out _encryptKey, out _encryptIV, encriptkey, encriptIV);
                using (Rijndael rijndael = Rijndael.Create())
                {
                    var encryptedText = EncryptStringToBytes(value, _encryptKey, _encryptIV);
                    // InsertLineBreaks breaks the Base64 text every 76 characters.
                    return Convert.ToBase64String(encryptedText, 0, encryptedText.Length, Base64FormattingOptions.InsertLineBreaks);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error en Ecriptacion : ", ex);
            }

        }
        private static void Encode(out byte[] _encryptKey, out byte[] _encryptIV, string encriptkey, string encriptIV)
        {
            try
            {
                _encryptKey = Encoding.ASCII.GetBytes(encriptkey);
                _encryptIV = Encoding.ASCII.GetBytes(encriptIV);
            }
            catch (CryptographicException errocrip)
            {
                throw new Exception("Excepcion de Clave de encriptacion : Hay un error con la clave verifique en la configuracion de la misma.", errocrip);
            }
        }

        /// <summary>
        /// Writes the plain text as UTF-8 through a CryptoStream using the default cipher mode and
        /// padding, and returns the ciphertext collected in memory.
        /// </summary>
        private static byte[] EncryptStringToBytes(string plainText, byte[] Key, byte[] IV)
        {
            if (plainText == null || plainText.Length <= 0)
                throw new ArgumentNullException("plainText");
            if (Key == null || Key.Length == 0)
                throw new ArgumentNullException("Key");
            if (IV == null || IV.Length == 0)
                throw new ArgumentNullException("IV");
            byte[] encrypted;

            using (Rijndael rijAlg = Rijndael.Create())
            {
                rijAlg.Key = Key;
                rijAlg.IV = IV;

                // Create an encryptor to perform the stream transform.
                ICryptoTransform encryptor = rijAlg.CreateEncryptor(rijAlg.Key, rijAlg.IV);

                // Create the streams used for encryption.
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {

                            swEncrypt.Write(plainText);
                        }
                        // ToArray runs only after the StreamWriter is disposed, which flushes it
                        // and closes the CryptoStream so the final padded block is written.
                        // Reading any earlier would miss that block.
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }

            // Return the encrypted bytes from the memory stream.

            return encrypted;
        }
    }
}
