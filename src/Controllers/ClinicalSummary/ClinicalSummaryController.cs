/*
 * Serves a patient's clinical summary through one GET action. The action checks the caller's
 * clinical-history permission, then validates the patient id, the act type list and the date
 * range. It then builds a ClinicalSummaryService and returns its result as JSON. The service may
 * use an optional pharmaceutical-manual database context and an optional configured list of act
 * types that go through a schema mapper. Every response, success or error, carries a trace id both
 * in the body (errors only) and in the X-Correlation-ID header. That trace id is also stored in
 * log4net's logical thread context while the query runs, and the finally block removes it and
 * disposes the extra database context.
 */
namespace Zenmevo.PrestadoresAPI.Controllers.ClinicalSummary
{
    using log4net;
    using Zenmevo.PrestadoresAPI;
    using Zenmevo.Webfeel.Application;
    using Zenmevo.Webfeel.Application.ClinicalSummary;
    using Zenmevo.Webfeel.Application.Services;
    using Zenmevo.Webfeel.Models.ClinicalSummary;
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Text;
    using System.Threading.Tasks;
    using System.Web.Http;

    public class ClinicalSummaryController : WAController
    {
        /// <summary>
        /// One static logger is shared by all requests, so each message carries its own trace id,
        /// user and patient prefix from FormatLog to tell requests apart.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger("ClinicalSummary");
        /// <summary>
        /// The same header name is read for an incoming correlation id in GetTraceId and written
        /// back on every response by AddTraceHeader.
        /// </summary>
        private const string CorrelationHeader = "X-Correlation-ID";
        /// <summary>
        /// This is the key in log4net's LogicalThreadContext. It is set just before the try block
        /// and removed in its finally, so a stale id is not left behind for later work.
        /// </summary>
        private const string TracePropertyName = "ClinicalSummaryTraceId";

        private const string SchemaMapperActTypeIDsKey =
            "ClinicalSummarySchemaMapperActTypeIDs";
        /// <summary>
        /// The cap is applied twice: to the request's list after duplicates are removed, and to the
        /// configured schema-mapper list in GetConfiguredActTypeIDs.
        /// </summary>
        private const int MaximumRequestedActTypeIDs = 100;

        [System.Web.Http.HttpGet]
        public async Task<System.Web.Http.IHttpActionResult> Get(
            int patientEntRoleId,
            [FromUri] IEnumerable<int> actTypeIDs = null,
            DateTime? dateFrom = null,
            DateTime? dateTo = null)
        {
            // The trace id and stopwatch are created before any check, so even a 403 or 400
            // rejection carries a trace id.
            string traceId = GetTraceId();
            Stopwatch stopwatch = Stopwatch.StartNew();
            
            // A missing permission object, a missing HistoriaClinica entry or an AccessFlag that
            // is null or false all deny access. The permission check runs before input validation,
            // so an unauthorized caller gets 403 even with a bad patient id.
            if (RequestAppPermissions == null || RequestAppPermissions.HistoriaClinica?.AccessFlag != true)
            {
                Logger.Warn(FormatLog(traceId, patientEntRoleId, "Acceso denegado al resumen clínico."));

                return ErrorResponse(
                    HttpStatusCode.Forbidden,
                    "SUMMARY_FORBIDDEN",
                    "No tiene permisos para consultar el resumen clínico.",
                    traceId);
            }

            if (patientEntRoleId <= 0)
            {
                Logger.Warn(FormatLog(
                    traceId,
                    patientEntRoleId,
                    "Solicitud rechazada: identificador de paciente inválido."));
                return ErrorResponse(
                    HttpStatusCode.BadRequest,
                    "SUMMARY_INVALID_PATIENT",
                    "El identificador del paciente es inválido.",
                    traceId);
            }

            // A missing query parameter is treated as an empty list, and duplicates are removed
            // before counting. For example, actTypeIDs=3&actTypeIDs=3&actTypeIDs=8 becomes [3, 8],
            // which counts as two.
            int[] requestedActTypeIDs = (actTypeIDs ?? Enumerable.Empty<int>()).Distinct().ToArray();
            bool shouldUseBackendDefaultActTypes = requestedActTypeIDs.Length == 0;

            // An empty request falls back to the service's default act types, and those defaults
            // still pass through the same limit and positivity check below.
            if (shouldUseBackendDefaultActTypes)
            {
                requestedActTypeIDs = ClinicalSummaryService.DefaultActTypeIDs.ToArray();
            }

            // For example, 101 distinct ids are rejected, and so is any list containing 0 or a
            // negative id, even if every other id is valid.
            if (requestedActTypeIDs.Length > MaximumRequestedActTypeIDs ||
                requestedActTypeIDs.Any(actTypeID => actTypeID <= 0))
            {
                Logger.Warn(FormatLog(
                    traceId,
                    patientEntRoleId,
                    "Solicitud rechazada: tipos de acto inválidos."));
                return ErrorResponse(
                    HttpStatusCode.BadRequest,
                    "SUMMARY_INVALID_ACT_TYPES",
                    "Los tipos de acto indicados para consultar el resumen clínico son inválidos.",
                    traceId);
            }

            // Only the date parts are compared, so a from value later in the day than a to value
            // on the same day is accepted. If either bound is missing, the check is skipped and
            // the range is open on that side.
            if (dateFrom.HasValue && dateTo.HasValue &&
                dateFrom.Value.Date > dateTo.Value.Date)
            {
                Logger.Warn(FormatLog(
                    traceId,
                    patientEntRoleId,
                    "Solicitud rechazada: rango de fechas inválido. " +
                    $"DateFrom={FormatDate(dateFrom)}, DateTo={FormatDate(dateTo)}."));
                return ErrorResponse(
                    HttpStatusCode.BadRequest,
                    "SUMMARY_INVALID_DATE_RANGE",
                    "La fecha desde no puede ser posterior a la fecha hasta.",
                    traceId);
            }

            // Esta conexión se crea solo para la operación de lectura y se libera
            // en el bloque finally.
            DBContext dbPmContext = null;
            // This is set outside the try block, but the finally block removes it on every path
            // that reaches the try, including early returns inside it.
            LogicalThreadContext.Properties[TracePropertyName] = traceId;

            try
            {
                Logger.Info(FormatLog(
                    traceId,
                    patientEntRoleId,
                    $"Inicio de consulta. ActTypeCount={requestedActTypeIDs.Length}, " +
                    $"ActTypeSource={(shouldUseBackendDefaultActTypes ? "BackendDefault" : "Frontend")}, " +
                    $"DateFrom={FormatDate(dateFrom)}, DateTo={FormatDate(dateTo)}."));

                // The pharmaceutical-manual connection is optional. If the entry is missing or
                // blank, dbPmContext stays null and is passed to the service as null.
                ConnectionStringSettings pmConnectionStringSettings = ConfigurationManager.ConnectionStrings["ManualFarmaceutico"];

                if (!string.IsNullOrWhiteSpace(pmConnectionStringSettings?.ConnectionString))
                {
                    dbPmContext = new DBContext(new SqlConnectionFactory(pmConnectionStringSettings.ConnectionString));
                }

                // A malformed or oversized configured list throws ConfigurationErrorsException
                // here, which the matching catch turns into a 500 with
                // SUMMARY_CONFIGURATION_ERROR.
                int[] schemaMapperActTypeIDs =
                    GetConfiguredActTypeIDs(SchemaMapperActTypeIDsKey);

                Zenmevo.Webfeel.Application.ClinicalSummary.ClinicalSummaryService
                    clinicalSummaryService;

                // An empty configured list selects the constructor without schema mapping.
                // Otherwise the mapped ids and the SchemasPath app setting are passed along.
                if (schemaMapperActTypeIDs.Length == 0)
                {
                    clinicalSummaryService = new ClinicalSummaryService(
                        dbContext,
                        dbPmContext,
                        Startup.webApiSettings.ClinicalSummaryIO_UseCollate,
                        Startup.webApiSettings.ClinicalSummaryIO_CollateName);
                }
                else
                {
                    clinicalSummaryService = new ClinicalSummaryService(
                        dbContext,
                        dbPmContext,
                        schemaMapperActTypeIDs,
                        ConfigurationManager.AppSettings["SchemasPath"],
                        Startup.webApiSettings.ClinicalSummaryIO_UseCollate,
                        Startup.webApiSettings.ClinicalSummaryIO_CollateName);
                }

                // ConfigureAwait(false) means the rest of the method may not resume on the
                // request's original synchronization context.
                ClinicalSummary clinicalSummary = await clinicalSummaryService
                    .Get(
                        patientEntRoleId,
                        requestedActTypeIDs,
                        dateFrom,
                        dateTo)
                    .ConfigureAwait(false);
                
                // The stopwatch is stopped once the service returns, so ElapsedMs in the logs
                // covers setup plus the query, but not response creation.
                stopwatch.Stop();
                
                // A null summary is read as "patient not found" and answered with 404, not as an
                // error.
                if (clinicalSummary == null)
                {
                    Logger.Warn(FormatLog(
                        traceId,
                        patientEntRoleId,
                        $"Paciente no encontrado. ElapsedMs={stopwatch.ElapsedMilliseconds}."));
                    return ErrorResponse(
                        HttpStatusCode.NotFound,
                        "SUMMARY_PATIENT_NOT_FOUND",
                        "No se encontró el paciente solicitado.",
                        traceId);
                }

                // Collections that are null are logged as zero instead of throwing.
                int entryCount = clinicalSummary.Entries?.Count() ?? 0;
                int relevantCount = clinicalSummary.Relevants?.Count() ?? 0;
                int medicationCount = clinicalSummary.Medications?.Count() ?? 0;

                Logger.Info(FormatLog(
                    traceId,
                    patientEntRoleId,
                    $"Consulta finalizada correctamente. Entries={entryCount}, " +
                    $"Relevants={relevantCount}, Medications={medicationCount}, " +
                    $"ElapsedMs={stopwatch.ElapsedMilliseconds}."));

                return SuccessResponse(clinicalSummary, traceId);
            }
            catch (SqlException ex) when (ex.Number == -2)
            {
                stopwatch.Stop();

                Logger.Error(FormatLog(
                    traceId,
                    patientEntRoleId,
                    $"Timeout al consultar el resumen. ElapsedMs={stopwatch.ElapsedMilliseconds}, SqlNumber={ex.Number}."),
                    ex);

                return ErrorResponse(
                    HttpStatusCode.GatewayTimeout,
                    "SUMMARY_DATABASE_TIMEOUT",
                    "La consulta del resumen excedió el tiempo máximo. Intente nuevamente.",
                    traceId);
            }
            catch (SqlException ex)
            {
                stopwatch.Stop();

                Logger.Error(FormatLog(
                    traceId,
                    patientEntRoleId,
                    $"Error de base de datos al consultar el resumen. ElapsedMs={stopwatch.ElapsedMilliseconds}, SqlNumber={ex.Number}."),
                    ex);

                return ErrorResponse(
                    HttpStatusCode.ServiceUnavailable,
                    "SUMMARY_DATABASE_UNAVAILABLE",
                    "El resumen clínico no está disponible temporalmente.",
                    traceId);
            }
            catch (ConfigurationErrorsException ex)
            {
                stopwatch.Stop();

                Logger.Error(FormatLog(
                    traceId,
                    patientEntRoleId,
                    $"Error de configuración al consultar el resumen. ElapsedMs={stopwatch.ElapsedMilliseconds}."),
                    ex);

                return ErrorResponse(
                    HttpStatusCode.InternalServerError,
                    "SUMMARY_CONFIGURATION_ERROR",
                    "El resumen clínico no está disponible por un error de configuración.",
                    traceId);
            }
            catch (ArgumentException ex)
            {
                stopwatch.Stop();

                Logger.Warn(FormatLog(
                    traceId,
                    patientEntRoleId,
                    $"Parámetros rechazados por el servicio. ElapsedMs={stopwatch.ElapsedMilliseconds}, Error={SanitizeLogValue(ex.Message, 300)}."));

                return ErrorResponse(
                    HttpStatusCode.BadRequest,
                    "SUMMARY_INVALID_REQUEST",
                    "Los parámetros enviados para consultar el resumen son inválidos.",
                    traceId);
            }
            catch (Exception ex)
            {
                stopwatch.Stop();

                Logger.Error(FormatLog(
                    traceId,
                    patientEntRoleId,
                    $"Error inesperado al consultar el resumen. ElapsedMs={stopwatch.ElapsedMilliseconds}."),
                    ex);

                return ErrorResponse(
                    HttpStatusCode.InternalServerError,
                    "SUMMARY_UNEXPECTED_ERROR",
                    "Se produjo un error al consultar el resumen clínico.",
                    traceId);
            }
            finally
            {
                LogicalThreadContext.Properties.Remove(TracePropertyName);
                // Disposal failures are logged, not rethrown, so they cannot replace the response
                // already chosen in the try or catch blocks.
                DisposeContextSafely(dbPmContext, traceId, patientEntRoleId);
            }
        }

        /// <summary>
        /// Uses the first non-blank X-Correlation-ID value, trimmed and sanitized. If the header is
        /// absent, or sanitizing leaves nothing (for example "@@@"), a new GUID in "N" format (32
        /// hex digits, no hyphens) is used instead.
        /// </summary>
        private string GetTraceId()
        {
            if (Request?.Headers != null &&
                Request.Headers.TryGetValues(
                    CorrelationHeader,
                    out IEnumerable<string> headerValues))
            {
                string headerValue = headerValues
                    .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
                    ?.Trim();

                if (!string.IsNullOrWhiteSpace(headerValue))
                {
                    string sanitized = SanitizeTraceId(headerValue);

                    if (!string.IsNullOrWhiteSpace(sanitized))
                    {
                        return sanitized;
                    }
                }
            }

            return Guid
                .NewGuid()
                .ToString("N");
        }

        /// <summary>
        /// Returns 200 with the summary serialized through Web API content negotiation, and adds
        /// the trace header.
        /// </summary>
        private IHttpActionResult SuccessResponse(object content, string traceId)
        {
            var response = Request.CreateResponse(
                HttpStatusCode.OK,
                content);

            AddTraceHeader(response, traceId);

            return ResponseMessage(response);
        }

        /// <summary>
        /// Error bodies always have the same three fields (message, errorCode and traceId), and the
        /// same trace id is also sent in the header.
        /// </summary>
        private IHttpActionResult ErrorResponse(
            HttpStatusCode statusCode,
            string errorCode,
            string message,
            string traceId)
        {
            var response = Request.CreateResponse(
                statusCode,
                new
                {
                    message = message,
                    errorCode = errorCode,
                    traceId = traceId
                });

            AddTraceHeader(response, traceId);

            return ResponseMessage(response);
        }

        /// <summary>
        /// TryAddWithoutValidation skips header format checks. A null response or a blank trace id
        /// adds nothing.
        /// </summary>
        private static void AddTraceHeader(
            System.Net.Http.HttpResponseMessage response,
            string traceId)
        {
            if (response != null && !string.IsNullOrWhiteSpace(traceId))
            {
                response.Headers.TryAddWithoutValidation(CorrelationHeader, traceId);
            }
        }

        /// <summary>
        /// The user alias is flattened and cut to 100 characters, and "unknown" is used when it is
        /// blank. Example output: "TraceId=ab12, User=jdoe, PatientEntRoleId=42. Inicio de
        /// consulta...".
        /// </summary>
        private string FormatLog(string traceId, int patientEntRoleId, string message)
        {
            string safeAlias = SanitizeLogValue(LoggedUserAlias, 100) ?? "unknown";

            return $"TraceId={traceId}, User={safeAlias}, PatientEntRoleId={patientEntRoleId}. {message}";
        }

        /// <summary>
        /// A missing value is written as the literal text "null", so log lines keep the same shape
        /// whether or not a bound is given.
        /// </summary>
        private static string FormatDate(DateTime? value)
        {
            if (!value.HasValue)
            {
                return "null";
            }

            return value.Value.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Keeps only letters, digits, '-', '_' and '.', dropping everything else, and stops once
        /// 100 characters have been kept. Dropped characters do not count toward that limit. For
        /// example, " abc 12!3 " becomes "abc123". char.IsLetterOrDigit also accepts non-ASCII
        /// letters.
        /// </summary>
        private static string SanitizeTraceId(string traceId)
        {
            if (string.IsNullOrWhiteSpace(traceId))
            {
                return null;
            }

            var sanitized = new StringBuilder();
            string candidate = traceId.Trim();

            for (int i = 0; i < candidate.Length; i++)
            {
                char current = candidate[i];

                if (char.IsLetterOrDigit(current) ||
                    current == '-' ||
                    current == '_' ||
                    current == '.')
                {
                    sanitized.Append(current);
                }

                if (sanitized.Length == 100)
                {
                    break;
                }
            }

            return sanitized.ToString();
        }

        /// <summary>
        /// Replaces CR, LF and tab with spaces so each log entry stays on one line, then trims and
        /// truncates to maximumLength. Blank input returns null, which callers must handle.
        /// </summary>
        private static string SanitizeLogValue(string value, int maximumLength)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            string sanitized = value
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Replace("\t", " ")
                .Trim();

            return sanitized.Length <= maximumLength
                ? sanitized
                : sanitized.Substring(0, maximumLength);
        }

        /// <summary>
        /// Splits the setting on ',' or ';', drops empty pieces and trims each one. "5; 7,,5"
        /// yields [5, 7]. A piece made only of spaces, as in "5, ,7", trims to empty, fails to
        /// parse and throws. A missing or blank setting returns an empty array, which means no
        /// schema mapping.
        /// </summary>
        private static int[] GetConfiguredActTypeIDs(string key)
        {
            string configuredValue = ConfigurationManager.AppSettings[key];

            if (string.IsNullOrWhiteSpace(configuredValue))
            {
                return Array.Empty<int>();
            }

            string[] rawValues = configuredValue
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(value => value.Trim())
                .ToArray();

            var actTypeIDs = new List<int>();

            foreach (string rawValue in rawValues)
            {
                // Any non-integer, zero or negative entry fails the whole setting instead of being
                // skipped.
                if (!int.TryParse(rawValue, out int actTypeID) ||
                    actTypeID <= 0)
                {
                    throw new ConfigurationErrorsException(
                        "La clave " + key + " contiene un ActTypeID inválido.");
                }

                actTypeIDs.Add(actTypeID);
            }

            int[] distinctActTypeIDs = actTypeIDs
                .Distinct()
                .ToArray();

            // The limit is checked after duplicates are removed, so repeated ids do not count
            // against it.
            if (distinctActTypeIDs.Length > MaximumRequestedActTypeIDs)
            {
                throw new ConfigurationErrorsException(
                    "La clave " + key + " supera el máximo de tipos permitidos.");
            }

            return distinctActTypeIDs;
        }

        private void DisposeContextSafely(
            DBContext context,
            string traceId,
            int patientEntRoleId)
        {
            // A null context means the pharmaceutical-manual connection was never configured, so
            // there is nothing to release.
            if (context == null)
            {
                return;
            }

            try
            {
                context.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Error(FormatLog(
                    traceId,
                    patientEntRoleId,
                    "Error al liberar la conexión con el manual farmacológico."),
                    ex);
            }
        }
    }
}
