/*
 * Returns the agendables a request may see. A user with the OperarTurnosOtros permission gets
 * every agendable of their companies, or, when soloConAgendas is set, only those that take part in
 * agendas; anyone else gets just their own agendable, or an empty list.
 */
using Zenmevo.PrestadoresAPI.Models;
using Zenmevo.Webfeel;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Application.Services.Turnos;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Security;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenmevo.PrestadoresAPI.Services
{
    class AgendablesServices
    {
        internal List<Agendable> GetAgendablesPorUsuario(DBContext dbContext, AppPermissions RequestAppPermissions, List<String> LoggedUserEmpresas, int LoggedAgendableID, bool soloConAgendas = false, bool useCollate = false)
        {
            var agendableRepo = new AgendablesRepository(dbContext);

            if (RequestAppPermissions.OperarTurnosOtros.AccessFlag)
            {
                IEnumerable<Agendable> agendables;

                if (soloConAgendas)
                {
                    var participantesService = new ParticipantesAgendasService(dbContext);
                    // Apart from the company list, every filter is passed as null or false, so the
                    // participant lookup covers all agendas of LoggedUserEmpresas; only each
                    // agendable's EntRoleID is kept to load the full rows.
                    var entRoleIdsConAgendas = participantesService.Get(null, null, null, null, null, null, false, false, LoggedUserEmpresas)
                                                                     .Agendables.Select(a => a.EntRoleID);
                    agendables = agendableRepo.GetMany(entRoleIdsConAgendas);
                }
                else
                {
                    agendables = agendableRepo.GetAll(LoggedUserEmpresas, useCollate: useCollate);
                }

                return (List<Agendable>)agendables;
            }
            else
            {
                // Without the permission, an ID of zero or less means the user has no agendable of
                // their own, so control falls through to the empty list.
                if (LoggedAgendableID > 0)
                {
                    var agendable = agendableRepo.Get(LoggedAgendableID);
                    return new List<Agendable> { agendable };
                }
            }

            return new List<Agendable>();
        }
    }
}
