using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Zenmevo.PrestadoresAPI.Models.ExternalAccess;

namespace Zenmevo.PrestadoresAPI.Controllers.ExternalAccess
{
    public sealed partial class ExternalAccessController
    {
        /// <summary>
        /// Un lanzamiento rechazado: el estado y el mensaje público, con el motivo y el correlation_id para que el sistema
        /// que lanzó pueda seguirlo en el log. Como el lanzamiento, no se guarda en caché ni deja referrer.
        /// settings es null cuando no se pudieron leer.
        /// </summary>
        private HttpResponseMessage CreateErrorResponse(ExternalAccessSettings settings, string reason, string correlationId, HttpStatusCode statusCode, string publicMessage)
        {
            // The body carries the internal reason as error, the public text as error_description,
            // and the correlation_id for matching the log entry.
            var response = Request.CreateResponse(statusCode, new { error = reason, error_description = publicMessage, correlation_id = correlationId });
            response.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true, NoCache = true };
            response.Headers.TryAddWithoutValidation("Pragma", "no-cache");
            response.Headers.TryAddWithoutValidation("Referrer-Policy", "no-referrer");
            return response;
        }
    }
}
