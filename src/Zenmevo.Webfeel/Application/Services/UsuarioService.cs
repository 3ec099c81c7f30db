using System.Linq;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.Application.Services
{
    /// <summary>Usuarios del sistema (rol Usuario) y usuarios web del portal (rol Guest), buscados por su alias en el XML del rol.</summary>
    public partial class UsuarioService : RepositoryBase
    {
        public UsuarioService(DBContext dbContext) : base(dbContext) { }

        private UsersRepository Users => new UsersRepository(dbContext);

        public Usuario GetUserByAlias(string alias) => Users.GetByAlias(alias).FirstOrDefault();

        public Usuario GetWebUserByAlias(string alias) =>
            Users.GetByAlias<UsuarioWeb>(Roles.Guest, AppConfig.Instance.WebfeelSettings.RoleXmlDefinitions?.UsuarioWeb?.Alias, alias).FirstOrDefault();

        public Usuario GetUserByEmail(string email) =>
            string.IsNullOrWhiteSpace(email) || AppConfig.Instance.WebfeelSettings.RoleXmlDefinitions?.Usuario?.Email == null ? null :
            QueryRoles<Usuario>("WHERE er.RoleID = @role AND er.DateTo IS NULL AND LOWER(" +
                XmlValue("er.ConsolidatedXML", AppConfig.Instance.WebfeelSettings.RoleXmlDefinitions.Usuario.Email) + ") = LOWER(@email)",
                new { role = (int)Roles.Usuario, email = email.Trim() }).FirstOrDefault();

        public Usuario GetUserThenWebUserByAlias(string alias) => GetUserByAlias(alias) ?? GetWebUserByAlias(alias);

        public Usuario GetByID(int entRoleID) =>
            QueryRoles<Usuario>("WHERE er.EntRoleID = @entRoleID AND er.RoleID = @role", new { entRoleID, role = (int)Roles.Usuario }).FirstOrDefault();

        /// <summary>Da de alta el rol de usuario (con HashedPassword ya calculado) y su persona si no existe.</summary>
        public Usuario CrearUsuario(Usuario usuario) => Crear(usuario);

        public UsuarioWeb CrearUsuarioWeb(UsuarioWeb usuarioWeb) => Crear(usuarioWeb);

        /// <summary>El alias no puede estar tomado por otro usuario ni usuario web; la clave en texto plano no se devuelve.</summary>
        private T Crear<T>(T usuario) where T : Usuario
        {
            if (string.IsNullOrWhiteSpace(usuario.Alias))
                throw new BusinessException(Textos.FaltanCompletarDatosObligatorios);
            if (GetUserThenWebUserByAlias(usuario.Alias) != null)
                throw new BusinessException(Textos.UsuarioYaExiste);
            var persons = new PersonsRepository(dbContext);
            if (usuario.EntityID == null || persons.Get(usuario.EntityID) == null)
                persons.Create(usuario);
            Users.InsertAsync(usuario).GetAwaiter().GetResult();
            usuario.Clave = null;
            return usuario;
        }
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

        /// <summary>El usuario activo con ese e-mail (sin distinguir mayúsculas), para el ingreso con una cuenta externa.</summary>
        public Usuario GetByEmail(string email) => new UsuarioService(dbContext).GetUserByEmail(email);
    }
}
