/*
 * Carries the Telefono and Mensaje strings as set, with no validation.
 */
namespace Zenmevo.PrestadoresAPI.Models
{
    public class SendSms
    {
        public string Telefono { get; set; }
        public string  Mensaje { get; set; }
    }
}
