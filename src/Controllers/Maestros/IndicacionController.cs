using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.General;
using System.Configuration;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace Zenmevo.PrestadoresAPI.Controllers.Maestros
{
    public class IndicacionController : WAController
    {
        protected internal DBContext dbContextManualFarma;

        private IndicacionRepository IndicacionRepository;

        public IndicacionController() : base()
        {
            // The pharmaceutical manual has its own connection string. If the "ManualFarmaceutico"
            // entry is missing, the indexer returns null, and reading ConnectionString throws
            // while the controller is built.
            dbContextManualFarma = new DBContext(new Zenmevo.Webfeel.Application.SqlConnectionFactory(ConfigurationManager.ConnectionStrings["ManualFarmaceutico"].ConnectionString));
            // The repository receives both contexts: the main database and the pharmaceutical
            // manual.
            IndicacionRepository = new IndicacionRepository(dbContext, dbContextManualFarma);
        }

        /// <summary>
        /// Devuelve lista de indicaciones paginado
        /// Opcional para filtar por codigo de item y/o descripcion
        /// </summary>
        /// <param name="start"></param>
        /// <param name="limit"></param>
        /// <param name="cod_item"></param>
        /// <param name="desc"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<PagedList<Indicacion>> GetAll(int start, int limit, string cod_item = null, string desc = null)
        {
            return await IndicacionRepository.GetAll(start, limit, cod_item, desc).ConfigureAwait(false);
        }

        /// <summary>
        /// Inserta la indicacion Nueva
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<Indicacion> Post(Indicacion indicacion)
        {
            return await IndicacionRepository.Insert(indicacion);
        }

    }
}
