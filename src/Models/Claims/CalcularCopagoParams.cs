/*
 * Bundles the inputs named for a copago calculation: ids as integers, Cantidad as a decimal so
 * fractional quantities survive, and PrestacionID as a string beside the integer PrestacionCode.
 * No member is validated here.
 */
namespace Zenmevo.PrestadoresAPI.Models.Claims
{
    public class CalcularCopagoParams
    {
        public int CitaID { get; set; }
        public string Ticket { get; set; }
        public int SedeID { get; set; }
        public string PrestacionID { get; set; }
        public int EspecialidadID { get; set; }
        public decimal Cantidad { get; set; }
        public int CoberturaID { get; set; }
        public int PlanID { get; set; }
        public string NroAfiliado { get; set; }
        public int NroBono { get; set; }
        public string CodServicio { get; set; }
        public int PrestacionCode { get; set; }

    }
}
