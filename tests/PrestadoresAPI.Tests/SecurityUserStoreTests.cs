/*
 * Exercises UserRepository against the Security database: finding a user by name alone and by name
 * and password, changing the password and resetting it. The user is created directly through
 * UserManager over ApplicationDbContext, and the database fills its UserID and CreationDate. Each
 * block opens a new repository, so every lookup starts from a fresh context and reads what the
 * earlier calls saved.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Xunit;
using static PrestadoresAPI.Tests.Api;
using Zenmevo.TurnosAG2019.Security.Infrastructure;
using Zenmevo.TurnosAG2019.Security.Repository;

namespace PrestadoresAPI.Tests
{
    /// <summary>Webfeel_Security: UserRepository (ASP.NET Identity on EF6) on the Security database; nothing else in the program calls it.</summary>
    [Collection("api")]
    public class SecurityUserStoreTests
    {
        /// <summary>
        /// The fixture is not used; taking it places the test in the "api" collection with the
        /// others.
        /// </summary>
        public SecurityUserStoreTests(Api api) { }

        [Fact]
        public async Task UserRepositoryFindsUsersAndChangesAndResetsPasswords()
        {
            string name = Unique("sec");
            // A freshly generated name must not exist yet.
            using (var repo = new UserRepository())
                Assert.Null(await repo.FindUser(name));

            // the user is created as Configuration.Seed does; the database fills UserID and CreationDate
            var user = new ApplicationUser { UserName = name };
            using (var ctx = new ApplicationDbContext())
                Assert.True(new UserManager<ApplicationUser>(new UserStore<ApplicationUser>(ctx)).Create(user, "primera1").Succeeded);
            Assert.True(user.UserID > 0);
            Assert.InRange(user.CreationDate, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));

            using (var repo = new UserRepository())
            {
                Assert.Equal(user.UserID, (await repo.FindUser(name)).UserID);
                Assert.Equal(user.Id, (await repo.FindUser(name, "primera1")).Id);
                // A wrong password yields null rather than an exception.
                Assert.Null(await repo.FindUser(name, "otra"));
                // ChangePassword checks the current password first, so the wrong one fails and the
                // right one succeeds.
                Assert.False((await repo.ChangePassword(name, "otra", "segunda2")).Succeeded);
                Assert.True((await repo.ChangePassword(name, "primera1", "segunda2")).Succeeded);
            }
            using (var repo = new UserRepository())
            {
                Assert.Null(await repo.FindUser(name, "primera1"));
                Assert.NotNull(await repo.FindUser(name, "segunda2"));
                // A reset with no new password fails; with one it replaces the password, so
                // afterwards neither the old password nor "12345678" is accepted.
                Assert.False((await repo.ResetPassword(name)).Succeeded);
                Assert.True((await repo.ResetPassword(name, "tercera3")).Succeeded);
            }
            using (var repo = new UserRepository())
            {
                Assert.Null(await repo.FindUser(name, "segunda2"));
                Assert.Null(await repo.FindUser(name, "12345678"));
                Assert.NotNull(await repo.FindUser(name, "tercera3"));
            }
        }
    }
}
