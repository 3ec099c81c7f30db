/*
 * Imports a patient's imaging studies and runs the trust-network invitation flow over one shared
 * database connection. FetchImages asks the server under HLSERVER:URI for derivations, stores each
 * study as an act of type 106374 keyed by the StudyId in its XML, and upserts doctor-patient
 * EntityRelation rows. RefreshTokenAsync and QueryDataSecure later fetch access tokens from the
 * same server. HabilitarRedConfianza stores only the SHA-256 hash of a random token and sends the
 * plain token by WhatsApp. ResponderInvitacionRedConfianza hashes that token again, locks the
 * invitation row inside a transaction and records the answer. Every command uses
 * _dbContext.Connection, opened on demand.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;
using System.Xml.XPath;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zenmevo.Webfeel;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Messaging;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.DTO;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Enums;
using Zenmevo.PrestadoresAPI.Controllers.Acts;

namespace Zenmevo.PrestadoresAPI.Services
{
    /// <summary>
    /// Each instance works on the DBContext passed in. Helper services such as UserServices and
    /// PrestadoresServices are created per call over that same context rather than held in fields.
    /// </summary>
    public class ImagesServices : IImagesTokenService
    {
        // Previene doble inserción si dos requests llegan al mismo tiempo
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _fetchLocks
            = new ConcurrentDictionary<string, SemaphoreSlim>();

        /// <summary>
        /// The one connection behind every query here. Methods open it when it is not already open
        /// and leave it open. In ResponderInvitacionRedConfianza the DBContext also holds the
        /// transaction that CommitRedConfianzaAsync and MarcarInvitacionRespondidaAsync attach
        /// their commands to.
        /// </summary>
        private DBContext _dbContext;
        /// <summary>
        /// Built over the same DBContext in the constructor, so the functional audit rows it writes
        /// go through the same connection as the rest of this class.
        /// </summary>
        private readonly AuditoriaRedConfianzaFuncionalService _auditoriaRedConfianzaFuncional;
        private readonly string hlServerUri;
        /// <summary>
        /// Static, so every instance reuses one client. The 120-second timeout applies to each call
        /// to the imaging server, and a call that exceeds it surfaces as an exception from
        /// SendAsync or PostAsync. Authentication headers are set on each request, not on this
        /// shared client.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(120)
        };

        /// <summary>
        /// Estado values stored in RedConfianzaInvitaciones. The SQL in CrearInvitacionAsync,
        /// InvalidarInvitacionPorHashAsync and IncrementarIntentosFallidosAsync writes the literals
        /// 'Pendiente' and 'Invalidada' directly, so those texts must stay equal to these
        /// constants.
        /// </summary>
        private const string EstadoPendiente = "Pendiente";
        private const string EstadoAceptada = "Aceptada";
        private const string EstadoRechazada = "Rechazada";
        private const string EstadoInvalidada = "Invalidada";
        /// <summary>
        /// This class never writes Vencida or YaRespondida to the table; they are derived when
        /// reporting. Vencida stands for a Pendiente row whose expiry has passed, and YaRespondida
        /// for an Aceptada or Rechazada row.
        /// </summary>
        private const string EstadoVencida = "Vencida";
        private const string EstadoYaRespondida = "YaRespondida";
        private const int IntentosFallidosMaximo = 5;
        private const int VigenciaHorasDefault = 1;
        private const int VigenciaHorasMaximo = 720;
        private const int VigenciaRedMesesDefault = 1200;
        private const int VigenciaRedMesesMaximo = 2000;

        // Auxiliar privado — no se expone
        private sealed class HlStudy
        {
            /// <summary>
            /// Study fields are read either by position from a row array or by name from a turno
            /// object, as MapStudies and MapStudiesFlexible do. Any field may be null when the
            /// source lacks it.
            /// </summary>
            public string Accession { get; }
            public string Number { get; }
            public string StudyId { get; }
            public string Modality { get; }
            public string StudyDate { get; }
            public string Description { get; }

            public HlStudy(string accession, string number, string studyId,
                           string modality, string studyDate, string description)
            {
                Accession = accession;
                Number = number;
                StudyId = studyId;
                Modality = modality;
                StudyDate = studyDate;
                Description = description;
            }
        }

        // Auxiliar privado — solo para pasar campos a BuildImageActXml
        private sealed class ImageActFields
        {
            /// <summary>
            /// Values are copied one to one into the ACT elements of the same name. FetchImages
            /// passes empty Token, TokenDate and ExpirationDate, and RefreshTokenAsync fills those
            /// three elements in the stored XML afterwards.
            /// </summary>
            public string Professional { get; }
            public string Desc { get; }
            public string ReadableDate { get; }
            public string TokenDate { get; }
            public string StudyId { get; }
            public string Token { get; }
            public string ExpirationDate { get; }
            public bool Inhibido { get; }

            public ImageActFields(string professional, string desc, string readableDate,
                                  string tokenDate, string studyId, string token,
                                  string expirationDate, bool inhibido)
            {
                Professional = professional;
                Desc = desc;
                ReadableDate = readableDate;
                TokenDate = tokenDate;
                StudyId = studyId;
                Token = token;
                ExpirationDate = expirationDate;
                Inhibido = inhibido;
            }
        }

        // Auxiliar privado — fila de estudio obtenida de los turnos
        private sealed class StudyRow
        {
            /// <summary>
            /// One study as extracted by MapTurnos. StudyId comes from numeroProtocolo,
            /// ReadableDate is day/month/year text when the source date parses, and Professional is
            /// the referring doctor's first and last name.
            /// </summary>
            public string StudyId { get; }
            public string ReadableDate { get; }
            public string Description { get; }
            public string Professional { get; }
            public bool Inhibido { get; }

            public StudyRow(string studyId, string readableDate, string description,
                            string professional, bool inhibido)
            {
                StudyId = studyId;
                ReadableDate = readableDate;
                Description = description;
                Professional = professional;
                Inhibido = inhibido;
            }
        }

        // Construye XML ACT usando XElement para escapar correctamente caracteres especiales
        private static XElement BuildImageActXml(ImageActFields f)
        {
            // Element names matter here. The SQL in ExistsImageActByStudyId, GetActIdByStudyId and
            // RefreshTokenAsync reads /ACT/StudyId, and RefreshTokenAsync replaces Token,
            // TokenDate and ExpirationDate by name. A null field becomes an empty element.
            // Inhibido uses bool.ToString, so it is written as True or False with a capital
            // letter, unlike the lowercase value in the Estudio XML of
            // InsertRelationMedicoEstudioPaciente.
            return new XElement("ACT",
                new XElement("Professional", f.Professional ?? string.Empty),
                new XElement("Desc", f.Desc ?? string.Empty),
                new XElement("ReadableDate", f.ReadableDate ?? string.Empty),
                new XElement("TokenDate", f.TokenDate ?? string.Empty),
                new XElement("StudyId", f.StudyId ?? string.Empty),
                new XElement("Token", f.Token ?? string.Empty),
                new XElement("ExpirationDate", f.ExpirationDate ?? string.Empty),
                new XElement("Inhibido", f.Inhibido.ToString())
            );
        }

        // Extrae campos de un array posicional por índice fijo
        private static IEnumerable<HlStudy> MapStudies(JArray rows)
        {
            // Only elements that are themselves arrays are mapped; OfType skips the others.
            // Positions 0 to 5 give accession, number, study id, modality, date and description. A
            // short row leaves the missing fields null: a row of three items yields null modality,
            // date and description.
            foreach (JArray row in rows.OfType<JArray>())
            {
                yield return new HlStudy(
                    accession: row.ElementAtOrDefault(0)?.ToString(),
                    number: row.ElementAtOrDefault(1)?.ToString(),
                    studyId: row.ElementAtOrDefault(2)?.ToString(),
                    modality: row.ElementAtOrDefault(3)?.ToString(),
                    studyDate: row.ElementAtOrDefault(4)?.ToString(),
                    description: row.ElementAtOrDefault(5)?.ToString()
                );
            }
        }

        /// <summary>
        /// Tag identifiers sent in the Tag field of the queryDataSecure request body, each paired
        /// with a Value and VR 0.
        /// </summary>
        private static class ImagesTags
        {
            public const string PatientID = "00100020";
            public const string AccessionNumber = "00080050";
            public const string StudyInstanceUID = "0020000D";
            public const string ModalitiesInStudy = "00080061";
            public const string StudyDate = "00080020";
            public const string StudyDescription = "00081030";
        }
        /// <summary>
        /// Only the PatientID entry carries a value (the given dni); the other five tags are sent
        /// with a null Value. QueryDataSecure builds a similar list inline, with an accession
        /// prefix and without StudyInstanceUID.
        /// </summary>
        private static IEnumerable<object> BuildTagsList(string? dni)
        {
            return new object[]
            {
                new { Value = dni,  VR = 0, Tag = ImagesTags.PatientID },
                new { Value = (string?)null, VR = 0, Tag = ImagesTags.AccessionNumber },
                new { Value = (string?)null, VR = 0, Tag = ImagesTags.StudyInstanceUID },
                new { Value = (string?)null, VR = 0, Tag = ImagesTags.ModalitiesInStudy },
                new { Value = (string?)null, VR = 0, Tag = ImagesTags.StudyDate },
                new { Value = (string?)null, VR = 0, Tag = ImagesTags.StudyDescription }
            };
        }

        /// <summary>
        /// The constructor only reads configuration and wires up the audit service. It opens no
        /// connection and makes no HTTP call.
        /// </summary>
        public ImagesServices(DBContext dBContext)
        {
            hlServerUri = ConfigurationManager.AppSettings["HLSERVER:URI"];
            _dbContext = dBContext;
            _auditoriaRedConfianzaFuncional = new AuditoriaRedConfianzaFuncionalService(dBContext);
        }

        /// <summary>
        /// Returns true when any act of type 106374 has this StudyId in its XML, whatever patient
        /// or participations it has. A blank id returns false without running a query. WITH
        /// (NOLOCK) means the read can see rows that other sessions have not yet committed.
        /// </summary>
        private async Task<bool> ExistsImageActByStudyId(string studyId)
        {
            if (string.IsNullOrWhiteSpace(studyId))
                return false;

            using (var cmd = _dbContext.Connection.CreateCommand())
            {
                cmd.CommandText = @"
                    SELECT TOP 1 1
                    FROM Act WITH (NOLOCK)
                    WHERE ActTypeID = 106374
                      AND XMLData.value('(/ACT/StudyId/text())[1]', 'nvarchar(200)') = @studyId;
                ";
                var p = cmd.CreateParameter();
                p.ParameterName = "@studyId";
                p.Value = studyId;
                cmd.Parameters.Add(p);

                // Opened lazily because the connection is shared and may already be open from an
                // earlier call.
                if (_dbContext.Connection.State != ConnectionState.Open)
                    _dbContext.Connection.Open();

                // ExecuteScalarAsync yields null when no row matches, so a non-null result means
                // the act exists.
                return await cmd.ExecuteScalarAsync().ConfigureAwait(false) != null;
            }
        }

        /// <summary>
        /// Works like ExistsImageActByStudyId but returns the ActID, and it skips acts that appear
        /// as RelatedActID in an ActRelation of RelationTypeID 2. Returns null for a blank id, when
        /// no row matches, or when the value does not parse as a GUID.
        /// </summary>
        private async Task<Guid?> GetActIdByStudyId(string studyId)
        {
            if (string.IsNullOrWhiteSpace(studyId))
                return null;

            using (var cmd = _dbContext.Connection.CreateCommand())
            {
                cmd.CommandText = @"
                    SELECT TOP 1 ActID
                    FROM Act WITH (NOLOCK)
                    WHERE ActTypeID = 106374
                      AND ActID NOT IN (SELECT RelatedActID FROM ActRelation WHERE RelationTypeID = 2)
                      AND XMLData.value('(/ACT/StudyId/text())[1]', 'nvarchar(200)') = @studyId;
                ";
                var p = cmd.CreateParameter();
                p.ParameterName = "@studyId";
                p.Value = studyId;
                cmd.Parameters.Add(p);

                if (_dbContext.Connection.State != ConnectionState.Open)
                    _dbContext.Connection.Open();

                var scalar = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                if (scalar == null)
                    return null;

                // Parsing the scalar's text works whether the column comes back as a GUID or as a
                // string.
                return Guid.TryParse(scalar.ToString(), out var actId) ? actId : (Guid?)null;
            }
        }

        /// <summary>
        /// Makes the act for this study carry a participation of type 998 for the given doctor. If
        /// a type-998 row already exists, its EntRoleID is overwritten; otherwise one is inserted.
        /// When GetActIdByStudyId finds no eligible act, nothing happens. In FetchImages this runs
        /// under the per-patient semaphore, after the act has been refreshed.
        /// </summary>
        private async Task EnsureParticipationMedico(string studyId, int entRoleMedico)
        {
            var actId = await GetActIdByStudyId(studyId).ConfigureAwait(false);
            if (!actId.HasValue)
                return;

            string actIdStr = actId.ToString();

            if (_dbContext.Connection.State != ConnectionState.Open)
                _dbContext.Connection.Open();

            using (var checkCmd = _dbContext.Connection.CreateCommand())
            {
                checkCmd.CommandText = @"
                    SELECT TOP 1 1
                    FROM Participation
                    WHERE ActID = @actId
                        AND ParticipationType = 998
                ";
                checkCmd.Parameters.Add(new SqlParameter("@actId", SqlDbType.VarChar, 50) { Value = actIdStr });

                // The update touches every type-998 row of the act, so if several exist they all
                // end up pointing at entRoleMedico. The return then skips the insert below.
                if (await checkCmd.ExecuteScalarAsync().ConfigureAwait(false) != null)
                {
                    using (var updCmd = _dbContext.Connection.CreateCommand())
                    {
                        updCmd.CommandText = @"
                    UPDATE Participation
                    SET EntRoleID = @entRoleMedico
                    WHERE ActID = @actId
                      AND ParticipationType = 998
                ";
                        updCmd.Parameters.Add(new SqlParameter("@actId", SqlDbType.VarChar, 50) { Value = actIdStr });
                        updCmd.Parameters.Add(new SqlParameter("@entRoleMedico", SqlDbType.Int) { Value = entRoleMedico });
                        await updCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                        return;
                    }
                }

                // Reached only when no type-998 participation exists for the act.
                using (var insCmd = _dbContext.Connection.CreateCommand())
                {
                    insCmd.CommandText = @"
                    INSERT INTO Participation (ActID, EntRoleID, ParticipationType)
                    VALUES (@actId, @entRoleMedico, 998);
                ";
                    insCmd.Parameters.Add(new SqlParameter("@actId", SqlDbType.VarChar, 50) { Value = actIdStr });
                    insCmd.Parameters.Add(new SqlParameter("@entRoleMedico", SqlDbType.Int) { Value = entRoleMedico });
                    await insCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Pipeline for one patient and one doctor. It resolves the patient's EGESID and the
        /// doctor's licences, queries the derivations endpoint and maps each turno to a study. It
        /// then upserts the consent-flag relation, inserts a new act or refreshes the existing one
        /// for every study, and finally upserts one doctor-patient relation per study. Returns only
        /// the ids of newly inserted acts; studies that already existed are refreshed but not
        /// listed. This method opens no transaction, so a failure part-way leaves earlier writes in
        /// place.
        /// </summary>
        public async Task<List<Guid>> FetchImages(int entRoleID, int profesional)
        {
            // ── Bloqueo por entRoleID ────────────────────────────────────────────
            // Garantiza que si dos requests llegan al mismo tiempo, el segundo espera
            // a que el primero termine su INSERT antes de consultar ExistsImageActByStudyId.
            // Así el segundo siempre ve el registro nuevo y hace UPDATE en vez de INSERT.
            // Sin esto existe esta condiciones de carrera:
            //   Request A: ExistsImageActByStudyId -> no existe -> INSERT
            //   Request B: ExistsImageActByStudyId -> no existe -> INSERT (duplicado)
            string lockKey = $"FetchImages:{entRoleID}";
            // GetOrAdd may build a semaphore that loses the race and is discarded. Every caller
            // still receives the one stored for the key, so all waiters share it.
            var semaphore = _fetchLocks.GetOrAdd(lockKey, _ => new SemaphoreSlim(1, 1));
            await semaphore.WaitAsync();
            try
            {
                // Collects ActIDs for inserts only. An empty list can mean either that no studies
                // came back or that all of them were already known.
                List<Guid> act = new List<Guid>();
                PrestadoresServices prService = new PrestadoresServices(_dbContext);
                UserServices seguridadService = new UserServices(_dbContext);
                // A null EGESID throws here. An empty or blank one passes and is rejected by the
                // check further down.
                var egesId = seguridadService.GetEgesIDByEntRoleId(entRoleID) ?? throw new Exception("Paciente no encontrado para ese EntRoleID.");
                var matricula = prService.GetMatriculasByEntRoleId(profesional);
                // Only a null list throws. An empty list carries on with both licence numbers and
                // derivanteId as null, and these are sent as JSON nulls.
                if (matricula == null)
                    throw new Exception("No se han encontrado matrículas registradas para el médico.");

                // Takes the first licence whose TipoMatricula equals Nacional, ignoring case; the
                // same rule with Provincial follows. A doctor with only one licence type gets null
                // for the other.
                var matriculaNacional = matricula.FirstOrDefault(m => string.Equals(m.TipoMatricula, "Nacional", StringComparison.OrdinalIgnoreCase))?.Matricula;

                var matriculaProvincial = matricula.FirstOrDefault(m => string.Equals(m.TipoMatricula, "Provincial", StringComparison.OrdinalIgnoreCase))?.Matricula;

                if (string.IsNullOrWhiteSpace(egesId))
                    throw new Exception("El paciente no posee EGESID registrado.");

                // The endpoint URL is built by plain concatenation, so this value must end with a
                // slash for the path obtenerDerivacionesEnfoke to be appended correctly.
                var baseUri = ConfigurationManager.AppSettings["HLSERVER:URI"];
                if (string.IsNullOrWhiteSpace(baseUri))
                    throw new Exception("HLSERVER:URI no configurado.");

                // These DM credentials are separate from HLSERVER:USERNAME and HLSERVER:PASSWORD,
                // which GetTokenAsync uses.
                var userName = ConfigurationManager.AppSettings["HLSERVER:USERDM"];
                if (string.IsNullOrWhiteSpace(userName))
                    throw new Exception("HLSERVER:USERDM no configurado.");

                var passWord = ConfigurationManager.AppSettings["HLSERVER:PASSDM"];
                if (string.IsNullOrWhiteSpace(passWord))
                    throw new Exception("HLSERVER:PASSDM no configurado.");

                // Taken from the first licence in the list, whatever its type.
                var derivanteId = matricula.FirstOrDefault()?.DerivanteId;

                var allStudies = new List<StudyRow>();

                // Fechas por defecto
                DateTime endDate = DateTime.Today;
                // The window starts at the later of two points: five calendar years ago and
                // exactly 1825 days ago. In the usual case five calendar years span 1826 or 1827
                // days. The 1825-day bound is then the later one, making the window exactly 1825
                // days long, within the limit checked below.
                DateTime startDate = DateTime.Today.AddYears(-5);
                var rangeStart = endDate.AddDays(-1825);
                if (rangeStart < startDate) rangeStart = startDate;
                var daysDiff = (endDate - rangeStart).TotalDays;
                if (daysDiff > 1825)
                    throw new InvalidOperationException("El rango de fechas excede los 1825 días permitidos.");

                // BASIC auth con DM user
                var authHeader = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{userName}:{passWord}"));
                // A new HttpRequestMessage is needed per call because a request instance cannot be
                // sent twice. The Basic header, built from the DM user and password, travels only
                // on this request.
                var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUri}obtenerDerivacionesEnfoke");
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", authHeader);



                // Asks for page 0 with 50 rows only, so derivations beyond what that page returns
                // are not processed. NullValueHandling.Include keeps missing licences and
                // derivante_id as explicit JSON nulls instead of dropping the properties. Dates
                // are formatted as year-month-day with the invariant culture.
                var bodyObTurn = JsonConvert.SerializeObject(new
                {
                    startDate = rangeStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    endDate = endDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    docMatNac = string.IsNullOrWhiteSpace(matriculaNacional) ? null : matriculaNacional,
                    docMatProv = string.IsNullOrWhiteSpace(matriculaProvincial) ? null : matriculaProvincial,
                    pacEgeId = egesId,
                    derivante_id = derivanteId,
                    rows = 50,
                    page = 0
                }, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Include });

                request.Content = new StringContent(bodyObTurn, Encoding.UTF8, "application/json");
                var response = await _http.SendAsync(request).ConfigureAwait(false);
                // Throws HttpRequestException on a non-success status. The finally block below
                // still releases the semaphore.
                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // MapTurnos is lazy, so the JSON is parsed and mapped during ToList, and malformed
                // JSON throws here. Rows whose protocol number yields an empty StudyId, such as a
                // two-character protocol, are dropped before anything is stored.
                var estudios = MapTurnos(json)
                    .Where(s => !string.IsNullOrWhiteSpace(s.StudyId))
                    .ToList();
                // allStudies holds every study of this response, new or already stored, and is the
                // list used for both the act loop and the per-study relations.
                allStudies.AddRange(estudios);

                // Detecta si el paciente autoriza informe electrónico
                var infElectronico = json.IndexOf("\"pac_autoriza_inf_electronico\":true", StringComparison.OrdinalIgnoreCase) >= 0;

                // infElectronico comes from a raw text search of the whole response. It is true if
                // any turno contains the exact text "pac_autoriza_inf_electronico":true, ignoring
                // case; a space after the colon would not match. The consent-flag relation is
                // written before any act, so a failure here stops the run with no act written.
                await InsertRelationMedicoPaciente(entRoleID, profesional, infElectronico).ConfigureAwait(false);

                var actService = new ActService(_dbContext, AppConfig.Instance.WebfeelSettings);
                // One timestamp serves the whole batch, so every act inserted in this call gets
                // the same DateFrom.
                var now = DateTime.Now;

                // Studies are handled one after another. A failing insert or refresh stops the
                // loop, and the studies handled before it stay stored.
                foreach (var s in allStudies)
                {
                    // Token fields start empty. RefreshTokenAsync writes them later for a single
                    // study.
                    var actXml = BuildImageActXml(new ImageActFields(
                        professional: s.Professional,
                        desc: s.Description ?? "",
                        readableDate: s.ReadableDate ?? "",
                        tokenDate: string.Empty,
                        studyId: s.StudyId,
                        token: string.Empty,
                        expirationDate: string.Empty,
                        inhibido: s.Inhibido
                    ));

                    // A fresh ActID is generated for every study but is used only on the insert
                    // path; when the study already exists, only XMLData is passed on. The
                    // participations link the patient as Paciente and the doctor as
                    // EmisorConsulta.
                    var newAct = new NewActDTO
                    {
                        ActID = Guid.NewGuid(),
                        ActMood = ActMoodType.EventOccurrence,
                        ActTypeID = 106374,
                        DateFrom = now,
                        XMLData = actXml.ToString(),
                        Participations = new[]
                        {
                            new ParticipationDTO { EntRoleID = entRoleID,   ParticipationType = (int)ParticipacionTipo.Paciente },
                            new ParticipationDTO { EntRoleID = profesional, ParticipationType = (int)ParticipacionTipo.EmisorConsulta }
                        }
                    };

                    // Existence is checked by StudyId alone. Under the semaphore, a study stored
                    // by an earlier call for this patient is refreshed and has its type-998
                    // participation set to this doctor, instead of getting a second act.
                    if (await ExistsImageActByStudyId(s.StudyId).ConfigureAwait(false))
                    {
                        await actService.RefreshActDTOAsync(s.StudyId, newAct.XMLData).ConfigureAwait(false);
                        await EnsureParticipationMedico(s.StudyId, profesional).ConfigureAwait(false);
                    }
                    else
                    {
                        await actService.InsertDTOAsync(newAct).ConfigureAwait(false);
                        act.Add(newAct.ActID.Value);
                    }
                }
                // Runs once after all acts, with one relation upsert per study, in order, over the
                // same list already filtered for blank ids.
                await EnsureRelacionMedicoEstudioPaciente(entRoleID, profesional, allStudies).ConfigureAwait(false);
                return act;
            }
            finally
            {
                // Released in finally so that a thrown exception does not leave later calls for
                // this patient waiting forever.
                semaphore.Release();
            }
        }
        /// <summary>
        /// Awaits each upsert in turn and skips blank StudyIds.
        /// </summary>
        private async Task EnsureRelacionMedicoEstudioPaciente(
    int entRolePaciente, int entRoleMedico, List<StudyRow> studies)
        {
            foreach (var s in studies)
            {
                if (string.IsNullOrWhiteSpace(s.StudyId)) continue;
                await InsertRelationMedicoEstudioPaciente(entRolePaciente, entRoleMedico, s.StudyId, s.Inhibido)
                    .ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Upserts the doctor-to-patient EntityRelation for one study, identified by the StudyId
        /// inside its Estudio XML. Entity ids are resolved again on every call, so a batch of N
        /// studies makes 2N lookups. A missing entity throws before any SQL runs.
        /// </summary>
        private async Task InsertRelationMedicoEstudioPaciente(
    int entRolePaciente, int entRoleMedico, string studyId, bool inhibido)
        {
            UserServices userServices = new UserServices(_dbContext);
            string? entityPaciente = userServices.GetEntityIDByEntRoleID(entRolePaciente);
            string? entityMedico = userServices.GetEntityIDByEntRoleID(entRoleMedico);

            if (string.IsNullOrWhiteSpace(entityPaciente) || string.IsNullOrWhiteSpace(entityMedico))
                throw new Exception("No se pudo obtener EntityID del médico o paciente.");

            // Inhibido is lowercased, giving true or false; the StudyId is inserted as it is.
            var xml = $"<Estudio><StudyId>{studyId}</StudyId><Inhibido>{inhibido.ToString().ToLower()}</Inhibido></Estudio>";

            if (_dbContext.Connection.State != ConnectionState.Open)
                _dbContext.Connection.Open();

            using (var checkCmd = _dbContext.Connection.CreateCommand())
            {
                // The relation's data is converted to text and then to XML before /Estudio/StudyId
                // is read. The UPDATE below repeats the same expression, so it changes exactly the
                // rows this check found. Relations written by InsertRelationMedicoPaciente share
                // RelationType medico_paciente but have an InfElectronico root with no StudyId, so
                // they cannot match here.
                checkCmd.CommandText = @"
                    SELECT TOP 1 1
                    FROM EntityRelation
                    WHERE EntityID = @entityMedico
                      AND RolID = 403
                      AND EntityRelatedID = @entityPaciente
                      AND RolRelatedID = 10
                      AND RelationType = 'medico_paciente'
                      AND CAST(CAST(XMLData AS NVARCHAR(MAX)) AS XML).value('(/Estudio/StudyId/text())[1]', 'nvarchar(200)') = @studyId
                ";
                checkCmd.Parameters.Add(new SqlParameter("@entityMedico", SqlDbType.NVarChar) { Value = entityMedico });
                checkCmd.Parameters.Add(new SqlParameter("@entityPaciente", SqlDbType.NVarChar) { Value = entityPaciente });
                checkCmd.Parameters.Add(new SqlParameter("@studyId", SqlDbType.NVarChar) { Value = studyId });

                var exists = await checkCmd.ExecuteScalarAsync().ConfigureAwait(false) != null;

                if (exists)
                {
                    // Both XMLData and XMLDataNew receive the same XML, and the return skips the
                    // insert.
                    using var cmd = _dbContext.Connection.CreateCommand();
                    cmd.CommandText = @"
                            UPDATE EntityRelation
                            SET XMLData = @xml, XMLDataNew = @xml
                            WHERE EntityID = @entityMedico
                              AND RolID = 403
                              AND EntityRelatedID = @entityPaciente
                              AND RolRelatedID = 10
                              AND RelationType = 'medico_paciente'
                              AND CAST(CAST(XMLData AS NVARCHAR(MAX)) AS XML).value('(/Estudio/StudyId/text())[1]', 'nvarchar(200)') = @studyId;
                        ";
                    cmd.Parameters.AddWithValue("@entityMedico", entityMedico);
                    cmd.Parameters.AddWithValue("@entityPaciente", entityPaciente);
                    cmd.Parameters.AddWithValue("@studyId", studyId);
                    cmd.Parameters.AddWithValue("@xml", xml);

                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                    return;
                }
            }

            // Reached when no relation exists yet for this doctor, patient and study.
            await InsertEntityRelation(entityMedico, entityPaciente, xml, "medico_paciente").ConfigureAwait(false);
        }
        /// <summary>
        /// Tries each name in order and returns the value of the first property whose name matches,
        /// ignoring case. Once an earlier name is present, later names are not tried. Returns null
        /// when none of the names exists.
        /// </summary>
        private static string? JGet(JObject o, params string[] names)
        {
            foreach (var n in names)
            {
                var pp = o.Properties().FirstOrDefault(p => p.Name.Equals(n, StringComparison.OrdinalIgnoreCase));
                if (pp != null) return pp.Value?.ToString();
            }
            return null;
        }
        // Mapper que acepta arrays posicionales o el formato con turnos
        private static IEnumerable<HlStudy> MapStudiesFlexible(string responseJson)
        {
            var root = Newtonsoft.Json.Linq.JToken.Parse(responseJson);

            if (root is Newtonsoft.Json.Linq.JArray all && all.FirstOrDefault() is JArray) // array-of-arrays posicional
            {
                foreach (Newtonsoft.Json.Linq.JArray row in all)
                {
                    yield return new HlStudy(
                        accession: row.ElementAtOrDefault(0)?.ToString(),
                        number: row.ElementAtOrDefault(1)?.ToString(),
                        studyId: row.ElementAtOrDefault(2)?.ToString(),
                        modality: row.ElementAtOrDefault(3)?.ToString(),
                        studyDate: row.ElementAtOrDefault(4)?.ToString(),
                        description: row.ElementAtOrDefault(5)?.ToString()
                    );
                }
                // Stops here so the positional rows are not also run through the object branch.
                yield break;
            }

            if (root is JObject obj &&
                obj["result"] is JArray results)
            {
                foreach (JObject r in results.OfType<JObject>())
                {
                    // Both spellings are accepted; result entries that have neither array are
                    // skipped.
                    var turnos = (r["turnos"] as JArray) ?? (r["Turnos"] as JArray);
                    if (turnos == null) continue;

                    foreach (JObject t in turnos.OfType<JObject>())
                    {
                        yield return new HlStudy(
                            accession: JGet(t, "accession", "accessionNumber", "protocolo", "numeroProtocolo"),
                            number: JGet(t, "number", "numero", "nro", "nroProtocolo"),
                            studyId: JGet(t, "studyId", "studyInstanceUID", "uid", "StudyInstanceUID"),
                            modality: JGet(t, "modality", "modalidad", "tipo", "tipoEstudio"),
                            studyDate: JGet(t, "studyDate", "fecha", "fechaEstudio", "fechaTurno"),
                            description: JGet(t, "description", "studyDescription", "descripcion", "desc")
                        );
                    }
                }
            }
        }


        /// <summary>
        /// Removes every dash, then the first two characters. Example: AB-1234-5 becomes AB12345
        /// and then 12345. A one-character value such as 7 is returned unchanged, and a
        /// two-character value becomes empty, which FetchImages later filters out. Blank input
        /// returns null.
        /// </summary>
        private static string? ExtractStudyIdFromProtocol(string? numeroProtocolo)
        {
            if (string.IsNullOrWhiteSpace(numeroProtocolo))
                return null;

            var noDash = numeroProtocolo.Replace("-", "");
            noDash = noDash.Length >= 2
                ? noDash.Substring(2, noDash.Length - 2)   // sacar 2 primeros caracteres
                : noDash;
            return noDash ?? "";
        }
        /// <summary>
        /// Parses with the invariant culture, treating a value without a time zone as local, and
        /// rewrites it as day/month/year with a two-digit day and month. Text that does not parse
        /// is returned unchanged, and blank input gives null.
        /// </summary>
        private static string? ToReadableDate(string? isoOrAny)
        {
            if (string.IsNullOrWhiteSpace(isoOrAny)) return null;
            if (DateTime.TryParse(isoOrAny, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dt))
                return dt.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            return isoOrAny;
        }
        /// <summary>
        /// Reads only the shape result[].turnos[], with lowercase property names. A root that is
        /// not an object, or that lacks a result array, yields nothing, and non-object entries are
        /// skipped. As an iterator, it parses nothing until it is enumerated.
        /// </summary>
        private static IEnumerable<StudyRow> MapTurnos(string responseJson)
        {
            var root = JToken.Parse(responseJson);
            if (root is not JObject obj ||
                obj["result"] is not JArray results)
                yield break;

            foreach (JObject r in results.OfType<JObject>())
            {
                var turnos = r["turnos"] as JArray;
                if (turnos == null) continue;

                foreach (JObject t in turnos.OfType<JObject>())
                {
                    // Value<string> returns null when the property is missing, and
                    // ExtractStudyIdFromProtocol turns that into a null StudyId.
                    var numeroProtocolo = t.Value<string>("numeroProtocolo");
                    var studyId = ExtractStudyIdFromProtocol(numeroProtocolo);

                    var readableDate = ToReadableDate(t.Value<string>("fechaEstudio"));

                    // Description comes from servicio.descripcion and falls back to empty text
                    // when either level is missing.
                    var servicio = t["servicio"] as JObject;
                    var description = servicio?.Value<string>("descripcion") ?? "";

                    // Derivador: derivante.nombre + derivante.apellido
                    var derivante = t["derivante"] as JObject;
                    var nombreMedico = (derivante?.Value<string>("nombre") ?? "").Trim();
                    var apellidoMedico = (derivante?.Value<string>("apellido") ?? "").Trim();
                    // Joining and then trimming avoids stray spaces. A first name alone gives just
                    // that name, and neither part gives empty text.
                    var professional = $"{nombreMedico} {apellidoMedico}".Trim();

                    // A missing or null inhibido counts as false.
                    var inhibido = t?.Value<bool?>("inhibido") ?? false;

                    yield return new StudyRow(studyId, readableDate, description, professional, inhibido);
                }
            }
        }

        /// <summary>
        /// Gets a fresh token for one study and stores it in that study's act. The DNI is only
        /// checked here; GetTokenAsync reads and normalizes it again. The special study id true
        /// asks for a token covering all studies and is returned with the current time, without
        /// touching the database. Otherwise, the newest act of type 106374 that has the given
        /// StudyId and any participation by entRoleID gets its Token, TokenDate and ExpirationDate
        /// rewritten.
        /// </summary>
        public async Task<(string token, DateTime fechaGeneracion)> RefreshTokenAsync(int entRoleID, string studyId)
        {
            if (string.IsNullOrWhiteSpace(studyId))
                throw new ArgumentException("StudyId requerido", nameof(studyId));

            var dni = new UserServices(_dbContext).GetDNIByEntRoleId(entRoleID);
            if (string.IsNullOrWhiteSpace(dni))
                throw new Exception($"No se pudo obtener DNI para EntRoleID={entRoleID}");

            if (studyId == "true")
            {
                var (tokenTodos, _, _) = await GetTokenAsync(entRoleID, studyId).ConfigureAwait(false);
                return (tokenTodos, DateTime.Now);
            }

            // The token is requested before the act is looked up. When no act exists, the token is
            // obtained and then discarded by the exception below.
            var (token, generado, expira) = await GetTokenAsync(entRoleID, studyId).ConfigureAwait(false);

            Guid? actId = null;
            string actIdStr = null;
            string xmlActual = null;

            using (var cmd = _dbContext.Connection.CreateCommand())
            {
                // The join matches any participation type of entRoleID. When several acts qualify,
                // the one with the latest LastUpdateDT is taken.
                cmd.CommandText = @"
                SELECT TOP 1 a.ActID, CAST(a.XMLData AS nvarchar(max)) AS XMLData
                FROM Act a WITH (NOLOCK)
                JOIN Participation p WITH (NOLOCK) ON p.ActID = a.ActID
                WHERE a.ActTypeID = 106374
                    AND p.EntRoleID = @entRoleID
                    AND a.XMLData.value('(/ACT/StudyId/text())[1]', 'nvarchar(200)') = @studyId
                ORDER BY a.LastUpdateDT DESC";
                cmd.Parameters.Add(new SqlParameter("@entRoleID", SqlDbType.Int) { Value = entRoleID });
                cmd.Parameters.Add(new SqlParameter("@studyId", SqlDbType.NVarChar, 200) { Value = studyId });

                if (_dbContext.Connection.State != ConnectionState.Open)
                    await _dbContext.Connection.OpenAsync().ConfigureAwait(false);

                using (var reader = await cmd.ExecuteReaderAsync(CommandBehavior.SingleRow).ConfigureAwait(false))
                {
                    if (!await reader.ReadAsync().ConfigureAwait(false))
                        throw new Exception($"No se encontró ACT 106374 para EntRoleID={entRoleID} y StudyId={studyId} (sin filas)");

                    if (reader.IsDBNull(0))
                        throw new Exception("ActID vino NULL en la consulta de ACT 106374");

                    // ActID is read as text and must parse as a GUID. The same text is reused as
                    // the key of the UPDATE.
                    actIdStr = reader.GetString(0);
                    if (!Guid.TryParse(actIdStr, out var parsedActId))
                        throw new Exception("ActID '" + actIdStr + "' no es un GUID válido");

                    actId = parsedActId;
                    // A NULL XMLData is allowed and leads to a new, empty ACT element below.
                    xmlActual = reader.IsDBNull(1) ? null : reader.GetString(1);
                }
            }

            if (!actId.HasValue)
                throw new Exception($"No se encontró ACT 106374 para EntRoleID={entRoleID} y StudyId={studyId}");

            // SetElementValue adds each element when it is missing and replaces its value
            // otherwise, so every other element of the stored XML is kept. Both dates are written
            // as day/month/year.
            var actXml = string.IsNullOrWhiteSpace(xmlActual) ? new XElement("ACT") : XElement.Parse(xmlActual);
            actXml.SetElementValue("Token", token);
            actXml.SetElementValue("TokenDate", generado.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
            actXml.SetElementValue("ExpirationDate", expira.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
            // Stored without indentation.
            var xmlNuevo = actXml.ToString(SaveOptions.DisableFormatting);

            using (var cmd = _dbContext.Connection.CreateCommand())
            {
                cmd.CommandText = @"
                    UPDATE Act
                       SET XMLData = @xml,
                           LastUpdateDT = GETDATE()
                     WHERE ActID = @id";
                cmd.Parameters.Add(new SqlParameter("@xml", SqlDbType.NVarChar) { Value = xmlNuevo });
                cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.NVarChar, 50) { Value = actIdStr });

                if (_dbContext.Connection.State != ConnectionState.Open)
                    await _dbContext.Connection.OpenAsync().ConfigureAwait(false);

                var filas = await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                // Zero rows means the act was not updated, and the error stops the token from
                // being reported as stored.
                if (filas == 0)
                    throw new Exception("El UPDATE de ActID=" + actIdStr + " no afectó filas");
            }

            return (token, generado);
        }

        /// <summary>
        /// Turns the body returned by the token endpoint into a bare token. It trims the text,
        /// drops every backslash-quote pair, strips one pair of surrounding quotes and then tries
        /// to parse JSON. A JSON string returns its value, and an object returns token, Token,
        /// data.token or data.Token, whichever is found first. Text that is not JSON, or an object
        /// without those keys, is returned as cleaned. Examples: "abc" with its quotes gives abc,
        /// and {"token":"xyz"} gives xyz. Blank input gives null.
        /// </summary>
        private static string ExtractTokenFromResponse(string response)
        {
            if (string.IsNullOrWhiteSpace(response))
                return null;

            var trimmed = response.Trim();

            // limpia escapes dobles que puedan venirse escapados
            trimmed = trimmed.Replace("\\\"", "");

            // remueve quotes envolventes
            if (trimmed.StartsWith("\"") && trimmed.EndsWith("\""))
                trimmed = trimmed.Substring(1, trimmed.Length - 2);

            // Formatos típicos:
            // 1) Texto plano: "eyJhbGciOi..."  (ya limpiado)
            // 2) JSON: {"Token":"...","ExpiryDate":"..."}
            // 3) JSON: {"token":"..."}
            try
            {
                var json = JToken.Parse(trimmed);

                if (json.Type == JTokenType.String)
                    return json.Value<string>();

                if (json.Type == JTokenType.Object)
                {
                    var obj = (JObject)json;
                    // SelectToken paths are case-sensitive, hence both spellings; data.token
                    // reaches into a nested data object.
                    var tok = obj.SelectToken("token")
                           ?? obj.SelectToken("Token")
                           ?? obj.SelectToken("data.token")
                           ?? obj.SelectToken("data.Token");

                    if (tok != null)
                        return tok.ToString();
                }
            }
            catch
            {
                // No era JSON -> se devuelve el string “crudo” como token
            }

            return trimmed;
        }
        /// <summary>
        /// Requests a token from encryptQSSecure for one accession number, or for all studies when
        /// studyId is the text true. The DNI is reduced to digits, so a value such as 1.234.567 is
        /// sent as 1234567. The credentials are HLSERVER:USERNAME and HLSERVER:PASSWORD, sent
        /// inside the JSON body; this call sets no Authorization header. The issue date is today
        /// and the expiry three months later, both computed locally rather than read from the
        /// response.
        /// </summary>
        private async Task<(string token, DateTime generado, DateTime expira)> GetTokenAsync(int entRoleID, string studyId)
        {
            // Validación previa: si el studyId es inválido/vacío, no se puede continuar
            if (string.IsNullOrWhiteSpace(studyId))
                throw new ArgumentException("StudyId requerido", nameof(studyId));

            var userSvc = new UserServices(_dbContext);
            var dni = userSvc.GetDNIByEntRoleId(entRoleID);
            if (string.IsNullOrWhiteSpace(dni))
                throw new Exception($"No se pudo obtener DNI para EntRoleID={entRoleID}");

            // normalización de patient_id
            dni = Regex.Replace(dni, @"\D", ""); // deja solo dígitos

            var baseUri = ConfigurationManager.AppSettings["HLSERVER:URI"];
            var username = ConfigurationManager.AppSettings["HLSERVER:USERNAME"];
            var password = ConfigurationManager.AppSettings["HLSERVER:PASSWORD"];

            if (string.IsNullOrWhiteSpace(baseUri))
                throw new Exception("HLSERVER:URI no configurado");
            if (string.IsNullOrWhiteSpace(username))
                throw new Exception("HLSERVER:USERNAME no configurado");
            if (string.IsNullOrWhiteSpace(password))
                throw new Exception("HLSERVER:PASSWORD no configurado");

            // Body para encryptQSSecure
            string usado;
            // usado is query-string style text with each value escaped. A studyId of true becomes
            // all_in_one=true; anything else goes as accession_number. A backslash-joined list
            // from QueryDataSecure is sent with each backslash escaped as %5C.
            if (studyId == "true")
            {
                usado = $"user_name={Uri.EscapeDataString(username)}" +
                $"&patient_id={Uri.EscapeDataString(dni)}" +
                $"&all_in_one={Uri.EscapeDataString(studyId)}";
            }
            else
            {
                usado = $"user_name={Uri.EscapeDataString(username)}" +
            $"&patient_id={Uri.EscapeDataString(dni)}" +
            $"&accession_number={Uri.EscapeDataString(studyId)}";
            }


            // Encrypt true and IgnoreValidity false are always sent as fixed values, alongside the
            // credentials and the usados text.
            var bodyObj = new
            {
                UserName = username,
                LoginPassword = password,
                Encrypt = true,
                usados = usado,
                IgnoreValidity = false
            };

            var body = JsonConvert.SerializeObject(bodyObj, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Include });
            // As in FetchImages, the base URI must end with a slash.
            var url = baseUri + "encryptQSSecure";

            var response = await _http.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            var respStr = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            // A blank extraction result is treated as a missing token.
            var token = ExtractTokenFromResponse(respStr);
            if (string.IsNullOrWhiteSpace(token))
                throw new Exception("La respuesta del HL Server no contiene token");

            DateTime emision = DateTime.Today;
            DateTime vencimiento = emision.AddMonths(3);


            return (token, emision, vencimiento);
        }
        /// <summary>
        /// Looks up the patient's studies by accession number, using studyId followed by an
        /// asterisk. It collects the second element of each result row, joins them with backslashes
        /// and asks GetTokenAsync for one token covering that list. Example: rows whose second
        /// elements are A1 and A2 give A1\A2, and a single row gives just A1. An empty or missing
        /// result raises a BusinessException meant for the user. If no row has a second element,
        /// the joined text is empty and GetTokenAsync rejects it.
        /// </summary>
        public async Task<(string token, DateTime generado, DateTime expira)> QueryDataSecure(int entRoleID, string studyId)
        {
            if (string.IsNullOrWhiteSpace(studyId))
                throw new ArgumentException("StudyId requerido", nameof(studyId));

            var service = new UserServices(_dbContext);
            var dni = service.GetDNIByEntRoleId(entRoleID);
            if (string.IsNullOrWhiteSpace(dni))
                throw new Exception($"No se pudo obtener DNI para EntRoleID={entRoleID}");

            // normalización de patient_id
            dni = Regex.Replace(dni, @"\D", ""); // deja solo dígitos

            var baseUri = ConfigurationManager.AppSettings["HLSERVER:URI"];
            var username = ConfigurationManager.AppSettings["HLSERVER:USERNAME"];
            var password = ConfigurationManager.AppSettings["HLSERVER:PASSWORD"];


            if (string.IsNullOrWhiteSpace(baseUri))
                throw new Exception("HLSERVER:URI no configurado");
            if (string.IsNullOrWhiteSpace(username))
                throw new Exception("HLSERVER:USERNAME no configurado");
            if (string.IsNullOrWhiteSpace(password))
                throw new Exception("HLSERVER:PASSWORD no configurado");

            // Body para queryDataSecure
            object bodyData = new
            {
                UserName = username,
                LoginPassword = password,
                tags = new[]
                {
                    new { Value = dni, VR = 0, Tag = ImagesTags.PatientID },
                    new { Value = studyId + "*", VR = 0, Tag = ImagesTags.AccessionNumber },
                    new { Value = (string)null, VR = 0, Tag = ImagesTags.ModalitiesInStudy },
                    new { Value = (string)null, VR = 0, Tag = ImagesTags.StudyDate },
                    new { Value = (string)null, VR = 0, Tag = ImagesTags.StudyDescription }
                }
            };

            // The DM user and password authenticate this query through a Basic header. The token
            // request made afterwards uses the USERNAME/PASSWORD pair in its body instead.
            var userNameDM = ConfigurationManager.AppSettings["HLSERVER:USERDM"];
            if (string.IsNullOrWhiteSpace(userNameDM))
                throw new Exception("HLSERVER:USERDM no configurado.");

            var passWordDM = ConfigurationManager.AppSettings["HLSERVER:PASSDM"];
            if (string.IsNullOrWhiteSpace(passWordDM))
                throw new Exception("HLSERVER:PASSDM no configurado.");

            // BASIC auth con DM user
            var authHeaderDM = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{userNameDM}:{passWordDM}"));

            // The body pairs each tag with a value: the digits-only DNI, studyId followed by an
            // asterisk (123 is sent as 123*), and nulls for modalities, date and description.
            // Include keeps those nulls in the JSON.
            var bodyDataString = JsonConvert.SerializeObject(bodyData, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Include });
            var url = baseUri + "queryDataSecure";
            var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(bodyDataString, Encoding.UTF8, "application/json") };
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", authHeaderDM);
            var response = await _http.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            var respStr = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // JObject.Parse throws if the body is not a JSON object. A result that is missing, or
            // is not an array, is treated like an empty one.
            var root = JObject.Parse(respStr);
            var result = root["result"] as JArray;

            if (result == null || result.Count == 0)
                throw new BusinessException("Ups! En este momento no podemos acceder al estudio, si el problema persiste por favor, contáctate con cac@clinica.example\r\n ");


            // The same response text is parsed a second time inside ObtenerSegundoElemento.
            string[] elementos = ObtenerSegundoElemento(respStr);

            string ActIdReferences = "";
            int contador = 1;

            // Joins the elements with a single backslash between them and none at the end, the
            // same text string.Join with a backslash would give.
            foreach (string elemento in elementos)
            {
                if (contador != elementos.Length)
                {
                    ActIdReferences = ActIdReferences + elemento + "\\";
                    contador++;
                }
                else
                    ActIdReferences += elemento;
            }


            // The joined list goes to GetTokenAsync as if it were one accession number, so it ends
            // up in the accession_number parameter.
            var tokenActReferences = await GetTokenAsync(entRoleID, ActIdReferences);
            var token = tokenActReferences.token;
            if (string.IsNullOrWhiteSpace(token))
                throw new Exception("No se pudo obtener el token");

            // The dates returned by GetTokenAsync are not reused. These are computed the same way:
            // today, and three months later.
            DateTime emision = DateTime.Today;
            DateTime vencimiento = emision.AddMonths(3);

            return (token, emision, vencimiento);
        }
        /// <summary>
        /// Returns the item at index 1 of each row in result, as text. Blank input or a missing
        /// result gives an empty array, and rows with fewer than two items are skipped. result and
        /// each row are cast directly, so a result or a row that is not an array throws
        /// InvalidCastException.
        /// </summary>
        public static string[] ObtenerSegundoElemento(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return new string[0];

            var root = JObject.Parse(json);
            var result = (JArray)root["result"];

            if (result == null)
                return new string[0];

            var lista = new List<string>();

            foreach (var item in result)
            {
                var fila = (JArray)item;

                if (fila.Count > 1)
                {
                    lista.Add(fila[1].ToString()!);
                }
            }

            return lista.ToArray();
        }
        /// <summary>
        /// Upserts the doctor-to-patient relation that carries the patient's consent flag as
        /// InfElectronico XML, in lowercase true or false. It shares RelationType medico_paciente
        /// with the per-study relations and is told apart from them by having an InfElectronico
        /// element. Each FetchImages call overwrites the flag with the value found in the latest
        /// response.
        /// </summary>
        private async Task InsertRelationMedicoPaciente(
    int entRolePaciente,
    int entRoleMedico,
    bool infElectronico)
        {
            var service = new UserServices(_dbContext);

            var entityPaciente = service.GetEntityIDByEntRoleID(entRolePaciente);
            var entityMedico = service.GetEntityIDByEntRoleID(entRoleMedico);

            if (string.IsNullOrWhiteSpace(entityPaciente) || string.IsNullOrWhiteSpace(entityMedico))
                throw new Exception("No se pudo obtener EntityID del médico o paciente.");

            var xml = $"<InfElectronico>{infElectronico.ToString().ToLower()}</InfElectronico>";

            using (var checkCmd = _dbContext.Connection.CreateCommand())
            {
                checkCmd.CommandText = @"
                    SELECT TOP 1 1
                    FROM EntityRelation
                    WHERE EntityID = @entityMedico
                      AND RolID = 403
                      AND EntityRelatedID = @entityPaciente
                      AND RolRelatedID = 10
                      AND RelationType = 'medico_paciente'
                      AND XMLData.exist('/InfElectronico') = 1
                ";
                checkCmd.Parameters.Add(new SqlParameter("@entityMedico", SqlDbType.NVarChar) { Value = entityMedico });
                checkCmd.Parameters.Add(new SqlParameter("@entityPaciente", SqlDbType.NVarChar) { Value = entityPaciente });

                if (_dbContext.Connection.State != ConnectionState.Open)
                    _dbContext.Connection.Open();

                var exists = await checkCmd.ExecuteScalarAsync().ConfigureAwait(false) != null;

                // The UPDATE repeats the filter of the check, so it rewrites only InfElectronico
                // relations for this pair and leaves per-study relations alone.
                if (exists)
                {
                    using var cmd = _dbContext.Connection.CreateCommand();
                    cmd.CommandText = @"
                                UPDATE EntityRelation
                                SET XMLData = @xml, XMLDataNew = @xml
                                WHERE EntityID = @entityMedico
                                  AND RolID = 403
                                  AND EntityRelatedID = @entityPaciente
                                  AND RolRelatedID = 10
                                  AND XMLData.exist('/InfElectronico') = 1
                                  AND RelationType = 'medico_paciente';
                            ";
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("@entityMedico", entityMedico);
                    cmd.Parameters.AddWithValue("@entityPaciente", entityPaciente);
                    cmd.Parameters.AddWithValue("@xml", xml);

                    try
                    {
                        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                        return;
                    }
                    catch (Exception) { throw; }
                }
            }

            // No flag relation exists yet for this doctor and patient.
            await InsertEntityRelation(entityMedico, entityPaciente, xml, "medico_paciente").ConfigureAwait(false);
        }

        /// <summary>
        /// Inserts one EntityRelation with RolID 403 on the doctor side and 10 on the patient side.
        /// The same XML goes into XMLData and XMLDataNew, and the server clock sets DateFrom.
        /// Returns true when a row was inserted, and SQL errors propagate. It does not look for an
        /// existing row, so callers in this class run their own check first.
        /// </summary>
        public async Task<bool> InsertEntityRelation(string entityMedico, string entityPaciente, string xml, string relationType = "medico_paciente")
        {
            bool insert = false;
            using (var cmd = _dbContext.Connection.CreateCommand())
            {
                cmd.CommandText = @"
                    INSERT INTO EntityRelation (
                        EntityID, RolID,
                        EntityRelatedID, RolRelatedID,
                        XMLData, RelationType, DateFrom, XMLDataNew
                    )
                    VALUES (
                        @entityMedico, 403,
                        @entityPaciente, 10,
                        @xml, @relationType, GETDATE(), @xml
                    )                   
                ";


                cmd.Parameters.Add(new SqlParameter("@entityMedico", SqlDbType.NVarChar) { Value = entityMedico });
                cmd.Parameters.Add(new SqlParameter("@entityPaciente", SqlDbType.NVarChar) { Value = entityPaciente });
                cmd.Parameters.Add(new SqlParameter("@xml", SqlDbType.NVarChar) { Value = xml });
                cmd.Parameters.Add(new SqlParameter("@relationType", SqlDbType.NVarChar) { Value = relationType });

                if (_dbContext.Connection.State != ConnectionState.Open)
                    _dbContext.Connection.Open();

                var rows = await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                if (rows > 0)
                    insert = true;
            }

            return insert;
        }

        /// <summary>
        /// Reads the consent flag from the patient's InfElectronico relation. The value is parsed
        /// as a bool ignoring case, so true and True both count; a missing element or other text
        /// gives false. If the patient has no such relation, the exception from
        /// GetXmlDataFromEntRoleID propagates instead of a false result.
        /// </summary>
        public bool ObtenerFlagAllStudies(int paciente)
        {
            // Reusas tu método anterior
            var raw = GetXmlDataFromEntRoleID(paciente);
            var doc = XDocument.Parse(raw);
            // The XPath matches only when InfElectronico is the root element.
            var el = doc.XPathSelectElement("/InfElectronico");
            return bool.TryParse(el?.Value, out var v) && v;
        }

        /// <summary>
        /// Finds the patient's entity, then the relations in which a Profesional points to that
        /// patient as Paciente. It returns the XML of the first one that starts with
        /// &lt;InfElectronico&gt;, so with several doctors, whichever such relation the repository
        /// returns first is used. Throws when the role or a matching relation is missing.
        /// </summary>
        private string GetXmlDataFromEntRoleID(int entRoleId)
        {
            var roleRepo = new EntityRoleRepository(_dbContext);
            var relRepo = new EntityRelationRepository(_dbContext);

            // 1) Obtener EntityID desde EntityRole.EntRoleID
            var entityId = roleRepo.GetEntityID<EntityRole>(entRoleId);

            if (string.IsNullOrWhiteSpace(entityId))
                throw new Exception($"No existe EntityRole con EntRoleID = {entRoleId}");

            // 2) Buscar EntityRelation con:
            // RolID = 403 (médico)
            // EntityRelatedID = EntityID
            // RolRelatedID = 10 (paciente)
            var relation = relRepo
                .Get(entityRoleID: null, rolID: (int)Roles.Profesional, entityRelatedID: entityId, rolRelatedID: (int)Roles.Paciente, relationType: null)
                .FirstOrDefault(r => r.XMLData?.StartsWith("<InfElectronico>") == true);
            if (relation == null)
                throw new Exception("No se encontró EntityRelation con esos parámetros");

            return relation.XMLData;
        }

        /// <summary>
        /// Shape of one row for InsertAuditoriaRedConfianza. PacienteNombre is written to the
        /// PacienteNombreApellido column, and PacienteApellido has no column in that insert.
        /// </summary>
        public class RedConfianzaAuditoria
        {
            public string TipoEvento { get; set; }      // "Solicitud" | "Aceptacion" | "Rechazo"
            public DateTime FechaHora { get; set; }
            public int? MedicoEntRoleID { get; set; }
            public string MedicoEntityID { get; set; }
            public string MedicoNombre { get; set; }
            public string MedicoApellido { get; set; }
            public string MedicoDNI { get; set; }
            public string MedicoMN { get; set; }
            public string MedicoMP { get; set; }
            public string MedicoCodSisa { get; set; }
            public string MedicoCodEges { get; set; }
            public string MedicoEmail { get; set; }
            public int? PacienteEntRoleID { get; set; }
            public string PacienteNombre { get; set; }
            public string PacienteApellido { get; set; }
            public string PacienteDNI { get; set; }
            public string PacienteEmail { get; set; }
            public string Canal { get; set; }
            public string IP { get; set; }
            public string UserAgent { get; set; }
            public string Resultado { get; set; }       // "Aceptado" | "Rechazado"
        }

        /// <summary>
        /// Order matters here. The invitation row, which holds only the token's hash, is created
        /// before anything is sent, so a link always refers to a stored row. CrearInvitacionAsync
        /// throws RedConfianzaReenvioBloqueadoException while an earlier invitation for the pair is
        /// still pending and unexpired. If sending fails, the new invitation is marked Invalidada
        /// and the exception is rethrown. On success, the channel is stored on the row.
        /// </summary>
        public async Task<RedConfianzaResult> HabilitarRedConfianza(
        ActsController.StudyPatient patient,
        string urlCliente,
        string ip,
        string userAgent,
        WhatsAppCampaignSettings whatsappSettings,
        string username)
        {
            // Only null is rejected here. An empty URL passes and yields a link with an empty
            // base.
            if (urlCliente == null)
            {
                throw new ArgumentException("Error en la configuración del cliente.");
            }

            if (string.IsNullOrWhiteSpace(patient.TelefonoCelular))
            {
                throw new BusinessException("No es posible enviar la solicitud al paciente. Si el problema persiste, contactate con nuestro canal preferencial para médicos por WhatsApp.");
            }

            var (tokenPlano, tokenHash) = GenerarTokenInvitacion();
            // The expiry is in UTC, matching the UtcNow comparisons in EsInvitacionUtilizable and
            // ObtenerEstadoSolicitudRedConfianzaAsync. With the default of 1 hour, a link sent now
            // stops working an hour later.
            var fechaExpiracionUtc = DateTime.UtcNow.AddHours(ObtenerVigenciaTokenHoras());

            var invitacionId = await CrearInvitacionAsync(
                patient.MedicoEntRoleID,
                patient.PacienteEntRoleID,
                tokenHash,
                fechaExpiracionUtc
            ).ConfigureAwait(false);

            var link = ConstruirLinkRedConfianza(urlCliente, tokenPlano);

            RedConfianzaResult resultado;
            try
            {
                resultado = await EnviarPorWhatsApp(patient, link, whatsappSettings, ip, userAgent, username, invitacionId).ConfigureAwait(false);
            }
            catch
            {
                // Changes the row only if it is still Pendiente, and then rethrows the original
                // exception.
                await InvalidarInvitacionPorHashAsync(tokenHash).ConfigureAwait(false);
                throw;
            }

            // CanalUtilizado is always WhatsApp here. The text with the campaign id goes only to
            // the audit records.
            await ActualizarCanalInvitacionAsync(tokenHash, resultado.CanalUtilizado)
                .ConfigureAwait(false);

            return resultado;
        }

        /// <summary>
        /// Keeps the part of the client URL before the first #, drops trailing slashes and appends
        /// the hash route with the token. Example: base/app/#/inicio becomes
        /// base/app/#/red-de-confianza?token=... Generated tokens contain only letters, digits,
        /// dash and underscore, which UrlEncode leaves unchanged.
        /// </summary>
        private string ConstruirLinkRedConfianza(string urlCliente, string tokenPlano)
        {
            var partes = urlCliente.Split('#');
            var baseUrl = partes[0].TrimEnd('/');
            return baseUrl + "/#/red-de-confianza" + "?token=" + HttpUtility.UrlEncode(tokenPlano);
        }

        /// <summary>
        /// Looks up the doctor's name, sends the WhatsApp message and records two audits. Every
        /// exception in the try is logged and replaced by the same user-facing BusinessException,
        /// including one from the functional audit after the send. That exception makes
        /// HabilitarRedConfianza invalidate the invitation.
        /// </summary>
        private async Task<RedConfianzaResult> EnviarPorWhatsApp(
    ActsController.StudyPatient patient,
    string link,
    WhatsAppCampaignSettings whatsappSettings,
    string ip,
    string userAgent,
    string username,
    long invitacionId)
        {
            try
            {
                var userService = new UserServices(_dbContext);
                var nombreMedico = ObtenerNombreMedico(userService, patient.MedicoEntRoleID);

                var respuestaWhatsApp = await WhatsAppCampaignService.EnviarRedConfianzaWhatsApp(
                    patient, nombreMedico, link, whatsappSettings
                ).ConfigureAwait(false);

                // When the send returns a campaign id, the channel text records it; otherwise it
                // is just WhatsApp. This text feeds both audits.
                var canal = !string.IsNullOrWhiteSpace(respuestaWhatsApp)
                    ? $"WhatsApp: Campana_Id :{respuestaWhatsApp}"
                    : "WhatsApp";

                // RegistrarAuditoriaSolicitud logs and swallows its own errors, so only the
                // functional audit below can still fail the send.
                RegistrarAuditoriaSolicitud(patient, canal, ip, userAgent);
                await _auditoriaRedConfianzaFuncional.RegistrarSolicitudAsync(username, invitacionId, patient, canal, ip, userAgent).ConfigureAwait(false);

                return new RedConfianzaResult
                {
                    CanalUtilizado = "WhatsApp",
                    Exitoso = true
                };
            }
            catch (Exception exWpp)
            {
                System.Diagnostics.Trace.TraceError(
                    $"Error al enviar RedConfianza por WhatsApp, PacienteEntRoleID={patient.PacienteEntRoleID}: {exWpp.Message}");
                throw new BusinessException("No es posible enviar la solicitud al paciente. Si el problema persiste, contactate con nuestro canal preferencial para médicos por WhatsApp.");
            }
        }

        /// <summary>
        /// Returns the doctor's first and last name from the consolidated XML, trimmed. The text No
        /// se encontro al medico from GetInfoMedicoByEntRoleId is treated as not found and throws.
        /// Missing consolidated XML gives an empty name, and the message is still sent with it.
        /// </summary>
        private string ObtenerNombreMedico(UserServices userService, int medicoEntRoleID)
        {
            var entityMedico = userService.GetInfoMedicoByEntRoleId(medicoEntRoleID);
            if (string.IsNullOrWhiteSpace(entityMedico) || entityMedico == "No se encontro al medico")
                throw new BusinessException("No se han encontrado matrículas registradas para el médico.");

            var infoMedico = userService.GetConsolidatedXmlByEntityId(entityMedico, (int)Roles.UserON);
            if (string.IsNullOrWhiteSpace(infoMedico))
                return "";

            var doc = XDocument.Parse(infoMedico);
            var nombre = (string)doc.Root!.Element("Names") ?? "";
            var apellido = (string)doc.Root!.Element("SurNames") ?? "";
            return (nombre + " " + apellido).Trim();
        }

        /// <summary>
        /// Writes the Solicitud audit row synchronously. Any exception, including one from a null
        /// doctor record, is logged and swallowed so the invitation flow continues. The patient's
        /// DNI and last name are not filled for this event.
        /// </summary>
        private void RegistrarAuditoriaSolicitud(ActsController.StudyPatient patient, string canal, string ip, string userAgent)
        {
            try
            {
                var userService = new UserServices(_dbContext);
                var medico = userService.GetInfoCompletaMedicoByEntRoleId(patient.MedicoEntRoleID);

                InsertAuditoriaRedConfianza(new RedConfianzaAuditoria
                {
                    TipoEvento = "Solicitud",
                    FechaHora = DateTime.UtcNow,
                    MedicoEntRoleID = medico.EntRoleID,
                    MedicoEntityID = medico.EntityID,
                    MedicoNombre = medico.Nombre,
                    MedicoApellido = medico.Apellido,
                    MedicoDNI = medico.DNI,
                    MedicoMN = medico.MN,
                    MedicoMP = medico.MP,
                    MedicoCodSisa = medico.CodSisa,
                    MedicoCodEges = medico.CodEges,
                    MedicoEmail = medico.Email,
                    PacienteEntRoleID = patient.PacienteEntRoleID,
                    PacienteNombre = patient.Nombre,
                    PacienteEmail = patient.Email,
                    Canal = canal,
                    IP = ip,
                    UserAgent = userAgent
                });
            }
            catch (Exception exAud)
            {
                System.Diagnostics.Trace.TraceError(
                    $"Error CRÍTICO al registrar auditoría de Red de Confianza (solicitud): {exAud.Message}");
            }
        }

        /// <summary>
        /// Doctor identity fields named like the Medico* fields of RedConfianzaAuditoria.
        /// </summary>
        public class MedicoInfoCompleta
        {
            public int EntRoleID { get; set; }
            public string EntityID { get; set; }
            public string Nombre { get; set; }
            public string Apellido { get; set; }
            public string DNI { get; set; }
            public string MN { get; set; }
            public string MP { get; set; }
            public string CodSisa { get; set; }
            public string CodEges { get; set; }
            public string Email { get; set; }
        }
        /// <summary>
        /// Result of HabilitarRedConfianza. A failed send surfaces as an exception rather than as
        /// Exitoso false.
        /// </summary>
        public class RedConfianzaResult
        {
            public string CanalUtilizado { get; set; }
            /// <summary>True si la operación terminó sin errores.</summary>
            public bool Exitoso { get; set; }
        }

        /// <summary>
        /// Builds the doctor summary from the consolidated XML (Names, SurNames) and the licences,
        /// picking Nacional and Provincial as FetchImages does. The method awaits nothing, so it
        /// completes synchronously, and any exception is carried by the returned task. A missing
        /// Names or SurNames element gives null. FullName is trimmed, so a first name alone yields
        /// just that name.
        /// </summary>
        public async Task<MedicoGet> GetMedico(int medicoIdentifier)
        {
            var userService = new UserServices(_dbContext);
            var prService = new PrestadoresServices(_dbContext);

            var entityMedico = userService.GetInfoMedicoByEntRoleId(medicoIdentifier)
                ?? throw new Exception("No se han encontrado matrículas registradas para el médico.");
            var xml = userService.GetConsolidatedXmlByEntityId(entityMedico, (int)Roles.UserON)
                ?? throw new Exception("No se ha encontrado información consolidada del médico.");

            var matricula = prService.GetMatriculasByEntRoleId(medicoIdentifier);
            if (matricula == null)
                throw new Exception("No se han encontrado matrículas registradas para el médico.");

            var matriculaNacional =
                matricula.FirstOrDefault(m => string.Equals(m.TipoMatricula, "Nacional", StringComparison.OrdinalIgnoreCase))
                          ?.Matricula;

            var matriculaProvincial =
                matricula.FirstOrDefault(m => string.Equals(m.TipoMatricula, "Provincial", StringComparison.OrdinalIgnoreCase))
                          ?.Matricula;

            var xmlDoc = XDocument.Parse(xml);
            var nombre = (string)xmlDoc.Root.Element("Names");
            var apellido = (string)xmlDoc.Root.Element("SurNames");

            return new MedicoGet()
            {
                Nombre = nombre,
                Apellido = apellido,
                FullName = (nombre + " " + apellido).Trim(),
                MatNacional = matriculaNacional,
                MatProvincial = matriculaProvincial
            };
        }

        /// <summary>
        /// The invitation is read twice. The first read takes no lock; it fails fast and lets
        /// patient and doctor data be loaded. The second read runs inside a transaction with
        /// UPDLOCK, so two concurrent answers for the same token run in turn and the second sees
        /// the state already changed. Patient and entity lookups happen before the transaction
        /// begins, so their failures leave no transaction open. Audits and the mail run after the
        /// commit. Returns whether the Red_Confianza row was inserted or updated.
        /// </summary>
        public async Task<bool> ResponderInvitacionRedConfianza(ActsController.RedConfianzaRespuestaDTO respuesta, string ip, string userAgent)
        {
            // A malformed token throws a BusinessException with the message Token inválido. before
            // any query runs.
            var tokenHash = HashearTokenRecibido(respuesta.Token);

            var invitacion = await ObtenerInvitacionPorHashAsync(tokenHash, false, null).ConfigureAwait(false);
            if (!EsInvitacionUtilizable(invitacion))
            {
                throw new BusinessException("Este enlace ya no es válido. Pedile un nuevo enlace al profesional.");
            }

            var userService = new UserServices(_dbContext);

            var pacienteXml = userService.GetXmlPacienteByEntRoleId(invitacion.PacienteEntRoleID);
            if (pacienteXml == null)
                throw new BusinessException("No se pudo obtener información del paciente.");

            var pDoc = XDocument.Parse(pacienteXml);
            // Names come from Nombre and Apellido in the patient XML, trimmed; the DNI falls back
            // to empty text.
            var nombrePaciente = ((string)pDoc.Root!.Element("Nombre") + " "
                                + (string)pDoc.Root!.Element("Apellido")).Trim();
            var dniPaciente = (string)pDoc.Root!.Element("NumeroDocumento") ?? "";

            var patientConfirmado = new ActsController.StudyPatient
            {
                PacienteEntRoleID = invitacion.PacienteEntRoleID,
                MedicoEntRoleID = invitacion.MedicoEntRoleID,
                Nombre = nombrePaciente,
                DNI = dniPaciente,
                AceptaRed = respuesta.AceptaRed,
            };

            var medicoEntityID = userService.GetInfoMedicoByEntRoleId(invitacion.MedicoEntRoleID)
                ?? throw new BusinessException("No se han encontrado matrículas registradas para el médico.");

            var infoMedicoXml = userService.GetConsolidatedXmlByEntityId(medicoEntityID, (int)Roles.UserON);

            var pacienteEntityID = userService.GetEntityIdPatientByEntRoleId(invitacion.PacienteEntRoleID)
                ?? throw new BusinessException("Paciente no encontrado para ese EntRoleID.");

            var sqlConn = _dbContext.Connection;
            if (sqlConn.State != ConnectionState.Open)
                await sqlConn.OpenAsync().ConfigureAwait(false);

            // The transaction lives on _dbContext, which is how CommitRedConfianzaAsync and
            // MarcarInvitacionRespondidaAsync find it; ObtenerInvitacionPorHashAsync receives it
            // explicitly.
            _dbContext.BeginTransaction();
            bool confirmarRedConfianza;
            try
            {
                var invitacionBloqueada = await ObtenerInvitacionPorHashAsync(tokenHash, true, _dbContext.Transaction)
                    .ConfigureAwait(false);
                // The locked re-check catches an answer or an expiry that happened after the first
                // read.
                if (!EsInvitacionUtilizable(invitacionBloqueada))
                    throw new BusinessException("Este enlace ya no es válido. Pedile un nuevo enlace al profesional.");

                // The relation is written before the invitation is marked, and both commit or roll
                // back together.
                confirmarRedConfianza = await CommitRedConfianzaAsync(medicoEntityID, pacienteEntityID, respuesta.AceptaRed).ConfigureAwait(false);
                await MarcarInvitacionRespondidaAsync(tokenHash, respuesta.AceptaRed).ConfigureAwait(false);

                _dbContext.CommitTransaction();
            }
            catch
            {
                // A failing rollback is ignored so that the original exception is the one that
                // propagates.
                try { _dbContext.Transaction?.Rollback(); } catch { }
                throw;
            }

            // These run after the commit. The first swallows its own errors, but an exception from
            // the functional audit reaches the caller even though the answer is already stored.
            RegistrarAuditoriaRespuesta(userService, invitacion.MedicoEntRoleID, patientConfirmado, invitacion.Canal, ip, userAgent);
            await _auditoriaRedConfianzaFuncional.RegistrarRespuestaAsync(invitacion.Id, patientConfirmado, invitacion.Canal, ip, userAgent).ConfigureAwait(false);

            // Failures here, including a null doctor XML, are logged inside the method and do not
            // affect the returned value.
            EnviarMailRedConfianza(infoMedicoXml, patientConfirmado);
            return confirmarRedConfianza;
        }

        /// <summary>
        /// Read-only view of an invitation for the link page. A malformed or unknown token gives
        /// null rather than an exception. The stored state is mapped: Pendiente past its expiry
        /// shows as Vencida, Aceptada and Rechazada show as YaRespondida, and others are unchanged.
        /// Doctor data is loaded only for Pendiente and YaRespondida. Nothing is written.
        /// </summary>
        public async Task<RedConfianzaConsultaResult> ConsultarInvitacionRedConfianza(string tokenPlano)
        {
            byte[] tokenHash;
            try
            {
                tokenHash = HashearTokenRecibido(tokenPlano);
            }
            catch (BusinessException)
            {
                return null;
            }

            var invitacion = await ObtenerInvitacionPorHashAsync(tokenHash, false, null).ConfigureAwait(false);
            if (invitacion == null)
                return null;

            string estadoPublico;
            if (invitacion.Estado == EstadoPendiente && invitacion.FechaExpiracionUtc <= DateTime.UtcNow)
                estadoPublico = EstadoVencida;
            else if (invitacion.Estado == EstadoAceptada || invitacion.Estado == EstadoRechazada)
                estadoPublico = EstadoYaRespondida;
            else
                estadoPublico = invitacion.Estado;

            // Checked whatever the state. A failed lookup of the doctor or patient entity throws
            // from ExisteRedConfianza.
            var yaVigente = await ExisteRedConfianza(invitacion.PacienteEntRoleID, invitacion.MedicoEntRoleID)
                .ConfigureAwait(false);

            MedicoGet medico = null;
            if (estadoPublico == EstadoPendiente || estadoPublico == EstadoYaRespondida)
                medico = await GetMedico(invitacion.MedicoEntRoleID).ConfigureAwait(false);

            return new RedConfianzaConsultaResult
            {
                Estado = estadoPublico,
                YaEsRedVigente = yaVigente,
                Medico = medico
            };
        }

        /// <summary>
        /// Usable means present, Pendiente and expiring strictly after now in UTC. An expiry equal
        /// to now already counts as expired.
        /// </summary>
        private static bool EsInvitacionUtilizable(InvitacionRedConfianza invitacion)
        {
            return invitacion != null
                && invitacion.Estado == EstadoPendiente
                && invitacion.FechaExpiracionUtc > DateTime.UtcNow;
        }

        /// <summary>
        /// 32 random bytes give 44 base64 characters ending in one =, so after trimming the token
        /// is 43 URL-safe characters. The hash is taken over the raw bytes, not the text, which is
        /// why HashearTokenRecibido decodes before hashing.
        /// </summary>
        private static (string tokenPlano, byte[] tokenHash) GenerarTokenInvitacion()
        {
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);

            var tokenPlano = Convert.ToBase64String(bytes)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');

            byte[] tokenHash;
            using (var sha = SHA256.Create())
                tokenHash = sha.ComputeHash(bytes);

            return (tokenPlano, tokenHash);
        }

        /// <summary>
        /// Decodes back to bytes and hashes them the same way as at creation, so the result can be
        /// compared with the stored TokenHash.
        /// </summary>
        private static byte[] HashearTokenRecibido(string tokenPlano)
        {
            var bytes = DecodificarTokenBase64Url(tokenPlano);
            using (var sha = SHA256.Create())
                return sha.ComputeHash(bytes);
        }

        /// <summary>
        /// Restores the standard alphabet and the padding removed at creation. A 43-character token
        /// has a length remainder of 3 and gets one =; a remainder of 2 gets two, and a remainder
        /// of 0 needs none. A remainder of 1 cannot come from valid base64 and is rejected. Other
        /// invalid characters fail in FromBase64String and become the same BusinessException.
        /// </summary>
        private static byte[] DecodificarTokenBase64Url(string tokenPlano)
        {
            if (string.IsNullOrWhiteSpace(tokenPlano))
                throw new BusinessException("Token inválido.");

            var b64 = tokenPlano.Replace('-', '+').Replace('_', '/');
            switch (b64.Length % 4)
            {
                case 2: b64 += "=="; break;
                case 3: b64 += "="; break;
                case 1: throw new BusinessException("Token inválido.");
            }

            try
            {
                return Convert.FromBase64String(b64);
            }
            catch (FormatException)
            {
                throw new BusinessException("Token inválido.");
            }
        }

        /// <summary>
        /// Vigencia del link de invitación (en horas) antes de expirar. Configurable
        /// desde web.config con la clave "RedConfianza:VigenciaTokenHoras". Default 1,
        /// máximo permitido por seguridad: 720 horas (30 días) — evita que un link se
        /// quede funcionando para siempre por un error de configuración.
        /// </summary>
        private static int ObtenerVigenciaTokenHoras()
        {
            int horas;
            // Examples: a missing, non-numeric, zero or negative value gives 1 hour; 48 stays 48;
            // 1000 is capped to 720.
            if (!int.TryParse(ConfigurationManager.AppSettings["RedConfianza:VigenciaTokenHoras"], out horas) || horas <= 0)
                horas = VigenciaHorasDefault;
            return Math.Min(horas, VigenciaHorasMaximo);
        }

        /// <summary>
        /// Vigencia (en meses) de la EntityRelation de Red de Confianza confirmada por
        /// el paciente. Se crea con una fecha de vencimiento seteada N meses hacia adelante.
        /// Configurable desde web.config con la clave "RedConfianza:VigenciaRedMeses".
        /// Default 1200 meses (100 años) si la clave no está presente o es inválida. Máximo
        /// permitido por seguridad: 2000 meses (~166 años), para que un error de configuración
        /// no pueda generar una fecha fuera de rango de SQL Server.
        ///
        /// Ojo: esta vigencia es independiente del token/link de invitación
        /// (RedConfianza:VigenciaTokenHoras, máx 30 días); el token es un solo uso y caduco,
        /// la relación es la que queda confirmada por el paciente.
        /// </summary>
        private static int ObtenerVigenciaRedMeses()
        {
            int meses;
            // Examples: a missing or invalid value gives 1200 months; 24 stays 24; 3000 is capped
            // to 2000.
            if (!int.TryParse(ConfigurationManager.AppSettings["RedConfianza:VigenciaRedMeses"], out meses) || meses <= 0)
                meses = VigenciaRedMesesDefault;
            return Math.Min(meses, VigenciaRedMesesMaximo);
        }

        /// <summary>
        /// Loads the invitation for a token hash, or returns null when no row matches; only the
        /// first row read is used. With lockRow the read takes UPDLOCK and ROWLOCK. The update lock
        /// lasts until the given transaction ends, which is what makes concurrent answers in
        /// ResponderInvitacionRedConfianza run in turn. Columns are read with typed getters, so Id
        /// must be bigint, both role ids int, and the expiry a date type.
        /// </summary>
        private async Task<InvitacionRedConfianza> ObtenerInvitacionPorHashAsync(byte[] tokenHash, bool lockRow, SqlTransaction tran)
        {
            var sqlConn = _dbContext.Connection;
            if (sqlConn.State != ConnectionState.Open)
                await sqlConn.OpenAsync().ConfigureAwait(false);

            using (var cmd = sqlConn.CreateCommand())
            {
                cmd.Transaction = tran;
                cmd.CommandText = lockRow
                    ? @"SELECT Id, MedicoEntRoleID, PacienteEntRoleID, Estado, FechaExpiracionUtc, Canal
                        FROM RedConfianzaInvitaciones WITH (UPDLOCK, ROWLOCK)
                        WHERE TokenHash = @TokenHash"
                    : @"SELECT Id, MedicoEntRoleID, PacienteEntRoleID, Estado, FechaExpiracionUtc, Canal
                        FROM RedConfianzaInvitaciones
                        WHERE TokenHash = @TokenHash";
                cmd.Parameters.Add(new SqlParameter("@TokenHash", SqlDbType.Binary, 32) { Value = tokenHash });

                using (var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (!await reader.ReadAsync().ConfigureAwait(false))
                        return null;

                    return new InvitacionRedConfianza
                    {
                        Id = reader.GetInt64(0),
                        MedicoEntRoleID = reader.GetInt32(1),
                        PacienteEntRoleID = reader.GetInt32(2),
                        Estado = reader.GetString(3),
                        FechaExpiracionUtc = reader.GetDateTime(4),
                        Canal = reader.IsDBNull(5) ? null : reader.GetString(5)
                    };
                }
            }
        }

        /// <summary>
        /// Creates a Pendiente invitation inside a Serializable transaction of its own. The latest
        /// invitation for the pair is read with UPDLOCK and HOLDLOCK, so two concurrent creations
        /// for the same doctor and patient run one after the other. If that invitation is still
        /// pending and unexpired, the request is refused. Otherwise, earlier Pendiente rows for the
        /// pair are marked Invalidada and the new row is inserted with zero failed attempts.
        /// Returns the new Id; on any error the transaction is rolled back and the exception
        /// rethrown.
        /// </summary>
        private async Task<long> CrearInvitacionAsync(int medicoEntRoleID, int pacienteEntRoleID, byte[] tokenHash, DateTime fechaExpiracionUtc)
        {
            var sqlConn = _dbContext.Connection;
            if (sqlConn.State != ConnectionState.Open)
                await sqlConn.OpenAsync().ConfigureAwait(false);

            using (var tran = sqlConn.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    // Example: a pending invitation expiring in 30 minutes gives bloqueado true
                    // and horasRestantes 0.5, which the exception carries to the caller.
                    var (bloqueado, estado, horasRestantes) = await ObtenerEstadoSolicitudRedConfianzaAsync(pacienteEntRoleID, medicoEntRoleID, tran, true).ConfigureAwait(false);
                    if (bloqueado)
                        throw new RedConfianzaReenvioBloqueadoException(estado, horasRestantes);

                    // Revocar cualquier invitación Pendiente previa del mismo par médico-paciente
                    using (var invalidarCmd = sqlConn.CreateCommand())
                    {
                        // Any older link for the pair stops being answerable, leaving the new one
                        // as the only Pendiente invitation.
                        invalidarCmd.Transaction = tran;
                        invalidarCmd.CommandText = @"
                            UPDATE RedConfianzaInvitaciones
                            SET Estado = 'Invalidada'
                            WHERE MedicoEntRoleID = @MedicoEntRoleID
                              AND PacienteEntRoleID = @PacienteEntRoleID
                              AND Estado = 'Pendiente'";
                        invalidarCmd.Parameters.Add(new SqlParameter("@MedicoEntRoleID", SqlDbType.Int) { Value = medicoEntRoleID });
                        invalidarCmd.Parameters.Add(new SqlParameter("@PacienteEntRoleID", SqlDbType.Int) { Value = pacienteEntRoleID });
                        await invalidarCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }

                    long invitacionId;
                    using (var cmd = sqlConn.CreateCommand())
                    {
                        cmd.Transaction = tran;
                        cmd.CommandText = @"
                            INSERT INTO RedConfianzaInvitaciones
                                (TokenHash, MedicoEntRoleID, PacienteEntRoleID, FechaCreacionUtc, FechaExpiracionUtc, Estado, IntentosFallidos)
                            OUTPUT INSERTED.Id
                            VALUES
                                (@TokenHash, @MedicoEntRoleID, @PacienteEntRoleID, @FechaCreacionUtc, @FechaExpiracionUtc, 'Pendiente', 0)";
                        cmd.Parameters.Add(new SqlParameter("@TokenHash", SqlDbType.Binary, 32) { Value = tokenHash });
                        cmd.Parameters.Add(new SqlParameter("@MedicoEntRoleID", SqlDbType.Int) { Value = medicoEntRoleID });
                        cmd.Parameters.Add(new SqlParameter("@PacienteEntRoleID", SqlDbType.Int) { Value = pacienteEntRoleID });
                        cmd.Parameters.Add(new SqlParameter("@FechaCreacionUtc", SqlDbType.DateTime2) { Value = DateTime.UtcNow });
                        cmd.Parameters.Add(new SqlParameter("@FechaExpiracionUtc", SqlDbType.DateTime2) { Value = fechaExpiracionUtc });

                        var scalar = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                        // OUTPUT INSERTED.Id returns the new identity as the scalar. A missing
                        // value aborts the method and rolls the transaction back.
                        if (scalar == null || scalar == DBNull.Value)
                            throw new InvalidOperationException("No se pudo obtener el identificador de la invitación de Red de Confianza.");
                        invitacionId = Convert.ToInt64(scalar, CultureInfo.InvariantCulture);
                    }

                    tran.Commit();
                    return invitacionId;
                }
                catch
                {
                    try { tran.Rollback(); } catch { }
                    throw;
                }
            }
        }

        /// <summary>
        /// Runs outside any transaction and changes a row only if it is still Pendiente, so an
        /// invitation that was already answered keeps its state.
        /// </summary>
        private async Task InvalidarInvitacionPorHashAsync(byte[] tokenHash)
        {
            var sqlConn = _dbContext.Connection;
            if (sqlConn.State != ConnectionState.Open)
                await sqlConn.OpenAsync().ConfigureAwait(false);

            using (var cmd = sqlConn.CreateCommand())
            {
                cmd.CommandText = @"
                    UPDATE RedConfianzaInvitaciones
                    SET Estado = 'Invalidada'
                    WHERE TokenHash = @TokenHash
                      AND Estado = 'Pendiente'";
                cmd.Parameters.Add(new SqlParameter("@TokenHash", SqlDbType.Binary, 32) { Value = tokenHash });
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sets the channel whatever the invitation's state, storing a null channel as NULL. The
        /// parameter is declared with size 20.
        /// </summary>
        private async Task ActualizarCanalInvitacionAsync(byte[] tokenHash, string canal)
        {
            var sqlConn = _dbContext.Connection;
            if (sqlConn.State != ConnectionState.Open)
                await sqlConn.OpenAsync().ConfigureAwait(false);

            using (var cmd = sqlConn.CreateCommand())
            {
                cmd.CommandText = "UPDATE RedConfianzaInvitaciones SET Canal = @Canal WHERE TokenHash = @TokenHash";
                cmd.Parameters.Add(new SqlParameter("@Canal", SqlDbType.NVarChar, 20) { Value = (object)canal ?? DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@TokenHash", SqlDbType.Binary, 32) { Value = tokenHash });
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Adds one to IntentosFallidos only for a Pendiente invitation and returns the new count
        /// through OUTPUT. A result of -1 means no pending row matched.
        /// </summary>
        private async Task<int> IncrementarIntentosFallidosAsync(byte[] tokenHash)
        {
            var sqlConn = _dbContext.Connection;
            if (sqlConn.State != ConnectionState.Open)
                await sqlConn.OpenAsync().ConfigureAwait(false);

            using (var cmd = sqlConn.CreateCommand())
            {
                cmd.CommandText = @"
                    UPDATE RedConfianzaInvitaciones
                    SET IntentosFallidos = IntentosFallidos + 1
                    OUTPUT INSERTED.IntentosFallidos
                    WHERE TokenHash = @TokenHash
                      AND Estado = 'Pendiente'";
                cmd.Parameters.Add(new SqlParameter("@TokenHash", SqlDbType.Binary, 32) { Value = tokenHash });

                var scalar = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                return scalar == null ? -1 : Convert.ToInt32(scalar);
            }
        }

        /// <summary>
        /// Must run inside the transaction opened by ResponderInvitacionRedConfianza, since it
        /// takes _dbContext.Transaction. It does not check the state itself; the caller has already
        /// locked the row and confirmed it is Pendiente. Aceptada or Rechazada is written together
        /// with the UTC answer time.
        /// </summary>
        private async Task MarcarInvitacionRespondidaAsync(byte[] tokenHash, bool acepto)
        {
            var sqlConn = _dbContext.Connection;
            var tran = _dbContext.Transaction;
            using (var cmd = sqlConn.CreateCommand())
            {
                cmd.Transaction = tran;
                cmd.CommandText = @"
                    UPDATE RedConfianzaInvitaciones
                    SET Estado = @Estado,
                        FechaRespuestaUtc = @FechaRespuestaUtc
                    WHERE TokenHash = @TokenHash";
                cmd.Parameters.Add(new SqlParameter("@Estado", SqlDbType.NVarChar, 20) { Value = acepto ? EstadoAceptada : EstadoRechazada });
                cmd.Parameters.Add(new SqlParameter("@FechaRespuestaUtc", SqlDbType.DateTime2) { Value = DateTime.UtcNow });
                cmd.Parameters.Add(new SqlParameter("@TokenHash", SqlDbType.Binary, 32) { Value = tokenHash });
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Writes the Aceptacion or Rechazo audit, with a matching Resultado of Aceptado or
        /// Rechazado. Errors are logged and swallowed. The StudyPatient built in
        /// ResponderInvitacionRedConfianza sets no Email, so PacienteEmail is stored as NULL in
        /// that flow.
        /// </summary>
        private void RegistrarAuditoriaRespuesta(UserServices userService, int medicoEntRoleID, ActsController.StudyPatient patient, string canal, string ip, string userAgent)
        {
            try
            {
                var medico = userService.GetInfoCompletaMedicoByEntRoleId(medicoEntRoleID);
                InsertAuditoriaRedConfianza(new RedConfianzaAuditoria
                {
                    TipoEvento = patient.AceptaRed ? "Aceptacion" : "Rechazo",
                    FechaHora = DateTime.UtcNow,
                    MedicoEntRoleID = medico.EntRoleID,
                    MedicoEntityID = medico.EntityID,
                    MedicoNombre = medico.Nombre,
                    MedicoApellido = medico.Apellido,
                    MedicoDNI = medico.DNI,
                    MedicoMN = medico.MN,
                    MedicoMP = medico.MP,
                    MedicoCodSisa = medico.CodSisa,
                    MedicoCodEges = medico.CodEges,
                    MedicoEmail = medico.Email,
                    PacienteEntRoleID = patient.PacienteEntRoleID,
                    PacienteNombre = patient.Nombre,
                    PacienteApellido = null,
                    PacienteDNI = patient.DNI,
                    PacienteEmail = patient.Email,
                    Canal = canal,
                    IP = ip,
                    UserAgent = userAgent,
                    Resultado = patient.AceptaRed ? "Aceptado" : "Rechazado"
                });
            }
            catch (Exception exAud)
            {
                System.Diagnostics.Trace.TraceError(
                    $"Error CRÍTICO al registrar auditoría de Red de Confianza (respuesta): {exAud.Message}");
            }
        }

        /// <summary>
        /// Tells the doctor about the patient's answer: a confirmation mail that includes the
        /// client URL on acceptance, a rejection mail otherwise. A missing doctor email only logs a
        /// warning. Every exception, including a null doctor XML failing to parse, is logged and
        /// swallowed, so the already committed answer is unaffected.
        /// </summary>
        private void EnviarMailRedConfianza(string infoMedicoXml, ActsController.StudyPatient patient)
        {
            try
            {
                var infoMedicoDoc = XDocument.Parse(infoMedicoXml);
                var emailMedico = (string)infoMedicoDoc.Root!.Element("Email") ?? "";
                var nombreMedico = (string)infoMedicoDoc.Root!.Element("Names") ?? "";
                var apellidoMedico = (string)infoMedicoDoc.Root!.Element("SurNames") ?? "";
                var sexoMedico = (string)infoMedicoDoc.Root!.Element("SEX") ?? "";

                if (string.IsNullOrWhiteSpace(emailMedico))
                {
                    System.Diagnostics.Trace.TraceWarning("No se pudo enviar mail de Red de Confianza: el médico no tiene email registrado.");
                    return;
                }

                // Dra. when SEX is F, ignoring case; any other or missing value gives Dr.
                var prefijoMedico = string.Equals(sexoMedico, "F", StringComparison.OrdinalIgnoreCase) ? "Dra." : "Dr.";
                var nombreCompletoMedico = (nombreMedico + " " + apellidoMedico).Trim();

                var hosts = AppConfig.Instance.WebfeelSettings.EmailSettings.EmailSenderConfig;
                var remitente = AppConfig.Instance.WebfeelSettings.EmailSettings.Remitente;

                if (patient.AceptaRed)
                {
                    UsuarioService.SendConfirmacionAccesoMail(
                        emailMedico, prefijoMedico, nombreCompletoMedico, patient.Nombre,
                        Startup.webApiSettings.UrlCliente, hosts, remitente);
                }
                else
                {
                    UsuarioService.SendRechazoAccesoMail(
                        emailMedico, prefijoMedico, nombreCompletoMedico, patient.Nombre,
                        hosts, remitente);
                }
            }
            catch (Exception exMsg)
            {
                System.Diagnostics.Trace.TraceError(
                    "Error al enviar mail de Red de Confianza: " + exMsg.Message);
            }
        }

        /// <summary>
        /// Writes or updates the doctor-to-patient Red_Confianza relation on the current _dbContext
        /// transaction. The choice depends on an existence check made in that same transaction.
        /// Returns true when a row was affected.
        /// </summary>
        private async Task<bool> CommitRedConfianzaAsync(string medicoEntityID, string pacienteEntityID, bool confirmacionRed)
        {
            var sqlConn = _dbContext.Connection;
            var tran = _dbContext.Transaction;

            if (await ExisteRegistroRedConfianzaAsync(sqlConn, tran, medicoEntityID, pacienteEntityID).ConfigureAwait(false))
                return await UpdateRedConfianzaAsync(sqlConn, tran, medicoEntityID, pacienteEntityID, confirmacionRed).ConfigureAwait(false);

            return await InsertRedConfianzaAsync(sqlConn, tran, medicoEntityID, pacienteEntityID, confirmacionRed).ConfigureAwait(false);
        }

        private async Task<bool> ExisteRegistroRedConfianzaAsync(SqlConnection sqlConn, SqlTransaction tran, string medicoEntityID, string pacienteEntityID)
        {
            using var cmd = sqlConn.CreateCommand();
            cmd.Transaction = tran;
            cmd.CommandText = @"
            SELECT COUNT(1)
            FROM EntityRelation
            WHERE EntityID = @EntityID
              AND RolID = 403
              AND EntityRelatedID = @EntityRelatedID
              AND RolRelatedID = 10
              AND RelationType = 'Red_Confianza'";
            // Guid.Parse throws FormatException for an entity id that is not a GUID; inside
            // ResponderInvitacionRedConfianza, that rolls the transaction back.
            cmd.Parameters.Add(new SqlParameter("@EntityID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(medicoEntityID) });
            cmd.Parameters.Add(new SqlParameter("@EntityRelatedID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(pacienteEntityID) });

            // COUNT returns int, so the direct cast holds.
            var count = (int)await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            return count > 0;
        }

        private async Task<bool> InsertRedConfianzaAsync(SqlConnection sqlConn, SqlTransaction tran, string medicoEntityID, string pacienteEntityID, bool confirmacionRed)
        {
            // A bool interpolates as True or False, giving
            // <RedConfianzaForm>True</RedConfianzaForm> on acceptance.
            var xmlData = $"<RedConfianzaForm>{confirmacionRed}</RedConfianzaForm>";
            // On acceptance, DateTo is DateFrom plus the configured months, so with the default of
            // 1200 the relation runs for 100 years. On rejection, DateTo equals DateFrom, so the
            // relation ends where it starts. Both values use local time.
            var dateFrom = DateTime.Now;
            // Si el paciente acepta, la relación vence según la vigencia configurable
            // (web.config: RedConfianza:VigenciaRedMeses); si no, DateTo = DateFrom.
            var dateTo = confirmacionRed ? dateFrom.AddMonths(ObtenerVigenciaRedMeses()) : dateFrom;

            using var cmd = sqlConn.CreateCommand();
            cmd.Transaction = tran;
            cmd.CommandText = @"
            INSERT INTO EntityRelation
            (EntityID, RolID, EntityRelatedID, RolRelatedID, XMLData, RelationType, DateFrom, DateTo, XMLDataNew)
            VALUES
            (@EntityID, 403, @EntityRelatedID, 10, @XMLData, 'Red_Confianza', @DateFrom, @DateTo, @XMLDataNew)";
            cmd.Parameters.Add(new SqlParameter("@EntityID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(medicoEntityID) });
            cmd.Parameters.Add(new SqlParameter("@EntityRelatedID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(pacienteEntityID) });
            cmd.Parameters.Add(new SqlParameter("@XMLData", SqlDbType.NVarChar) { Value = xmlData });
            cmd.Parameters.Add(new SqlParameter("@DateFrom", SqlDbType.DateTime) { Value = dateFrom });
            cmd.Parameters.Add(new SqlParameter("@DateTo", SqlDbType.DateTime) { Value = dateTo });
            cmd.Parameters.Add(new SqlParameter("@XMLDataNew", SqlDbType.NVarChar) { Value = xmlData });

            var result = await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            return result > 0;
        }

        private async Task<bool> UpdateRedConfianzaAsync(SqlConnection sqlConn, SqlTransaction tran, string medicoEntityID, string pacienteEntityID, bool confirmacionRed)
        {
            // Follows the same XML and date rules as InsertRedConfianzaAsync. The update also
            // resets DateFrom to now and touches every Red_Confianza row for the pair.
            var xmlData = $"<RedConfianzaForm>{confirmacionRed}</RedConfianzaForm>";
            var dateFrom = DateTime.Now;
            // Si el paciente acepta, la relación queda vigente con DateTo = DateFrom + N meses
            // (web.config: RedConfianza:VigenciaRedMeses); si rechaza, DateTo = DateFrom.
            var dateTo = confirmacionRed ? dateFrom.AddMonths(ObtenerVigenciaRedMeses()) : dateFrom;

            using var cmd = sqlConn.CreateCommand();
            cmd.Transaction = tran;
            cmd.CommandText = @"
            UPDATE EntityRelation
            SET XMLData = @XMLData,
                XMLDataNew = @XMLDataNew,
                DateFrom = @DateFrom,
                DateTo = @DateTo
            WHERE EntityID = @EntityID
              AND RolID = 403
              AND EntityRelatedID = @EntityRelatedID
              AND RolRelatedID = 10
              AND RelationType = 'Red_Confianza'";
            cmd.Parameters.Add(new SqlParameter("@EntityID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(medicoEntityID) });
            cmd.Parameters.Add(new SqlParameter("@EntityRelatedID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(pacienteEntityID) });
            cmd.Parameters.Add(new SqlParameter("@XMLData", SqlDbType.NVarChar) { Value = xmlData });
            cmd.Parameters.Add(new SqlParameter("@DateFrom", SqlDbType.DateTime) { Value = dateFrom });
            cmd.Parameters.Add(new SqlParameter("@DateTo", SqlDbType.DateTime) { Value = dateTo });
            cmd.Parameters.Add(new SqlParameter("@XMLDataNew", SqlDbType.NVarChar) { Value = xmlData });

            var result = await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            return result > 0;
        }

        /// <summary>
        /// Resolves the doctor's and the patient's entity ids, throwing when either is missing, and
        /// hands the check to UserServices. Nothing is awaited, so the work runs synchronously.
        /// </summary>
        public async Task<bool> ExisteRedConfianza(int pacienteEntRoleID, int medicoEntRoleID)
        {
            var userService = new UserServices(_dbContext);
            var entityMedico = userService.GetInfoMedicoByEntRoleId(medicoEntRoleID)
                ?? throw new Exception("No se han encontrado matrículas registradas para el médico.");
            var entityPaciente = userService.GetEntityIdPatientByEntRoleId(pacienteEntRoleID)
                ?? throw new Exception("Paciente no encontrado para ese EntRoleID.");
            return userService.ExisteRedConfianza(entityMedico, entityPaciente);
        }

        /// <summary>
        /// Resolves the entities the same way as ExisteRedConfianza; the returned date comes from
        /// UserServices.
        /// </summary>
        public async Task<DateTime?> ObtenerVigenciaRedConfianza(int pacienteEntRoleID, int medicoEntRoleID)
        {
            var userService = new UserServices(_dbContext);
            var entityMedico = userService.GetInfoMedicoByEntRoleId(medicoEntRoleID)
                ?? throw new Exception("No se han encontrado matrículas registradas para el médico.");
            var entityPaciente = userService.GetEntityIdPatientByEntRoleId(pacienteEntRoleID)
                ?? throw new Exception("Paciente no encontrado para ese EntRoleID.");
            return userService.ObtenerVigenciaRedConfianza(entityMedico, entityPaciente);
        }

        /// <summary>
        /// Estado de la última invitación para el par (paciente, medico). Si la invitación
        /// seguía Pendiente pero ya venció, se reporta como "Vencida" sin modificar la base.
        /// </summary>
        /// <returns>
        /// bloqueado=true mientras exista una invitación Pendiente que aún no venció.
        /// estado: Pendiente, Vencida, Aceptada, Rechazada o Invalidada (null si no hay
        /// invitación). horasRestantes solo informa cuánto falta si estado=="Pendiente".
        /// </returns>
        public async Task<(bool bloqueado, string estado, double horasRestantes)> EstadoSolicitudRedConfianza(
            int pacienteEntRoleID, int medicoEntRoleID)
        {
            // Reads without a transaction or locks, for display. CrearInvitacionAsync calls the
            // private method with locking instead.
            return await ObtenerEstadoSolicitudRedConfianzaAsync(pacienteEntRoleID, medicoEntRoleID, null, false).ConfigureAwait(false);
        }

        /// <summary>
        /// Takes the most recent invitation for the pair by creation time, with Id breaking ties.
        /// When there is none, it returns not blocked with a null state. With bloquearFilas the
        /// read uses UPDLOCK and HOLDLOCK. These also lock the empty range when no row exists, so a
        /// concurrent creation for the pair waits until the caller's transaction ends.
        /// </summary>
        private async Task<(bool bloqueado, string estado, double horasRestantes)> ObtenerEstadoSolicitudRedConfianzaAsync(
            int pacienteEntRoleID, int medicoEntRoleID, SqlTransaction transaction, bool bloquearFilas)
        {
            var sqlConn = _dbContext.Connection;
            if (sqlConn.State != ConnectionState.Open)
                await sqlConn.OpenAsync().ConfigureAwait(false);

            using (var cmd = sqlConn.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = bloquearFilas
                    ? @"
                        SELECT TOP 1 Estado, FechaCreacionUtc, FechaExpiracionUtc
                        FROM RedConfianzaInvitaciones WITH (UPDLOCK, HOLDLOCK)
                        WHERE MedicoEntRoleID = @MedicoEntRoleID AND PacienteEntRoleID = @PacienteEntRoleID
                        ORDER BY FechaCreacionUtc DESC, Id DESC"
                    : @"
                        SELECT TOP 1 Estado, FechaCreacionUtc, FechaExpiracionUtc
                        FROM RedConfianzaInvitaciones
                        WHERE MedicoEntRoleID = @MedicoEntRoleID AND PacienteEntRoleID = @PacienteEntRoleID
                        ORDER BY FechaCreacionUtc DESC, Id DESC";
                cmd.Parameters.Add(new SqlParameter("@MedicoEntRoleID", SqlDbType.Int) { Value = medicoEntRoleID });
                cmd.Parameters.Add(new SqlParameter("@PacienteEntRoleID", SqlDbType.Int) { Value = pacienteEntRoleID });

                using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (!await rdr.ReadAsync().ConfigureAwait(false))
                        return (false, null, 0);

                    var estado = rdr.GetString(0);
                    DateTime? expira = rdr.IsDBNull(2) ? (DateTime?)null : rdr.GetDateTime(2);

                    // A Pendiente row without an expiry stays Pendiente, is not blocked and
                    // reports zero hours.
                    if (estado == EstadoPendiente && expira.HasValue && expira.Value <= DateTime.UtcNow)
                        estado = EstadoVencida;

                    var horasRestantes = 0d;
                    var bloqueado = false;
                    if (estado == EstadoPendiente && expira.HasValue)
                    {
                        // Example: 90 minutes left gives 1.5 hours and bloqueado true. Math.Max
                        // keeps the value from going negative.
                        horasRestantes = Math.Max(0, (expira.Value - DateTime.UtcNow).TotalHours);
                        bloqueado = horasRestantes > 0;
                    }

                    return (bloqueado, estado, horasRestantes);
                }
            }
        }

        /// <summary>
        /// Synchronous insert of one audit row. Nullable fields become DBNull, and strings are sent
        /// with the declared parameter sizes. The command sets no transaction.
        /// </summary>
        public void InsertAuditoriaRedConfianza(RedConfianzaAuditoria a)
        {
            var sqlConn = _dbContext.Connection;
            using var cmd = sqlConn.CreateCommand();

            cmd.CommandText = @"
                    INSERT INTO RedConfianzaAuditoria
                        (TipoEvento, FechaHora, MedicoEntRoleID, MedicoEntityID, MedicoNombre, MedicoApellido,
                         MedicoDNI, MedicoMN, MedicoMP, MedicoCodSisa, MedicoCodEges, MedicoEmail,
                         PacienteEntRoleID, PacienteNombreApellido, PacienteDNI, PacienteEmail,
                         Canal, IP, UserAgent, Resultado)
                    VALUES
                        (@TipoEvento, @FechaHora, @MedicoEntRoleID, @MedicoEntityID, @MedicoNombre, @MedicoApellido,
                         @MedicoDNI, @MedicoMN, @MedicoMP, @MedicoCodSisa, @MedicoCodEges, @MedicoEmail,
                         @PacienteEntRoleID, @PacienteNombreApellido, @PacienteDNI, @PacienteEmail,
                         @Canal, @IP, @UserAgent, @Resultado)";

            cmd.Parameters.Add(new SqlParameter("@TipoEvento", SqlDbType.NVarChar, 20) { Value = a.TipoEvento });
            cmd.Parameters.Add(new SqlParameter("@FechaHora", SqlDbType.DateTime2) { Value = a.FechaHora });

            cmd.Parameters.Add(new SqlParameter("@MedicoEntRoleID", SqlDbType.Int) { Value = (object)a.MedicoEntRoleID ?? DBNull.Value });
            cmd.Parameters.Add(new SqlParameter("@MedicoEntityID", SqlDbType.NVarChar, 50) { Value = (object)a.MedicoEntityID ?? DBNull.Value });
            cmd.Parameters.Add(new SqlParameter("@MedicoNombre", SqlDbType.NVarChar, 200) { Value = (object)a.MedicoNombre ?? DBNull.Value });
            cmd.Parameters.Add(new SqlParameter("@MedicoApellido", SqlDbType.NVarChar, 200) { Value = (object)a.MedicoApellido ?? DBNull.Value });
            cmd.Parameters.Add(new SqlParameter("@MedicoDNI", SqlDbType.NVarChar, 20) { Value = (object)a.MedicoDNI ?? DBNull.Value });
            cmd.Parameters.Add(new SqlParameter("@MedicoMN", SqlDbType.NVarChar, 20) { Value = (object)a.MedicoMN ?? DBNull.Value });
            cmd.Parameters.Add(new SqlParameter("@MedicoMP", SqlDbType.NVarChar, 20) { Value = (object)a.MedicoMP ?? DBNull.Value });
            cmd.Parameters.Add(new SqlParameter("@MedicoCodSisa", SqlDbType.NVarChar, 30) { Value = (object)a.MedicoCodSisa ?? DBNull.Value });
            cmd.Parameters.Add(new SqlParameter("@MedicoCodEges", SqlDbType.NVarChar, 30) { Value = (object)a.MedicoCodEges ?? DBNull.Value });
            cmd.Parameters.Add(new SqlParameter("@MedicoEmail", SqlDbType.NVarChar, 200) { Value = (object)a.MedicoEmail ?? DBNull.Value });

            cmd.Parameters.Add(new SqlParameter("@PacienteEntRoleID", SqlDbType.Int) { Value = (object)a.PacienteEntRoleID ?? DBNull.Value });
            cmd.Parameters.Add(new SqlParameter("@PacienteNombreApellido", SqlDbType.NVarChar, 200) { Value = (object)a.PacienteNombre ?? DBNull.Value });
            cmd.Parameters.Add(new SqlParameter("@PacienteDNI", SqlDbType.NVarChar, 20) { Value = (object)a.PacienteDNI ?? DBNull.Value });
            cmd.Parameters.Add(new SqlParameter("@PacienteEmail", SqlDbType.NVarChar, 200) { Value = (object)a.PacienteEmail ?? DBNull.Value });

            cmd.Parameters.Add(new SqlParameter("@Canal", SqlDbType.NVarChar, 30) { Value = (object)a.Canal ?? DBNull.Value });
            cmd.Parameters.Add(new SqlParameter("@IP", SqlDbType.NVarChar, 45) { Value = (object)a.IP ?? DBNull.Value });
            cmd.Parameters.Add(new SqlParameter("@UserAgent", SqlDbType.NVarChar, 500) { Value = (object)a.UserAgent ?? DBNull.Value });
            cmd.Parameters.Add(new SqlParameter("@Resultado", SqlDbType.NVarChar, 20) { Value = (object)a.Resultado ?? DBNull.Value });

            if (sqlConn.State != ConnectionState.Open)
                sqlConn.Open();

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Carries the state and remaining hours of the blocking invitation, so the caller can tell
        /// the doctor how long to wait.
        /// </summary>
        public sealed class RedConfianzaReenvioBloqueadoException : Exception
        {
            public string Estado { get; }
            public double HorasRestantes { get; }

            public RedConfianzaReenvioBloqueadoException(string estado, double horasRestantes)
                : base("Ya existe una solicitud pendiente. Todavía no es posible enviar una nueva.")
            {
                this.Estado = estado;
                this.HorasRestantes = horasRestantes;
            }
        }

        /// <summary>
        /// One row of RedConfianzaInvitaciones as read by ObtenerInvitacionPorHashAsync. Canal
        /// stays null until ActualizarCanalInvitacionAsync sets it.
        /// </summary>
        private sealed class InvitacionRedConfianza
        {
            public long Id { get; set; }
            public int MedicoEntRoleID { get; set; }
            public int PacienteEntRoleID { get; set; }
            public string Estado { get; set; }
            public DateTime FechaExpiracionUtc { get; set; }
            public string Canal { get; set; }
        }

        /// <summary>
        /// Returned by ConsultarInvitacionRedConfianza, which returns null instead for a malformed
        /// or unknown token.
        /// </summary>
        public class RedConfianzaConsultaResult
        {
            /// <summary>Pendiente, Vencida, YaRespondida (aceptada o rechazada) o Invalidada (nueva invitación emitida).</summary>
            public string Estado { get; set; }
            /// <summary>True si el paciente ya tenía una relación de confianza vigente con este profesional.</summary>
            public bool YaEsRedVigente { get; set; }
            /// <summary>
            /// Datos del médico que envió la invitación. Se incluye cuando la invitación
            /// está pendiente o ya fue respondida.
            /// </summary>
            public MedicoGet Medico { get; set; }
        }
        /// <summary>
        /// Built by GetMedico; a licence field is null when the doctor has no licence of that type.
        /// </summary>
        public class MedicoGet
        {
            public string Nombre { get; set; }
            public string Apellido { get; set; }
            public string FullName { get; set; }
            public string MatNacional { get; set; }
            public string MatProvincial { get; set; }
        }
    }
}
