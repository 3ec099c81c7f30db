/*
 * Checks three outbound integrations: SMS through a gateway, a push to the patient app when a
 * document is created, and anonymous postcode lookup. Each test calls the API through the shared
 * fixture, then reads the request captured under a service name with api.Received and checks
 * status codes and messages for refused input.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static PrestadoresAPI.Tests.Api;
using Zenmevo.PrestadoresAPI.Services;

namespace PrestadoresAPI.Tests
{
    /// <summary>SMS, push notification of a new document, postcode lookup.</summary>
    [Collection("api")]
    public class PatientMessagingTests
    {
        /// <summary>
        /// Shared fixture of the api collection.
        /// </summary>
        private readonly Api api;

        public PatientMessagingTests(Api api) { this.api = api; }

        [Fact]
        public async Task SmsGoesThroughTheGatewayWhichMayRefuseIt()
        {
            // A valid phone and message succeed, while a gateway refusal and a missing message
            // fail with different codes.
            string token = await api.UserToken();
            var sent = await api.Send(HttpMethod.Post, "api/Patient/SendSms", token, new { Telefono = "5511987654321", Mensaje = "Su turno es mañana" });
            // Success is read from the gateway's sucesso field relayed in the reply.
            Assert.True((bool)JObject.Parse(await sent.Content.ReadAsStringAsync())["sucesso"]);
            Assert.Equal("Su turno es mañana", (string)JObject.Parse((string)(await api.Received("sms"))["body"])["mensagem"]);
            // A phone with letters is refused by the gateway, which surfaces as 502 rather than
            // 400.
            Assert.Equal(HttpStatusCode.BadGateway, (await api.Send(HttpMethod.Post, "api/Patient/SendSms", token, new { Telefono = "12ab", Mensaje = "x" })).StatusCode);
            // Omitting Mensaje is rejected by the API itself with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await api.Send(HttpMethod.Post, "api/Patient/SendSms", token, new { Telefono = "5511987654321" })).StatusCode);
        }

        [Fact]
        public async Task NewDocumentsArePushedToThePatientsAppByMemberNumber()
        {
            string token = await api.UserToken(), dni = Dni();
            // Only this patient gets a member number in XMLData; the second patient gets a
            // distinct document by prefixing 1.
            int withNumber = (int)(await api.CreatePatient(dni, xmlData: new { ACT = new { DadosPessoais = new { Operadora_Matricula = "0012345678901" } } }))["EntRoleID"];
            int without = (int)(await api.CreatePatient("1" + dni))["EntRoleID"];

            // The notification is accepted with 202.
            var response = await api.Send(HttpMethod.Post, "api/Notificaciones/DocumentoCreado", token, new { ActId = "a1", PatientEntRoleID = withNumber, DocumentType = "Receta" });
            Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
            var push = JObject.Parse((string)(await api.Received("pad"))["body"]);
            var settings = ConfigurationManager.AppSettings;
            // The target id is the first ten characters of the thirteen-character member number.
            Assert.Equal("0012345678", (string)push["targetClientId"]);
            // The redirect carries that id encrypted with the key and IV from app settings,
            // URL-escaped. The test recomputes it with NotificacionesServices.Encrypt, so the same
            // input must always give the same output.
            Assert.Equal("https://127.0.0.1:44301/unit?unit=" + Uri.EscapeDataString(NotificacionesServices.Encrypt("0012345678", settings["Notifications.EncryptKey"], settings["Notifications.EncryptIV"])), (string)push["element"]["redirectUrl"]);
            Assert.StartsWith("Médico Online – Nuevo/a Receta disponible.", (string)push["element"]["message"]);

            // Refusal cases: a patient without member number, a document type that is not enabled,
            // and an empty ActId; each must give 400 with its message.
            foreach (var (body, message) in new (object, string)[] {
                (new { ActId = "a2", PatientEntRoleID = without, DocumentType = "Receta" }, "no posee matrícula"),
                (new { ActId = "a3", PatientEntRoleID = withNumber, DocumentType = "Factura" }, "no está habilitado"),
                (new { ActId = "", PatientEntRoleID = withNumber, DocumentType = "Receta" }, "formato del body") })
            {
                response = await api.Send(HttpMethod.Post, "api/Notificaciones/DocumentoCreado", token, body);
                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                Assert.Contains(message, await response.Content.ReadAsStringAsync());
            }
        }

        [Fact]
        public async Task PostcodesAreLookedUpAnonymously()
        {
            // The lookup is made without a token.
            var address = JObject.Parse(await (await api.Get("api/Cep/Get?cep=25755030", null)).Content.ReadAsStringAsync());
            Assert.Equal("Rua das Flores, Itaipava, Petrópolis RJ", $"{address["tpCalle"]} {address["calle"]}, {address["barrio"]}, {address["ciudad"]} {address["uf"]}");
            // The outbound request carries the x-login header with the value prestadores.
            Assert.Equal("prestadores", (string)(await api.Received("cep"))["headers"]["x-login"]);
            // An unknown postcode and a malformed one both end in 400 with the service's message.
            foreach (var (cep, message) in new[] { ("99999999", "CEP não encontrado"), ("123", "Ocorreu um erro: BadRequest") })
            {
                var response = await api.Get("api/Cep/Get?cep=" + cep, null);
                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                Assert.Contains(message, await response.Content.ReadAsStringAsync());
            }
        }
    }
}
