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

namespace Zenmevo.Webfeel.Models.Net
{
    public class HostAddress
    {
        public string URL { get; set; }
        public int Port { get; set; }
        public bool SSL { get; set; }
    }
}

namespace Zenmevo.Webfeel.Models.Security
{
    public class Credential
    {
        public string User { get; set; }
        public string Pass { get; set; }
    }
}

namespace Zenmevo.Webfeel.Models.General
{
    public enum AttestationDeviceType
    {
        Ninguno = 0,
        Tablet = 1,
        Biometrico = 2
    }

    public class AttestationDevice
    {
        public AttestationDeviceType AttestationDeviceType { get; set; }
        public string Model { get; set; }
    }
}
