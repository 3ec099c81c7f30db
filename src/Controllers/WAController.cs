/*
 * Base class for the API controllers, so every action needs an authenticated user. The logged
 * user's alias, companies, sites and roles come from token claims, and the list claims hold JSON.
 * A DBContext and the permission set are each built on first use and kept for the life of the
 * controller instance. The permissions turn the role names in each access string into boolean
 * flags for the user's roles. Dispose releases the context only if it was ever created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Web.Http;
using Newtonsoft.Json;
using Zenmevo.PrestadoresAPI.Models;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.PrestadoresAPI.Controllers
{
    /// <summary>Base de los controladores de la API: exige un token, da el DBContext del pedido y los datos del usuario que vienen en el token.</summary>
    [Authorize]
    public abstract class WAController : ApiController
    {
        /// <summary>
        /// Created on the first read of dbContext; if no action touches it, it stays null and
        /// Dispose has nothing to release.
        /// </summary>
        private DBContext _dbContext;
        /// <summary>
        /// Cached so the reflection in BuildPermissions runs at most once per controller instance.
        /// </summary>
        private AppPermissions _requestAppPermissions;

        public IDbConnectionFactory dbConnectionFactory => AppConfig.Instance.DbConnectionFactory;

        /// <summary>
        /// Each controller instance gets its own context, built over the shared connection factory
        /// from AppConfig.
        /// </summary>
        public DBContext dbContext => _dbContext ?? (_dbContext = new DBContext(dbConnectionFactory));

        protected ClaimsIdentity LoggedIdentity => User?.Identity as ClaimsIdentity;

        private T ClaimJson<T>(string type) where T : new()
        {
            var value = LoggedIdentity?.FindFirst(type)?.Value;
            // A missing or empty claim yields new T(), an empty list for every caller here, so
            // callers can enumerate without a null check.
            return string.IsNullOrEmpty(value) ? new T() : JsonConvert.DeserializeObject<T>(value);
        }

        public string LoggedUserAlias => LoggedIdentity?.FindFirst(ClaimTypes.Name)?.Value;

        public List<string> LoggedUserEmpresas => ClaimJson<List<string>>("Empresas");

        public List<string> SedesHabilitadas => ClaimJson<List<string>>("Sedes");

        public List<LoggedPersonRole> LoggedPersonRoles => ClaimJson<List<LoggedPersonRole>>("WebfeelRoles");

        /// <summary>
        /// Empty when the token has no WebfeelRoles claim, so HasAccess then grants nothing.
        /// </summary>
        public List<int> LoggedPersonRoleIDs => LoggedPersonRoles.Select(r => r.RoleID).ToList();

        /// <summary>
        /// Returns the first role entry with that RoleID, or null, which is what IsLoggedRole
        /// tests.
        /// </summary>
        public LoggedPersonRole LoggedRole(Roles role) => LoggedPersonRoles.FirstOrDefault(r => r.RoleID == (int)role);

        public bool IsLoggedRole(Roles role) => LoggedRole(role) != null;

        /// <summary>Idioma del pedido: el primero que acepta el cliente, o el idioma por defecto.</summary>
        public string lang => Request?.Headers.AcceptLanguage.FirstOrDefault()?.Value ?? AppConfig.Instance.WebfeelSettings?.DefaultLanguage;

        /// <summary>Los permisos de AppPermissions.json con cada XFlag calculado para los roles del usuario logueado.</summary>
        public AppPermissions RequestAppPermissions => _requestAppPermissions ?? (_requestAppPermissions = BuildPermissions(LoggedPersonRoleIDs));

        /// <summary>
        /// The JSON round trip builds a fresh copy, so setting flags never alters the shared
        /// Startup.appPermissions that other requests read.
        /// </summary>
        private static AppPermissions BuildPermissions(List<int> roleIds)
        {
            var permissions = JsonConvert.DeserializeObject<AppPermissions>(JsonConvert.SerializeObject(Startup.appPermissions ?? new AppPermissions()));
            foreach (var permission in typeof(AppPermissions).GetProperties().Select(p => p.GetValue(permissions)).Where(p => p != null))
            {
                // Only bool properties whose name ends in "Flag" are filled; each one is paired
                // with the sibling property that has the same name without that suffix.
                foreach (var flag in permission.GetType().GetProperties().Where(p => p.PropertyType == typeof(bool) && p.Name.EndsWith("Flag")))
                {
                    // For example, "VerFlag" (7 characters) gives Substring(0, 3) = "Ver", whose
                    // string value is the access list; a missing or non-string sibling gives null,
                    // and the flag becomes false.
                    var access = permission.GetType().GetProperty(flag.Name.Substring(0, flag.Name.Length - 4))?.GetValue(permission) as string;
                    flag.SetValue(permission, HasAccess(roleIds, AppCache.Roles, access));
                }
            }
            return permissions;
        }

        /// <summary>Si alguno de los roles tiene acceso: access es una lista separada por comas de nombres o números de rol.</summary>
        public static bool HasAccess(IEnumerable<int> roleIds, IReadOnlyDictionary<string, int> roles, string access)
        {
            // No roles or a blank access string means no access, never an exception.
            if (roleIds == null || string.IsNullOrWhiteSpace(access)) return false;
            // Each comma-separated entry is first looked up as a role name (with AppCache.Roles,
            // case is ignored), then parsed as a number. For example, access "Empresa, 7" with
            // roleIds [7] is true through the second entry.
            return access.Split(',').Select(a => a.Trim()).Any(a =>
                (roles.TryGetValue(a, out int id) || int.TryParse(a, out id)) && roleIds.Contains(id));
        }

        /// <summary>Tipo de relación entre dos roles.</summary>
        public Dictionary<(Roles, Roles), RelationTypes> RoleValuesRelationTypes { get; } = new Dictionary<(Roles, Roles), RelationTypes>
        {
            { (Roles.Empresa, Roles.Sede), RelationTypes.InstanciaSede },
            { (Roles.Sede, Roles.Agendable), RelationTypes.SedeAgendable },
            { (Roles.Empresa, Roles.Agendable), RelationTypes.SedeAgendable },
            { (Roles.Empresa, Roles.Usuario), RelationTypes.UsuarioPermisoEmpresa },
            { (Roles.FENROLOR, Roles.Agendable), RelationTypes.SistemaExternoProfesional },
            { (Roles.FENROLOR, Roles.Sede), RelationTypes.SistemaExternoSede },
            { (Roles.Webservice, Roles.Agendable), RelationTypes.SistemaExternoAgendable },
            { (Roles.Webservice, Roles.Profesional), RelationTypes.SistemaExternoProfesional },
            { (Roles.Webservice, Roles.Sede), RelationTypes.SistemaExternoSede },
            { (Roles.Webservice, Roles.Cobertura), RelationTypes.SistemaExternoAgendable },
            { (Roles.Webservice, Roles.Plan), RelationTypes.SistemaExternoAgendable },
        };

        /// <summary>
        /// The context is disposed only when the framework disposes the controller with disposing
        /// true, and only if it was created.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) _dbContext?.Dispose();
            base.Dispose(disposing);
        }
    }
}
