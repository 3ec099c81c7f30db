/*
 * Lists administration routes (vias) for anonymous callers. The listing goes through a repository
 * built over the inherited context and over a second context opened from the ManualFarmaceutico
 * connection string.
 */
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using System.Configuration;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace Zenmevo.PrestadoresAPI.Controllers.Maestros
{
    public class ViaController : WAController
    {
        protected internal DBContext dbContextManualFarma;

        private ViaRepository ViaRepository;

        public ViaController() : base()
        {
            dbContextManualFarma = new DBContext(new Zenmevo.Webfeel.Application.SqlConnectionFactory(ConfigurationManager.ConnectionStrings["ManualFarmaceutico"].ConnectionString));
            ViaRepository = new ViaRepository(dbContext, dbContextManualFarma);
        }

        [HttpGet, AllowAnonymous]
        public async Task<System.Collections.Generic.IEnumerable<Zenmevo.Webfeel.Models.Via>> GetAll()
        {
            // UseCatalogMWAlfabeta is read from the global configuration on every call and passed
            // to the repository, so the caller cannot choose it.
            return await ViaRepository.GetAll(Zenmevo.Webfeel.Application.AppConfig.Instance.UseCatalogMWAlfabeta).ConfigureAwait(false);
        }

    }
}
