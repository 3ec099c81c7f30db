/*
 * Flat address shape with street type, street, city, state and district, all stored as strings.
 */
using System.Web;

namespace Zenmevo.PrestadoresAPI.Models
{
    public class CepDTO
    {
        public string tpCalle { get; set; }
        public string calle { get; set; }
        public string ciudad { get; set; }
        public string uf { get; set; }
        public string barrio { get; set; }
    }
}
