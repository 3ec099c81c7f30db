/*
 * Adds the specialty and service repositories to WebfeelRepository, created anew on every property
 * read.
 */
namespace Zenmevo.Webfeel.Application.Repositories
{
    public partial class WebfeelRepository
    {
        public Especialidades Especialidades => new Especialidades(dbContext);
        public PrestacionesRepository Prestaciones => new PrestacionesRepository(dbContext);
    }
}
