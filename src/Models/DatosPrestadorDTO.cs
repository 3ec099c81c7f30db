/*
 * Holds four provider strings; NumeroMatricula and NumeroPrestador are stored as text rather than
 * numbers, with no validation.
 */
using System.Web;

namespace Zenmevo.PrestadoresAPI.Models
{
    public class DatosPrestadorDTO
    {
        public string Nombre { get; set; }
        public string Apellido { get; set; }
        public string NumeroMatricula { get; set; }
        public string NumeroPrestador { get; set; }
    }
}
