/*
 * Imports one patient by member number from the configured external system and returns it with a
 * 200 response. When external I/O is not configured, the action throws instead of returning an
 * error result.
 */
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Enums;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace Zenmevo.PrestadoresAPI.Controllers.Maestros
{
    public class SociosController : WAController
    {
        [HttpPost]
        public async Task<IHttpActionResult> ImportByDocument(string nroSoc)
        {
            if (Zenmevo.Webfeel.Application.AppConfig.Instance.HayExternalIO)
            {
                var service = Webfeel.Application.AppConfig.Instance.ExternalIOFactory.GetPacientesExternalServices(this.dbContext);
                // The identifier type is fixed to NROSOC, so nroSoc is always treated as a member
                // number.
                Paciente paciente = service.ImportOne(new GenericIdentifier() { Type = "NROSOC", Value = nroSoc }, null);
                return Ok(paciente);
            }
            else
                throw new Exception("ExternalIO mal configurado");
        }
    }
}
