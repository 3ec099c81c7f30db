namespace Zenmevo.Webfeel.Application.Services.Turnos
{
    /// <summary>Sedes, especialidades y agendables que participan de las agendas.</summary>
    public partial class ParticipantesAgendasService
    {
        private readonly DBContext dbContext;

        public ParticipantesAgendasService(DBContext dbContext)
        {
            this.dbContext = dbContext;
        }
    }
}
