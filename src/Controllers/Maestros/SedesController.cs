/*
 * Lists sites (Sede) and their consulting rooms. GetAll reads the sites of the logged user's
 * companies. Get queries ParticipantesAgendasService with optional filters and drops sites without
 * a description. Both pass through FilterByEmpresaSedesHabilitadas, which narrows the list only
 * for users holding the OperacionesFenrolorClinicas role. GetByAgendable resolves an entity's
 * related sites into small anonymous records. The two GetConsultoriosBySede overloads read rooms
 * either by an Esquema posted in the body or by a site id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;

using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services.Turnos;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos;
using Zenmevo.Webfeel.Models.Enums;
using Zenmevo.PrestadoresAPI.Models;

namespace Zenmevo.PrestadoresAPI.Controllers.Maestros
{
	public class SedesController : WAController
	{
		public IEnumerable<Sede> GetAll()
		{
			var repo = new SedeRepository(dbContext);
			var sedes = repo.GetAll(LoggedUserEmpresas);
			// GetAll passes false for useCollate, unlike Get, which uses the configured setting.
			return FilterByEmpresaSedesHabilitadas(sedes, false);
        }

		public IEnumerable<Sede> Get(
				int? especialidad = null,
				int? agendable = null,
				bool datosCompletos = false,
                int? agendableEntRoleId = null)
		{
			var _sedesService = new ParticipantesAgendasService(dbContext);

			var sedes = _sedesService.GetSedes(
                    withAgendas: false,
					roleEspecialidadId: especialidad,
					agendable: agendable,
					datosCompletos: datosCompletos,
					loggedEmpresaEntityIDs: LoggedUserEmpresas,
					useCollate: Startup.webApiSettings.UseCollate,
                    entityRoleId: agendableEntRoleId);

			return FilterByEmpresaSedesHabilitadas(
				sedes.Where(s => !string.IsNullOrEmpty(s.Description)),
				Startup.webApiSettings.UseCollate);
		}

		public IEnumerable<object> GetByAgendable(string entityID)
		{
			var repo = new WebfeelRepository(dbContext);
			// Fetches relations between Sede-role entities and the given entity in the
			// OperacionesFenrolorClinicas role; the null arguments leave the other filters open.
			var entityRelations = repo.EntityRelations.Get(
				null,
				new[] { (int)Roles.Sede },
				entityID,
				new[] { (int)Roles.OperacionesFenrolorClinicas },
				null,
				null,
				null).ToList();

			var EntRoleSedes = new List<object>();
			entityRelations.ForEach(sede =>
			{
				// Each relation costs two lookups: one for the site's entity role id, and one for
				// the Sede itself.
				int entityRoleId = repo.EntityRoles.GetEntRoleID<Agendable>(Roles.Sede, sede.EntityID);
				Sede _sede = repo.Sedes.Get(entityRoleId);
				// IsChecked always starts as false.
				EntRoleSedes.Add(new { entityRoleId, _sede.Description, IsChecked = false });
			});

			return EntRoleSedes;
		}

		[HttpPost]
		public EspacioFisicoRecepPuesto GetConsultoriosBySede(Esquema esquema, 
                                                              [FromUri] bool soloDisponibles = false)
		{
			var sedeRepo = new SedeRepository(dbContext);
			var consultorios = sedeRepo.GetConsultoriosByEsquema(esquema, soloDisponibles, Startup.webApiSettings.UseCollate) ;
			return consultorios;
		}

        [HttpGet]
        public EspacioFisicoRecepPuesto GetConsultoriosBySede(int sedeID)
        {
            var sedeRepo = new SedeRepository(dbContext);
            return sedeRepo.GetConsultorios(sedeID, Startup.webApiSettings.UseCollate);
        }


		private IEnumerable<Sede> FilterByEmpresaSedesHabilitadas(IEnumerable<Sede> sedes, bool useCollate = false)
		{
			// Users without this role get the sites back unfiltered.
			if (LoggedPersonRoles.Any(r => r.RoleID == (int)Roles.OperacionesFenrolorClinicas)) 
			{
				var filteredSedes = new List<Sede>();

				var repo = new WebfeelRepository(dbContext);
				sedes.ToList().ForEach(s =>
				{
					// Fills each site's EmpresaEntityIDs from EmpresaSedes so the company test
					// below can run.
					s.EmpresaEntityIDs = repo.EmpresaSedes.GetBySede(s.EntRoleID, useCollate).Select(e => e.EntityID);
				});

				// A site must belong to one of the user's companies and appear in
				// SedesHabilitadas. A site linked to two of the user's companies is added twice
				// here.
				foreach (var LoggedUserEmpresa in LoggedUserEmpresas)
				{
					var sedesFiltradas = sedes.Where(s => s.EmpresaEntityIDs.Contains(LoggedUserEmpresa) && SedesHabilitadas.Contains(s.EntityID));
					filteredSedes.AddRange(sedesFiltradas);
				}

				// Distinct drops the repeats added by the per-company loop, using Sede's default
				// equality.
				sedes = filteredSedes.Distinct();
			}

			return sedes;
		}
	}
}
