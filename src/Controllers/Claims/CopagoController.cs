/*
 * Serves POST actions around a copay amount. A plan-based calculation goes through CopagoService,
 * while reading and writing the copay tied to a bono go through BonoService. Each action takes one
 * CalcularCopagoParams and forwards only the fields its service call uses. Both services are
 * created per controller instance over the same dbContext.
 */
using Zenmevo.PrestadoresAPI.Models.Claims;
using Zenmevo.Webfeel.Application.Services.Turnos;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Cors;

namespace Zenmevo.PrestadoresAPI.Controllers.Claims
{
    public class CopagoController : WAController
    {
        protected readonly BonoService bonoService;
        protected readonly CopagoService copagoService;

        public CopagoController() 
        {
            bonoService = new BonoService(dbContext);
            copagoService = new CopagoService(dbContext);
        }

        [HttpPost]
        public decimal? Calcular(CalcularCopagoParams copagoParams) {
            // PlanID is passed in string form, and the nullable cost comes back unchanged.
            return copagoService.GetCostoByPlan(copagoParams.PlanID.ToString(), copagoParams.PrestacionID);
        }

        [HttpPost]
        public async Task<decimal?> GetFromBono(CalcularCopagoParams copagoParams) {
            return bonoService.GetCopago(copagoParams.CitaID, copagoParams.NroBono, copagoParams.Ticket, copagoParams.CodServicio, copagoParams.PrestacionCode);
        }

        [HttpPost]
        public async Task<decimal?> UpdateCopago(CalcularCopagoParams copagoParams) {
            // Identifies the bono by the same five fields as GetFromBono, and adds Cantidad as the
            // value handed to SetCopago.
            return bonoService.SetCopago(copagoParams.CitaID, copagoParams.NroBono, copagoParams.Ticket, copagoParams.CodServicio, copagoParams.PrestacionCode, copagoParams.Cantidad);
        }
    }
}
