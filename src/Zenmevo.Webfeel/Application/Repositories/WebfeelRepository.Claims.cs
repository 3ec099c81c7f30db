using System.Collections.Generic;
using System.Linq;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.Application.Repositories
{
    public partial class WebfeelRepository
    {
        public PlanesRepository Planes => new PlanesRepository(dbContext, "PLAN");
        public PrestadoresRepository Prestadores => new PrestadoresRepository(dbContext);
    }

    public class PrestadoresRepository : RepositoryBase
    {
        public PrestadoresRepository(DBContext dbContext) : base(dbContext) { }

        private const string Vigente = " AND (r.DateTo IS NULL OR r.DateTo >= GETDATE())";
        private const string EmpresasDelUsuario = "SELECT u.EntityID FROM EntityRelation u WHERE u.RelationType = 'UsuarioPermisoEmpresa' AND u.EntityRelatedID = @usuario";

        private List<Prestador> Where(string condition, object param) =>
            QueryRoles<Prestador>("WHERE er.RoleID = " + (int)Roles.Prestador + " AND " + condition, param);

        public Prestador Get(int? entRoleID) => Where("er.EntRoleID = @entRoleID", new { entRoleID }).FirstOrDefault();

        /// <summary>El prestador vigente con convenio con la cobertura o el plan que factura por el agendable, la sede o la empresa:
        /// primero el del agendable, luego el de la sede, luego el de la empresa; a igual efector, el convenio del plan.</summary>
        public Prestador GetParaCita(int coberturaID, int planID, int agendableID, int? empresaID, int? sedeID, bool useCollate)
        {
            string collate = Collate(useCollate);
            int? id = ExecuteScalar<int?>(@"SELECT TOP 1 er.EntRoleID FROM EntityRole er
 JOIN EntityRelation r ON r.EntityID = er.EntityID AND r.RelationType = 'PrestadorCobertura'" + Vigente + @"
 JOIN EntityRole c ON c.EntityID = r.EntityRelatedID" + collate + @" AND c.RoleID = r.RolRelatedID AND c.EntRoleID IN (@coberturaID, @planID)
 JOIN EntityRelation e ON e.EntityID = er.EntityID AND e.RelationType = 'PrestadorEfector' AND (e.DateTo IS NULL OR e.DateTo >= GETDATE())
 JOIN EntityRole x ON x.EntityID = e.EntityRelatedID" + collate + @" AND x.RoleID = e.RolRelatedID AND x.EntRoleID IN (@agendableID, @empresaID, @sedeID)
 WHERE er.RoleID = @role AND er.DateTo IS NULL
 ORDER BY CASE x.EntRoleID WHEN @agendableID THEN 0 WHEN @sedeID THEN 1 ELSE 2 END, CASE c.EntRoleID WHEN @planID THEN 0 ELSE 1 END",
                new { coberturaID, planID, agendableID, empresaID, sedeID, role = (int)Roles.Prestador });
            return id == null ? null : Get(id);
        }

        /// <summary>Los prestadores que facturan por el usuario (como efector), por sus empresas o por las sedes de sus empresas.</summary>
        public List<Prestador> GetByUsuario(string usuario) =>
            Where(@"er.DateTo IS NULL AND er.EntityID IN (SELECT r.EntityID FROM EntityRelation r WHERE r.RelationType = 'PrestadorEfector'" + Vigente + @"
 AND (r.EntityRelatedID = @usuario OR r.EntityRelatedID IN (" + EmpresasDelUsuario + @")
 OR r.EntityRelatedID IN (SELECT s.EntityRelatedID FROM EntityRelation s WHERE s.RelationType = 'InstanciaSede' AND s.EntityID IN (" + EmpresasDelUsuario + "))))",
                new { usuario });
    }
}
