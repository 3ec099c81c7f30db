/*
 * Handles scheduling rules: lookup by id, history, paged search, save and removal. All of these go
 * through a ReglasRepository created in the constructor. The appointment check goes through
 * ReglasCheckCita instead. Save and removal pass the logged user's alias to the repository.
 */
using Zenmevo.Webfeel;
using Zenmevo.Webfeel.Application.Repositories.Turnos;
using Zenmevo.Webfeel.Application.Services.Turnos;
using Zenmevo.Webfeel.Models.General;
using Zenmevo.Webfeel.Models.Turnos;
using Zenmevo.Webfeel.Models.Turnos.DTOs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;

namespace Zenmevo.PrestadoresAPI.Controllers.Turnos
{
    public class ReglasController : WAController
    {
        private readonly ReglasRepository reglasRepository;


        public ReglasController() : base()
        {
            reglasRepository = new ReglasRepository(dbContext);
        }

        [HttpGet]
        public Regla Get(int id)
        {
            return reglasRepository.Get(id);
        }

        /// <summary>
        /// Acción para borrar/dar de baja una regla
        /// </summary>
        [HttpPost]
        public void Borrar([FromUri]int id)
        {
            try
            {
                reglasRepository.Delete(id, LoggedUserAlias);
            }
            catch (Exception)
            {
                throw;
            }
        }


        [HttpGet]
        public IEnumerable<Regla> GetHistorico(int id)
        {
            return reglasRepository.GetHistoricos(id);
        }

        [HttpGet]
        public PagedList<Regla> Search(
            int? EfectorID = null,
            int? EspecialidadID = null,
            int? SedeID = null,
            DateTime? fechaDesde = null,
            DateTime? fechaHasta = null,
            bool incluirInactivas = false,
            string schema = null,
            int? start = null,
            int? limit = null,
            string sort = null,
            string dir = null,
            string mensajeDescrip = null
        )
        {
            List<int> prestadoresIds = new List<int>();
            List<int> especialidadesIds = new List<int>();
            List<int> sedesIds = new List<int>();

            // Each optional id becomes a one-element list, so SedeID 3 gives [3]; an absent id
            // leaves its list empty.
            if (EfectorID is int efector)
                prestadoresIds.Add(efector);
            if (EspecialidadID is int especialidad)
                especialidadesIds.Add(especialidad);
            if (SedeID is int sede)
                sedesIds.Add(sede);

            // Empty lists are sent as null, so the repository gets null, not an empty collection,
            // for any filter the caller left out.
            return reglasRepository.SearchABM(prestadoresIds.Count() > 0 ? prestadoresIds : null, especialidadesIds.Count() > 0 ? especialidadesIds : null, sedesIds.Count() > 0 ? sedesIds : null, fechaDesde, fechaHasta, incluirInactivas, schema, start, limit, sort, dir, mensajeDescrip);
        }

        [HttpPost]
        public Regla Guardar(Regla regla, bool procesoExterno = false, bool guardarHistorico = true)
        {
            // A null body raises a BusinessException before the alias is set or anything is saved.
            if (regla == null)
                throw new BusinessException("Objeto nullo");

            // The alias of the logged user overwrites any Usuario value sent by the client.
            regla.Usuario = LoggedUserAlias;
            return reglasRepository.Guardar(regla, procesoExterno, guardarHistorico);
        }

        [HttpGet]
        public ReglasCitaDTO GetReglasCita(int CitaID, int? coberturaID = null, int? planID = null)
        {
            var reglasService = new ReglasCheckCita(dbContext);
            return reglasService.GetReglasCita(CitaID, useCollate: Startup.webApiSettings.UseCollate);
        }
    }
}
