/*
 * Plain medication data holder; Quantity is an int, so it is 0 when unset, while the string fields
 * stay null.
 */
using System.Web;

namespace Zenmevo.PrestadoresAPI.Models
{
    public class DatosMedicamentoDTO
    {
        public string DosageInstruction { get; set; }
        public string ReasonCode { get; set; }
        public string text { get; set; }
        public string codingAlfabeta { get; set; }
        public string EntityID { get; set; }
        public int Quantity { get; set; }
    }
}
