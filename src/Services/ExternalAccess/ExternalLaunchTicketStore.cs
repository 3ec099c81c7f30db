/*
 * Keeps launch tickets in process memory, keyed by a random URL-safe code. Create stores a ticket
 * under a fresh code. TryConsume hands a ticket out once, only to the matching client and only
 * before it expires. A timer started with the class sweeps expired tickets every minute, and
 * TryConsume also drops an expired ticket when it is asked for one.
 */
using Zenmevo.PrestadoresAPI.Models.ExternalAccess;
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Threading;

namespace Zenmevo.PrestadoresAPI.Services.ExternalAccess
{
    public static class ExternalLaunchTicketStore
    {
        private static readonly ConcurrentDictionary<string, ExternalLaunchTicket> Tickets =
            new ConcurrentDictionary<string, ExternalLaunchTicket>(StringComparer.Ordinal);
        /// <summary>
        /// The lock makes the check-then-remove in TryConsume atomic, so two concurrent consumers
        /// of one code cannot both succeed.
        /// </summary>
        private static readonly object ConsumeLock = new object();
        private static readonly TimeSpan CleanupInterval = TimeSpan.FromMinutes(1);
        private static int cleanupInProgress;
        /// <summary>
        /// Static initializers run in textual order, so CleanupInterval must stay above this field
        /// or the timer would receive a zero TimeSpan. The first sweep runs one interval after the
        /// class is initialized.
        /// </summary>
        private static readonly Timer CleanupTimer = new Timer(
            _ => RunCleanup(),
            null,
            CleanupInterval,
            CleanupInterval);

        public static string Create(ExternalLaunchTicket ticket)
        {
            if (ticket == null)
            {
                throw new ArgumentNullException("ticket");
            }

            // The code is regenerated until TryAdd finds it unused, so a colliding code never
            // replaces an existing ticket.
            string code;
            do
            {
                code = CreateRandomCode();
            }
            while (!Tickets.TryAdd(code, ticket));

            return code;
        }

        public static bool TryConsume(string code, string clientId, out ExternalLaunchTicket ticket)
        {
            ticket = null;
            if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(clientId))
            {
                return false;
            }

            lock (ConsumeLock)
            {
                ExternalLaunchTicket candidate;
                if (!Tickets.TryGetValue(code, out candidate)
                    || candidate.ExpiresAtUtc <= DateTimeOffset.UtcNow
                    || !string.Equals(candidate.ClientId, clientId, StringComparison.Ordinal))
                {
                    // An expired ticket is removed on sight. A client-id mismatch leaves the
                    // ticket in place for its rightful client.
                    if (candidate != null && candidate.ExpiresAtUtc <= DateTimeOffset.UtcNow)
                    {
                        Tickets.TryRemove(code, out _);
                    }

                    return false;
                }

                if (!Tickets.TryRemove(code, out ticket))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 32 random bytes become 44 base64 characters with one '=' pad. Trimming the pad and
        /// swapping '+' and '/' for '-' and '_' leaves a 43-character URL-safe code.
        /// </summary>
        private static string CreateRandomCode()
        {
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
            {
                generator.GetBytes(bytes);
            }

            return Convert.ToBase64String(bytes)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }

        private static void RemoveExpired()
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            foreach (var pair in Tickets)
            {
                if (pair.Value.ExpiresAtUtc <= now)
                {
                    Tickets.TryRemove(pair.Key, out _);
                }
            }
        }

        private static void RunCleanup()
        {
            // If a previous sweep is still running, this timer tick is skipped rather than run in
            // parallel.
            if (Interlocked.Exchange(ref cleanupInProgress, 1) == 1)
            {
                return;
            }

            try
            {
                RemoveExpired();
            }
            finally
            {
                Interlocked.Exchange(ref cleanupInProgress, 0);
            }
        }
    }
}
