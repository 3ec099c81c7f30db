/*
 * Reads and retries action executions from the digital informed-consent provider over HTTP,
 * returning only those whose SedeId and PrestacionId pass the configured lists. Every public
 * method calls Send before filtering, and Send refuses to call unless UseCID is true, so the
 * settings are non-null by the time Habilitadas reads them. Calls block synchronously on the async
 * HTTP API.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zenmevo.Webfeel.Models.CID;

namespace Zenmevo.Webfeel.Application.Services
{
    /// <summary>
    /// El proveedor de consentimiento informado digital (CID, en CID.RemoteAddress): las ejecuciones de acciones de sus casos.
    /// Sólo con UseCID, y sólo las de los casos de las sedes y prestaciones de CIDSedes y CIDPrestaciones (listas separadas por comas; vacía = todas).
    /// </summary>
    public class CIDService
    {
        /// <summary>
        /// One client is shared by every instance, so nothing is set on it; each request carries
        /// its own full URI.
        /// </summary>
        private static readonly HttpClient http = new HttpClient();
        private readonly WebfeelSettings settings = AppConfig.Instance.WebfeelSettings;

        public IEnumerable<CIDActionExecution> GetActionExecutionByCaseId(string caseId) =>
            Habilitadas(Send<List<CIDActionExecution>>(HttpMethod.Get, "action-executions?caseId=" + Uri.EscapeDataString(caseId)));

        public IEnumerable<CIDActionExecution> GetActionExecutionByAccessCode(string accessCode) =>
            Habilitadas(Send<List<CIDActionExecution>>(HttpMethod.Get, "action-executions?accessCode=" + Uri.EscapeDataString(accessCode)));

        /// <summary>Vuelve a ejecutar una acción que falló.</summary>
        public CIDActionExecution RetryActionExecution(CIDRetryActionExecutionDTO retryRequest)
        {
            // A 404 from Send gives null, and an execution outside the configured sedes or
            // prestaciones is filtered out, so both end in the same "no existe" error.
            var execution = Habilitadas(new[] { Send<CIDActionExecution>(HttpMethod.Get, "action-executions/" + Uri.EscapeDataString(retryRequest.ActionExecutionId)) })
                .FirstOrDefault() ?? throw new BusinessException("No existe la ejecución " + retryRequest.ActionExecutionId + ".");
            // Any status other than exactly "Failed" stops here, before the retry POST is sent.
            if (execution.Status != "Failed") throw new BusinessException("Sólo se puede reintentar una ejecución que falló.");
            return Send<CIDActionExecution>(HttpMethod.Post, "action-executions/retry", retryRequest);
        }

        private IEnumerable<CIDActionExecution> Habilitadas(IEnumerable<CIDActionExecution> executions) =>
            (executions ?? Enumerable.Empty<CIDActionExecution>()).Where(e => e != null && Incluye(settings.CIDSedes, e.SedeId) && Incluye(settings.CIDPrestaciones, e.PrestacionId)).ToList();

        /// <summary>
        /// An empty or blank list admits every id; otherwise entries are trimmed and matched
        /// exactly, e.g. "12, 15" admits "15" but not "1" or null.
        /// </summary>
        private static bool Incluye(string lista, string id) =>
            string.IsNullOrWhiteSpace(lista) || lista.Split(',').Select(s => s.Trim()).Contains(id);

        /// <summary>Llama al proveedor; un 404 es null y otro error es una BusinessException con el mensaje del proveedor.</summary>
        private T Send<T>(HttpMethod method, string path, object body = null) where T : class
        {
            if (settings?.UseCID != true) throw new BusinessException("El consentimiento informado digital no está habilitado.");
            var request = new HttpRequestMessage(method, new Uri(new Uri(ConfigurationManager.AppSettings["CID.RemoteAddress"]), path));
            if (body != null) request.Content = new StringContent(JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json");
            using (var response = http.SendAsync(request).GetAwaiter().GetResult())
            {
                var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                // The body is read first but ignored on 404, which callers treat as "not found"
                // rather than as an error.
                if (response.StatusCode == HttpStatusCode.NotFound) return null;
                if (!response.IsSuccessStatusCode)
                    throw new BusinessException("El consentimiento digital respondió: " + (text.StartsWith("{") ? (string)JObject.Parse(text)["message"] : response.ReasonPhrase));
                return JsonConvert.DeserializeObject<T>(text);
            }
        }
    }
}
