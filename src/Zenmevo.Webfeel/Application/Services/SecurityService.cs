using System;
using System.Linq;
using System.Security.Cryptography;

namespace Zenmevo.Webfeel.Application.Services
{
    /// <summary>Hash de claves: PBKDF2 (HMAC-SHA1, 1000 iteraciones), sal de 16 bytes, clave de 32; se guarda en base64 con un byte de versión 0.</summary>
    public class SecurityService
    {
        private const int SaltSize = 16, KeySize = 32, Iterations = 1000;

        public SecurityService(DBContext dbContext) { }

        public static string HashPassword(string password)
        {
            if (password == null) throw new ArgumentNullException(nameof(password));
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, SaltSize, Iterations))
            {
                var output = new byte[1 + SaltSize + KeySize];
                Buffer.BlockCopy(pbkdf2.Salt, 0, output, 1, SaltSize);
                Buffer.BlockCopy(pbkdf2.GetBytes(KeySize), 0, output, 1 + SaltSize, KeySize);
                return Convert.ToBase64String(output);
            }
        }

        public static bool VerifyHashedPassword(string hashedPassword, string password)
        {
            if (string.IsNullOrEmpty(hashedPassword) || password == null) return false;
            byte[] bytes;
            try { bytes = Convert.FromBase64String(hashedPassword); }
            catch (FormatException) { return false; }
            if (bytes.Length != 1 + SaltSize + KeySize || bytes[0] != 0) return false;
            var salt = bytes.Skip(1).Take(SaltSize).ToArray();
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, Iterations))
            {
                var key = pbkdf2.GetBytes(KeySize);
                int diff = 0;
                for (int i = 0; i < KeySize; i++) diff |= key[i] ^ bytes[1 + SaltSize + i];
                return diff == 0;
            }
        }
    }
}
