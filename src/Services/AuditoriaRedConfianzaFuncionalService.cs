/*
 * Records trust-network invitation events as audit rows: a professional creating a request, and
 * the patient approving or denying it. Both public methods pass through RegistrarSeguroAsync. It
 * builds a RedConfianzaEstadoFinal snapshot, with professional and patient data looked up through
 * UserServices plus channel, IP and user agent, and hands it to AuditoriaService as the final
 * state under the entity id "RedConfianzaInvitacion:{id}". A lookup that fails leaves that part
 * partial and logs a warning. Any other failure inside the registration is logged by exception
 * type only and swallowed, so the awaited task does not fault the invitation flow.
 */
using log4net;
using Zenmevo.Webfeel.Application.Services;
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;
using static Zenmevo.PrestadoresAPI.Controllers.Acts.ActsController;

namespace Zenmevo.PrestadoresAPI.Services
{
    /// <summary>
    /// Adaptador del flujo Web que registra la invitación a través del servicio central,
    /// con su contrato funcional y las identidades de envío y respuesta del paciente.
    /// </summary>
    internal sealed class AuditoriaRedConfianzaFuncionalService
    {
        /// <summary>
        /// Group and action names written to the audit row; the two response actions are chosen
        /// from patient.AceptaRed.
        /// </summary>
        internal const string Grupo = "Red Confianza";
        internal const string AccionCrearSolicitud = "Crear solicitud";
        internal const string AccionSolicitudAprobada = "Solicitud Aprobada";
        internal const string AccionSolicitudDenegada = "Solicitud Denegada";

        /// <summary>
        /// Username recorded for patient responses, which have no authenticated professional.
        /// </summary>
        private const string UsuarioPaciente = "PACIENTE";
        private static readonly ILog Logger = LogManager.GetLogger(typeof(AuditoriaRedConfianzaFuncionalService));

        /// <summary>
        /// Used only to build a fresh UserServices on each registration, for the professional and
        /// patient lookups.
        /// </summary>
        private readonly DBContext _dbContext;
        private readonly AuditoriaService _auditoriaService;

        public AuditoriaRedConfianzaFuncionalService(DBContext dbContext)
        {
            _dbContext = dbContext;
            _auditoriaService = new AuditoriaService();
        }

        /// <summary>
        /// Records the creation of a request with the caller's username and actor "Profesional".
        /// </summary>
        public Task RegistrarSolicitudAsync(
            string username,
            long solicitudId,
            StudyPatient patient,
            string canal,
            string ip,
            string userAgent)
        {
            return RegistrarSeguroAsync(
                username,
                AccionCrearSolicitud,
                "Profesional",
                solicitudId,
                patient,
                canal,
                ip,
                userAgent);
        }

        public Task RegistrarRespuestaAsync(
            long solicitudId,
            StudyPatient patient,
            string canal,
            string ip,
            string userAgent)
        {
            // A true AceptaRed is audited as an approved request and false as a denied one; the
            // same text becomes both the action and the snapshot's Resultado.
            string accion = patient.AceptaRed
                ? AccionSolicitudAprobada
                : AccionSolicitudDenegada;

            return RegistrarSeguroAsync(
                UsuarioPaciente,
                accion,
                "Paciente",
                solicitudId,
                patient,
                canal,
                ip,
                userAgent);
        }

        private async Task RegistrarSeguroAsync(
            string username,
            string accion,
            string actor,
            long solicitudId,
            StudyPatient patient,
            string canal,
            string ip,
            string userAgent)
        {
            try
            {
                var userService = new UserServices(_dbContext);
                // The event time is taken in UTC when the snapshot is built, not when the row is
                // inserted.
                var estado = new RedConfianzaEstadoFinal
                {
                    FechaHoraEventoUtc = DateTime.UtcNow,
                    SolicitudId = solicitudId,
                    Resultado = accion,
                    Actor = actor,
                    Profesional = CrearProfesional(userService, patient.MedicoEntRoleID),
                    Paciente = CrearPaciente(userService, patient),
                    Contexto = new RedConfianzaContextoEstado
                    {
                        Canal = canal,
                        Ip = ip,
                        UserAgent = userAgent,
                    },
                };

                // Motivo is passed as null with permitirMotivoNulo set, so the audit row stores a
                // null reason rather than the placeholder used for blank required fields.
                await _auditoriaService.RegistrarAsync(
                    username,
                    Grupo,
                    accion,
                    null,
                    CrearEntidadId(solicitudId),
                    null,
                    estado,
                    true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                try
                {
                    // Only the exception's type name is logged, never its message, matching how
                    // AuditoriaService logs its own failures.
                    Logger.ErrorFormat(
                        "No se pudo preparar la auditoría funcional de Red de Confianza. TipoFalla: {0}. La operación funcional no será afectada.",
                        ex.GetType().FullName ?? "Exception");
                }
                catch
                {
                    // Una falla del log no debe alterar la respuesta funcional de la invitación.
                }
            }
        }

        private static RedConfianzaProfesionalEstado CrearProfesional(
            UserServices userService,
            int medicoEntRoleId)
        {
            try
            {
                // Any exception from the lookup or from reading its fields drops to the catch
                // below.
                ImagesServices.MedicoInfoCompleta profesional = userService.GetInfoCompletaMedicoByEntRoleId(medicoEntRoleId);
                return new RedConfianzaProfesionalEstado
                {
                    EntRoleId = profesional.EntRoleID,
                    EntityId = profesional.EntityID,
                    Nombre = profesional.Nombre,
                    Apellido = profesional.Apellido,
                    Dni = profesional.DNI,
                    MatriculaNacional = profesional.MN,
                    MatriculaProvincial = profesional.MP,
                    CodigoSisa = profesional.CodSisa,
                    CodigoEges = profesional.CodEges,
                    Email = profesional.Email,
                };
            }
            catch (Exception ex)
            {
                // Con solo EntRoleID la auditoría se conserva sin bloquear la invitación.
                RegistrarFallaEnriquecimiento("profesional", ex);
                // On failure the snapshot keeps only the role id taken from the request, with
                // every other field null.
                return new RedConfianzaProfesionalEstado { EntRoleId = medicoEntRoleId };
            }
        }

        private static RedConfianzaPacienteEstado CrearPaciente(
            UserServices userService,
            StudyPatient patient)
        {
            // Stays null when the XML is blank, cannot be parsed or the lookup throws, and then
            // the fallbacks below are used.
            XElement pacienteXml = null;
            try
            {
                string xml = userService.GetXmlPacienteByEntRoleId(patient.PacienteEntRoleID);
                pacienteXml = string.IsNullOrWhiteSpace(xml) ? null : XDocument.Parse(xml).Root;
            }
            catch (Exception ex)
            {
                RegistrarFallaEnriquecimiento("paciente", ex);
            }

            // Values from the patient XML win over the request's own data. Apellido has no
            // fallback and stays null without the XML. For example, an XML with a blank Names and
            // " Ana " in Nombre gives "Ana"; no XML gives patient.Nombre as it is.
            return new RedConfianzaPacienteEstado
            {
                EntRoleId = patient.PacienteEntRoleID,
                Nombre = PrimerValor(pacienteXml, "Names", "Nombre") ?? patient.Nombre,
                Apellido = PrimerValor(pacienteXml, "SurNames", "Apellido"),
                Dni = PrimerValor(pacienteXml, "NumeroDocumento", "DNI", "NumDoc") ?? patient.DNI,
                Email = PrimerValor(pacienteXml, "Email") ?? (string.IsNullOrWhiteSpace(patient.Email) ? null : patient.Email.Trim()),
            };
        }

        /// <summary>
        /// Returns the first child of the root, trying the names in order, whose text is not blank,
        /// trimmed. A missing element casts to null and is skipped, and a null root gives null.
        /// </summary>
        private static string PrimerValor(XElement root, params string[] nombres)
        {
            if (root == null)
                return null;

            foreach (string nombre in nombres)
            {
                string valor = (string)root.Element(nombre);
                if (!string.IsNullOrWhiteSpace(valor))
                    return valor.Trim();
            }
            return null;
        }

        private static string CrearEntidadId(long solicitudId)
        {
            // For solicitudId 42 this yields "RedConfianzaInvitacion:42". The invariant culture
            // keeps the text independent of the server's culture.
            return string.Format(
                CultureInfo.InvariantCulture,
                "RedConfianzaInvitacion:{0}",
                solicitudId);
        }

        /// <summary>
        /// Logs that one part of the snapshot (origen) fell back to partial data, with the
        /// exception type only.
        /// </summary>
        private static void RegistrarFallaEnriquecimiento(string origen, Exception exception)
        {
            try
            {
                Logger.WarnFormat(
                    "La auditoría funcional de Red de Confianza continuará con datos parciales de {0}. TipoFalla: {1}.",
                    origen,
                    exception.GetType().FullName ?? "Exception");
            }
            catch
            {
                // No sustituir una falla recuperable del recurso por un efecto lateral del logging.
            }
        }
    }

    /// <summary>
    /// When serialized with XmlSerializer, this sets the root element name to "RedConfianza"
    /// instead of the class name.
    /// </summary>
    [XmlRoot("RedConfianza")]
    public sealed class RedConfianzaEstadoFinal
    {
        public DateTime FechaHoraEventoUtc { get; set; }
        public long SolicitudId { get; set; }
        public string Resultado { get; set; }
        public string Actor { get; set; }
        public RedConfianzaProfesionalEstado Profesional { get; set; }
        public RedConfianzaPacienteEstado Paciente { get; set; }
        public RedConfianzaContextoEstado Contexto { get; set; }
    }

    public sealed class RedConfianzaProfesionalEstado
    {
        public int EntRoleId { get; set; }
        public string EntityId { get; set; }
        public string Nombre { get; set; }
        public string Apellido { get; set; }
        public string Dni { get; set; }
        public string MatriculaNacional { get; set; }
        public string MatriculaProvincial { get; set; }
        public string Email { get; set; }
        public string CodigoSisa { get; set; }
        public string CodigoEges { get; set; }
    }

    public sealed class RedConfianzaPacienteEstado
    {
        public int EntRoleId { get; set; }
        public string Nombre { get; set; }
        public string Apellido { get; set; }
        public string Dni { get; set; }
        public string Email { get; set; }
    }

    public sealed class RedConfianzaContextoEstado
    {
        public string Canal { get; set; }
        public string Ip { get; set; }
        public string UserAgent { get; set; }
    }
}
