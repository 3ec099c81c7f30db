using System.Collections.Generic;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.Application.Repositories
{
    public partial class WebfeelRepository
    {
        public Especialidades Especialidades => new Especialidades(dbContext);
    }

    /// <summary>Las especialidades: roles Especialidad vigentes.</summary>
    public class Especialidades : RepositoryBase
    {
        public Especialidades(DBContext dbContext) : base(dbContext) { }

        public IEnumerable<Especialidad> GetAll() =>
            QueryRoles<Especialidad>("WHERE er.RoleID = @role AND er.DateTo IS NULL ORDER BY er.EntRoleID", new { role = (int)Roles.Especialidad });
    }
}
