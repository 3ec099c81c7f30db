/*
 * Issues OAuth tokens through OWIN's authorization server. Client validation accepts every request
 * but stores client_id and cod_prestador in the OWIN context. The password grant then reads them
 * to choose how the user is found: by an external provider code, by numeric user ID, or by alias,
 * depending on the client ID. Once the password checks out, it loads roles, companies and sites
 * and packs them into JSON claims. A custom external_launch grant trades a launch code for a token
 * tied to a patient, and TokenEndpoint echoes those extra values in the token response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Web;
using System.Web.Http;
using log4net;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using Zenmevo.PrestadoresAPI.Controllers;
using Zenmevo.PrestadoresAPI.Models;
using Zenmevo.PrestadoresAPI.Models.ExternalAccess;
using Zenmevo.PrestadoresAPI.Services;
using Zenmevo.PrestadoresAPI.Services.ExternalAccess;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Application.ExternalIO;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.ExternalIO.Services;
using Newtonsoft.Json;
using Zenmevo.Webfeel.Models;
using System.Threading.Tasks;

namespace Zenmevo.PrestadoresAPI.Providers {
    public class AuthServerProvider : OAuthAuthorizationServerProvider {
        /// <summary>
        /// Shared by all instances; only the login-audit helper uses it.
        /// </summary>
        private static readonly AuditoriaService Auditoria = new AuditoriaService();

        /// <summary>
        /// Default token lifetime in days, as text; used when the request has no expires_in query
        /// value.
        /// </summary>
        internal string DiasToken { get; set; }

        /// <summary>
        /// Runs before the grant methods, which read the ClientId and CodPrestador entries set
        /// here, so both must be stored at this point.
        /// </summary>
        public async override Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context) {
            // Resource owner password credentials does not provide a client ID.
            if (!string.IsNullOrWhiteSpace(context.Parameters["client_id"]))
                context.OwinContext.Set("ClientId", context.Parameters["client_id"]);

            if (!string.IsNullOrWhiteSpace(context.Parameters["cod_prestador"]))
                context.OwinContext.Set("CodPrestador", context.Parameters["cod_prestador"]);

            // Marks every client valid; rejection happens only in the grant methods.
            await Task.Run(() => { return context.Validated(); });
        }

        /// <summary>
        /// Looks up the user through one of several branches keyed on client ID, then builds the
        /// identity claims. Any branch that sets an error returns without validating. Exceptions
        /// are logged and rethrown.
        /// </summary>
        public async override Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context) {
            
            try {
                using (DBContext ctx = new DBContext()) {
                    SecurityService securityService = new SecurityService(ctx);
                    UsuarioService userService = new UsuarioService(ctx);
                    PrestadorServices prestadorServices = new PrestadorServices(ctx);
                    WebfeelRepository wfRepo = new WebfeelRepository(ctx);
                    List<string> strEmpresasIds = new List<string>();


                    Usuario usuario = null;
                    string clientId = context.OwinContext.Get<string>("ClientId");
                    string codPrestador = context.OwinContext.Get<string>("CodPrestador");


                    // The first two provider-code branches need the configured entity ID to
                    // resolve the external code, so they throw a configuration error when it is
                    // blank.
                    if (clientId == "FenrolorPrestadoresWeb" && !string.IsNullOrWhiteSpace(codPrestador)) {
                        if (string.IsNullOrWhiteSpace(Startup.webApiSettings.O2KSettings.EntityID))
                            throw new System.Configuration.ConfigurationException("Falta configurar O2KEntityID");

                        // The lookup must match exactly one agendable: zero or several matches end
                        // with invalid_grant.
                        var searchResult = wfRepo.Agendables.SearchByExternalID(codPrestador, Startup.webApiSettings.O2KSettings.EntityID);

                        if (!searchResult.Any()) {
                            context.SetError("invalid_grant", "No se encontró ese agendable.");
                            return;
                        } else if (searchResult.Count() > 1) {
                            context.SetError("invalid_grant", "Agendable duplicado.");
                            return;
                        }

                        Agendable ag = searchResult.Single();

                        // The password is checked against the user tied to the agendable's entity.
                        // The user is then reloaded by alias, so the claims come from that reload.
                        usuario = wfRepo.Users.GetByEntityID(ag.EntityID).SingleOrDefault();
                        if (usuario == null || !SecurityService.VerifyHashedPassword(usuario.HashedPassword, context.Password)) {
                            context.SetError("invalid_grant", "User unavailable.");
                            return;
                        }

                        usuario = userService.GetUserThenWebUserByAlias(usuario.Alias);

                    } else if (clientId == "OmarBR" && !string.IsNullOrWhiteSpace(codPrestador)) {
                        if (string.IsNullOrWhiteSpace(Startup.webApiSettings.O2KSettings.EntityID))
                            throw new System.Configuration.ConfigurationException("Falta configurar O2KEntityID");

                        // Only users holding either of the two professional roles are matched;
                        // more than one match makes SingleOrDefault throw, which reaches the outer
                        // catch.
                        usuario = wfRepo.Users.SearchByExternalID(codPrestador, Startup.webApiSettings.O2KSettings.EntityID, Roles.ProfesionalAsociado, Roles.ProfesionalMatriculado).SingleOrDefault();
                        if (usuario == null || !SecurityService.VerifyHashedPassword(usuario.HashedPassword, context.Password)) {
                            context.SetError("invalid_grant", "User unavailable.");
                            return;
                        }
                    } else if (clientId == "webFeelTurnos" && !string.IsNullOrWhiteSpace(codPrestador)) {
                        // Here the provider code is a numeric user ID; non-numeric text throws
                        // FormatException, which is logged and rethrown.
                        usuario = userService.GetByID(int.Parse(codPrestador));
                        if (usuario == null || !SecurityService.VerifyHashedPassword(usuario.HashedPassword, context.Password)) {
                            context.SetError("invalid_grant", "User unavailable.");
                            return;
                        }
                    } else {
                        // With no provider code, or an unrecognised client, the user is found by
                        // the typed user name; each client ID uses its own lookup.
                        if (clientId == "PacientesApp") {

                            usuario = userService.GetWebUserByAlias(context.UserName);
                            // Only this branch presets the company list, taken from configuration,
                            // which skips the per-user company lookup below.
                            strEmpresasIds = AppConfig.Instance.WebfeelSettings.Empresas;

                        } else if (clientId == "PrestadoresApp") {

                            usuario = userService.GetUserByAlias(context.UserName);

                        } else if (clientId == "PrestadoresCALVEVIA") {

                            usuario = prestadorServices.GetByAlias(context.UserName);

                        } else {

                            usuario = userService.GetUserThenWebUserByAlias(context.UserName);


                        }

                        // usuario may be null here, so the audit helper falls back to the typed
                        // user name.
                        if (usuario == null || !SecurityService.VerifyHashedPassword(usuario.HashedPassword, context.Password)) {
                            if (clientId == "PrestadoresCALVEVIA")
                                await RegistrarAuditoriaLoginAsync(usuario, context.UserName, "TradicionalFallido", "Tradicional-CredencialesInvalidas");

                            context.SetError("invalid_grant", "The user name or password is incorrect.");
                            return;
                        }
                    }

                    // Also runs when the configured list is empty, since the check is on contents,
                    // not on the branch taken.
                    if (!strEmpresasIds.Any()) {
                        var empresaService = new EmpresaServicesNoExternalIO(ctx);
                        strEmpresasIds = empresaService.GetEmpresasByUser(usuario.Alias).ToList();
                    }

                    var personRoleRepo = new PersonRoleRepository(ctx);
                    List<PersonRole> roles = personRoleRepo.GetRoles(usuario.EntityID).ToList();

                    // This client also requires at least two roles and an open professional role;
                    // OAuthBearerProvider repeats the same test on every request.
                    if (clientId == "PrestadoresCALVEVIA") {
                        var medicoCalvevia = roles.FirstOrDefault(x => x.RoleID == (int)Roles.Profesional);

                        if (roles.Count() < 2) {
                            await RegistrarAuditoriaLoginAsync(usuario, context.UserName, "TradicionalFallido", "Tradicional-CredencialesInvalidas");
                            context.SetError("invalid_grant", "The user is unavailable.");
                            return;
                        }

                        // A DateTo value means the professional role has ended, so the login is
                        // refused and audited as an inactive professional.
                        if (medicoCalvevia == null || medicoCalvevia.DateTo != null) {
                            await RegistrarAuditoriaLoginAsync(usuario, context.UserName, "TradicionalFallido", "Tradicional-ProfesionalInactivo");
                            context.SetError("invalid_grant", "The user is unavailable.");
                            return;
                        }
                    }

                    // Only users with an agendable role get site filtering; for others
                    // sedesRelacionadas stays empty, which makes every company keep all its sites.
                    var prestador = roles.FirstOrDefault(r => r.RoleID == (int)Roles.Agendable);
                    HashSet<string> sedesRelacionadas = new HashSet<string>();

                    if (prestador != null) {
                        // Finds site-to-agendable relations for this agendable, passing the
                        // current time for both date arguments.
                        var relaciones = wfRepo.EntityRelations.Get(
                            null,
                            (int)Roles.Sede,
                            prestador.EntityID,
                            (int)Roles.Agendable,
                            RelationTypes.SedeAgendable,
                            DateTime.Now,
                            DateTime.Now
                        );

                        // Grouping by EntityID and keeping the keys yields each related site once.
                        sedesRelacionadas = new HashSet<string>(
                            relaciones
                                .GroupBy(r => r.EntityID)
                                .Select(g => g.Key)
                        );
                    }

                    // Deferred query, first enumerated when the Sedes claim is serialized, still
                    // inside the using block while ctx is open.
                    var sedes = (
                            from e in strEmpresasIds
                            from s in ((Func<List<Sede>>)(() => {
                                var empresa = wfRepo.Empresas.Get(e);
                                var todasLasSedes = wfRepo.EmpresaSedes.GetSedesByEmpresa(e, Startup.webApiSettings.UseCollate);
                                var filtradas = todasLasSedes.Where(s => sedesRelacionadas.Contains(s.EntityID));

                                // Falls back to all of a company's sites when none match: with
                                // sites A, B, C and related {B} the result is [B]; with related {}
                                // or {D} it is [A, B, C].
                                return filtradas.Any()
                                    ? filtradas.ToList()
                                    : todasLasSedes.ToList();
                            }))()
                            select s
                        ).Distinct().Select(s => s.EntityID);

                    // Companies, roles and sites travel as JSON strings inside single claims, so
                    // readers must deserialize them.
                    var claims = new List<Claim>
                    {
                        new Claim(ClaimTypes.Name, usuario.Alias),
                        new Claim("UserID", usuario.EntRoleID.ToString()),
                        new Claim("Role", "user"),
                        new Claim("EntityID", usuario.EntityID),
                        // Códigos de empresas no deberían ser sensibles
                        new Claim("ClientId", clientId ?? string.Empty),
                        new Claim("Empresas", JsonConvert.SerializeObject(strEmpresasIds)),
                        new Claim("WebfeelRoles", JsonConvert.SerializeObject(roles.Select(r => new LoggedPersonRole() { EntityID = r.EntityID, EntRoleID = r.EntRoleID, RoleID = r.RoleID, FullName = r.FullName, Sexo = r.Sexo, DOB = r.DOB }))),
                        new Claim("Sedes", JsonConvert.SerializeObject(sedes))
                    };

                    var claimsIdentity = new ClaimsIdentity(context.Options.AuthenticationType);
                    claimsIdentity.AddClaims(claims);

                    // The expires_in query value, in days, overrides DiasToken: "7" gives a ticket
                    // expiring 7 days from now. If both are missing, int.Parse throws and the
                    // error is logged and rethrown.
                    int diasValidez = int.Parse(context.Request.Query.Get("expires_in") ?? DiasToken);

                    context.Validated(new AuthenticationTicket(claimsIdentity, new AuthenticationProperties { ExpiresUtc = DateTimeOffset.UtcNow.AddDays(diasValidez) }));
                    if (clientId == "PrestadoresCALVEVIA")
                        await RegistrarAuditoriaLoginAsync(usuario, context.UserName, "TradicionalExitoso", "Tradicional-Exitoso");
                    return;
                }
            } catch (Exception e) {
                ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
                log.Error("Error en login", e);
                throw;
            }
        }

        /// <summary>
        /// Records a login attempt under the found user's alias or, failing that, the typed name;
        /// both values pass through ValorODesconocido, which also gets the possibly null entity ID.
        /// </summary>
        private static Task RegistrarAuditoriaLoginAsync(Usuario usuario, string usernameIntentado, string accion, string motivo) {
            return Auditoria.RegistrarAsync(
                AuditoriaLogin.ValorODesconocido(usuario?.Alias ?? usernameIntentado),
                "Login Prestadores",
                accion,
                motivo,
                AuditoriaLogin.ValorODesconocido(usuario?.EntityID));
        }


        /// <summary>
        /// Handles only the external_launch grant type; for other types it returns without
        /// validating the request or setting an error.
        /// </summary>
        public override Task GrantCustomExtension(OAuthGrantCustomExtensionContext context)
        {
            if (!string.Equals(context.GrantType, "external_launch", StringComparison.Ordinal))
                return Task.FromResult(0);

            var log = LogManager.GetLogger("ExternalPatientDocumentsAccess");
            ExternalAccessSettings settings = ExternalAccessSettings.Load();
            string clientId = context.OwinContext.Get<string>("ClientId");
            string launchCode = context.Parameters["launch_code"];

            // The integration must be enabled and the client ID must equal the configured one; the
            // settings are loaded again on every call.
            if (!settings.IsEnabled || settings.ClientId != clientId)
            {
                context.SetError("invalid_client", "No fue posible validar la integración.");
                return Task.FromResult(0);
            }

            ExternalLaunchTicket ticket;
            // On failure the reply is invalid_grant, reporting the code as expired or already
            // used.
            if (!ExternalLaunchTicketStore.TryConsume(launchCode, clientId, out ticket))
            {
                log.Warn("event=token_rejected reason=invalid_or_expired_launch_code");
                context.SetError("invalid_grant", "El acceso venció o ya fue utilizado.");
                return Task.FromResult(0);
            }
            try
            {
                using (var dbContext = new DBContext())
                {
                    Usuario usuario = new UsuarioService(dbContext).GetUserByAlias(ticket.UserAlias);

                    if (usuario == null)
                    {
                        context.SetError("invalid_grant", "El profesional ya no se encuentra disponible.");
                        return Task.FromResult(0);
                    }
                    // The identity and its role IDs come from TokenIdentityService; the role IDs
                    // are checked against the clinical-history permission before any ticket is
                    // issued.
                    TokenIdentityResult tokenIdentityResult = new TokenIdentityService(dbContext).Create(
                        usuario,
                        context.Options.AuthenticationType);

                    if (!WAController.HasAccess(
                        tokenIdentityResult.RoleIds,
                        AppCache.Roles,
                        Startup.appPermissions.HistoriaClinica?.Access))
                    {
                        context.SetError("invalid_grant", "El profesional no posee acceso a Historia Clínica.");
                        return Task.FromResult(0);
                    }

                    DateTimeOffset issued = DateTimeOffset.UtcNow;
                    // The patient ID and correlation ID go into the ticket properties, where
                    // TokenEndpoint reads them. Expiry is the configured lifetime added to the
                    // issue time.
                    context.Validated(new AuthenticationTicket(
                        tokenIdentityResult.Identity,
                        new AuthenticationProperties(new Dictionary<string, string>
                        {
                            { "patient_ent_role_id", ticket.PatientEntRoleId.ToString() },
                            { "correlation_id", ticket.CorrelationId }
                        })
                        {
                            IssuedUtc = issued,
                            ExpiresUtc = issued.Add(settings.AccessTokenLifetime)
                        }));
                    log.Info(string.Format(
                        "correlation_id={0} event=token_created user_id={1} patient_id={2}",
                        ticket.CorrelationId,
                        usuario.EntRoleID,
                        ticket.PatientEntRoleId));
                }
            }
            catch (Exception e)
            {
                // ticket is always set here, because the try block starts only after TryConsume
                // succeeds.
                log.Error("correlation_id=" + ticket.CorrelationId + " event=token_error", e);
                context.SetError("server_error", "No fue posible generar el acceso.");
            }
            return Task.FromResult(0);
        }

        /// <summary>
        /// Copies the patient and correlation IDs from the ticket properties into the token JSON
        /// response. Tickets without those entries, such as the password grant's, add nothing.
        /// </summary>
        public override Task TokenEndpoint(OAuthTokenEndpointContext context)
        {
            if (context.Properties?.Dictionary != null)
            {
                string patientEntRoleId;
                if (context.Properties.Dictionary.TryGetValue(
                    "patient_ent_role_id",
                    out patientEntRoleId))
                {
                    context.AdditionalResponseParameters[
                        "patient_ent_role_id"] = patientEntRoleId;
                }

                string correlationId;
                if (context.Properties.Dictionary.TryGetValue(
                    "correlation_id",
                    out correlationId))
                {
                    context.AdditionalResponseParameters[
                        "correlation_id"] = correlationId;
                }
            }

            return Task.FromResult(0);
        }
    }
}
