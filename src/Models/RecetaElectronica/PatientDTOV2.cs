/*
 * Holds patient data mostly as strings; Dni, Telefono, Email and even DOB are text, so no format
 * is enforced here.
 */
namespace Zenmevo.PrestadoresAPI.Models.RecetaElectronica
{
    public class PatientDTOV2
    {
        public string Nombre { get; set; }

        public string Apellido { get; set; }

        public string Plan { get; set; }

        public string NumeroSocio { get; set; }

        public string Dni { get; set; }

        public string IdExterno { get; set; }

        public string Telefono { get; set; }

        public string Email { get; set; }

        /// <summary>
        /// Active and EsDiabetico are non-nullable bools, so an unset value reads as false rather
        /// than unknown.
        /// </summary>
        public bool Active { get; set; }

        public string IdentifierUse { get; set; }

        public string Genero { get; set; }

        public string NameUse { get; set; }

        public bool EsDiabetico { get; set; }

        public string Cobertura { get; set; }
        public string DOB { get; set; }
    }
}
