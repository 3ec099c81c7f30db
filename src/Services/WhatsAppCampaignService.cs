/*
 * Sends a WhatsApp invitation asking a patient to let a doctor view their study history. The
 * patient's mobile number is normalized to a 549-prefixed form, the message and campaign settings
 * go into a JSON body, and the body is posted to the campaign URL with query-string credentials.
 * The ID of the created campaign is returned, or null if the reply can't be read. Missing
 * settings, no phone, a timeout or a non-success status all raise BusinessException.
 */
using Zenmevo.Webfeel;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Messaging;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using static Zenmevo.PrestadoresAPI.Controllers.Acts.ActsController;

namespace Zenmevo.PrestadoresAPI.Services
{
    public static class WhatsAppCampaignService
    {
        public static async Task<string> EnviarRedConfianzaWhatsApp(
            StudyPatient patient, string nombreMedico, string urlConsentimiento, WhatsAppCampaignSettings settings)
        {
            if (settings == null)
                throw new BusinessException(ErroresInternos.ConfiguracionIncorrecta);

            // The phone is normalized before any request is built, so a patient without a mobile
            // number fails without contacting the service.
            var telefono = NormalizarTelefono(patient.TelefonoCelular);

            var mensaje =
                $"Hola {patient.Nombre} 👋\r\n" +
                $"El/La Dr./Dra. {nombreMedico} te invita a sumarte a su Red Médica.\r\n" +
                $"¿Qué significa esto?  Al darle tu autorización, el profesional podrá visualizar de forma segura " +
                $"el historial de tus estudios realizados en Centro Médico Ejemplo para brindarte una mejor atención y hacer un seguimiento preciso.\r\n" +
                $"✅ Para otorgar la autorización, ingresá aquí:{urlConsentimiento}\r\n\r\n" +
                $"⏳ Podés acceder a esta solicitud dentro de la próxima hora. Si el enlace ya no está disponible, el médico podrá generar una nueva solicitud.\r\n\r\n" +
                $"Si no conocés a este profesional o considerás que la solicitud no corresponde, podés ignorar este mensaje.";

            var payload = new
            {
                mensajes = new[]
                {
                    new
                    {
                        numero_whatsapp = telefono,
                        mensaje = mensaje,
                        tipo_de_template = settings.TipoDeTemplate,
                        template_codigo_pais = 0,
                        template_telefono = 12389368,
                        template_mensaje = "",
                        id_proceso_calvevia = settings.IdProcesoCalvevia
                    }
                }
            };

            // Only the token and the campaign code are URL-escaped; the campaign type and process
            // ID are inserted as they are.
            var urlFinal = settings.BaseUrl +
                $"?tipo_de_campana={settings.TipoDeCampana}" +
                $"&token={Uri.EscapeDataString(settings.Token)}" +
                $"&id_proceso_calvevia={settings.IdProcesoCalvevia}" +
                $"&campana_cod={Uri.EscapeDataString(settings.CampanaCod)}";

            using (var client = new HttpClient())
            {
                // When this timeout expires, HttpClient raises TaskCanceledException, which the
                // catch below turns into a BusinessException.
                client.Timeout = TimeSpan.FromSeconds(15);

                var content = new StringContent(
                        Newtonsoft.Json.JsonConvert.SerializeObject(payload),
                        Encoding.UTF8,
                        "application/json");

                HttpResponseMessage response;
                try
                {
                    response = await client.PostAsync(urlFinal, content);
                }
                catch (TaskCanceledException)
                {
                    throw new BusinessException("Timeout al contactar el servicio de envío de WhatsApp.");
                }

                // The body is read before the status check so that a failure message can include
                // the service's own reply.
                var body = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                    throw new BusinessException($"Error al enviar la invitación por WhatsApp ({(int)response.StatusCode}): {body}");

                // Extraer campana_id_creado de la respuesta exitosa
                string campanaId = null;
                // Parse errors and a missing campana_id_creado both leave the ID null, and the
                // send still counts as successful.
                try
                {
                    var calveviaResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<WhatsAppCampanaResponse>(body);
                    campanaId = calveviaResponse?.campana_id_creado;
                }
                catch { /* respuesta no estructurada — se guarda sin ID */ }

                return campanaId;
            }
        }

        /// <summary>
        /// Keeps digits only and removes all leading zeros. "011 1234-5678" becomes "1112345678"
        /// and then "5491112345678"; "+54 11..." becomes "54911..."; numbers already starting with
        /// 549 are kept. Input with no digits becomes just "549".
        /// </summary>
        private static string NormalizarTelefono(string telefonoCelular)
        {
            if (string.IsNullOrWhiteSpace(telefonoCelular))
                throw new BusinessException("El paciente no tiene un teléfono celular válido para enviar la invitación.");

            var soloNumeros = new string(telefonoCelular.Where(char.IsDigit).ToArray());

            // Quitar 0 inicial de área argentina (ej: 011... → 11...)
            soloNumeros = soloNumeros.TrimStart('0');

            // Si ya trae el prefijo 549 completo, no duplicar
            if (soloNumeros.StartsWith("549"))
                return soloNumeros;

            if (soloNumeros.StartsWith("54"))
                return "549" + soloNumeros.Substring(2);

            // Sin prefijo de país: asumir que es número nacional sin código
            return "549" + soloNumeros;
        }

        /// <summary>Respuesta del servicio al crear una campaña WhatsApp.</summary>
        public class WhatsAppCampanaResponse
        {
            /// <summary>
            /// The property name matches the JSON key so Newtonsoft can fill it without a mapping
            /// attribute.
            /// </summary>
            public string campana_id_creado { get; set; }
        }
    }
}
