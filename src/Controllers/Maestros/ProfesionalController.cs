/*
 * Returns the professional with the given id, looked up under the health professional role through
 * a repository created for each call.
 */
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Enums;
using System.Net.Http;
using System.Web.Http;

namespace Zenmevo.PrestadoresAPI.Controllers.Maestros
{
    public class ProfesionalController : WAController
    {
        [HttpGet]
        public Profesional Get(string id)
        {
            return new ProfesionalesRepository(dbContext).Get(id, Roles.ProfesionalSalud);
        }

    }
}
