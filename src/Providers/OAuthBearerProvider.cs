/*
 * Rechecks bearer tokens issued to one client on every request. Tokens from any other client, or
 * with no ClientId claim, pass without checks. For that client, a missing EntityID rejects the
 * token. Otherwise the roles are reloaded, and the token is kept only when the user still has at
 * least two roles and an open professional role, the same rule applied at login. A database error
 * is logged and the token is rejected.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Owin.Security.OAuth;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.PrestadoresAPI.Providers
{
    public class OAuthBearerProvider : OAuthBearerAuthenticationProvider
    {
        public override async Task ValidateIdentity(OAuthValidateIdentityContext context)
        {
            var clientIdClaim = context.Ticket.Identity.FindFirst("ClientId");
            if (clientIdClaim?.Value != "PrestadoresCALVEVIA") return;

            var entityId = context.Ticket.Identity.FindFirst("EntityID")?.Value;
            if (string.IsNullOrWhiteSpace(entityId))
            {
                context.Rejected();
                return;
            }

            try
            {
                using (var ctx = new DBContext())
                {
                    var personRoleRepo = new PersonRoleRepository(ctx);

                    var roles = personRoleRepo.GetRoles(entityId).ToList();
                    var medicoCalvevia = roles.FirstOrDefault(x => x.RoleID == (int)Roles.Profesional);

                    // The only path that keeps the token; every other path, including the
                    // exception path, falls through to Rejected.
                    if (roles.Count >= 2 && medicoCalvevia != null && medicoCalvevia.DateTo == null)
                        return;
                }
            }
            catch (System.Exception ex)
            {
                var log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
                log.Error("Error en ValidateIdentity al revalidar usuario CALVEVIA", ex);
            }

            context.Rejected();
            await Task.CompletedTask;
        }
    }
}
