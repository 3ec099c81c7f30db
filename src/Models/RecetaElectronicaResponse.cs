/*
 * Holds four string fields with lowercase names; status is text, not a number.
 */
namespace Zenmevo.PrestadoresAPI.Models
{
    public class RecetaElectronicaResponse
    {
        public string type { get; set; }

        public string title { get; set; }

        public string status { get; set; }

        public string traceId { get; set; }
    }
}
