/*
 * Holds an access token and works out its expiry from when it was obtained plus its lifetime in
 * seconds.
 */
using System;

namespace Zenmevo.PrestadoresAPI.Clients
{
    public class TokenDiagnosticoSolveza
    {
        public string AccessToken { get; set; }

        public string TokenType { get; set; }

        public int ExpiresIn { get; set; }

        public DateTime ObtainedAt { get; set; } = DateTime.UtcNow;

        public DateTime ExpiresAt => ObtainedAt.AddSeconds(ExpiresIn);

        /// <summary>
        /// Counts the token as expired 60 seconds early: with ExpiresIn 3600 it reports expired
        /// from 3540 seconds after ObtainedAt onward.
        /// </summary>
        public bool IsExpired => DateTime.UtcNow >= ExpiresAt.AddSeconds(-60); // Prevent marginal errors of the token
    }
}
