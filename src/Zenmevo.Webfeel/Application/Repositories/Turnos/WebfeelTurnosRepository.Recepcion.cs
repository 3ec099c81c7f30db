/*
 * Adds the appointment, session and reception repositories to WebfeelTurnosRepository, each
 * created anew over the shared DBContext.
 */
namespace Zenmevo.Webfeel.Application.Repositories.Turnos
{
    public partial class WebfeelTurnosRepository
    {
        public CitasRepository Citas => new CitasRepository(dbContext);
        public SesionesRepository Sesiones => new SesionesRepository(dbContext);
        public RecepcionRepository Recepciones => new RecepcionRepository(dbContext);
    }
}
