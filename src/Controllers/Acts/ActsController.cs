/*
 * Web API controller for acts: it reads, creates, lists and deletes acts, fetches study images and
 * image tokens, and runs a Red Confianza invitation flow. Endpoints that read or write acts
 * directly open a fresh DBContext from the connection factory for each call, while the services
 * built in the constructor share the inherited dbContext. The Red Confianza endpoints all go
 * through ImagesService; some allow anonymous callers, who are tied to an invitation only by its
 * token, and the client IP and user agent are recorded. Delete checks permission, loads the act
 * with its problems and medications, calls ActService.DeleteAct, and logs each stage under one
 * trace id.
 */
using Zenmevo.PrestadoresAPI.Models;
using Zenmevo.PrestadoresAPI.Services;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Messaging;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Application.Services.Acts;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.DTO;
using Zenmevo.Webfeel.Models.Turnos;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web.Http;
using System.Xml.Linq;

namespace Zenmevo.PrestadoresAPI.Controllers.Acts
{
    public class ActsController : WAController
    {
        /// <summary>
        /// Body for FetchImages; both ids must be positive, or the endpoint answers 400 before
        /// calling the service.
        /// </summary>
        public sealed class FetchImagesRequest
        {
            public int entRoleID { get; set; }
            public int profesional { get; set; }
        }

        /// <summary>
        /// Body shared by CheckExisteRedConfianza and EstadoSolicitudRedConfianza, which both
        /// reject a null body or any id that is zero or negative.
        /// </summary>
        public sealed class CheckRedConfianzaRequest
        {
            public int PacienteEntRoleID { get; set; }
            public int MedicoEntRoleID { get; set; }
        }

        /// <summary>
        /// Body for HabilitarRedConfianza; the whole object is handed to
        /// ImagesService.HabilitarRedConfianza, and this controller does not validate it.
        /// </summary>
        public class StudyPatient
        {
            public int PacienteEntRoleID { get; set; }
            public int MedicoEntRoleID { get; set; }
            public string Nombre { get; set; }
            public string DNI { get; set; }
            public string FechaNac { get; set; }
            public string Sexo { get; set; }
            public int Edad { get; set; }
            public string Email { get; set; }
            public bool AceptaRed { get; set; }
            public string TelefonoCelular { get; set; }
        }

        /// <summary>
        /// Body for ConsultarInvitacionRedConfianza; a blank Token answers 400.
        /// </summary>
        public sealed class RedConfianzaConsultaRequestDTO
        {
            public string Token { get; set; }
        }

        /// <summary>
        /// Body for CommitRedConfianza, carrying the invitation token with the AceptaRed answer; it
        /// is passed unchanged to ImagesService.ResponderInvitacionRedConfianza.
        /// </summary>
        public sealed class RedConfianzaRespuestaDTO
        {
            public string Token { get; set; }
            public bool AceptaRed { get; set; }
        }
        /// <summary>
        /// Body for GetPatientAllImagesFlag; patientDni is parsed as an int, and text that does not
        /// parse becomes 0.
        /// </summary>
        public class FlagAll
        {
            public string patientDni { get; set; }
        }

        /// <summary>
        /// Body for GetPatientImages and GetPatientAllImages; only patientDni and accession_number
        /// are read here.
        /// </summary>
        public class PatientImageRequestDummy
        {
            public string patientDni { get; set; }
            public string accession_number { get; set; }
            public string actId { get; set; }
        }

        /// <summary>
        /// Header read by GetDeletionTraceId, so a caller-supplied correlation id can tie the
        /// deletion log entries to the caller's own logs.
        /// </summary>
        private const string CorrelationHeader = "X-Correlation-ID";
        /// <summary>
        /// Get, GetDS, PostAsync, GetAvailableActs and Delete each build a separate DBContext from
        /// this factory, and dispose it when the call ends.
        /// </summary>
        private readonly IDbConnectionFactory _dbConnectionFactory;
        protected internal DBContext _dbContextManualFarma;


        private ActVisorServices ActVisorService;
        private ActRepository actRepository;
        private ImagesServices ImagesService;
        private RegisterDMService _registerDMService;
        private ProblemServices _problemService;
        private MedicamentServices _medicamentServices;

        public ActsController()
        {
            // Inicializamos el servicio de medicamentos
            var cnSettings = ConfigurationManager.ConnectionStrings["ManualFarmaceutico"];
            // _medicamentServices stays null when the ManualFarmaceutico connection string is
            // absent; Delete checks for that case and then deletes with an empty medication list.
            DBContext dbContextManualFarma = null;
            if (cnSettings != null)
            {
                dbContextManualFarma = new DBContext(new SqlConnectionFactory(cnSettings.ConnectionString));
                _medicamentServices = new MedicamentServices(dbContext, dbContextManualFarma);
            }
            // Copies the inherited dbConnectionFactory into the field that the per-call contexts
            // are built from.
            _dbConnectionFactory = dbConnectionFactory;



            // The services built here share the inherited dbContext for the controller's lifetime.
            // ActVisorService gets its own ImagesServices instance, separate from the
            // ImagesService field that the image and Red Confianza endpoints use.
            var imagesService = new ImagesServices(dbContext);
            ActVisorService = new ActVisorServices(dbContext, imagesService);
            ImagesService = new ImagesServices(dbContext);
            _registerDMService = new RegisterDMService(dbContext);
            _problemService = new ProblemServices(dbContext);
        }

        /// <summary>
        /// Builds campaign settings from appSettings on every call. A missing or non-numeric
        /// integer key becomes 0, and a missing WHATSAPP:CAMPANACOD falls back to "redconfianza".
        /// BaseUrl and Token stay null when absent, and HabilitarRedConfianza turns that into a
        /// configuration error.
        /// </summary>
        private WhatsAppCampaignSettings ObtenerWhatsAppCampaignSettings()
        {
            return new WhatsAppCampaignSettings
            {
                BaseUrl = System.Configuration.ConfigurationManager.AppSettings["WHATSAPP:BASEURL"],
                Token = System.Configuration.ConfigurationManager.AppSettings["WHATSAPP:TOKEN"],
                TipoDeCampana = int.TryParse(System.Configuration.ConfigurationManager.AppSettings["WHATSAPP:TIPODECAMPANA"], out var t) ? t : 0,
                IdProcesoCalvevia = int.TryParse(System.Configuration.ConfigurationManager.AppSettings["WHATSAPP:IDPROCESODASA"], out var i) ? i : 0,
                CampanaCod = System.Configuration.ConfigurationManager.AppSettings["WHATSAPP:CAMPANACOD"] ?? "redconfianza",
                TipoDeTemplate = int.TryParse(System.Configuration.ConfigurationManager.AppSettings["WHATSAPP:TIPODETEMPLATE"], out var tt)
                    ? tt
                    : 0
            };
        }

        /// <summary>
        /// Retrieves an act by its unique ID.
        /// </summary>
        /// <param name="actID"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="KeyNotFoundException"></exception>
        [HttpGet]
        public Act Get(string actID)
        {
            // A null, empty or whitespace-only id is rejected before any database work. The act
            // from repository.Acts.Get is returned as is, and Delete treats a null return as not
            // found.
            if (String.IsNullOrWhiteSpace(actID))
                throw new ArgumentNullException("actID");

            using (var context = new DBContext(_dbConnectionFactory))
            {
                var repository = new WebfeelRepository(context);
                var act = repository.Acts.Get(actID);

                return act;
            }
        }

        /// <summary>
        /// Retrieves all acts of a specific type and set of roles
        /// </summary>
        /// <param name="paciente">Role ID of the patient whose acts are to be retrieved.</param>
        /// <param name="actTypeIDs">Filtered Act types.</param>
        /// <returns></returns>
        [HttpGet]
        public IEnumerable<ActVisorHeader> GetAll(int paciente, [FromUri] IEnumerable<int?> actTypeIDs = null )
        {
            // The caller's role id comes from the "UserID" claim. First throws if the claim is
            // absent, and int.Parse throws if its value is not numeric, so such a request fails
            // before the service is called.
            ClaimsPrincipal principal = (ClaimsPrincipal)User;
            int roleID = int.Parse(principal.Claims.First(c => c.Type == "UserID").Value);
            string logUser = principal.Claims.First(c => c.Type == "WebfeelRoles").Value;

            return ActVisorService.GetAll(paciente, actTypeIDs, roleID);
        }

        /// <summary>
        /// Retrieves paginated acts of a specific patient, filtered by acttypes
        /// </summary>
        /// <param name="paciente">Role ID of the patient whose acts are to be retrieved.</param>
        /// <param name="actTypeIDs">Filtered Act types.</param>
        /// <param name="page">Page number.</param>
        /// <param name="pageSize">Elements per page.</param>
        /// <returns>Paginated results</returns>
        [HttpGet]
        public ActVisorPagedResult GetAllPaginated(int paciente, [FromUri] IEnumerable<int?> actTypeIDs = null, int page = 1, int pageSize = 20)
        {
            // Paging values go straight to the service, with defaults of page 1 and 20 items per
            // page; this method checks no bounds.
            return ActVisorService.GetAllPaginated(paciente, actTypeIDs, page, pageSize);
        }

        /// <summary>
        /// Uses the same paging defaults as GetAllPaginated but returns the acts arranged as the
        /// document tree that ActVisorService builds.
        /// </summary>
        [HttpGet]
        public DocumentTreePagedResult GetDocumentTreePaginated(int paciente, [FromUri] IEnumerable<int?> actTypeIDs = null, int page = 1, int pageSize = 20)
        {
            return ActVisorService.GetDocumentTreePaginated(paciente, actTypeIDs, page, pageSize);
        }

        /// <summary>
        /// Retrieves a given act on the last time of update.
        /// </summary>
        /// <param name="actID"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="KeyNotFoundException"></exception>
        /// <exception cref="ArgumentException"></exception>
        [HttpGet]
        public DatedContent GetDS(string actID)
        {
            if (String.IsNullOrWhiteSpace(actID))
                throw new ArgumentNullException("actID");

            using (var context = new DBContext(_dbConnectionFactory))
            {
                WebfeelRepository repository = new WebfeelRepository(context);
                Act act = repository.Acts.GetLastVersion(actID, 2);

                // XMLData is serialized to a JSON string and parsed back into a dynamic JSON
                // object, so the response carries the act's XML content as JSON rather than as XML
                // text. LastUpdateDT goes with it as the timestamp.
                dynamic temp = JsonConvert.DeserializeObject(JsonConvert.SerializeXNode(act.XMLData));

                DatedContent dc = new DatedContent();
                dc.TimeStamp = act.LastUpdateDT;
                dc.Content = temp;

                return dc;
            }
        }


        /// <summary>
        /// Saves a new act into the database.
        /// </summary>
        /// <param name="newAct"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="Exception"></exception>
        [HttpPost]
        public async Task<Guid> PostAsync(NewActDTO newAct)
        {
            if (newAct == null)
                throw new ArgumentNullException("newAct");

            // A client may supply its own ActID. When it is null, a new Guid is assigned before
            // the insert, so the value returned is the id passed to InsertDTOAsync.
            if (newAct.ActID is null) newAct.ActID = Guid.NewGuid();

            using (var ctx = new DBContext(_dbConnectionFactory))
            {
                var actService = new ActService(ctx, AppConfig.Instance.WebfeelSettings);
                await actService.InsertDTOAsync(newAct).ConfigureAwait(false);
            }

            // Reached only after InsertDTOAsync completes; an exception from the insert
            // propagates, and no id is returned.
            return newAct.ActID.Value;
        }

        /// <summary>
        /// Returns all the available healthcare acts.
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<List<ActRelationRoleDTO>> GetAvailableActs()
        {
            List<ActRelationRoleDTO> ActRelationsRoles = new List<ActRelationRoleDTO>();

            using (var ctx = new DBContext(_dbConnectionFactory))
            {
                WebfeelRepository repository = new WebfeelRepository(ctx);
                // Only act types available to the logged person's role ids are loaded.
                List<ActType> availableActTypes =
                    (await repository.ActTypes.GetAvailableByRoles(LoggedPersonRoleIDs)
                    .ConfigureAwait(false)).ToList();

                availableActTypes.ForEach(actType =>
                {
                    ActRelationsRoles.Add(new ActRelationRoleDTO
                    {
                        ActTypeID = actType.ActTypeID,
                        Label = actType.ActTypeDesc,
                        RendererType = actType.RendererType,
                        ActTypePathJson = actType.ActTypePathJson
                    });
                });
            }
            // The sort runs on the in-memory list after the context is disposed, so the client
            // receives the types ordered by Label.
            ActRelationsRoles = ActRelationsRoles.OrderBy(actRelationRole => actRelationRole.Label).ToList();
            return ActRelationsRoles;
        }

        /// <summary>
        /// Fetches the patient's studies images and saves them on the database, then returns the count
        /// </summary>
        [HttpPost]
        [Route("api/Acts/FetchImages")]
        public async Task<IHttpActionResult> FetchImages([FromBody] FetchImagesRequest req)
        {
            try
            {
                // The checks run in order, so a null body answers "Body vacío." before any id is
                // examined; a zero or negative id answers 400 without calling the service.
                if (req == null) return BadRequest("Body vacío.");
                if (req.entRoleID <= 0) return BadRequest("EntRoleID inválido.");
                if (req.profesional <= 0) return BadRequest("Profesional inválido.");

                var images = await ImagesService.FetchImages(req.entRoleID, req.profesional)
                                                     .ConfigureAwait(false);

                // The response carries the count of what FetchImages returned, alongside the list
                // itself.
                return Ok(new { imagesCount = images.Count, urls = images });
            }
            catch (SqlException ex)
            {
                // Each failure becomes a 500 whose message is prefixed by its kind. SqlException
                // and HttpRequestException are caught before the general Exception, so each gets
                // its own prefix.
                return InternalServerError(new Exception("[SQL ERROR] " + ex.Message, ex));
            }
            catch (HttpRequestException ex)
            {
                return InternalServerError(new Exception("[HL SERVER ERROR] " + ex.Message, ex));
            }
            catch (Exception ex)
            {
                return InternalServerError(new Exception("[UNKNOWN ERROR] " + ex.Message, ex));
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> GetPatientImages([FromBody] PatientImageRequestDummy request)
        {
            try
            {
                // Validar el modelo
                if (request == null)
                {
                    // This throw lands in the catch below, so a null body answers 500 with the
                    // generic message, not 400.
                    throw new Exception("El body de la solicitud no puede ser nulo.");
                }

                // Convert.ToInt32 turns a null patientDni into 0 but throws on non-numeric text,
                // which also ends as the generic 500.
                int DNI = Convert.ToInt32(request.patientDni);

                // Llamar al método que recibe el DNI + accession number
                var result = await ImagesService.QueryDataSecure(DNI, request.accession_number);

                // Retornar el resultado en formato JSON o lo que prefieras
                return Ok(result.token);
            }
            catch (Webfeel.BusinessException ex)
            {
                // Business rule failures from the service come back as 400 with their own message;
                // every other failure is hidden behind a fixed text.
                return Content(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (Exception ex)
            {
                return Content(HttpStatusCode.InternalServerError, "Ocurrió un error interno.");
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> GetPatientAllImages([FromBody] PatientImageRequestDummy request)
        {
            if (request == null)
            {
                // This null check sits outside any try, so the exception is not turned into a
                // response here.
                throw new Exception("El body de la solicitud no puede ser nulo.");
            }

            // A patientDni that does not parse becomes 0 and is still sent to RefreshTokenAsync.
            int DNI = int.TryParse(request.patientDni, out var d) ? d : 0;
            // The flag is passed as the string "true", not as a bool.
            string flag = "true";
            var result = await ImagesService.RefreshTokenAsync(DNI, flag);

            return Ok(result.token);
        }

        /// <summary>
        /// Synchronous lookup; a patientDni that does not parse becomes 0 before
        /// ObtenerFlagAllStudies is called.
        /// </summary>
        [HttpPost]
        public bool GetPatientAllImagesFlag([FromBody] FlagAll request)
        {
            int DNI = int.TryParse(request.patientDni, out var d) ? d : 0;
            return ImagesService.ObtenerFlagAllStudies(DNI);
        }

        /// <summary>
        /// Open to anonymous callers; the body goes to RegisterDMService.CargarRegistro without
        /// checks here, and its result comes back as 200.
        /// </summary>
        [HttpPost]
        [AllowAnonymous]
        public async Task<IHttpActionResult> RegisterMedicosDM([FromBody] RequestRegisterDMDTO request)
        {
            var backofficeResult = await _registerDMService.CargarRegistro(request);

            // 200 OK con el resultado tipado
            return Ok(backofficeResult);
        }

        [HttpPost]
        [Route("api/Acts/RedConfianza")]
        public async Task<IHttpActionResult> HabilitarRedConfianza([FromBody] StudyPatient patient)
        {
            // Settings are read before anything else; a blank BaseUrl or Token throws a
            // BusinessException, and no invitation is attempted.
            var settings = ObtenerWhatsAppCampaignSettings();

            if (string.IsNullOrWhiteSpace(settings.BaseUrl) ||
                string.IsNullOrWhiteSpace(settings.Token))
                throw new Webfeel.BusinessException(
                    Webfeel.Application.ErroresInternos
                            .ConfiguracionIncorrecta);


            // Obtener IP del cliente
            string ipAddress = GetClientIp();
            // A missing User-Agent header is recorded as an empty string, as is an IP that
            // GetClientIp cannot find.
            string useragent = Request.Headers.UserAgent?.ToString() ?? "";

            try
            {
                // The service receives the patient, the client URL from Startup settings, the
                // caller's IP and user agent, the campaign settings and the logged user's alias.
                var result = await ImagesService.HabilitarRedConfianza(
                    patient,
                    Startup.webApiSettings.UrlCliente,   // ← Sin costo de lectura del archivo
                    ipAddress,
                    useragent,
                    settings,
                    LoggedUserAlias);

                return Ok(result);
            }
            catch (Services.ImagesServices.RedConfianzaReenvioBloqueadoException ex)
            {
                // A blocked resend becomes 409 with a fixed code plus the exception's Estado and
                // HorasRestantes, so the client can show how long to wait; any other exception is
                // not caught here.
                return Content(HttpStatusCode.Conflict, new
                {
                    code = "RedConfianza.ReenvioBloqueado",
                    message = "Ya se envió una solicitud de Red Médica. Esperá la respuesta del paciente o a que pase 1 hora.",
                    estado = ex.Estado,
                    horasRestantes = ex.HorasRestantes
                });
            }
        }

        /// <summary>
        /// Consulta una invitación de Red Médica a partir del token de respuesta.
        /// </summary>
        [HttpPost]
        [Route("api/Acts/RedConfianza/Consultar")]
        [AllowAnonymous]
        public async Task<IHttpActionResult> ConsultarInvitacionRedConfianza(
            [FromBody] RedConfianzaConsultaRequestDTO request)
        {
            // Anonymous, so the token alone ties the call to an invitation; a null body or blank
            // token answers 400.
            if (request == null || string.IsNullOrWhiteSpace(request.Token))
                return BadRequest("Datos inválidos.");

            var result = await ImagesService.ConsultarInvitacionRedConfianza(request.Token);

            // A null result from the service means no matching invitation and answers 404.
            if (result == null)
                return Content(HttpStatusCode.NotFound, new { Message = "Solicitud inválida o vencida." });

            return Ok(result);
        }

        [HttpPost]
        [Route("api/Acts/CheckRedConfianza")]
        public async Task<IHttpActionResult> CheckExisteRedConfianza([FromBody] CheckRedConfianzaRequest request)
        {
            if (request == null || request.PacienteEntRoleID <= 0 || request.MedicoEntRoleID <= 0)
                return BadRequest("Datos inválidos.");

            bool existe = await ImagesService.ExisteRedConfianza(request.PacienteEntRoleID, request.MedicoEntRoleID);

            // The validity date is queried only when a link exists; otherwise VigenciaHasta is
            // null, and only one service call is made.
            DateTime? vigenciaHasta = existe
                ? await ImagesService.ObtenerVigenciaRedConfianza(request.PacienteEntRoleID, request.MedicoEntRoleID)
                : null;

            return Ok(new { Existe = existe, VigenciaHasta = vigenciaHasta });
        }

        [HttpPost]
        [Route("api/Acts/EstadoSolicitudRedConfianza")]
        public async Task<IHttpActionResult> EstadoSolicitudRedConfianza([FromBody] CheckRedConfianzaRequest request)
        {
            if (request == null || request.PacienteEntRoleID <= 0 || request.MedicoEntRoleID <= 0)
                return BadRequest("Datos inválidos.");

            // The service returns a tuple, which is deconstructed and sent back with capitalized
            // property names.
            var (bloqueado, estado, horasRestantes) = await ImagesService.EstadoSolicitudRedConfianza(
                request.PacienteEntRoleID, request.MedicoEntRoleID);

            return Ok(new { Bloqueado = bloqueado, Estado = estado, HorasRestantes = horasRestantes });
        }


        [HttpPost]
        [Route("api/Acts/InsertarRedConfianza")]
        [AllowAnonymous]
        public async Task<IHttpActionResult> CommitRedConfianza([FromBody] RedConfianzaRespuestaDTO respuesta)
        {
            try
            {
                // IP and user agent are captured inside the try, so a failure there also becomes
                // the generic 500 response.
                string ipAddress = GetClientIp();
                string useragent = Request.Headers.UserAgent?.ToString() ?? "";

                await ImagesService.ResponderInvitacionRedConfianza(
                    respuesta,
                    ipAddress,
                    useragent);

                return Ok(new { Success = true });
            }
            catch (Webfeel.BusinessException ex)
            {
                // BusinessException messages reach the client with 400; any other error is
                // replaced by a fixed message with 500.
                return Content(HttpStatusCode.BadRequest, new { Success = false, Message = ex.Message });
            }
            catch (Exception ex)
            {
                return Content(HttpStatusCode.InternalServerError, new
                {
                    Success = false,
                    Message = "Ocurrió un error al procesar tu solicitud. Intentá más tarde."
                });
            }
        }

        /// <summary>
        /// Returns the first source that yields a value: the first entry of X-Forwarded-For, then
        /// the OWIN remote address, then the System.Web host address. With none of these, or on any
        /// exception, it returns an empty string. For example, "a, b" in X-Forwarded-For gives "a".
        /// </summary>
        private string GetClientIp()
        {
            try
            {
                // Intentar obtener IP real desde headers (considerando proxies/load balancers)
                if (Request.Headers.Contains("X-Forwarded-For"))
                {
                    var forwardedFor = Request.Headers.GetValues("X-Forwarded-For").FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(forwardedFor))
                    {
                        // Puede venir una lista de IPs, la primera es la del cliente original
                        return forwardedFor.Split(',')[0].Trim();
                    }
                }

                // Fallback: usar OWIN context
                if (Request.Properties.TryGetValue("MS_OwinContext", out object owinContext))
                {
                    var context = owinContext as Microsoft.Owin.IOwinContext;
                    if (context != null)
                    {
                        return context.Request?.RemoteIpAddress ?? "";
                    }
                }

                // Alternativa con HttpContext (si usás IIS clásico)
                if (Request.Properties.TryGetValue("MS_HttpContext", out object httpContext))
                {
                    var context = httpContext as System.Web.HttpContextWrapper;
                    if (context != null)
                    {
                        return context.Request?.UserHostAddress ?? "";
                    }
                }

                // Reached when the request has neither a forwarded header nor a known host
                // context.
                return "";
            }
            catch (Exception ex)
            {
                // Failures are only traced as warnings, so the calling endpoint still goes on with
                // an empty IP.
                System.Diagnostics.Trace.TraceWarning($"No se pudo obtener IP del cliente: {ex.Message}");
                return "";
            }
        }

        /// <summary>
        /// A named log4net logger, so deletion entries can be configured apart from other log
        /// output.
        /// </summary>
        private static readonly log4net.ILog ActDeletionLogger = log4net.LogManager.GetLogger("ActDeletion");

        [HttpPost]
        public Resultado Delete(string actID)
        {
            // The trace id is chosen first, so every log line of this request, the denial
            // included, carries it.
            string traceId = GetDeletionTraceId();
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();

            // The permission check sits outside the try, so a denied request is logged once as
            // forbidden, and the 403 is not logged again as a failed deletion.
            if (RequestAppPermissions?.EliminarActo?.AccessFlag != true)
            {
                ActDeletionLogger.Warn(FormatDeletionLog(traceId, actID,
                    "Event=DeletionAccessDenied, Result=Forbidden."));
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            }

            try
            {
                ActDeletionLogger.Info(FormatDeletionLog(traceId, actID,
                    $"Event=DeletionRequestReceived, RequestedAtUtc={DateTime.UtcNow:O}."));

                // Reuses Get, which throws on a blank id; the catch below logs that as a failed
                // deletion and rethrows it.
                var act = this.Get(actID);
                if (act == null)
                {
                    stopwatch.Stop();
                    ActDeletionLogger.Warn(FormatDeletionLog(traceId, actID,
                        $"Event=DeletionActNotFound, Success=false, ElapsedMs={stopwatch.ElapsedMilliseconds}."));

                    // A missing act returns success=false with no message instead of throwing.
                    return new Resultado { success = false };
                }

                ActDeletionLogger.Info(FormatDeletionLog(traceId, act.ActID,
                    $"Event=DeletionActLoaded, ActTypeID={act.ActTypeID}, " +
                    $"ActTypeDesc={SanitizeLogValue(act.ActType?.ActTypeDesc, 200) ?? "unknown"}, " +
                    $"ActDateFrom={FormatLogDate(act.ActDateFrom)}, " +
                    $"CreationDT={FormatLogDate(act.CreationDT)}, " +
                    $"LastUpdateDT={FormatLogDate(act.LastUpdateDT)}."));

                using (var ctx = new DBContext(_dbConnectionFactory))
                {
                    var actService = new ActService(ctx, AppConfig.Instance.WebfeelSettings);
                    // Problems come from the constructor's shared services, while the deletion
                    // itself runs through an ActService on a fresh context. Delete is synchronous,
                    // so each async call is waited on with GetAwaiter().GetResult(), which
                    // rethrows the original exception rather than an AggregateException.
                    IEnumerable<Problem> problems = _problemService.GetByAct(act.ActID).GetAwaiter().GetResult();
                    IEnumerable<Medicament> medications = Enumerable.Empty<Medicament>();

                    // Usamos el servicio que ya inicializaste en el constructor
                    if (_medicamentServices != null)
                    {
                        // Esto trae AuthorizationID, SuggestDate, etc. del Manual
                        medications = _medicamentServices.GetByAct(act.ActID, Startup.webApiSettings.MedicamentIO_UseCollate)
                                                         .GetAwaiter().GetResult();
                    }
                    // Records whether the ManualFarmaceutico database was configured; without it,
                    // the medication list sent to DeleteAct is empty.
                    ActDeletionLogger.Info(FormatDeletionLog(traceId, act.ActID,
                        $"Event=DeletionDependenciesLoaded, ActTypeID={act.ActTypeID}, " +
                        $"ActTypeDesc={SanitizeLogValue(act.ActType?.ActTypeDesc, 200) ?? "unknown"}, " +
                        $"ManualFarmConfigured={_medicamentServices != null}."));

                    // Ejecutar el método nuevo de borrado (Resiliencia Dual incluida)
                    bool result = actService.DeleteAct(act.ActID, act.ActTypeID, problems, medications,
                                                       LoggedUserAlias, traceId, act.ActType?.ActTypeDesc,
                                                       LoggedPersonRoleIDs).GetAwaiter().GetResult();

                    // The stopwatch started before the permission check, so ElapsedMs covers the
                    // check, the loading and the deletion.
                    stopwatch.Stop();
                    string completionMessage =
                        $"Event=DeletionRequestCompleted, ActTypeID={act.ActTypeID}, " +
                        $"ActTypeDesc={SanitizeLogValue(act.ActType?.ActTypeDesc, 200) ?? "unknown"}, " +
                        $"Success={result}, CompletedAtUtc={DateTime.UtcNow:O}, " +
                        $"ElapsedMs={stopwatch.ElapsedMilliseconds}.";

                    // The same completion text is logged at Info on success and at Error on
                    // failure, so both can be found by one event name.
                    if (result)
                    {
                        ActDeletionLogger.Info(FormatDeletionLog(traceId, act.ActID, completionMessage));
                    }
                    else
                    {
                        ActDeletionLogger.Error(FormatDeletionLog(traceId, act.ActID, completionMessage));
                    }

                    // mensaje is only "Ok" or "Error"; details of a failed deletion are in the
                    // log, not in the response.
                    return new Resultado { success = result, mensaje = result ? "Ok" : "Error" };
                }
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                ActDeletionLogger.Error(FormatDeletionLog(traceId, actID,
                    $"Event=DeletionRequestFailed, Success=false, FailedAtUtc={DateTime.UtcNow:O}, " +
                    $"ElapsedMs={stopwatch.ElapsedMilliseconds}."), ex);
                // throw; keeps the original stack trace after logging, so the caller still sees
                // the exception.
                throw;
            }
        }

        /// <summary>
        /// Uses the first non-blank X-Correlation-ID value, cleaned and cut to 100 characters.
        /// Without one, it makes a new Guid in "N" format: 32 hex digits with no hyphens.
        /// </summary>
        private string GetDeletionTraceId()
        {
            IEnumerable<string> headerValues;
            if (Request?.Headers != null && Request.Headers.TryGetValues(CorrelationHeader, out headerValues))
            {
                string trustedHeaderValue = SanitizeLogValue(
                    headerValues.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)), 100);
                if (!string.IsNullOrWhiteSpace(trustedHeaderValue))
                    return trustedHeaderValue;
            }

            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Every deletion line starts with the same key=value prefix. Null or blank values print as
        /// "unknown", or as "null" for the act id, so the prefix keeps its shape.
        /// </summary>
        private string FormatDeletionLog(string traceId, string actID, string message)
        {
            return $"TraceId={SanitizeLogValue(traceId, 100) ?? "unknown"}, " +
                   $"User={SanitizeLogValue(LoggedUserAlias, 100) ?? "unknown"}, " +
                   $"UserRoleIDs={FormatRoleIDs(LoggedPersonRoleIDs)}, " +
                   $"ActID={SanitizeLogValue(actID, 100) ?? "null"}. {message}";
        }

        /// <summary>
        /// Role ids are sorted so the same set always prints the same way: {7, 3} gives "[3,7]",
        /// and a null set gives "[]".
        /// </summary>
        private static string FormatRoleIDs(IEnumerable<int> roleIDs)
        {
            return $"[{string.Join(",", (roleIDs ?? Enumerable.Empty<int>()).OrderBy(roleID => roleID))}]";
        }

        /// <summary>
        /// Dates use the round-trip "O" format, which keeps fractional seconds and any time-zone
        /// information the value carries; a missing date prints "null".
        /// </summary>
        private static string FormatLogDate(DateTime? value)
        {
            if (!value.HasValue)
                return "null";

            return value.Value.ToString("O");
        }

        /// <summary>
        /// Null or whitespace input returns null, so callers can supply their own placeholder with
        /// ??. Line breaks and tabs become spaces so one value cannot split a log line; the result
        /// is then trimmed and cut. For example, "abc\ndef" with a limit of 5 becomes "abc def",
        /// then "abc d".
        /// </summary>
        private static string SanitizeLogValue(string value, int maximumLength)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            string sanitized = value.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Trim();
            return sanitized.Length <= maximumLength ? sanitized : sanitized.Substring(0, maximumLength);
        }
    }
}
