using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Zenmevo.Webfeel.Application.Services.HLServer
{
    /// <summary>Puente con el servicio de autorizaciones de HLServer: cada solicitud va como XML (&lt;Solicitud Operacion="..."&gt;)
    /// por POST a {RemoteAddress}autorizaciones y vuelve una &lt;Respuesta&gt;.</summary>
    public class HLServerAuthorizationBridge
    {
        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public HLServerAuthorizationBridge(string remoteAddress, string entityID)
        {
            RemoteAddress = remoteAddress;
            EntityID = entityID;
        }

        public string RemoteAddress { get; }

        /// <summary>HLServer como sistema externo: sus códigos de coberturas, planes y prestadores son los ExternalID de sus relaciones.</summary>
        public string EntityID { get; }

        public async Task<XDocument> Send(XElement solicitud)
        {
            var content = new StringContent(solicitud.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "application/xml");
            using (var response = await http.PostAsync(new Uri(new Uri(RemoteAddress), "autorizaciones"), content).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException("HLServer respondió " + (int)response.StatusCode + ": " + body);
                return XDocument.Parse(body);
            }
        }
    }
}
