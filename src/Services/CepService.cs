/*
 * Looks up a CEP through an HTTP service and maps the first match to a CepDTO wrapped in a
 * CepApiResult. Credentials from app settings ride in default headers on a per-instance
 * HttpClient, and the endpoint comes from WebfeelSettings.CepUrl. Except for blank input, every
 * failure comes back as a result rather than an exception: HTTP errors keep the remote status, no
 * match gives 400, and exceptions give 500.
 */
using Zenmevo.PrestadoresAPI.Models;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Services;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Zenmevo.PrestadoresAPI.Services
{
    public class CepService : ServiceWithDbContext
    {
        private protected readonly WebfeelSettings _webfeelSettings;

        private readonly HttpClient _httpClient;

        public CepService(DBContext dBContext, WebfeelSettings webfeelSettings = null) : base(dBContext)
        {
            _httpClient = new HttpClient();
            // Default headers go on every request made by this instance. A missing setting is
            // passed as null.
            _httpClient.DefaultRequestHeaders.Add("x-login", ConfigurationManager.AppSettings["CepUser"]);
            _httpClient.DefaultRequestHeaders.Add("x-senha", ConfigurationManager.AppSettings["CepPassword"]);

            // Without explicit settings, the application-wide WebfeelSettings are used.
            _webfeelSettings = webfeelSettings ?? AppConfig.Instance.WebfeelSettings;
        }

        public async Task<CepApiResult<CepDTO>> BuscarCepAsync(string cep)
        {
            // Blank input returns null rather than a failed result, so callers must check for
            // null.
            if (string.IsNullOrWhiteSpace(cep))
                return null;

            // cep is placed in the query as given, with no encoding or digit filtering.
            string url = $"{_webfeelSettings.CepUrl}?nr_cep={cep}";

            try
            {
                HttpResponseMessage response = await _httpClient.GetAsync(url);
                // The body is read before the status check, but the error branch reports only the
                // status code.
                string content = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    return new CepApiResult<CepDTO>
                    {
                        Success = false,
                        StatusCode = response.StatusCode,
                        Error = $"Ocorreu um erro: {response.StatusCode}"
                    };
                }

                CepApiResponse deserializedResponse = JsonConvert.DeserializeObject<CepApiResponse>(content);

                // Only the first entry is used. A null body, a null resultado and an empty list
                // all lead to "CEP não encontrado".
                var first = deserializedResponse?.resultado?.FirstOrDefault();

                if (first == null)
                {
                    return new CepApiResult<CepDTO>
                    {
                        Success = false,
                        StatusCode = HttpStatusCode.BadRequest,
                        Error = "CEP não encontrado"
                    };
                }

                // Each DTO field takes one remote field, for example cd_Cidade fills ciudad and
                // cd_UF fills uf.
                return new CepApiResult<CepDTO>
                {
                    Success = true,
                    StatusCode = HttpStatusCode.OK,
                    Data = new CepDTO
                    {
                        tpCalle = first.ds_tpLogradouro,
                        calle = first.ds_Logradouro,
                        ciudad = first.cd_Cidade,
                        barrio = first.ds_Bairro,
                        uf = first.cd_UF
                    }
                };
            }
            catch (Exception ex)
            {
                // Catches network failures, timeouts and JSON errors alike, and puts the exception
                // message in Error.
                return new CepApiResult<CepDTO>
                {
                    Success = false,
                    StatusCode = HttpStatusCode.InternalServerError,
                    Error = $"Ocorreu um erro: " + ex.Message
                };
            }
        }
    }
}
