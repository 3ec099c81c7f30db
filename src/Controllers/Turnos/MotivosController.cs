/*
 * Returns two lists of reasons, one for breaks or inactive resources and one for appointments.
 * Each list is read through a MotivosIO created per call on the inherited context's connection and
 * transaction.
 */
using Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Turnos;
using Zenmevo.Webfeel.Models.Turnos.DTOs;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Web.Http;
using Dapper;
using Zenmevo.Webfeel.IO.Turnos;

namespace Zenmevo.PrestadoresAPI.Controllers.Turnos
{
    public class MotivosController : WAController
    {
        /// <summary>
        /// Devuelve los motivos de receso o recursos inactivos
        /// </summary>
        public IEnumerable<Motivo> GetMotivosReceso()
        {
            return new MotivosIO(dbContext.Connection, dbContext.Transaction).GetMotivosReceso();
        }

        public IEnumerable<Motivo> GetMotivosCita()
        {
            return new MotivosIO(dbContext.Connection, dbContext.Transaction).GetMotivosCita();
        }

    }
}
