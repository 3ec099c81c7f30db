/*
 * Holds a host's URL, port and SSL flag as plain settings.
 */
namespace Zenmevo.Webfeel.Models.Net
{
    public class HostAddress
    {
        public string URL { get; set; }
        public int Port { get; set; }
        public bool SSL { get; set; }
    }
}
