/*
 * Carries an HTTP status for the external-access flow, plus a public message used as the exception
 * message and a separate reason string for logs.
 */
using System;
using System.Net;

namespace Zenmevo.PrestadoresAPI.Services.ExternalAccess
{
    public sealed class ExternalAccessException : Exception
    {
        public ExternalAccessException(HttpStatusCode statusCode, string publicMessage, string logReason)
            : base(publicMessage)
        {
            StatusCode = statusCode;
            PublicMessage = publicMessage;
            LogReason = logReason;
        }

        public HttpStatusCode StatusCode { get; }
        public string PublicMessage { get; }
        public string LogReason { get; }
    }
}
