/*
 * Exposes medication catalog queries and patient medication queries as GET actions. Each action
 * hands its work to a service or a repository built in the constructor. Both are built over two
 * contexts: the inherited dbContext and a second one opened from the ManualFarmaceutico connection
 * string. Catalog listing and searches go through the repository and return paged results. Patient
 * and act lookups go through the service. The per-coverage maximum reads a coverage record and
 * falls back to a configured default.
 */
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
    public class MedicamentController : WAController
    {
        /// <summary>
        /// Second context, bound to the ManualFarmaceutico connection string; it is created once
        /// per controller instance and handed to both collaborators together with the inherited
        /// dbContext.
        /// </summary>
        protected internal DBContext dbContextManualFarma;

        private MedicamentServices MedicamentServices;
        private MedicamentRepository MedicamentRepository;


        public MedicamentController() : base()
        {
            // The connection string is looked up by name; when no entry with that name exists, the
            // indexer yields null and reading ConnectionString throws, so the controller cannot be
            // constructed and no action runs.
            dbContextManualFarma = new DBContext(new Zenmevo.Webfeel.Application.SqlConnectionFactory(ConfigurationManager.ConnectionStrings["ManualFarmaceutico"].ConnectionString));
            // The service and the repository receive the same pair of contexts, so both work over
            // the same connections.
            MedicamentServices = new MedicamentServices(dbContext, dbContextManualFarma);
            MedicamentRepository = new MedicamentRepository(dbContext, dbContextManualFarma);
        }

        /// <summary>
        /// Devuelve lista de medicamentos paginado
        /// </summary>
        [HttpGet]
        public async Task<PagedList<MedicamentCatalog>> GetAll(int start, int limit)
        {
            return await MedicamentRepository.GetAll(start, limit);
        }

        /// <summary>
        /// Devuelve todos los medicamentos recetados o vendidos al paciente
        /// </summary>
        [HttpGet]
        public async Task<System.Collections.Generic.IEnumerable<Zenmevo.Webfeel.Models.Medicament>> GetAllFromPatient(int paciente)
        {
            return await MedicamentServices.GetAllFromPatient(paciente);
        }


        /// <summary>
        /// Busca lista de medicamentos del acto que se indica. Incluye medicamentos genericos
        /// </summary>
        [HttpGet]
        public async Task<System.Collections.Generic.IEnumerable<Zenmevo.Webfeel.Models.Medicament>> GetByAct(string ActID)
        {
            // The collation flag comes from the web API settings, so whether the act lookup uses
            // it is fixed by deployment, not by the caller.
            return await MedicamentServices.GetByAct(ActID, Startup.webApiSettings.MedicamentIO_UseCollate);
        }


        /// <summary>
        /// Busca por descripcion comercial medicamentos
        /// </summary>
        /// <param name="start"></param>
        /// <param name="limit"></param>
        /// <param name="desc"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<Zenmevo.Webfeel.Models.General.PagedList<Zenmevo.Webfeel.Models.MedicamentCatalog>> Search(int start, int limit, string desc = null)
        {
            // desc is optional; when omitted it reaches the repository as null.
            return await MedicamentRepository.Search(start, limit, desc);
        }

        [HttpGet]
        public async Task<Zenmevo.Webfeel.Models.General.PagedList<Zenmevo.Webfeel.Models.MedicamentCatalog>> SearchPrincipioActivo(int start, int limit, string desc = null)
        {
            // Takes the same paging arguments as Search; desc is optional and is passed on as null
            // when absent.
            return await MedicamentRepository.SearchPrincipioActivo(start, limit, desc);
        }

        // Retorna el maximo de medicamentos por cobertura
        [HttpGet]
        public async Task<int> GetMaximoMedicamentosByCobertura(int CoberturaID)
        {
            var cobertura = new Zenmevo.Webfeel.Application.Repositories.WebfeelRepository(dbContext).Coberturas.Get(CoberturaID);
            // A null CantMaxMedicamentosReceta means the coverage has no limit of its own, so the
            // global default applies; for example, a coverage with 5 returns 5, and one with null
            // returns the configured default.
            int maximo = cobertura.CantMaxMedicamentosReceta ?? Zenmevo.Webfeel.Application.AppConfig.Instance.WebfeelSettings.CantidadMaximaMedicamentosRecetaDefault;
            return maximo;
        }
    }
}
