/*
 * Starts an anonymous launch of external access to patient documents. Query parameters are
 * gathered into an ExternalLaunchRequest, which ExternalAccessService validates and turns into a
 * redirect target. The response is a 302 with headers that forbid caching and referrer forwarding.
 * A correlation id, either the caller's trimmed value or a new GUID, tags every log line. Failures
 * are routed through CreateErrorResponse: an ExternalAccessException supplies its own status and
 * public message, and any other exception gives a generic 500.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web.Http;

using log4net;

using Zenmevo.PrestadoresAPI.Models.ExternalAccess;
using Zenmevo.PrestadoresAPI.Services.ExternalAccess;

namespace Zenmevo.PrestadoresAPI.Controllers.ExternalAccess
{
    [AllowAnonymous]
    [RoutePrefix("api/ExternalAccess")]
    public sealed partial class ExternalAccessController : ApiController
    {
        /// <summary>
        /// Log entries go to a named logger, kept separate from other controller logging.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger("ExternalPatientDocumentsAccess");

        [HttpGet]
        [Route("Launch")]
        public HttpResponseMessage Launch(
            string client_id = null,
            string integration_key = null,
            string professional_document_type = null,
            string professional_document_number = null,
            string patient_document_type = null,
            string patient_document_number = null,
            string correlation_id = null)
        {
            // The "N" format gives 32 hex digits without hyphens.
            var correlationId = string.IsNullOrWhiteSpace(correlation_id)
                ? Guid.NewGuid().ToString("N")
                : correlation_id.Trim();
            // Declared outside the try so both catch blocks can pass it on; it stays null when
            // Load itself throws.
            ExternalAccessSettings settings = null;

            try
            {
                settings = ExternalAccessSettings.Load();
                var service = new ExternalAccessService(settings);
                var result = service.CreateLaunch(new ExternalLaunchRequest
                {
                    ClientId = client_id,
                    IntegrationKey = integration_key,
                    ProfessionalDocumentType = professional_document_type,
                    ProfessionalDocumentNumber = professional_document_number,
                    PatientDocumentType = patient_document_type,
                    PatientDocumentNumber = patient_document_number,
                    CorrelationId = correlationId
                });

                Logger.Info($"correlation_id={result.CorrelationId} event=launch_created user_id={result.UserEntRoleId} patient_id={result.PatientEntRoleId}");
                // A 302 makes the browser follow Location to the URI built by the service.
                var response = Request.CreateResponse(HttpStatusCode.Found);
                response.Headers.Location = result.RedirectUri;
                response.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
                {
                    NoStore = true,
                    NoCache = true
                };
                response.Headers.TryAddWithoutValidation("Pragma", "no-cache");
                response.Headers.TryAddWithoutValidation("Referrer-Policy", "no-referrer");
                return response;
            }
            catch (ExternalAccessException exception)
            {
                // A caller-supplied id is filtered before it enters log lines and error responses.
                var safeCorrelationId = GetSafeCorrelationId(correlationId);
                Logger.Warn($"correlation_id={safeCorrelationId} event=launch_rejected reason={exception.LogReason}");
                return CreateErrorResponse(settings, exception.LogReason, safeCorrelationId, exception.StatusCode, exception.PublicMessage);
            }
            catch (Exception exception)
            {
                var safeCorrelationId = GetSafeCorrelationId(correlationId);
                Logger.Error($"correlation_id={safeCorrelationId} event=launch_error", exception);
                return CreateErrorResponse(settings, "unexpected_error", safeCorrelationId, HttpStatusCode.InternalServerError, "No fue posible iniciar el acceso a Documentos.");
            }
        }

        /// <summary>
        /// Keeps the id only when it is non-blank, at most 100 characters, and made solely of
        /// letters, digits, '.', '_', ':' or '-'. For example, "req-42" is kept, while "req 42"
        /// (with a space) or a 101-character value is replaced by a new GUID.
        /// </summary>
        private static string GetSafeCorrelationId(string correlationId)
        {
            if (string.IsNullOrWhiteSpace(correlationId)
                || correlationId.Length > 100
                || !Regex.IsMatch(correlationId, "^[A-Za-z0-9._:-]+$"))
            {
                return Guid.NewGuid().ToString("N");
            }

            return correlationId;
        }
    }
}
