/*
 * Exposes two actions that unpack a BonoParam and pass its fields straight to a BonoService,
 * returning the service's integer result. Each controller instance builds its own service over the
 * inherited dbContext.
 */
using Zenmevo.PrestadoresAPI.Models.Claims;
using Zenmevo.Webfeel.Application.Services.Turnos;
using System.Threading.Tasks;
using System.Web;

namespace Zenmevo.PrestadoresAPI.Controllers.Claims
{
    public class BonoController : WAController
    {
        protected readonly BonoService bonoService;
        public BonoController()
        {
            // Runs after the base constructor, so this relies on dbContext already being set by
            // WAController.
            bonoService = new BonoService(dbContext);
        }
        public async Task<int> GenerarBono(BonoParam bonoParam)
        {
            return bonoService.GenerarBono(bonoParam.IDCita, bonoParam.AuthCondIVA, bonoParam.AuthIDControlFinanciador, bonoParam.NroCola, bonoParam.CodServicio, bonoParam.PrestacionID);
        }
        public async Task<int> GenerarBonoMulti(BonoParam bonoParam)
        {
            // Unlike GenerarBono, this also passes CoberturaID, IvaPaciente and CuitCuil. The
            // arguments are positional, so their order must match GenerarBonoMulti.
            return bonoService.GenerarBonoMulti (bonoParam.IDCita, bonoParam.AuthCondIVA, bonoParam.AuthIDControlFinanciador, bonoParam.NroCola, bonoParam.CodServicio, bonoParam.CoberturaID, bonoParam.PrestacionID, bonoParam.IvaPaciente, bonoParam.CuitCuil);
        }
    }
}
