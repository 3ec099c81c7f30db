/*
 * Turns an external launch request into a one-time launch code and a redirect URI. The request
 * first passes the enabled check, the client id and integration key check, and then document and
 * correlation-id validation. It then opens one DBContext and resolves exactly one patient and
 * exactly one professional user, and it checks that the professional's roles grant Historia
 * Clínica access. Only then does it store a ticket in ExternalLaunchTicketStore. Every rejection
 * is an ExternalAccessException that carries a status, a Spanish public message and a log reason.
 */
using Zenmevo.PrestadoresAPI.Controllers;
using Zenmevo.PrestadoresAPI.Models.ExternalAccess;
using Zenmevo.PrestadoresAPI.Security;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Enums;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;

namespace Zenmevo.PrestadoresAPI.Services.ExternalAccess
{
    public sealed class ExternalAccessService
    {
        private const HttpStatusCode UnprocessableEntity = (HttpStatusCode)422;
        private readonly ExternalAccessSettings settings;

        public ExternalAccessService(ExternalAccessSettings settings)
        {
            // Settings are read on every call, so an enable flag or client id held in them is
            // checked per request.
            this.settings = settings ?? throw new ArgumentNullException("settings");
        }

        public ExternalLaunchResult CreateLaunch(ExternalLaunchRequest request)
        {
            if (request == null)
            {
                throw InvalidRequest("request_null");
            }

            // A disabled integration answers 404, and this check runs before the credentials are
            // looked at.
            if (!settings.IsEnabled)
            {
                throw new ExternalAccessException(HttpStatusCode.NotFound, "La integración solicitada no está disponible.", "integration_disabled");
            }

            // The stored client id is compared ordinally with the trimmed request value, and the
            // key is checked against a stored hash. Both failures share one 401 and one message,
            // so the response does not say which part was wrong.
            if (!string.Equals(settings.ClientId, request.ClientId?.Trim(), StringComparison.Ordinal)
                || !IntegrationKeyVerifier.Verify(request.IntegrationKey, settings.IntegrationKeyHash))
            {
                throw new ExternalAccessException(HttpStatusCode.Unauthorized, "No fue posible validar la integración.", "invalid_client_credentials");
            }

            // The request's document fields are trimmed in place here, and ResolvePatient and
            // ResolveProfessionalUser below rely on those trimmed values.
            NormalizeAndValidate(request);

            // A missing or blank correlation id becomes a GUID in "N" format: 32 hex digits, which
            // always passes the check below.
            string correlationId = string.IsNullOrWhiteSpace(request.CorrelationId)
                ? Guid.NewGuid().ToString("N")
                : request.CorrelationId.Trim();

            // The request is rejected if the id is over 100 characters or holds any character
            // other than letters, digits, '.', '_', ':' and '-'.
            if (correlationId.Length > 100 || !Regex.IsMatch(correlationId, "^[A-Za-z0-9._:-]+$"))
            {
                throw InvalidRequest("correlation_id_too_long");
            }

            // All lookups share this context, and the ticket is stored before it is disposed.
            using (DBContext dbContext = new DBContext())
            {
                // The patient is resolved first, so an unknown patient yields patient_not_found
                // even if the professional is also unknown.
                int patientEntRoleId = ResolvePatient(dbContext, request.PatientDocumentType, request.PatientDocumentNumber);
                Usuario professional = ResolveProfessionalUser(dbContext, request.ProfessionalDocumentType, request.ProfessionalDocumentNumber);
                PersonRoleRepository personRoles = new PersonRoleRepository(dbContext);
                // Role ids come from the professional's EntityID, not from the user's EntRoleID.
                List<int> roleIds = personRoles.GetRoles(professional.EntityID)
                    .Select(role => role.RoleID)
                    .ToList();
                if (!WAController.HasAccess(roleIds, Zenmevo.Webfeel.Application.AppCache.Roles, Startup.appPermissions.HistoriaClinica?.Access))
                {
                    throw new ExternalAccessException(HttpStatusCode.Forbidden, "El profesional no posee acceso a Historia Clínica.", "history_permission_denied");
                }

                // The ticket binds the client id, professional alias, patient and correlation id.
                // Only the random code leaves the service, and it expires after
                // settings.LaunchCodeLifetime.
                string launchCode = ExternalLaunchTicketStore.Create(new ExternalLaunchTicket
                {
                    ClientId = settings.ClientId,
                    UserAlias = professional.Alias,
                    PatientEntRoleId = patientEntRoleId,
                    CorrelationId = correlationId,
                    ExpiresAtUtc = DateTimeOffset.UtcNow.Add(settings.LaunchCodeLifetime)
                });

                return new ExternalLaunchResult(BuildRedirectUri(launchCode, correlationId), correlationId, professional.EntRoleID, patientEntRoleId);
            }
        }

        /// <summary>
        /// Gathers candidate entity ids from three sources: generic document keys, the agendable
        /// CUIT read via the configured XPath, and patient records with the same document. It then
        /// keeps each entity that has a Profesional or Agendable role and a UserON role with a
        /// loadable alias. Exactly one distinct user must remain.
        /// </summary>
        private Usuario ResolveProfessionalUser(DBContext dbContext, string documentType, string documentNumber)
        {
            // The comparer ignores case, so the same entity id returned by several sources is
            // counted once.
            HashSet<string> entityIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            WebfeelRepository repository = new WebfeelRepository(dbContext);
            PersonRoleRepository personRoles = new PersonRoleRepository(dbContext);

            ProfessionalDocumentRepository documentRepository = new ProfessionalDocumentRepository(dbContext);
            foreach (string entityId in documentRepository.FindEntityIdsByGenericKey(documentType, documentNumber))
            {
                entityIds.Add(entityId);
            }
            // This flag is set by the CUIT lookup and is read only when no user is found, to
            // choose between 422 and 404.
            bool unsafeProfessionalCuit;
            foreach (string entityId in documentRepository.FindEntityIdsByAgendableCuit(
                documentType,
                documentNumber,
                settings.AgendableCuitXPath,
                out unsafeProfessionalCuit))
            {
                entityIds.Add(entityId);
            }

            // Patient search is capped at 1000 rows, and rows without an EntityID are skipped.
            foreach (Paciente patient in repository.Patients.Search(documentNumber, documentType, pageSize: 1000))
            {
                if (!string.IsNullOrWhiteSpace(patient.EntityID))
                {
                    entityIds.Add(patient.EntityID);
                }
            }

            List<Usuario> users = new List<Usuario>();
            Zenmevo.Webfeel.Application.Services.UsuarioService userService = new Zenmevo.Webfeel.Application.Services.UsuarioService(dbContext);
            foreach (string entityId in entityIds)
            {
                List<PersonRole> roles = personRoles.GetRoles(entityId).ToList();
                bool canonicalProfessional = roles.Any(role => role.RoleID == (int)Roles.Profesional || role.RoleID == (int)Roles.Agendable);
                // SingleOrDefault throws InvalidOperationException, not ExternalAccessException,
                // if one entity has two UserON roles.
                PersonRole userRole = roles.SingleOrDefault(role => role.RoleID == (int)Roles.UserON);
                if (!canonicalProfessional || userRole == null)
                {
                    continue;
                }

                Usuario mappedUser = Zenmevo.Webfeel.Application.AppConfig.Mappers.Usuario(userRole);
                // An entity whose mapped role has no alias is skipped without an error.
                Usuario authenticationUser = string.IsNullOrWhiteSpace(mappedUser?.Alias)
                    ? null
                    : userService.GetUserByAlias(mappedUser.Alias);
                if (authenticationUser != null)
                {
                    users.Add(authenticationUser);
                }
            }

            // Two entity ids that lead to the same login collapse into one. For example, users
            // with EntRoleIDs 5, 5 and 8 leave two users, which yields a 409 below.
            users = users
                .GroupBy(user => user.EntRoleID)
                .Select(group => group.First())
                .ToList();

            if (users.Count == 0)
            {
                // 422 is returned only when no source yielded any entity id and the CUIT lookup
                // raised its flag. Any other empty result is 404.
                if (entityIds.Count == 0 && unsafeProfessionalCuit)
                {
                    throw new ExternalAccessException(UnprocessableEntity, "El CUIT registrado para el profesional no tiene el formato esperado o no permite obtener el DNI informado.", "professional_cuit_incompatible");
                }

                throw new ExternalAccessException(HttpStatusCode.NotFound, "No se encontró un profesional habilitado para el documento informado.", "professional_not_found");
            }

            if (users.Count > 1)
            {
                throw new ExternalAccessException(HttpStatusCode.Conflict, "El documento informado corresponde a más de un profesional.", "professional_duplicated");
            }

            return users[0];
        }

        /// <summary>
        /// Searches up to 1000 matching patients and collapses them by EntRoleID. For example, rows
        /// with EntRoleIDs 7, 7 and 9 give two distinct patients and a 409. No rows give a 404, and
        /// a single one returns its EntRoleID.
        /// </summary>
        private static int ResolvePatient(DBContext dbContext, string documentType, string documentNumber)
        {
            PatientRepository patients = new PatientRepository(dbContext);
            IEnumerable<Paciente> matches = patients.Search(documentNumber, documentType, pageSize: 1000);
            List<Paciente> distinct = matches
                .GroupBy(patient => patient.EntRoleID)
                .Select(group => group.First())
                .ToList();

            if (distinct.Count == 0)
            {
                throw new ExternalAccessException(HttpStatusCode.NotFound, "No se encontró el paciente informado.", "patient_not_found");
            }

            if (distinct.Count > 1)
            {
                throw new ExternalAccessException(HttpStatusCode.Conflict, "El documento informado corresponde a más de un paciente.", "patient_duplicated");
            }

            return distinct[0].EntRoleID;
        }

        /// <summary>
        /// Trims each document field in place, so the caller's request object is changed. Types
        /// must be in the settings' allowed lists, and each number must be non-blank and at most 50
        /// characters after trimming.
        /// </summary>
        private void NormalizeAndValidate(ExternalLaunchRequest request)
        {
            request.ProfessionalDocumentType = request.ProfessionalDocumentType?.Trim();
            request.ProfessionalDocumentNumber = request.ProfessionalDocumentNumber?.Trim();
            request.PatientDocumentType = request.PatientDocumentType?.Trim();
            request.PatientDocumentNumber = request.PatientDocumentNumber?.Trim();

            if (!settings.IsAllowedProfessionalDocumentType(request.ProfessionalDocumentType)
                || !settings.IsAllowedPatientDocumentType(request.PatientDocumentType)
                || string.IsNullOrWhiteSpace(request.ProfessionalDocumentNumber)
                || string.IsNullOrWhiteSpace(request.PatientDocumentNumber)
                || request.ProfessionalDocumentNumber.Length > 50
                || request.PatientDocumentNumber.Length > 50)
            {
                throw InvalidRequest("invalid_document_parameters");
            }
        }

        private Uri BuildRedirectUri(string launchCode, string correlationId)
        {
            // Removing the trailing slash keeps a single '/' before the "#/" fragment.
            string targetBase = settings.CleverPrestadoresUri.AbsoluteUri.TrimEnd('/');
            // The query sits inside the hash fragment, and each value is URL-encoded. The
            // base64url launch code passes through unchanged because '-' and '_' need no encoding.
            return new Uri(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "{0}/#/external/patient-documents?code={1}&client_id={2}&correlation_id={3}",
                    targetBase,
                    HttpUtility.UrlEncode(launchCode),
                    HttpUtility.UrlEncode(settings.ClientId),
                    HttpUtility.UrlEncode(correlationId)),
                UriKind.Absolute);
        }

        /// <summary>
        /// Every 400 shares one public message, and only the log reason tells the cases apart.
        /// </summary>
        private static ExternalAccessException InvalidRequest(string reason)
        {
            return new ExternalAccessException(
                HttpStatusCode.BadRequest,
                "Los parámetros de acceso son inválidos o están incompletos.",
                reason);
        }
    }

    /// <summary>
    /// Holds the redirect URI and correlation id, together with the professional's EntRoleID and
    /// the patient's EntRoleID.
    /// </summary>
    public sealed class ExternalLaunchResult
    {
        public ExternalLaunchResult(Uri redirectUri, string correlationId, int userEntRoleId, int patientEntRoleId)
        {
            RedirectUri = redirectUri;
            CorrelationId = correlationId;
            UserEntRoleId = userEntRoleId;
            PatientEntRoleId = patientEntRoleId;
        }

        public Uri RedirectUri { get; }
        public string CorrelationId { get; }
        public int UserEntRoleId { get; }
        public int PatientEntRoleId { get; }
    }
}
