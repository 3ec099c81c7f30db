/*
 * Runs digital consent action executions through the API under one user token. It lists a case's
 * executions by case id and by access code, then retries the failed one and checks the outgoing
 * POST that the services host recorded for "cid". A second test covers refused retries, an empty
 * listing, and the UseCID switch on the shared configuration.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenmevo.Webfeel.Application;

namespace PrestadoresAPI.Tests
{
    /// <summary>Action executions of the digital consent provider (its stand-in's cases in stubs/Services/data/cid.json).</summary>
    [Collection("api")]
    public class ConsentimientoDigitalTests
    {
        private readonly Api api;

        public ConsentimientoDigitalTests(Api api) { this.api = api; }

        /// <summary>
        /// GETs the path with the token and parses the body as a JSON array, so it fits only
        /// endpoints that answer with a list.
        /// </summary>
        private async Task<JArray> List(string path, string token) =>
            JArray.Parse(await (await api.Get(path, token)).Content.ReadAsStringAsync());

        [Fact]
        public async Task ListsACasesExecutionsAndRetriesTheFailedOne()
        {
            string token = await api.UserToken();
            var porCaso = await List("api/ConsentimientoDigital/GetActionExecution?caseId=CID-1001", token);
            // Order matters: the case's executions come back as the completed one, then the failed
            // one.
            Assert.Equal(new[] { "Completed", "Failed" }, porCaso.Select(e => (string)e["Status"]));
            var porCodigo = await List("api/ConsentimientoDigital/GetActionExecutionByAccessCode?accessCode=K7P2Q9", token);
            // Both lookups must name the same executions in the same order, so the access code
            // resolves to that case.
            Assert.Equal(porCaso.Select(e => (string)e["Id"]), porCodigo.Select(e => (string)e["Id"]));

            var response = await api.Send(HttpMethod.Post, "api/ConsentimientoDigital/RetryActionExecution", token, new { ActionExecutionId = "EX-1001-2" });
            Assert.True(response.IsSuccessStatusCode);
            // The services host keeps the requests it received, filtered here by host, so the test
            // can see that the retry was really forwarded.
            var recibido = JArray.Parse(await api.Http.GetStringAsync(new Uri(api.Services, "_received?host=cid")));
            Assert.Contains(recibido, r => (string)r["method"] == "POST" && ((string)r["body"]).Contains("EX-1001-2"));
        }

        [Fact]
        public async Task OnlyFailedExecutionsOfEnabledSitesAreRetriedAndOnlyWithCID()
        {
            string token = await api.UserToken();
            // Each tuple pairs an execution id with a fragment of the expected 400 body; the empty
            // id must fail on its parameters.
            foreach (var (id, error) in new[] { ("EX-1002-1", "falló"), ("EX-1003-1", "No existe"), ("", "parámetros") })
            {
                var response = await api.Send(HttpMethod.Post, "api/ConsentimientoDigital/RetryActionExecution", token, new { ActionExecutionId = id });
                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                Assert.Contains(error, await response.Content.ReadAsStringAsync());
            }
            // Case CID-1003 lists no executions at all.
            Assert.Empty(await List("api/ConsentimientoDigital/GetActionExecution?caseId=CID-1003", token));

            // WebfeelSettings belongs to the process-wide AppConfig instance, so the switch
            // reaches the running API too.
            var settings = AppConfig.Instance.WebfeelSettings;
            settings.UseCID = false;
            try
            {
                Assert.Equal(HttpStatusCode.BadRequest, (await api.Get("api/ConsentimientoDigital/GetActionExecution?caseId=CID-1001", token)).StatusCode);
            }
            finally { settings.UseCID = true; }
        }
    }
}
