namespace Zenmevo.Webfeel.Application.Services.Security
{
    /// <summary>Usuarios web del portal de pacientes: alta, activación y claves.</summary>
    public class PatientWebUserService
    {
        private readonly DBContext dbContext;

        public PatientWebUserService(DBContext dbContext)
        {
            this.dbContext = dbContext;
        }
    }
}
