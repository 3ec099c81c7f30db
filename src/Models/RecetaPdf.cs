/*
 * Pairs NroOrden with Base64, both strings, with no checks.
 */
using System.Web;

namespace Zenmevo.PrestadoresAPI.Models
{
    public class RecetaPdf
    {
        public string NroOrden { get; set; }

        public string Base64 { get; set; }
    }
}
