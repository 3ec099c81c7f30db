// Stand-in replacement for the package Microsoft.AspNet.Identity.Core (not served here): the user manager with the calls
// the program makes, its results, the ASP.NET Identity v2 password hash (PBKDF2) and the identity helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity.EntityFramework;

namespace Microsoft.AspNet.Identity
{
    public class IdentityResult
    {
        private IdentityResult(bool succeeded, string[] errors) { Succeeded = succeeded; Errors = errors; }

        public static IdentityResult Success { get; } = new IdentityResult(true, new string[0]);
        public static IdentityResult Failed(params string[] errors) => new IdentityResult(false, errors);

        public bool Succeeded { get; }
        public IEnumerable<string> Errors { get; }
    }

    public enum PasswordVerificationResult { Failed, Success, SuccessRehashNeeded }

    /// <summary>Identity v2 format: base64 of a 0 version byte, a 16-byte salt and a 32-byte PBKDF2 (HMAC-SHA1, 1000 rounds) key.</summary>
    public class PasswordHasher
    {
        private const int SaltSize = 16, KeySize = 32, Iterations = 1000;

        public string HashPassword(string password)
        {
            if (password == null) throw new ArgumentNullException(nameof(password));
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, SaltSize, Iterations))
                return Convert.ToBase64String(new byte[] { 0 }.Concat(pbkdf2.Salt).Concat(pbkdf2.GetBytes(KeySize)).ToArray());
        }

        public PasswordVerificationResult VerifyHashedPassword(string hashedPassword, string providedPassword)
        {
            if (hashedPassword == null) throw new ArgumentNullException(nameof(hashedPassword));
            if (providedPassword == null) throw new ArgumentNullException(nameof(providedPassword));
            byte[] bytes;
            try { bytes = Convert.FromBase64String(hashedPassword); }
            catch (FormatException) { return PasswordVerificationResult.Failed; }
            if (bytes.Length != 1 + SaltSize + KeySize || bytes[0] != 0) return PasswordVerificationResult.Failed;
            using (var pbkdf2 = new Rfc2898DeriveBytes(providedPassword, bytes.Skip(1).Take(SaltSize).ToArray(), Iterations))
            {
                var key = pbkdf2.GetBytes(KeySize);
                int diff = 0;
                for (int i = 0; i < KeySize; i++) diff |= key[i] ^ bytes[1 + SaltSize + i];
                return diff == 0 ? PasswordVerificationResult.Success : PasswordVerificationResult.Failed;
            }
        }
    }

    /// <summary>Users of a store: creation with a password, look-ups, password checks and changes (as Identity v2 answers them).</summary>
    public class UserManager<TUser> : IDisposable where TUser : IdentityUser
    {
        private const int MinimumPasswordLength = 6;
        private readonly UserStore<TUser> store;

        public UserManager(UserStore<TUser> store) { this.store = store ?? throw new ArgumentNullException(nameof(store)); }

        private readonly PasswordHasher hasher = new PasswordHasher();

        public IdentityResult Create(TUser user, string password) => CreateAsync(user, password).GetAwaiter().GetResult();

        /// <summary>
        /// The user name is only checked for being blank or already taken, unlike the default
        /// UserValidator of ASP.NET Identity, which also restricts its characters. A null password
        /// fails here with the length message, where Identity's CreateAsync throws
        /// ArgumentNullException.
        /// </summary>
        public async Task<IdentityResult> CreateAsync(TUser user, string password)
        {
            if (string.IsNullOrWhiteSpace(user.UserName)) return IdentityResult.Failed("Name cannot be null or empty.");
            if (await store.FindByNameAsync(user.UserName) != null) return IdentityResult.Failed($"Name {user.UserName} is already taken.");
            var result = SetPassword(user, password);
            if (result.Succeeded) await store.CreateAsync(user);
            return result;
        }

        public Task<TUser> FindByNameAsync(string userName) => store.FindByNameAsync(userName);

        public async Task<TUser> FindAsync(string userName, string password)
        {
            var user = await store.FindByNameAsync(userName);
            return user != null && CheckPassword(user, password) ? user : null;
        }

        public async Task<IdentityResult> ChangePasswordAsync(string userId, string currentPassword, string newPassword)
        {
            var user = await FindById(userId);
            if (!CheckPassword(user, currentPassword)) return IdentityResult.Failed("Incorrect password.");
            return await Save(user, SetPassword(user, newPassword));
        }

        public async Task<IdentityResult> RemovePasswordAsync(string userId)
        {
            var user = await FindById(userId);
            user.PasswordHash = null;
            user.SecurityStamp = Guid.NewGuid().ToString();
            return await Save(user, IdentityResult.Success);
        }

        public async Task<IdentityResult> AddPasswordAsync(string userId, string password)
        {
            var user = await FindById(userId);
            if (user.PasswordHash != null) return IdentityResult.Failed("User already has a password set.");
            return await Save(user, SetPassword(user, password));
        }

        private async Task<TUser> FindById(string userId) =>
            await store.FindByIdAsync(userId) ?? throw new InvalidOperationException("UserId not found.");

        private bool CheckPassword(TUser user, string password) =>
            user.PasswordHash != null && password != null && hasher.VerifyHashedPassword(user.PasswordHash, password) != PasswordVerificationResult.Failed;

        private IdentityResult SetPassword(TUser user, string password)
        {
            if (password == null || password.Length < MinimumPasswordLength)
                return IdentityResult.Failed($"Passwords must be at least {MinimumPasswordLength} characters.");
            user.PasswordHash = hasher.HashPassword(password);
            user.SecurityStamp = Guid.NewGuid().ToString();
            return IdentityResult.Success;
        }

        private async Task<IdentityResult> Save(TUser user, IdentityResult result)
        {
            if (result.Succeeded) await store.UpdateAsync(user);
            return result;
        }

        public void Dispose() => store.Dispose();
    }

    public static class IdentityExtensions
    {
        public static string GetUserName(this IIdentity identity)
        {
            if (identity == null) throw new ArgumentNullException(nameof(identity));
            return (identity as ClaimsIdentity)?.FindFirst(ClaimsIdentity.DefaultNameClaimType)?.Value;
        }
    }

    public static class DefaultAuthenticationTypes
    {
        public const string ExternalCookie = "ExternalCookie";
    }
}
