/*
 * SMTP server, credentials and sender address for outgoing mail; EmailSender.SendAsync takes the
 * EmailSenderConfig part.
 */
using Zenmevo.Webfeel.Models.Net;
using Zenmevo.Webfeel.Models.Security;

namespace Zenmevo.Webfeel.Application.Messaging
{
    public class EmailSettings
    {
        public EmailSenderConfig EmailSenderConfig { get; set; }
        public string Remitente { get; set; }
    }

    public class EmailSenderConfig
    {
        public HostAddress Host { get; set; }
        public Credential Credenciales { get; set; }
    }
}
