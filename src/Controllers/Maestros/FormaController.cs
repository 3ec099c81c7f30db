/*
 * Returns the list of pharmaceutical forms without requiring login. The constructor opens a second
 * DBContext on the ManualFarmaceutico connection string and gives both contexts to
 * FormaRepository. GetAll passes the UseCatalogMWAlfabeta setting through to it.
 */
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Threading.Tasks;
using System.Web.Http;

namespace Zenmevo.PrestadoresAPI.Controllers.Maestros {
    public class FormaController : WAController
	{
		protected internal DBContext dbContextManualFarma;

		private readonly FormaRepository FormaRepository;

		public FormaController() : base()
		{
			// If the ManualFarmaceutico entry is absent from configuration, the indexer returns
			// null and reading ConnectionString throws while the controller is constructed.
			dbContextManualFarma = new DBContext(new SqlConnectionFactory(ConfigurationManager.ConnectionStrings["ManualFarmaceutico"].ConnectionString));

			FormaRepository = new FormaRepository(dbContext, dbContextManualFarma);
		}

		[HttpGet]
		[AllowAnonymous]
		public async Task<IEnumerable<Forma>> GetAll()
		{
			return await FormaRepository.GetAll(AppConfig.Instance.UseCatalogMWAlfabeta).ConfigureAwait(false);
		}
	}
}
