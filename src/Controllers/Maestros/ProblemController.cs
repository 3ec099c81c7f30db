/*
 * Exposes the problem catalog and patients' recorded problems. Catalog paging and lookup by code
 * keys go through ProblemCatalogRepository. Per-patient and per-act lists go through
 * ProblemServices. Both are built on the inherited dbContext in the constructor.
 */
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.General;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace Zenmevo.PrestadoresAPI.Controllers.Maestros
{
    public class ProblemController : WAController
    {
        private ProblemServices ProblemServices;

        private ProblemCatalogRepository ProblemCatalogRepository;


        public ProblemController() : base()
        {
            ProblemServices = new ProblemServices(dbContext);
            ProblemCatalogRepository = new ProblemCatalogRepository(dbContext);
        }

        /// <summary>
        /// There is no HTTP attribute here; Web API infers GET from the Get prefix of the action
        /// name, as it does for the other actions below.
        /// </summary>
        public async Task<PagedList<ProblemCatalog>> GetAll(int start, int limit, string desc = null)
        {
            return await ProblemCatalogRepository.GetAll(start, limit, desc);
        }


        public async Task<IEnumerable<Problem>> GetAllFromPatient(int paciente)
        {
            return await ProblemServices.GetAll(paciente);
        }

        public async Task<IEnumerable<Problem>> GetByAct(string ActID)
        {
            return await ProblemServices.GetByAct(ActID);
        }

        /// <summary>
        /// FromUri binds the keys from the query string; for example, ?claves=x&amp;claves=y yields
        /// two keys, which go to the repository as one batch.
        /// </summary>
        public async Task<IEnumerable<ProblemCatalog>> GetByCECode([FromUri] IEnumerable<string> claves)
        {
            return await ProblemCatalogRepository.Get(claves);
        }

    }
}
