/*
 * Exposes read-only Web API endpoints for coverages (Cobertura) and their plans (Plan), each
 * backed by a repository built on the shared dbContext. Both controllers resolve an external ID
 * the same way. They load the entity, then ask EntityRelationRepository for relations from the
 * company to the entity, using the Webservice role and the relation type that
 * RoleValuesRelationTypes holds for that role pair. Plan search can also replace each plan's
 * embedded coverage with the record read through the coverage repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;

using static Zenmevo.Webfeel.Application.AppConfig;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.PrestadoresAPI.Controllers.Coberturas
{
	public class CoberturasController : WAController
	{
		private readonly CoberturasRepository coberturasRepo;

		public CoberturasController() : base()
		{
			coberturasRepo = new CoberturasRepository(dbContext, "DENOMINACION");
		}

		public Cobertura Get(int id)
		{
			var cobertura = coberturasRepo.Get(id);
			// Only this single-item read runs the XML mapping on the coverage; GetAll returns the
			// repository items without it.
			Mappers.CoberturaParseXML(cobertura);
			return cobertura;
		}

		public IEnumerable<Cobertura> GetAll()
		{
			return coberturasRepo.GetAll();
		}

		public string GetExternalID(int id, string empresa)
		{
			var cobertura = coberturasRepo.Get(id);
			var entityRelationRepo = new EntityRelationRepository(dbContext);
			var entityRelations = entityRelationRepo.GetExternalIDs(
				empresa,
				new List<int> { (int)Roles.Webservice },
				cobertura.EntityID,
				new List<int> { (int)Roles.Cobertura },
				RoleValuesRelationTypes[(Roles.Webservice, Roles.Cobertura)]);

			// SingleOrDefault yields null when no relation exists and throws
			// InvalidOperationException when more than one matches the company and roles.
			var entityRelation = entityRelations.SingleOrDefault();

			// With no relation the result is null rather than an empty string.
			return entityRelation?.ExternalID;
		}

		public Cobertura GetByExternalID(string externalID, string empresa)
		{
			// Several coverages sharing the external ID within the company make SingleOrDefault
			// throw; none gives null.
			return coberturasRepo.GetByExternalID(externalID, empresa).SingleOrDefault();
		}

		[AllowAnonymous]
		[HttpGet]
		public IEnumerable<Cobertura> Search(string query, DateTime? dateFrom = null, DateTime? dateTo = null)
		{
            // The repository receives only the combined RangoFechas, never the raw dates.
            var rangoFechas = RangoFechas.GenerateRangoFechas(dateFrom, dateTo, allowDateFromToNull: false);
            return coberturasRepo.Search(query, rangoFechas);
		}

		/// <summary>
		/// Obtiene coberturas filtradas por tipo de facturación
		/// </summary>
		/// <remarks>
		/// Ejemplo: api/Coberturas/SearchByTipoFacturacion
		/// </remarks>
		/// <returns>IEnumerable<int></returns>
		[AllowAnonymous]
		[HttpGet]
		public IEnumerable<int> SearchByTipoFacturacion()
		{
			return coberturasRepo.GetAllByTipoFacturacion();
		}
	}

	/// <summary>
	/// Keeps a coverage repository next to the plan repository so that Search can enrich plans with
	/// coverage data.
	/// </summary>
	public class PlanesController : WAController
	{
		private readonly PlanesRepository planesRepo;
		private readonly CoberturasRepository coberturasRepo;

		public PlanesController() : base()
		{
			planesRepo = new PlanesRepository(dbContext, "PLAN");
			coberturasRepo = new CoberturasRepository(dbContext, "DENOMINACION");
		}

		public Plan Get(int id)
		{
			return planesRepo.Get(id);
		}

		public IEnumerable<Plan> GetAll()
		{
			return planesRepo.GetAll();
		}

		public string GetExternalID(int id, string empresa)
		{
			var plan = planesRepo.Get(id);
			var entityRelationRepo = new EntityRelationRepository(dbContext);
			var entityRelations = entityRelationRepo.GetExternalIDs(
				empresa,
				new List<int> { (int)Roles.Webservice },
				plan.EntityID,
				new List<int> { (int)Roles.Plan },
				RoleValuesRelationTypes[(Roles.Webservice, Roles.Plan)]);

			var entityRelation = entityRelations.SingleOrDefault();

			return entityRelation?.ExternalID;
		}

		public Plan GetByExternalID(string externalID, int cobertura, string empresa)
		{
			// Plan lookup by external ID is scoped by both coverage and company. SingleOrDefault
			// again throws on more than one match.
			return planesRepo.GetByExternalID(externalID, cobertura, empresa).SingleOrDefault();
		}

		[AllowAnonymous]
		[HttpGet]
		public IEnumerable<Plan> Search(string query, bool incluyeInfoCobertura = false, int? coberturaId = null, DateTime? dateFrom = null, DateTime? dateTo = null)
		{
            var rangoFechas = RangoFechas.GenerateRangoFechas(dateFrom, dateTo, allowDateFromToNull: false);
            var planes = planesRepo.Search(query, incluyeInfoCobertura, coberturaId, rangoFechas);
			// The enrichment runs only on request. Plans whose Cobertura is null are left
			// untouched.
			if (incluyeInfoCobertura)
			{
				foreach (var plan in planes)
				{
					if (plan.Cobertura != null)
					{
						// This issues one repository query per plan. When GetByEntityID finds
						// nothing, FirstOrDefault sets the plan's Cobertura to null.
						plan.Cobertura = coberturasRepo.GetByEntityID(plan.Cobertura.EntityID).FirstOrDefault();
					}
				}
			}
			return planes;
		}
	}
}
