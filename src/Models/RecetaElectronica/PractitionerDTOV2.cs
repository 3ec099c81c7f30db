/*
 * Holds practitioner data as plain strings, including TipoMatricula, although TipoMatriculaDM
 * defines numeric Nacional and Provincial values; nothing here converts between the two.
 */
namespace Zenmevo.PrestadoresAPI.Models.RecetaElectronica
{
    public class PractitionerDTOV2
    {
        public string Nombre { get; set; }

        public string Apellido { get; set; }

        public string TipoMatricula { get; set; }

        public string NumeroMatricula { get; set; }

        /// <summary>
        /// A free string; nothing here checks it against the letters in
        /// EnumProvincias.LetraProvincia.
        /// </summary>
        public string LetraProvincia { get; set; }

        public string NumeroPrestador { get; set; }

        public string Telefono { get; set; }

        public string Email { get; set; }

        public string IdentifierUse { get; set; }

        public string NameUse { get; set; }

        public string MatriculaUse { get; set; }

        public string LetraProvUse { get; set; }
        public string CUIT { get; set; }
    }
}
