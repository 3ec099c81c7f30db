/*
 * Pairs a user name with a password as two plain strings.
 */
namespace Zenmevo.Webfeel.Models.Security
{
    public class Credential
    {
        public string User { get; set; }
        public string Pass { get; set; }
    }
}
