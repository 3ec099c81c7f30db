/*
 * Request and result shapes for registering a doctor: names, mn, mp, dni and mail in; status,
 * reason, entity ID, username and password out.
 */
using Zenmevo.Webfeel.Models;

namespace Zenmevo.PrestadoresAPI.Models
{
    public class AltaMedicoDto
    {
        public string nombre { get; set; }
        public string apellido { get; set; }
        /// <summary>
        /// mn and mp are nullable, so either may be omitted, while dni is a plain int that reads as
        /// 0 when absent.
        /// </summary>
        public int? mn { get; set; }
        public int? mp { get; set; }
        public int dni { get; set; }
        public string mail { get; set; }
    }
    public class AltaMedicoResult
    {
        public string status { get; set; }
        public string reason { get; set; }
        public string entityId { get; set; }
        public string username { get; set; }
        public string plainPassword { get; set; }
    }
}
