using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.Application.Repositories
{
    /// <summary>Personas, usuarios, agendables, profesionales, sedes y empresas que se dan de alta desde las cuentas.</summary>
    public partial class WebfeelRepository
    {
        public PersonsRepository Persons => new PersonsRepository(dbContext);
        public ProfesionalesRepository Profesionales => new ProfesionalesRepository(dbContext);
        public EntityRoleRepository EntityRoles => new EntityRoleRepository(dbContext);
        public SedeRepository Sedes => new SedeRepository(dbContext);
    }

    public class PersonsRepository : RepositoryBase
    {
        public PersonsRepository(DBContext dbContext) : base(dbContext) { }

        public Person Get(string entityID) =>
            Query<Person>("SELECT EntityID, Names, FatherSurname, SurNames, DOB, Sex AS Sexo FROM Person WHERE EntityID = @entityID", new { entityID }).FirstOrDefault();

        /// <summary>Crea la persona (y su entidad); si no trae EntityID se le asigna uno nuevo.</summary>
        public void Create(Person person)
        {
            person.EntityID = person.EntityID ?? Guid.NewGuid().ToString();
            EnsureEntity(person.EntityID);
            Execute("INSERT INTO Person (EntityID, Names, FatherSurname, SurNames, DOB, Sex) VALUES (@EntityID, @Names, @FatherSurname, @SurNames, @DOB, @Sexo)",
                new { person.EntityID, person.Names, person.FatherSurname, person.SurNames, DOB = person.DOB == default(DateTime) ? (DateTime?)null : person.DOB, person.Sexo });
        }

        /// <summary>Crea la persona de un rol con sus datos personales; el rol queda con el EntityID de la persona.</summary>
        public void Create(PersonRole role)
        {
            var person = new Person { EntityID = role.EntityID, Names = role.Names, FatherSurname = role.FatherSurname, SurNames = role.SurNames, DOB = role.DOB, Sexo = role.Sexo };
            Create(person);
            role.EntityID = person.EntityID;
        }
    }

    public partial class UsersRepository
    {
        public List<Usuario> GetByAlias(string alias) =>
            GetByAlias<Usuario>(Roles.Usuario, AppConfig.Instance.WebfeelSettings?.RoleXmlDefinitions?.Usuario?.Alias, alias);

        /// <summary>Usuarios vigentes del rol cuyo alias, en ese XPath del XML, es el dado.</summary>
        public List<T> GetByAlias<T>(Roles role, string aliasXPath, string alias) where T : Usuario =>
            alias == null || aliasXPath == null ? new List<T>() :
            QueryRoles<T>("WHERE er.RoleID = @role AND er.DateTo IS NULL AND " + XmlValue("er.ConsolidatedXML", aliasXPath) + " = @alias", new { role = (int)role, alias });

        /// <summary>Guarda el rol con el nombre y el sexo de su persona, si ya existe.</summary>
        public Task InsertAsync(Usuario usuario)
        {
            var person = new PersonsRepository(dbContext).Get(usuario.EntityID);
            if (person != null) (usuario.Names, usuario.SurNames, usuario.Sexo) = (person.Names, person.SurNames, person.Sexo);
            InsertRole(usuario);
            return Task.CompletedTask;
        }

        /// <summary>Guarda los datos del usuario en el XML de su rol; si trae Clave, guarda su hash como nueva clave.</summary>
        public Task UpdateAsync(Usuario usuario)
        {
            if (!string.IsNullOrEmpty(usuario.Clave))
                usuario.HashedPassword = SecurityService.HashPassword(usuario.Clave);
            usuario.WriteXml();
            Execute("UPDATE EntityRole SET ConsolidatedXML = @ConsolidatedXml WHERE EntRoleID = @EntRoleID", new { usuario.ConsolidatedXml, usuario.EntRoleID });
            return Task.CompletedTask;
        }
    }

    public partial class AgendablesRepository
    {
        public Agendable Get(string entityID, Roles role) => GetRole<Agendable>(entityID, role);

        public void Insert(Agendable agendable) => InsertRole(agendable);
    }

    public partial class ProfesionalesRepository : RepositoryBase
    {
        public ProfesionalesRepository(DBContext dbContext) : base(dbContext) { }

        public Task InsertAsync(Profesional profesional)
        {
            InsertRole(profesional);
            return Task.CompletedTask;
        }
    }

    public partial class EntityRoleRepository : RepositoryBase
    {
        public EntityRoleRepository(DBContext dbContext) : base(dbContext) { }

        public T Get<T>(int entRoleID) where T : EntityRole =>
            QueryRoles<T>("WHERE er.EntRoleID = @entRoleID", new { entRoleID }).FirstOrDefault();

        public void Insert(EntityRole role) => InsertRole(role);

        /// <summary>Roles vigentes que el sistema externo identifica con ese código (relación de ese tipo desde el sistema);
        /// con empresaEntityID, sólo los relacionados con esa empresa.</summary>
        public List<T> SearchByExternalID<T>(Roles role, string empresaEntityID, string externalID, string sistemaEntityID, RelationTypes relationType) where T : EntityRole =>
            QueryRoles<T>(@"WHERE er.RoleID = @role AND er.DateTo IS NULL AND er.EntityID IN (SELECT rel.EntityRelatedID FROM EntityRelation rel
 WHERE rel.EntityID = @sistemaEntityID AND rel.RelationType = @relationType AND " + XmlValue("rel.XMLData", "/EntityRelation/ExternalID") + " = @externalID)" +
                (string.IsNullOrEmpty(empresaEntityID) ? "" : " AND er.EntityID IN (SELECT emp.EntityRelatedID FROM EntityRelation emp WHERE emp.EntityID = @empresaEntityID)"),
                new { role = (int)role, empresaEntityID, externalID, sistemaEntityID, relationType = relationType.ToString() });
    }

    public partial class SedeRepository : RepositoryBase
    {
        public SedeRepository(DBContext dbContext) : base(dbContext) { }

        public void Insert(Sede sede) => InsertRole(sede);
    }

    public partial class EmpresasRepository
    {
        public void Insert(Empresa empresa) => InsertRole(empresa);
    }

}
