/*
 * Exposes three CIDService operations over Web API: listing action executions by case id, listing
 * them by access code, and retrying one execution. Each action rejects blank input with a
 * BusinessException carrying Textos.ParametrosIncorrectos before reaching the service.
 */
using System.Collections.Generic;
using System.Web.Http;

using Zenmevo.Webfeel;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models.CID;

namespace Zenmevo.PrestadoresAPI.Controllers.ConsentimientoDigital
{
    public class ConsentimientoDigitalController : WAController
    {
        private readonly CIDService cidService;

        public ConsentimientoDigitalController()
        {
            // Each controller instance gets its own service.
            cidService = new CIDService();
        }

        [HttpGet]
        public IEnumerable<CIDActionExecution> GetActionExecution(string caseId)
        {
            if (string.IsNullOrWhiteSpace(caseId))
            {
                throw new BusinessException(Textos.ParametrosIncorrectos);
            }

            return cidService.GetActionExecutionByCaseId(caseId);
        }

        [HttpGet]
        public IEnumerable<CIDActionExecution> GetActionExecutionByAccessCode(string accessCode)
        {
            if (string.IsNullOrWhiteSpace(accessCode))
            {
                throw new BusinessException(Textos.ParametrosIncorrectos);
            }

            return cidService.GetActionExecutionByAccessCode(accessCode);
        }

        [HttpPost]
        public CIDActionExecution RetryActionExecution(CIDRetryActionExecutionDTO retryRequest)
        {
            // A request with no body binds retryRequest to null, so both the body and its
            // ActionExecutionId are checked.
            if (retryRequest == null || string.IsNullOrWhiteSpace(retryRequest.ActionExecutionId))
            {
                throw new BusinessException(Textos.ParametrosIncorrectos);
            }

            return cidService.RetryActionExecution(retryRequest);
        }
    }
}
