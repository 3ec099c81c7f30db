/*
 * Manages agendables through several actions: an update limited to administrators, a listing
 * scoped to the logged user, filtered searches through the agenda participants service, and
 * lookups by identifiers from external systems. Each action creates its own repository or service
 * on the inherited dbContext. In GetAll, visibility depends on the OperarTurnosOtros permission.
 * Holders see the agendables of their companies, optionally only those found by the participants
 * service. Everyone else sees at most the agendable tied to their own logged role.
 */
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services.Turnos;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;

namespace Zenmevo.PrestadoresAPI.Controllers.Turnos
{
    public class AgendablesController : WAController
    {
        [HttpPut]
        public async Task<IHttpActionResult> Put(Agendable agendable)
        {
            // Null is rejected before the role check, so a missing body raises an exception even
            // for callers who are not administrators.
            if (agendable == null)
                throw new ArgumentNullException("agendable");

            // Only the Administrador role may update; any other caller gets a 401 response and
            // nothing is written.
            if (!IsLoggedRole(Roles.Administrador))
                return Unauthorized();

            var agendables = new AgendablesRepository(dbContext);
            await agendables.UpdateAsync(agendable);
            return Ok();
        }

        /// <summary>
        /// Retorna todos los agendables del usuario logueado
        /// </summary>
        /// <returns></returns>
        public IEnumerable<Agendable> GetAll(bool soloActivos = false)
        {
            var agendablesRepository = new AgendablesRepository(dbContext);

            // Si tiene el permiso de todos los prestadores
            if (RequestAppPermissions.OperarTurnosOtros.AccessFlag)
            {
                if (soloActivos)
                {
                    var service = new ParticipantesAgendasService(dbContext);
                    // The participants service supplies the candidate agendables for the user's
                    // companies; only their EntRoleID values are kept, and the full records are
                    // reloaded by id on the next line.
                    var ids = service.GetAgendables(false, empresas: LoggedUserEmpresas, useCollate: Startup.webApiSettings.UseCollate).Select(a => a.EntRoleID);
                    return agendablesRepository.GetMany(ids);
                }
                else
                    return agendablesRepository.GetAll(empresas: LoggedUserEmpresas, useCollate: Startup.webApiSettings.UseCollate);
            }


            // Si no, solo me puedo traer el agendable de mi rol logueado
            int? agendableID = LoggedRole(Roles.Agendable)?.EntRoleID;
            // A null id makes the lifted comparison false, so a user without an Agendable role
            // gets the empty list, and so does an id of 0.
            if (agendableID > 0)
            {
                var a = agendablesRepository.Get(agendableID.Value);
                return new List<Agendable>() { a };
            }
            else
            {
                // Returns an empty list rather than null, so callers always receive an enumerable.
                return new List<Agendable>();
            }
        }

        /// <summary>
        /// Retorna uno o varios agendables que cumplan con los filtros
        /// </summary>
        /// <param name="especialidad">Prestador por especialidad</param>
        /// <param name="sede">Prestador por sede</param>
        /// <param name="datosCompletos">Si es true, registros con entityID, nombre y matricula</param>
        /// <returns></returns>
        public IEnumerable<Agendable> Get(int? especialidad = null, int? sede = null, bool datosCompletos = false, int? agendable = null)
        {
            var participantesAgendasService = new ParticipantesAgendasService(dbContext);
            return participantesAgendasService.GetAgendables(false, sede: sede, especialidad: especialidad, datosCompletos: datosCompletos, empresas: LoggedUserEmpresas, useCollate: Startup.webApiSettings.UseCollate, agendable: agendable);
        }

        /// <summary>
        /// Obtiene el agendable segun el id
        /// </summary>
        /// <param name="agendableID"></param>
        /// <returns></returns>
        public Agendable Get(int agendableID, bool withStampData = false)
        {
            var agendables = new AgendablesRepository(dbContext);
            return agendables.Get(agendableID, withStampData);
        }

        public IEnumerable<string> GetExternalIDs(int agendableID, string empresaID)
        {
            var entityRelationRepository = new WebfeelRepository(dbContext).EntityRelations;
            // Relations are filtered by the SistemaExternoAgendable type and the given company,
            // with ordering arguments on ExternalID and ExternalIDType; only the ExternalID
            // strings are returned, in that order.
            var relaciones = entityRelationRepository.GetExternalIDs(agendableID, empresaID, RelationTypes.SistemaExternoAgendable, orderByField: "ExternalID", orderByDescending: "ExternalIDType", useCollate: Startup.webApiSettings.UseCollate);

            return relaciones.Select(e => e.ExternalID);
        }
        [HttpGet]
        public IEnumerable<Agendable> SearchByExternalID(string externalID, string empresaID)
        {
            var agendables = new WebfeelRepository(dbContext);
            return agendables.Agendables.SearchByExternalID(externalID, empresaID);
        }
    }
}
