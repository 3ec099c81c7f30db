using System.Collections.Generic;
using System.Linq;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Enums;

// Provisorio: el trabajo de datos maestros (issue 4) escribe Plan, Prestacion, CoberturasRepository y PlanesRepository
// completos, con estos mismos miembros; quien una los dos trabajos borra este archivo.
namespace Zenmevo.Webfeel.Models
{
    public class Plan : EntityRole
    {
        public Plan() { RoleID = (int)Roles.Plan; }

        public string Description { get; set; }
        public string Organizacion { get; set; }
        public Cobertura Cobertura { get; set; }

        public override void ReadXml()
        {
            Description = GetXmlValue(Definitions.Plan?.Description);
            Organizacion = GetXmlValue(Definitions.Plan?.Organizacion);
        }
    }

    public class Prestacion
    {
        public string EntityID { get; set; }
        public int Code { get; set; }
        public string Description { get; set; }
    }
}

namespace Zenmevo.Webfeel.Application.Repositories
{
    public abstract class CatalogoRepository<T> : RepositoryBase where T : EntityRole
    {
        private readonly Roles role;

        protected CatalogoRepository(DBContext dbContext, Roles role, string descriptionField) : base(dbContext)
        {
            this.role = role;
        }

        public T Get(int id) => QueryRoles<T>("WHERE er.RoleID = @role AND er.EntRoleID = @id", new { role = (int)role, id }).FirstOrDefault();

        public List<T> GetByEntityID(string entityID) => QueryRoles<T>("WHERE er.RoleID = @role AND er.EntityID = @entityID", new { role = (int)role, entityID });
    }

    public class CoberturasRepository : CatalogoRepository<Cobertura>
    {
        public CoberturasRepository(DBContext dbContext, string descriptionField) : base(dbContext, Roles.Cobertura, descriptionField) { }
    }

    public class PlanesRepository : CatalogoRepository<Plan>
    {
        public PlanesRepository(DBContext dbContext, string descriptionField) : base(dbContext, Roles.Plan, descriptionField) { }
    }
}
