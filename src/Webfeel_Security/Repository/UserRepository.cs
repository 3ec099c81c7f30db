/*
 * Wraps an ASP.NET Identity UserManager over its own ApplicationDbContext to find users and to
 * change or reset passwords. Each instance owns both objects and releases them in Dispose.
 * ChangePassword first checks the current password through FindUser, then lets the manager check
 * it again while replacing it. ResetPassword needs no old password: it removes any existing one
 * and adds the given one.
 */
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Zenmevo.TurnosAG2019.Security.Infrastructure;
using System;
using System.Threading.Tasks;

namespace Zenmevo.TurnosAG2019.Security.Repository
{
    public class UserRepository : IDisposable
    {
        private ApplicationDbContext _ctx;
        private UserManager<ApplicationUser> _userManager;

        public UserRepository()
        {
            _ctx = new ApplicationDbContext();
            _userManager = new UserManager<ApplicationUser>(new UserStore<ApplicationUser>(_ctx));
            
        }


        public async Task<IdentityResult> ChangePassword(string username, string currentPassword, string newPassword )
        {
            var user = await FindUser(username, currentPassword);
            // An unknown user and a wrong password return the same failure, so callers cannot tell
            // them apart.
            if (user == null)
                return IdentityResult.Failed("The user name or password is incorrect.");
            return await _userManager.ChangePasswordAsync(user.Id, currentPassword, newPassword);
        }
        public async Task<IdentityResult> ResetPassword(string username, string pwd = null)
        {
            var user = await FindUser(username);
            // A null or empty pwd fails before the user's password is touched.
            if (user == null || string.IsNullOrEmpty(pwd))
                return IdentityResult.Failed("Unknown user or no new password given.");
            // AddPasswordAsync fails for a user who still has a password, so the removal has to
            // come first.
            await _userManager.RemovePasswordAsync(user.Id);
            return await _userManager.AddPasswordAsync(user.Id, pwd);
        }
        public async Task<ApplicationUser> FindUser(string userName, string password)
        {
           

            // Returns null when the name is unknown or the password does not match.
            return await _userManager.FindAsync(userName, password);
        }
        public async Task<ApplicationUser> FindUser(string userName)
        {


            return await _userManager.FindByNameAsync(userName);
        }
        public void Dispose()
        {
            _ctx.Dispose();
            _userManager.Dispose();
        }
    }
}
