/*
 * Migrations configuration for ApplicationDbContext. Automatic migrations are off, so schema
 * changes come only from explicit migration classes. Seed creates one user through UserManager.
 */
namespace Security.Migrations
{
    using Microsoft.AspNet.Identity;
    using Microsoft.AspNet.Identity.EntityFramework;
    using Zenmevo.TurnosAG2019.Security.Infrastructure;
    using System.Data.Entity.Migrations;

    internal sealed class Configuration : DbMigrationsConfiguration<Zenmevo.TurnosAG2019.Security.Infrastructure.ApplicationDbContext>
    {
        public Configuration()
        {
            AutomaticMigrationsEnabled = false;
        }

        protected override void Seed(ApplicationDbContext context)
        {
           
            var manager = new UserManager<ApplicationUser>(new UserStore<ApplicationUser>(context));
            var user = new ApplicationUser();
            user.UserName = "zenmevo";

            // Seed runs after every database update; a user name that already exists makes Create
            // return a failed IdentityResult rather than throw.
            manager.Create(user, "<SEED_USER_PASSWORD>");

        }
    }
}
