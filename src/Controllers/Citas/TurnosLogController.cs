/*
 * Accepts a turno log item over POST and stores it through a repository built on the inherited
 * dbContext, rejecting a null body with ArgumentNullException.
 */
using System;
using System.Web.Http;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Models;
using Zenmevo.Webfeel.Application.Repositories;

namespace Zenmevo.PrestadoresAPI.Controllers.Citas
{
    public class TurnosLogController : WAController
    {
        [HttpPost]
        public void Insert(LogItem logItem)
        {
            if (logItem == null)
            {
                throw new ArgumentNullException("logItem");
            }

            var repositorio = new WebfeelRepository(dbContext);

            repositorio.Turnos.TurnosLogRepository.Insert(logItem);
        }

    }
}
