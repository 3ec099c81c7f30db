/*
 * Entity Framework Identity context for ApplicationUser, using the "Security" connection name.
 */
using Microsoft.AspNet.Identity.EntityFramework;

namespace Zenmevo.TurnosAG2019.Security.Infrastructure
{
    public class ApplicationDbContext : IdentityDbContext<ApplicationUser>
    {

        public ApplicationDbContext()
            : base("Security")
        {
            // With proxies and lazy loading off, navigation properties stay empty unless they are
            // loaded explicitly.
            Configuration.ProxyCreationEnabled = false;
            Configuration.LazyLoadingEnabled = false;
        }

        public static ApplicationDbContext Create()
        {
            return new ApplicationDbContext();
        }

    }
}
