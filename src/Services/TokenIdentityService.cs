/*
 * Builds the claims identity for a user. Companies come from the configured list or, when that is
 * null or empty, from a lookup by alias. The user's roles come from PersonRoleRepository. For each
 * company, sites are limited to those related to the user's first Agendable role, falling back to
 * all of the company's sites when none match. Companies, roles and sites are serialized to JSON
 * claim values, and the identity is returned with the user's role ids.
 */
using Zenmevo.Webfeel.Application.ExternalIO;
using Zenmevo.Webfeel.Application.ExternalIO.Services;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using Zenmevo.PrestadoresAPI.Models;
using Newtonsoft.Json;
using Owin;

namespace Zenmevo.PrestadoresAPI.Services
{
    public sealed class TokenIdentityService
    {
        private readonly DBContext dbContext;

        public TokenIdentityService(DBContext dbContext)
        {
            this.dbContext = dbContext ?? throw new ArgumentNullException("dbContext");
        }

        /// <summary>
        /// authenticationType becomes the identity's authentication type, so a non-empty value
        /// makes IsAuthenticated true.
        /// </summary>
        public TokenIdentityResult Create(Usuario user, string authenticationType, IEnumerable<string> configuredCompanies = null)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            WebfeelRepository webfeelRepository = new WebfeelRepository(dbContext);
            // Blank entries are dropped and duplicates removed. A null list, or one left empty
            // after filtering, triggers the lookup below.
            List<string> companies = (configuredCompanies == null
                ? null
                : configuredCompanies.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct().ToList())
                ?? new List<string>();

            if (!companies.Any())
            {
                EmpresaServices empresaServices = new EmpresaServicesNoExternalIO(dbContext);
                companies = empresaServices.GetEmpresasByUser(user.Alias).ToList();
            }

            PersonRoleRepository personRoleRepository = new PersonRoleRepository(dbContext);
            List<PersonRole> roles = personRoleRepository.GetRoles(user.EntityID).ToList();
            // Only the first Agendable role is used to find related sites.
            PersonRole rolBase = roles.FirstOrDefault(role => role.RoleID == (int)Roles.Agendable);
            HashSet<string> relatedSiteIds = new HashSet<string>();
            if (rolBase != null)
            {
                // Relations of type SedeAgendable are fetched with DateTime.Now, local time, as
                // both date bounds.
                IEnumerable<EntityRelation> sedeRelations = webfeelRepository.EntityRelations.Get(
                    null,
                    (int)Roles.Sede,
                    rolBase.EntityID,
                    (int)Roles.Agendable,
                    RelationTypes.SedeAgendable,
                    DateTime.Now,
                    DateTime.Now);
                // Grouping by EntityID yields each related site id once, compared ordinally with
                // case.
                relatedSiteIds = new HashSet<string>(
                    sedeRelations.GroupBy(relation => relation.EntityID).Select(group => group.Key));
            }

            // For example, if company A has sites S1, S2 and S3 and the user is related to S2, A
            // contributes only S2. If company B has S4 and no related site, it contributes S4. The
            // query is lazy and runs when serialized for the Sedes claim below.
            IEnumerable<string> sedes = companies
                .SelectMany(companyId =>
                {
                    List<Sede> companyHeadquarters = webfeelRepository.EmpresaSedes
                        .GetSedesByEmpresa(companyId, Startup.webApiSettings.UseCollate)
                        .ToList();
                    List<Sede> operationalHeadquarters = companyHeadquarters.Where(site => relatedSiteIds.Contains(site.EntityID)).ToList();
                    return operationalHeadquarters.Any() ? operationalHeadquarters : companyHeadquarters;
                })
                .Distinct()
                .Select(site => site.EntityID);

            // The name claim uses the default name claim type, so identity.Name returns the alias.
            // The literal "Role" type differs from the default role claim type.
            List<Claim> claims = new List<Claim>
            {
                new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", user.Alias),
                new Claim(type: "UserID", value: user.EntRoleID.ToString()),
                new Claim(type: "Role", value: "user"),
                new Claim(type: "Empresas", value: JsonConvert.SerializeObject(companies)),
                new Claim(type: "WebfeelRoles", value: JsonConvert.SerializeObject(roles.Select(role => new LoggedPersonRole
                {
                    EntityID = role.EntityID,
                    EntRoleID = role.EntRoleID,
                    RoleID = role.RoleID,
                    FullName = role.FullName,
                    Sexo = role.Sexo,
                    DOB = role.DOB
                }))),
                new Claim(type: "Sedes", value: JsonConvert.SerializeObject(sedes))
            };

            ClaimsIdentity identity = new ClaimsIdentity(authenticationType);
            identity.AddClaims(claims);
            // RoleIds lists every role of the user's EntityID, in repository order.
            return new TokenIdentityResult(identity, roles.Select(role => role.RoleID).ToList());
        }
    }

    public sealed class TokenIdentityResult
    {
        public TokenIdentityResult(ClaimsIdentity identity, IReadOnlyCollection<int> roleIds)
        {
            Identity = identity;
            RoleIds = roleIds;
        }

        public ClaimsIdentity Identity { get; }
        public IReadOnlyCollection<int> RoleIds { get; }
    }
}
