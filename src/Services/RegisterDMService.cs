/*
 * Sends doctor self-registrations to a backoffice service. The constructor reads the backoffice
 * URI and API key from AppSettings and fails at once if either is missing. CargarRegistro builds a
 * JSON payload from the request, posts it with the key header, and turns a success body or a
 * problem-details error body into a RegistroBackofficeResultado. The remaining private helpers
 * cover fuzzy name scoring against hub and EGES data, text and sex normalization, command
 * parameters, password hashing and building the Usuario and Profesional XML.
 */
using FuzzySharp;
using Zenmevo.PrestadoresAPI.Clients;
using Zenmevo.PrestadoresAPI.Controllers.Acts;
using Zenmevo.PrestadoresAPI.Models;
using Zenmevo.Webfeel;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Application.Services.Turnos;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using static Zenmevo.PrestadoresAPI.Controllers.Acts.ActsController;

namespace Zenmevo.PrestadoresAPI.Services
{
    public class RegisterDMService
    {
        DBContext _dbContext;
        private readonly HubInteroperabilidadClient hub;

        private readonly string APIKEYMAIL;
        private readonly string BACKOFFICE_URI;
        private readonly string BACKOFFICE_APIKEY;

        public RegisterDMService(DBContext dBContext)
        {
            hub = new HubInteroperabilidadClient();
            _dbContext = dBContext;

            // A trailing '/' is trimmed so that appending "/autoregistros/ingesta" never produces
            // a double slash.
            BACKOFFICE_URI = (System.Configuration.ConfigurationManager.AppSettings["BACKOFFICE:URI"] ?? "").TrimEnd('/');
            BACKOFFICE_APIKEY = System.Configuration.ConfigurationManager.AppSettings["BACKOFFICE:APIKEY"] ?? "";

            // Both settings are checked here, so an instance never exists with an empty URI or
            // key.
            if (string.IsNullOrWhiteSpace(BACKOFFICE_URI) || string.IsNullOrWhiteSpace(BACKOFFICE_APIKEY))
                throw new InvalidOperationException("BACKOFFICE:URI / BACKOFFICE:APIKEY no configurados");

        }

        public async Task<RegistroBackofficeResultado> CargarRegistro(RequestRegisterDMDTO requestRegister)
        {
            // List.Find returns the first matching entry; a null Matricula list or no Nacional
            // entry leaves the number null.
            var numeroMatriculaNacional = requestRegister.Matricula
                                                 ?.Find(m => m.TipoMatricula == TipoMatriculaDM.Nacional)
                                                 ?.Numero;
            var numeroMatriculaProvincial = requestRegister.Matricula
                                                 ?.Find(m => m.TipoMatricula == TipoMatriculaDM.Provincial)
                                                 ?.Numero;
            // A DNI or registration number of zero or less is sent as null, and only the first
            // email is sent, trimmed.
            var payload = new
            {
                nombre = requestRegister.Nombre,
                apellido = requestRegister.Apellido,
                dni = requestRegister.DNI > 0 ? requestRegister.DNI.ToString() : null,
                matTitNacional = (numeroMatriculaNacional.HasValue && numeroMatriculaNacional.Value > 0)
                    ? numeroMatriculaNacional.Value.ToString() : null,
                matTitProvincial = (numeroMatriculaProvincial.HasValue && numeroMatriculaProvincial.Value > 0)
                    ? numeroMatriculaProvincial.Value.ToString() : null,
                eMail = requestRegister.Emails?.FirstOrDefault()?.Trim(),
                passw = requestRegister.Password,
                sexo = MapSexo(requestRegister.Sexo)
            };

            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("X-Api-Key", BACKOFFICE_APIKEY);

                var content = new StringContent(
                    Newtonsoft.Json.JsonConvert.SerializeObject(payload),
                    System.Text.Encoding.UTF8,
                    "application/json"
                );

                var response = await client.PostAsync(
                    BACKOFFICE_URI + "/autoregistros/ingesta",
                    content
                );

                var body = await response.Content.ReadAsStringAsync();

                // On success only the "estado" field is read; a success body that is not a JSON
                // object makes JObject.Parse throw to the caller.
                if (response.IsSuccessStatusCode)
                {
                    var json = Newtonsoft.Json.Linq.JObject.Parse(body);
                    return new RegistroBackofficeResultado
                    {
                        Ok = true,
                        Estado = (string)json["estado"],
                    };
                }

                // Error de negocio: parsear formato Problem Details de Backoffice
                Newtonsoft.Json.Linq.JObject error;
                // A body that isn't JSON is replaced with a detail of status code and reason, such
                // as "500 Internal Server Error"; title is then absent, so Codigo ends up null.
                try { error = Newtonsoft.Json.Linq.JObject.Parse(body); }
                catch (JsonReaderException) { error = new Newtonsoft.Json.Linq.JObject { ["detail"] = $"{(int)response.StatusCode} {response.ReasonPhrase}" }; }
                // Casting a missing token to string yields null, so absent title or detail fields
                // leave Codigo or Mensaje null.
                var codigo = (string)error["title"];
                var detail = (string)error["detail"];

                var resultado = new RegistroBackofficeResultado
                {
                    Ok = false,
                    Codigo = codigo,
                    Mensaje = detail,
                };

                // Only for the duplicate-data code is the detail split on ';' into separate
                // errors: "DNI duplicado; Mail duplicado" gives two entries.
                if (codigo == "AutoRegistro.DatosDuplicados" && !string.IsNullOrWhiteSpace(detail))
                    resultado.Errores = detail.Split(';')
                                          .Select(s => s.Trim())
                                          .Where(s => s.Length > 0)
                                          .ToList();

                return resultado;
            }
        }

        /// <summary>
        /// Averages one score per source that has a name: SISA, and the first EGES result. Neither
        /// gives 0. The average is truncated, so 85 and 90 give 87.
        /// </summary>
        private int ScoringNombreApellido(RequestRegisterDMDTO requestRegister, HubSisaResponse sisa, EgesResponseMatriculas eges)
        {
            var nombreRequest = NormalizarTexto(requestRegister.Nombre + " " + requestRegister.Apellido);
            var scores = new List<int>();

            if (sisa != null &&
                (!string.IsNullOrWhiteSpace(sisa.Nombre) || !string.IsNullOrWhiteSpace(sisa.Apellido)))
            {
                var nombreSisa = NormalizarTexto(sisa.Nombre + " " + sisa.Apellido);
                scores.Add(CalcularScore(nombreRequest, nombreSisa));
            }

            var profesionalEges = eges?.Result?.FirstOrDefault();
            if (profesionalEges != null &&
                (!string.IsNullOrWhiteSpace(profesionalEges.Nombre) || !string.IsNullOrWhiteSpace(profesionalEges.Apellido)))
            {
                var nombreEges = NormalizarTexto(profesionalEges.Nombre + " " + profesionalEges.Apellido);
                scores.Add(CalcularScore(nombreRequest, nombreEges));
            }

            if (!scores.Any())
                return 0;

            return (int)scores.Average();
        }

        /// <summary>
        /// Averages four FuzzySharp ratios, each from 0 to 100, and truncates: 100, 100, 100 and 90
        /// give 97.
        /// </summary>
        private int CalcularScore(string nombreRequest, string nombreFuente)
        {
            int ratio = Fuzz.Ratio(nombreRequest, nombreFuente);
            int tokenSort = Fuzz.TokenSortRatio(nombreRequest, nombreFuente);
            int tokenSet = Fuzz.TokenSetRatio(nombreRequest, nombreFuente);
            int parcial = Fuzz.PartialRatio(nombreRequest, nombreFuente);
            return (int)new[] { ratio, tokenSort, tokenSet, parcial }.Average();
        }

        /// <summary>
        /// Lowercases with the current culture, trims and strips combining accents but keeps spaces
        /// and punctuation, so "José  Pérez" becomes "jose  perez".
        /// </summary>
        private string NormalizarTexto(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
                return string.Empty;

            texto = texto.ToLower().Trim();
            var normalized = texto.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();

            foreach (var c in normalized)
            {
                if (char.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Null becomes DBNull.Value, since the provider needs a DBNull value to send SQL NULL.
        /// </summary>
        private void AddParam(IDbCommand cmd, string name, object value)
        {
            var param = cmd.CreateParameter();
            param.ParameterName = name;
            param.Value = value ?? DBNull.Value;
            cmd.Parameters.Add(param);
        }

        /// <summary>
        /// Any value other than Nacional maps to "Provincial".
        /// </summary>
        private string MapTipoMatricula(TipoMatriculaDM tipo)
        {
            return tipo == TipoMatriculaDM.Nacional ? "Nacional" : "Provincial";
        }

        /// <summary>
        /// Recognized English or Spanish words and letters map to "M" or "F" regardless of case;
        /// anything else is returned as given, untrimmed.
        /// </summary>
        private static string MapSexo(string sexo)
        {
            if (string.IsNullOrWhiteSpace(sexo))
                return null;

            switch (sexo.Trim().ToLowerInvariant())
            {
                case "male":
                case "m":
                case "masculino":
                    return "M";
                case "female":
                case "f":
                case "femenino":
                    return "F";
                default:
                    return sexo;
            }
        }

        /// <summary>
        /// Derives a PBKDF2 key with 1000 iterations and a random 16-byte salt. It packs a zero
        /// format byte, the salt and a 32-byte subkey into 49 bytes, which encode to 68 Base64
        /// characters.
        /// </summary>
        private static string HashPasswordSistema(string password)
        {
            byte[] salt;
            byte[] subkey;
            using (var deriveBytes = new Rfc2898DeriveBytes(password, 16, 1000))
            {
                salt = deriveBytes.Salt;
                subkey = deriveBytes.GetBytes(32);
            }

            var output = new byte[49];
            output[0] = 0;
            Buffer.BlockCopy(salt, 0, output, 1, 16);
            Buffer.BlockCopy(subkey, 0, output, 17, 32);
            return Convert.ToBase64String(output);
        }

        /// <summary>
        /// The email is lowercased with ToLower, so a null email throws; the other values are
        /// concatenated unchanged.
        /// </summary>
        private static string BuildUsuarioXml(string usuario, string email, string clave)
        {
            return "<Usuario><Alias>" + usuario + "</Alias><Email>" + email.ToLower() + "</Email><Clave>" + clave + "</Clave></Usuario>";
        }

        /// <summary>
        /// The estado enum is written by its member name through string interpolation.
        /// </summary>
        private static string BuildProfesionalXml(string TipoMatricula, string NumeroMatricula, string Dni, string IdProfesionalSISA, string IdProfesionalEGES, EstadoUsr estado)
        {
            return "<Profesional><Tipo_Matricula>" + TipoMatricula + "</Tipo_Matricula>" +
                   "<Nro_Matricula>" + NumeroMatricula + "</Nro_Matricula>" +
                   "<DNI>" + Dni + "</DNI>" +
                   $"<SisaId>{IdProfesionalSISA}</SisaId><EgesId>{IdProfesionalEGES}</EgesId><Estado>{estado}</Estado></Profesional>";
        }
    }

}
