/*
 * Works out which company entity IDs a user alias may access. The abstract base keeps the
 * DBContext it is given. The variant that skips external systems finds the user by alias and
 * returns the companies from that user's permission relations that are still in force.
 */
using System.Collections.Generic;
using System.Linq;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.Application.ExternalIO
{
    /// <summary>Empresas a las que accede un usuario.</summary>
    public abstract class EmpresaServices
    {
        protected readonly DBContext dbContext;

        protected EmpresaServices(DBContext dbContext)
        {
            this.dbContext = dbContext;
        }

        public abstract IEnumerable<string> GetEmpresasByUser(string alias);
    }
}

namespace Zenmevo.Webfeel.Application.ExternalIO.Services
{
    /// <summary>Empresas del usuario según las relaciones UsuarioPermisoEmpresa de la base principal, sin consultar sistemas externos.</summary>
    public class EmpresaServicesNoExternalIO : EmpresaServices
    {
        public EmpresaServicesNoExternalIO(DBContext dbContext) : base(dbContext) { }

        public override IEnumerable<string> GetEmpresasByUser(string alias)
        {
            var usuario = new UsuarioService(dbContext).GetUserThenWebUserByAlias(alias);
            // An unknown alias returns an empty list rather than null, so callers can enumerate
            // the result without a check.
            if (usuario == null) return new List<string>();
            // A relation with no DateTo never expires, and one whose DateTo is at or after the
            // current moment still counts. Distinct merges several relations to the same company
            // into one ID.
            return new EntityRelationRepository(dbContext)
                .Get(null, (int?)Roles.Empresa, usuario.EntityID, null, RelationTypes.UsuarioPermisoEmpresa)
                .Where(r => r.DateTo == null || r.DateTo >= System.DateTime.Now)
                .Select(r => r.EntityID).Distinct().ToList();
        }
    }
}
