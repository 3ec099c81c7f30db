/*
 * Holds a client, user alias, patient EntRole id and correlation id; the expiry is a
 * DateTimeOffset, so it keeps its own offset.
 */
using System;

namespace Zenmevo.PrestadoresAPI.Models.ExternalAccess
{
    public sealed class ExternalLaunchTicket
    {
        public string ClientId { get; set; }

        public string UserAlias { get; set; }

        public int PatientEntRoleId { get; set; }

        public string CorrelationId { get; set; }

        public DateTimeOffset ExpiresAtUtc { get; set; }
    }
}
