/*
 * Proxies videocall requests to an external backend whose base URL and auth token come from app
 * settings. Create builds a query string from the creation parameters, posts an empty body with
 * the token header, logs the URL and a truncated response, and returns the raw HTTP response. End
 * posts the room id as the title to the backend's end endpoint.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Http;
using log4net;
using Zenmevo.Webfeel;
using Zenmevo.Webfeel.Application;

namespace Zenmevo.PrestadoresAPI.Controllers.Turnos
{
    public class IntuitVideocallController : WAController
    {
        /// <summary>
        /// The base URL is concatenated directly with "create?" and "end?", so it must end with a
        /// path separator.
        /// </summary>
        private readonly string IntuitVideoCallBackendURL = ConfigurationManager.AppSettings["IntuitVideoCallBackendURL"];
        private readonly string IntuitVideoCallBackendAuthToken = ConfigurationManager.AppSettings["IntuitVideoCallBackendAuthToken"];

        [HttpPost]
        public async Task<object> Create(VideocallCreationParams creationParams)
        {
            if (creationParams == null)
                throw new ArgumentNullException(nameof(creationParams));

            if (string.IsNullOrWhiteSpace(IntuitVideoCallBackendURL))
                throw new ConfigurationException();

            // Null text fields become empty strings before escaping. UserID is an int and needs no
            // escaping.
            var url = IntuitVideoCallBackendURL + 
                $"create?externalMeetingId={Uri.EscapeDataString(creationParams.RoomID ?? "")}&userName={Uri.EscapeDataString(creationParams.UserName ?? "")}&userRol={Uri.EscapeDataString(creationParams.UserRole ?? "")}&userId={creationParams.UserID}";
                
            var req = new HttpClient { DefaultRequestHeaders = { { "authorizationToken", IntuitVideoCallBackendAuthToken } } };
            var resp = await req.PostAsync(url, new StringContent("")).ConfigureAwait(false);
            string respStr = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // At most 5000 characters of the response body are logged, at Debug level.
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Debug($@"
------------------------------------------- VIDEOCONSULTA. Solicito token a INTUIT STREAM
URL: {url}
resp: {respStr.Substring(0, Math.Min(5000, respStr.Length))}
-------------------------------------------
			");
			// The HttpResponseMessage itself is returned as the action result.
			return resp;
        }

        [HttpPost]
        public async Task<object> End(string roomId)
        {
            if (string.IsNullOrWhiteSpace(roomId))
                throw new BusinessException("Se requiere el ID de la reunión");

            if (string.IsNullOrWhiteSpace(IntuitVideoCallBackendURL))
                throw new ConfigurationException();

            // The room id is sent as the title query parameter. This call sends no authorization
            // header.
            var url = IntuitVideoCallBackendURL + $"end?title=" + Uri.EscapeDataString(roomId);
            var req = new HttpClient();
            return  await req.PostAsync(url, new StringContent("")).ConfigureAwait(false);
        }

        /// <summary>
        /// Body for Create. CitaID and Servicio are bound from the request but Create never reads
        /// them.
        /// </summary>
        public class VideocallCreationParams
        {
            public string RoomID { get; set; }
            public int UserID { get; set; }
            public string UserName { get; set; }
            public string UserRole { get; set; }
            public int CitaID { get; set; }
            public string Servicio { get; set; }
        }
    }
}
