/*
 * Serves the catalog of prestaciones in three ways: a plain list sorted by description, a lookup
 * by id, and a filtered list that anonymous callers may request. The filtered list calls the
 * repository when no filter is given and the agenda participants service otherwise. When the
 * service finds nothing, it falls back to every prestacion that has a description. When external
 * codes are enabled, each description is prefixed with the code mapped to it in the configured
 * external system.
 */
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services.Turnos;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Enums;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace Zenmevo.PrestadoresAPI.Controllers.Maestros
{
    public class PrestacionesController : WAController
    {
        private readonly PrestacionesRepository prestacionesRepository;
        private readonly EntityRelationRepository entityRelationRepository;
        public PrestacionesController() : base()
        {
            prestacionesRepository = new PrestacionesRepository(dbContext);
            entityRelationRepository = new EntityRelationRepository(dbContext);
        }

        [HttpGet]
        public async Task<System.Collections.Generic.IEnumerable<Zenmevo.Webfeel.Models.Prestacion>> GetAll()
        {
            var prestaciones = await prestacionesRepository.GetAll().ConfigureAwait(false);

            // Sorting runs in memory after the await; OrderBy is deferred, so the ordering happens
            // when the result is enumerated.
            return prestaciones.OrderBy(p => p.Description);
        }
        [HttpGet]
        public async Task<Zenmevo.Webfeel.Models.Prestacion> Get(string id) => await prestacionesRepository.Get(id);

        /// <summary>
        /// AllowAnonymous lets this action run without an authenticated user.
        /// </summary>
        [HttpGet, AllowAnonymous]
        public async Task<System.Collections.Generic.IEnumerable<Zenmevo.Webfeel.Models.Prestacion>> GetFilterPrestaciones(int? sedeID = null, int? EspecialidaID = null, int? AgendableID = null, DateTime? FechaHora = null)
        {
            System.Collections.Generic.IEnumerable<Webfeel.Models.Prestacion> prestaciones;

            // Busco el tipo de prestación asociado a los participantes de las agendas que cumplan con los filtros.
            if (sedeID == null && EspecialidaID == null && AgendableID == null && FechaHora == null)
            {
                // With no filter at all, the repository receives all four arguments as null.
                prestaciones = await prestacionesRepository.GetFilterPrestaciones(sedeID, EspecialidaID, AgendableID, FechaHora).ConfigureAwait(false);
            }
            else
            {
                var IOService = new ParticipantesAgendasService(dbContext);
                // With at least one filter set, the participants service resolves the prestaciones
                // offered by agendas that match the filters.
                prestaciones = IOService.GetPrestaciones(fechaHora: FechaHora, sedeID: sedeID, especialidadID: EspecialidaID, agendableID: AgendableID, useCollate: Startup.webApiSettings.UseCollate);
                // An empty match does not produce an empty answer: the list falls back to every
                // prestacion whose Description is not null.
                if (!prestaciones.Any())
                    prestaciones = await prestacionesRepository.GetAllWithWhere("WHERE [Description] IS NOT NULL").ConfigureAwait(false);
            }

            prestaciones = prestaciones.OrderBy(p => p.Description);

            // Descriptions are rewritten in place; for example, a relation with ExternalID 420
            // turns "Consulta" into "420 - Consulta".
            if (Startup.webApiSettings.UsaCodigoPrestacionExt)
            {
                string codigoSistemaExterno = Startup.webApiSettings.SistemaExternoPrestEID;
                var entityExternalRelationIDs = entityRelationRepository.GetExternalIDs(codigoSistemaExterno, new[] { (int)RelationTypes.PrestacionMedica });

                foreach (var prestacion in prestaciones)
                {
                    // Searches the relation list linearly for each prestacion, matching
                    // EntityRelatedID to EntityID; the first match wins, and a prestacion with no
                    // match keeps its description.
                    var entityRelation = entityExternalRelationIDs.FirstOrDefault(relacion => relacion.EntityRelatedID == prestacion.EntityID);
                    if (entityRelation != null)
                        prestacion.Description = $"{entityRelation.ExternalID} - {prestacion.Description}";
                }
            }
            return prestaciones;
        }
    }
}
