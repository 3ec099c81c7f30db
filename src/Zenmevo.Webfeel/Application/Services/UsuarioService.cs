using System.Linq;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.Application.Services
{
    /// <summary>Usuarios del sistema (rol Usuario) y usuarios web del portal (rol Guest), buscados por su alias en el XML del rol.</summary>
    public class UsuarioService : RepositoryBase
    {
        public UsuarioService(DBContext dbContext) : base(dbContext) { }

        public Usuario GetUserByAlias(string alias) =>
            alias == null || AppConfig.Instance.WebfeelSettings.RoleXmlDefinitions?.Usuario == null ? null :
            QueryRoles<Usuario>("WHERE er.RoleID = @role AND er.DateTo IS NULL AND " +
                XmlValue("er.ConsolidatedXML", AppConfig.Instance.WebfeelSettings.RoleXmlDefinitions.Usuario.Alias) + " = @alias",
                new { role = (int)Roles.Usuario, alias }).FirstOrDefault();

        public Usuario GetWebUserByAlias(string alias) =>
            alias == null || AppConfig.Instance.WebfeelSettings.RoleXmlDefinitions?.UsuarioWeb == null ? null :
            QueryRoles<UsuarioWeb>("WHERE er.RoleID = @role AND er.DateTo IS NULL AND " +
                XmlValue("er.ConsolidatedXML", AppConfig.Instance.WebfeelSettings.RoleXmlDefinitions.UsuarioWeb.Alias) + " = @alias",
                new { role = (int)Roles.Guest, alias }).FirstOrDefault();

        public Usuario GetUserThenWebUserByAlias(string alias) => GetUserByAlias(alias) ?? GetWebUserByAlias(alias);

        public Usuario GetByID(int entRoleID) =>
            QueryRoles<Usuario>("WHERE er.EntRoleID = @entRoleID AND er.RoleID = @role", new { entRoleID, role = (int)Roles.Usuario }).FirstOrDefault();
    }

    /// <summary>Profesionales que ingresan a la aplicación de prestadores.</summary>
    public partial class PrestadorServices
    {
        private readonly DBContext dbContext;

        public PrestadorServices(DBContext dbContext)
        {
            this.dbContext = dbContext;
        }

        public Usuario GetByAlias(string alias) => new UsuarioService(dbContext).GetUserByAlias(alias);
    }
}
