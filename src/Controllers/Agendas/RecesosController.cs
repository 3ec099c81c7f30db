/*
 * Exposes receso endpoints on RecesosRepository: listing per agenda within optional dates,
 * fetching the citas tied to a given receso, and inserting, updating and deleting recesos. The
 * repository is created once per controller from the inherited dbContext, and writes pass the
 * caller's alias.
 */
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Repositories.Turnos;
using Zenmevo.Webfeel.Models.DTO;
using Zenmevo.Webfeel.Models.Turnos;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;

namespace Zenmevo.PrestadoresAPI.Controllers.Agendas
{
    public class RecesosController : WAController
    {
        private RecesosRepository recesosRepository;

        public RecesosController()
        {
            this.recesosRepository = new RecesosRepository(dbContext);
        }

        [HttpGet]
        public IEnumerable<Receso> GetByAgenda(int agendaID, DateTime? desde = null, DateTime? hasta = null)
        {
            // Unlike the esquema listing, null desde and hasta are passed through with no default.
            return this.recesosRepository.GetRecesosByAgenda(agendaID, desde, hasta);
        }

        [HttpPost]
        public Resultado<IEnumerable<Cita>> GetCitasByAgendas(int agendaID, Receso receso, bool aplicaTodas = false)
        {
            return this.recesosRepository.GetCitasByAgendas(agendaID, receso, aplicaTodas);
        }

        [HttpPost]
        public Resultado<IEnumerable<Receso>> Insert(int agendaID, Receso receso, bool aplicaTodas = false)
        {
            // Takes the same agendaID, receso and aplicaTodas as GetCitasByAgendas, and also
            // passes the user's companies.
            return this.recesosRepository.InsertReceso(agendaID, receso, aplicaTodas, this.LoggedUserEmpresas, LoggedUserAlias);
        }

        [HttpPut]
        public Resultado Update(Receso receso)
        {
            return this.recesosRepository.UpdateReceso(receso, LoggedUserAlias);
        }

        [HttpPut]
        public Resultado Drop(int recesoID)
        {
            return this.recesosRepository.DeleteReceso(recesoID, LoggedUserAlias);
        }
    }
}
