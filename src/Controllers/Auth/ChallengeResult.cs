/*
 * Starts an OWIN external sign-in from a Web API action. When Web API runs the result, it removes
 * any earlier external cookie, asks the provider to show its account picker, and registers a
 * challenge for LoginProvider. It then answers 401, which the provider's OWIN middleware turns
 * into the redirect to the provider.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;
using Microsoft.AspNet.Identity;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.Google;

namespace Zenmevo.PrestadoresAPI.Controllers.Auth
{
    public class ChallengeResult : IHttpActionResult
    {
        public string LoginProvider { get; }
        public ApiController Controller { get; }
        public AuthenticationProperties Properties { get; set; }

        public ChallengeResult(string provider, ApiController controller, AuthenticationProperties props)
        {
            LoginProvider = provider;
            Controller = controller;
            Properties = props;
        }

        /// <summary>
        /// Properties must not be null, because its Dictionary is written before the challenge. The
        /// caller's properties object is changed in place, so the prompt entry travels with the
        /// challenge.
        /// </summary>
        public System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> ExecuteAsync(System.Threading.CancellationToken cancellationToken)
        {
            var owinContext = Controller.Request.GetOwinContext();

            // 1️⃣ Limpiar cookies externas previas
            owinContext.Authentication.SignOut(DefaultAuthenticationTypes.ExternalCookie);

            // 2️⃣ Forzar selector de cuenta
            Properties.Dictionary["prompt"] = "select_account";

            // 3️⃣ Iniciar autenticación externa
            owinContext.Authentication.Challenge(Properties, LoginProvider);

            // 4️⃣ Retornar 401 para que el cliente siga el redirect
            var response = Controller.Request.CreateResponse(System.Net.HttpStatusCode.Unauthorized);
            // The task is already completed, since all of the work above is synchronous.
            return System.Threading.Tasks.Task.FromResult(response);
        }
    }
}
