/*
 * Exposes agenda endpoints: reads limited to the logged user's companies, lookups of participants
 * and available specialties, and create, update, close and delete calls that pass the caller's
 * alias to AgendasRepository. One repository instance is built per controller from the inherited
 * dbContext and shared by every agenda action. GetParticipantes and
 * GetEspecialidadesDisponiblesBySedeAgendable build their own service or repository on that same
 * context. Each action is a thin pass-through, and filtering and persistence are left to the
 * repository and services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using Zenmevo.Webfeel.Models.Turnos;
using Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Repositories.Turnos;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Services.Turnos;
using Zenmevo.Webfeel.Application.ExternalIO.Services;

namespace Zenmevo.PrestadoresAPI.Controllers.Agendas
{
    public class AgendasController : WAController
    {
        AgendasRepository agendasRepo;

        public AgendasController()
        {
            agendasRepo = new AgendasRepository(dbContext);
        }

        /// <summary>
        /// Por defecto, se devuelven las agendas que terminen a partir de los 7 días anteriores a hoy
        /// </summary>
        /// <param name="agendable"></param>
        /// <param name="desde"></param>
        /// <param name="datosCompletos"></param>
        /// <returns></returns>
        [HttpGet]
        public IEnumerable<Agenda> GetByAgendable(int agendable, string desde = null, bool datosCompletos = false)
        {
            var proId = LoggedPersonRoles.SingleOrDefault(r => r.RoleID == (int)Roles.Agendable)?.EntRoleID ?? 0;
            _ = proId > 0 && !RequestAppPermissions.OperarTurnosOtros.AccessFlag;

            DateTime desdeDT;
            // A null or empty desde falls back to one week ago; for example, if today is the 10th,
            // desdeDT is the 3rd at midnight, since DateTime.Today carries no time part.
            if (String.IsNullOrEmpty(desde))
            {
                desdeDT = DateTime.Today.AddDays(-7);
            }
            else
            {
                // Parsed with the server's current culture; text that cannot be parsed throws
                // FormatException and the request fails.
                desdeDT = DateTime.Parse(desde);
            }

            // Results are limited to the logged user's companies, and the collation flag is read
            // from the API's settings.
            return agendasRepo.GetByAgendable(agendable, desdeDT, empresas: LoggedUserEmpresas, datosCompletos: datosCompletos, useCollate: Startup.webApiSettings.UseCollate);
        }

        [HttpGet]
        public ParticipantesAgenda GetParticipantes(int? sedeID = null, int? especialidadID = null,
            int? agendableID = null,
            int? coberturaID = null, int? planID = null,
            int? pacienteID = null, bool paraWeb = false, bool datosCompletos = false)
        {
            var pas = new ParticipantesAgendasService(dbContext);

            // Every filter is optional and is passed through as given, nulls included, together
            // with the user's companies.
            return pas.Get(sedeID, especialidadID, agendableID, coberturaID, planID, pacienteID, paraWeb, datosCompletos,LoggedUserEmpresas);
        }

        [HttpGet]
        public IEnumerable<Zenmevo.Webfeel.Models.Especialidad> GetEspecialidadesDisponiblesBySedeAgendable(int SedeID,int AgendableID)
        {
            var repo = new WebfeelRepository(dbContext);
            TurnosExternalServices externalServices = AppConfig.Instance.ExternalIOFactory.GetTurnosExternalServices(dbContext);
            // The external service decides whether specialties must be fetched for this sede and
            // agendable; when it says no, the full specialty list is returned, filtered by neither
            // ID.
            bool hayQueBuscar = externalServices.HayQueBuscarEspecialidadesDisponibles(SedeID, AgendableID);
            IEnumerable<Zenmevo.Webfeel.Models.Especialidad> especialidades = new List<Zenmevo.Webfeel.Models.Especialidad>();
            if (hayQueBuscar)
            {
                especialidades = externalServices.GetEspecialidadesDisponiblesBySedeAgendable(SedeID, AgendableID);
            }
            else { especialidades = repo.Especialidades.GetAll(); }

           return especialidades;
        }

        [HttpPost]
        public Agenda Insert(Agenda agenda)
        {
            
            return agendasRepo.Insert(agenda, LoggedUserAlias);            
        }

        [HttpPut]
        public void Update(Agenda agenda)
        {
            agendasRepo.Update(agenda, LoggedUserAlias);
        }

        [HttpPut]
        public void Close(AgendaBorrar agenda)
        {
            agendasRepo.Close(agenda.AgendaID, agenda.FechaBaja, LoggedUserAlias);
        }

        /// <summary>
        /// Has no verb attribute, so Web API's naming convention routes it as DELETE by its name
        /// prefix.
        /// </summary>
        public void Delete(int id)
        {
            agendasRepo.Delete(id, LoggedUserAlias);
        }
    }

    /// <summary>
    /// Request body for Close; FechaBaja is not nullable, so a body without it binds
    /// DateTime.MinValue.
    /// </summary>
    public class AgendaBorrar
    {
        public int AgendaID { get; set; }
        public DateTime FechaBaja { get; set; }
    }
}
