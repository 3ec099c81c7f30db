/*
 * WebfeelRepository holds one DBContext and creates a new repository on every property read, so
 * all of them share its connection and transaction. Most repositories here read EntityRole rows by
 * passing a WHERE fragment to QueryRoles. The EntityRelation repository instead builds filters
 * over the relation table. External-system lookups find the entity through a relation from the
 * system entity whose XML ExternalID equals the given code, and then return the entity's roles of
 * the wanted type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.Application.Repositories
{
    /// <summary>Punto de entrada a los repositorios de la base principal (cada área agrega los suyos en otra parte de la clase).</summary>
    public partial class WebfeelRepository
    {
        /// <summary>
        /// This is the only state; each property passes it to the repository it creates.
        /// </summary>
        private readonly DBContext dbContext;

        public WebfeelRepository(DBContext dbContext)
        {
            this.dbContext = dbContext;
        }

        public UsersRepository Users => new UsersRepository(dbContext);
        public AgendablesRepository Agendables => new AgendablesRepository(dbContext);
        public EntityRelationRepository EntityRelations => new EntityRelationRepository(dbContext);
        public EmpresasRepository Empresas => new EmpresasRepository(dbContext);
        public EmpresaSedesRepository EmpresaSedes => new EmpresaSedesRepository(dbContext);
    }

    public partial class UsersRepository : RepositoryBase
    {
        /// <summary>
        /// In the external-ID lookup below, the result is always Usuario roles. The roles argument
        /// only filters the relation's RolRelatedID, not the role that is returned.
        /// </summary>
        public UsersRepository(DBContext dbContext) : base(dbContext) { }

        /// <summary>
        /// No DateTo filter is applied, so expired user roles of the entity are included.
        /// </summary>
        public List<Usuario> GetByEntityID(string entityID) =>
            QueryRoles<Usuario>("WHERE er.RoleID = @role AND er.EntityID = @entityID", new { role = (int)Roles.Usuario, entityID });

        /// <summary>Usuarios de la entidad que el sistema externo identifica con ese código, en alguno de los roles dados.</summary>
        public List<Usuario> SearchByExternalID(string externalID, string sistemaEntityID, params Roles[] roles) =>
            QueryRoles<Usuario>(@"WHERE er.RoleID = @role AND er.EntityID IN (SELECT rel.EntityRelatedID FROM EntityRelation rel
 WHERE rel.EntityID = @sistemaEntityID AND rel.RolRelatedID IN @roles AND " + XmlValue("rel.XMLData", "/EntityRelation/ExternalID") + " = @externalID)",
                new { role = (int)Roles.Usuario, sistemaEntityID, externalID, roles = roles.Select(r => (int)r).ToList() });
    }

    public partial class AgendablesRepository : RepositoryBase
    {
        /// <summary>
        /// The agendable lookup below accepts relations of either the SistemaExternoProfesional or
        /// the SistemaExternoAgendable type, and does not filter on the role's DateTo.
        /// </summary>
        public AgendablesRepository(DBContext dbContext) : base(dbContext) { }

        /// <summary>Agendables que el sistema externo identifica con ese código.</summary>
        public IEnumerable<Agendable> SearchByExternalID(string externalID, string sistemaEntityID) =>
            QueryRoles<Agendable>(@"WHERE er.RoleID = @role AND er.EntityID IN (SELECT rel.EntityRelatedID FROM EntityRelation rel
 WHERE rel.EntityID = @sistemaEntityID AND rel.RelationType IN ('SistemaExternoProfesional', 'SistemaExternoAgendable') AND " + XmlValue("rel.XMLData", "/EntityRelation/ExternalID") + " = @externalID)",
                new { role = (int)Roles.Agendable, sistemaEntityID, externalID });
    }

    public partial class EntityRelationRepository : RepositoryBase
    {
        public EntityRelationRepository(DBContext dbContext) : base(dbContext) { }

        /// <summary>
        /// XMLData is cast to nvarchar(max) so it maps to a string, and RelationType maps to
        /// RelationTypeName. The trailing space keeps the appended WHERE separate.
        /// </summary>
        private const string Select = @"SELECT IdRelation, EntityID, RolID, EntityRelatedID, RolRelatedID, RelationType AS RelationTypeName, DateFrom, DateTo, CAST(XMLData AS nvarchar(max)) AS XMLData FROM EntityRelation ";

        /// <summary>
        /// Wraps a single role ID in a one-element array; a null ID stays null, which means no
        /// filter.
        /// </summary>
        public IEnumerable<EntityRelation> Get(string entityRoleID, int? rolID, string entityRelatedID, int? rolRelatedID, RelationTypes? relationType = null, DateTime? desde = null, DateTime? hasta = null) =>
            Get(entityRoleID, rolID.HasValue ? new[] { rolID.Value } : null, entityRelatedID, rolRelatedID.HasValue ? new[] { rolRelatedID.Value } : null, relationType, desde, hasta);

        /// <summary>Relaciones que cumplen los filtros dados; con fechas, sólo las vigentes en ese período.</summary>
        public IEnumerable<EntityRelation> Get(string entityRoleID, IEnumerable<int> rolIDs, string entityRelatedID, IEnumerable<int> rolRelatedIDs, RelationTypes? relationType = null, DateTime? desde = null, DateTime? hasta = null)
        {
            // "1 = 1" lets every optional filter be joined with AND; with no filters, every
            // relation is returned.
            var where = new List<string> { "1 = 1" };
            if (entityRoleID != null) where.Add("EntityID = @entityRoleID");
            if (rolIDs != null) where.Add("RolID IN @rolIDs");
            if (entityRelatedID != null) where.Add("EntityRelatedID = @entityRelatedID");
            if (rolRelatedIDs != null) where.Add("RolRelatedID IN @rolRelatedIDs");
            // The enum is compared by its name, which the parameters produce with ToString.
            if (relationType != null) where.Add("RelationType = @relationType");
            // With desde set to 1 March and hasta set to 31 March, a relation from 15 February to
            // 5 March is kept, one starting 1 April is dropped, and missing dates count as open.
            if (hasta != null) where.Add("(DateFrom IS NULL OR DateFrom <= @hasta)");
            if (desde != null) where.Add("(DateTo IS NULL OR DateTo >= @desde)");
            return Query<EntityRelation>(Select + "WHERE " + string.Join(" AND ", where),
                new { entityRoleID, rolIDs, entityRelatedID, rolRelatedIDs, relationType = relationType?.ToString(), desde, hasta });
        }
    }

    public partial class EmpresasRepository : RepositoryBase
    {
        public EmpresasRepository(DBContext dbContext) : base(dbContext) { }

        /// <summary>
        /// No DateTo filter is applied; the first matching Empresa role is returned, or null if
        /// there is none.
        /// </summary>
        public Empresa Get(string entityID) =>
            QueryRoles<Empresa>("WHERE er.RoleID = @role AND er.EntityID = @entityID", new { role = (int)Roles.Empresa, entityID }).FirstOrDefault();

        /// <summary>
        /// Only current companies are returned, in EntRoleID order.
        /// </summary>
        public List<Empresa> GetAll() =>
            QueryRoles<Empresa>("WHERE er.RoleID = @role AND er.DateTo IS NULL ORDER BY er.EntRoleID", new { role = (int)Roles.Empresa });
    }

    public partial class EmpresaSedesRepository : RepositoryBase
    {
        public EmpresaSedesRepository(DBContext dbContext) : base(dbContext) { }

        /// <summary>Sedes que son instancia de la empresa.</summary>
        public List<Sede> GetSedesByEmpresa(string empresaEntityID, bool useCollate) =>
            QueryRoles<Sede>(@"WHERE er.RoleID = @role AND er.DateTo IS NULL AND er.EntityID IN (SELECT rel.EntityRelatedID FROM EntityRelation rel
 WHERE rel.EntityID = @empresaEntityID AND rel.RelationType = 'InstanciaSede'" + Collate(useCollate) + ")",
                new { role = (int)Roles.Sede, empresaEntityID });
    }

    public class PersonRoleRepository : RepositoryBase
    {
        public PersonRoleRepository(DBContext dbContext) : base(dbContext) { }

        /// <summary>Todos los roles de la entidad, vigentes o no.</summary>
        public List<PersonRole> GetRoles(string entityID) =>
            QueryRoles<PersonRole>("WHERE er.EntityID = @entityID ORDER BY er.RoleID", new { entityID });

        /// <summary>
        /// T selects the model the role maps to; the method returns null when no role has that ID.
        /// </summary>
        public T Get<T>(int entRoleID) where T : EntityRole =>
            QueryRoles<T>("WHERE er.EntRoleID = @entRoleID", new { entRoleID }).FirstOrDefault();
    }
}
