using Microsoft.AspNet.Identity;

namespace Zenmevo.Webfeel.Application.Services
{
    /// <summary>Hash de claves con el formato de ASP.NET Identity: PBKDF2 (HMAC-SHA1, 1000 iteraciones), sal de 16 bytes, clave de 32, en base64 con un byte de versión 0.</summary>
    public class SecurityService
    {
        private static readonly PasswordHasher Hasher = new PasswordHasher();

        public SecurityService(DBContext dbContext) { }

        public static string HashPassword(string password) => Hasher.HashPassword(password);

        public static bool VerifyHashedPassword(string hashedPassword, string password) =>
            !string.IsNullOrEmpty(hashedPassword) && password != null &&
            Hasher.VerifyHashedPassword(hashedPassword, password) == PasswordVerificationResult.Success;
    }
}
