/*
 * Builds the claim set for a logged-in user and turns a claim set into a signed bearer token
 * response. BuildClaimsForUser gathers the user's companies, roles and sites through repositories
 * on the given DBContext. It packs the list values as JSON strings inside single claims.
 * IssueBearerToken wraps any claim list in an OAuth identity and protects it with the format held
 * in Startup.OAuthOptions, so the two are called in that order.
 */
using Zenmevo.Webfeel.Application.ExternalIO;
using Zenmevo.Webfeel.Application.ExternalIO.Services;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Enums;
using Zenmevo.PrestadoresAPI.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using Microsoft.Owin.Security.DataProtection;
using Microsoft.Owin.Security.DataHandler.Encoder;

namespace Zenmevo.PrestadoresAPI.Security
{
    public static class TokenFactory
    {
        public static IEnumerable<Claim> BuildClaimsForUser(DBContext ctx, Usuario usuario, int expiresInDays)
        {
            var wfRepo = new WebfeelRepository(ctx);

            EmpresaServices empresaServices = new EmpresaServicesNoExternalIO(ctx);
            var empresas = new List<string>(empresaServices.GetEmpresasByUser(usuario.Alias));
            var personRoleRepo = new PersonRoleRepository(ctx);
            var roles = personRoleRepo.GetRoles(usuario.EntityID);

            // Only the first role with the Agendable id counts; if the user has none,
            // sedesRelacionadas stays empty and every company falls back to all of its sites
            // below.
            var agendableRole = roles.FirstOrDefault(r => r.RoleID == (int)Roles.Agendable);
            HashSet<string> sedesRelacionadas = new HashSet<string>();

            if (agendableRole != null)
            {
                // The current local time goes in as both date arguments, so the relations come
                // back as of the moment the token is built.
                var relaciones = wfRepo.EntityRelations.Get(
                    null,
                    (int)Roles.Sede,
                    agendableRole.EntityID,
                    (int)Roles.Agendable,
                    RelationTypes.SedeAgendable,
                    DateTime.Now,
                    DateTime.Now
                );
                // Grouping by EntityID and keeping the keys collapses several relations to the
                // same site into one id.
                sedesRelacionadas = new HashSet<string>(
                    relaciones.GroupBy(r => r.EntityID).Select(g => g.Key)
                );
            }

            var sedesUsuario = empresas
                .Select(e => {
                    var todasLasSedes = wfRepo.EmpresaSedes.GetSedesByEmpresa(e, Startup.webApiSettings.UseCollate);
                    var filtradas = todasLasSedes.Where(s => sedesRelacionadas.Contains(s.EntityID));
                    // A company keeps only its sites that are related to the agendable role,
                    // unless none are. Example: sites A, B, C with related {B} gives [B]; with
                    // related {} it gives [A, B, C].
                    return filtradas.Any() ? filtradas.ToList() : todasLasSedes.ToList();
                })
                .SelectMany(s => s)
                .Distinct()
                .Select(s => s.EntityID)
                .ToList();

            // Empresas, WebfeelRoles and Sedes are JSON-serialized lists, so consumers must
            // deserialize the claim value to read them.
            return new List<Claim>
            {
                new Claim(ClaimTypes.Name, usuario.Alias),
                new Claim("UserID", usuario.EntRoleID.ToString()),
                new Claim("Role", "user"),
                new Claim("EntityID", usuario.EntityID),
                new Claim("ClientId", "PrestadoresCALVEVIA"),
                new Claim("Empresas", JsonConvert.SerializeObject(empresas)),
                new Claim("WebfeelRoles", JsonConvert.SerializeObject(
                    roles.Select(r => new LoggedPersonRole
                    {
                        EntityID = r.EntityID,
                        EntRoleID = r.EntRoleID,
                        RoleID = r.RoleID,
                        FullName = r.FullName,
                        Sexo = r.Sexo,
                        DOB = r.DOB,
                    })
                )),
                new Claim("Sedes", JsonConvert.SerializeObject(sedesUsuario))
            };
        }

        /// <summary>
        /// The anonymous result uses the field names of a standard OAuth token response. expires_in
        /// is in seconds, so expiresInDays = 7 gives 604800, matching the ticket's ExpiresUtc.
        /// </summary>
        public static object IssueBearerToken(IEnumerable<Claim> claims, int expiresInDays)
        {
            var identity = new ClaimsIdentity(OAuthDefaults.AuthenticationType);
            identity.AddClaims(claims);

            var props = new AuthenticationProperties
            {
                IssuedUtc = DateTimeOffset.UtcNow,
                ExpiresUtc = DateTimeOffset.UtcNow.AddDays(expiresInDays)
            };

            var ticket = new AuthenticationTicket(identity, props);
            var accessToken = Startup.OAuthOptions.AccessTokenFormat.Protect(ticket);

            return new
            {
                token_type = "bearer",
                access_token = accessToken,
                expires_in = (int)TimeSpan.FromDays(expiresInDays).TotalSeconds
            };
        }
    }
}
