/*
 * Creates (POST) or updates (PUT) an entity relation from an EntityRelationDTO. The code copies
 * the DTO fields into a new EntityRelation and derives RelationType from the pair of roles. It
 * then stores an absent related role as null, passes the entity to the repository and returns it.
 * The repository is built once per controller over the inherited dbContext.
 */
using Zenmevo.PrestadoresAPI.Models;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Enums;
using System.Web.Http;


namespace Zenmevo.PrestadoresAPI.Controllers.Maestros {
	public class EntityRelationsController : WAController
	{
		private readonly EntityRelationRepository EntityRelationRepository;

		public EntityRelationsController() : base()
		{
			EntityRelationRepository = new EntityRelationRepository(dbContext);
		}

		[HttpPost]
		public EntityRelation Post(EntityRelationDTO relation)
		{
			// RelationType is looked up in the inherited RoleValuesRelationTypes table by the
			// (RolID, RolRelatedID) pair cast to Roles. The lookup uses the DTO's raw values,
			// before the zero-to-null step below.
			var entityRelation = new EntityRelation
			{
				EntityID = relation.EntityID,
				RolID = relation.RolID,
				EntityRelatedID = relation.EntityRelatedID,
				RolRelatedID = relation.RolRelatedID,
				RelationType = RoleValuesRelationTypes[((Roles)relation.RolID, (Roles)relation.RolRelatedID)],
				XMLData = relation.XMLData,
				DateFrom = relation.DateFrom,
				DateTo = relation.DateTo
			};

			// A RolRelatedID of 0 means no related role, so it is stored as null rather than 0.
			if (entityRelation?.RolRelatedID == 0)
				entityRelation.RolRelatedID = null;

			EntityRelationRepository.Insert(entityRelation);

			return entityRelation;
		}

		[HttpPut]
		public EntityRelation Put(EntityRelationDTO relation)
		{
			// This is the same mapping as Post plus IdRelation; a field added to one method must
			// be added to the other.
			var entityRelation = new EntityRelation
			{
				IdRelation = relation.IdRelation,
				EntityID = relation.EntityID,
				RolID = relation.RolID,
				EntityRelatedID = relation.EntityRelatedID,
				RolRelatedID = relation.RolRelatedID,
				RelationType = RoleValuesRelationTypes[((Roles)relation.RolID, (Roles)relation.RolRelatedID)],
				XMLData = relation.XMLData,
				DateFrom = relation.DateFrom,
				DateTo = relation.DateTo
			};

			if (entityRelation?.RolRelatedID == 0)
				entityRelation.RolRelatedID = null;

			EntityRelationRepository.Update(entityRelation);

			return entityRelation;
		}
	}
}
