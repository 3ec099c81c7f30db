/*
 * Holds four patient strings; NumeroSocio and Plan are text, so any leading zeros are kept.
 */
using System.Web;

namespace Zenmevo.PrestadoresAPI.Models
{
    public class DatosPacienteDTO
    {
        public string Nombre { get; set; }
        public string Apellido { get; set; }
        public string NumeroSocio { get; set; }
        public string Plan { get; set; }
    }
}
