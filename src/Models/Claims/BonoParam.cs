/*
 * Bundles IDCita and CoberturaID as integers with seven string fields; the strings are held as
 * given, with no parsing, trimming or validation.
 */
namespace Zenmevo.PrestadoresAPI.Models.Claims
{
    public class BonoParam
    {
        public int IDCita { get; set; }
        public string AuthCondIVA { get; set; }
        public string AuthIDControlFinanciador { get; set; }
        public string NroCola { get; set; }
        public string CodServicio { get; set; }
        public int CoberturaID { get; set; }
        public string PrestacionID { get; set; }
        public string IvaPaciente { get; set; }
        public string CuitCuil { get; set; }

    }
}
