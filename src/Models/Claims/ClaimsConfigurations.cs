/*
 * Three independent on/off flags, each false when not set.
 */
namespace Zenmevo.PrestadoresAPI.Models.Claims
{
    public class ClaimsConfigurations
    {
        public bool GeneraAutorizaciones { get; set; }
        public bool GeneraCopagos { get; set; }
        public bool GeneraBonos { get; set; }
    }
}
