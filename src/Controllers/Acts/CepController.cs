using Zenmevo.PrestadoresAPI.Services;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Services;
using System.Threading.Tasks;
using System.Web.Http;

namespace Zenmevo.PrestadoresAPI.Controllers.Acts
{
    public class CepController : WAController
    {
        private readonly IDbConnectionFactory _dbConnectionFactory;
        private readonly CepService _cepService;

        public CepController()
        {
            _cepService = new CepService(dbContext, null);
        }
        /// <summary>
        /// Busca os dados do CEP no ViaCEP e traduz pais para exibição
        /// </summary>
        /// <param name="cep">CEP sem formatação, somente dígitos (ex: 25755030)</param>
        /// <returns>Dados do endereço traduzidos com pais em português</returns>
        [HttpGet]
        [AllowAnonymous]
        public async Task<IHttpActionResult> Get(string cep)
        {
            // Null, empty and whitespace-only input is rejected with 400 here, before any lookup
            // is attempted.
            if (string.IsNullOrWhiteSpace(cep))
            {
                return BadRequest("O CEP é obrigatório.");
            }

            var result = await _cepService.BuscarCepAsync(cep);

            if (!result.Success)
            {
                // The service's own status code and error message are passed through unchanged, so
                // the client sees the failure exactly as the lookup reported it.
                return Content(result.StatusCode, result.Error);
            }

            return Ok(result.Data);
        }
    }
}
