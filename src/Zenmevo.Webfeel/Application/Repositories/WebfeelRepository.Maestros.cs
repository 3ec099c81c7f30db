namespace Zenmevo.Webfeel.Application.Repositories
{
    public partial class WebfeelRepository
    {
        public EntityRoleRepository EntityRoles => new EntityRoleRepository(dbContext);
        public SedeRepository Sedes => new SedeRepository(dbContext);
        public Especialidades Especialidades => new Especialidades(dbContext);
    }
}
