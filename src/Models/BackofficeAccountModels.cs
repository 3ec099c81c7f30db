/*
 * Models for registering an account: a request with identity data, license numbers, external IDs,
 * emails, a state, a username and a password, and a result reporting success, state, code, message
 * and errors.
 */
using System.Collections.Generic;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.PrestadoresAPI.Models
{
    public class RequestRegisterDMDTO
    {
        public int DNI { get; set; }
        public string Nombre { get; set; }
        public string Apellido { get; set; }
        public string Sexo { get; set; }
        /// <summary>
        /// Matricula and Emails have no initializer, so they are null unless the sender supplies
        /// them.
        /// </summary>
        public List<MatriculaMedicoDM> Matricula { get; set; }
        public int MatriculaNacionalAUX { get; set; }
        public int MatriculaProvincialAUX { get; set; }
        public string IdProfesionalSISA { get; set; }
        public string IdProfesionalEGES { get; set; }
        public List<string> Emails { get; set; }
        public EstadoUsr EstadoUsr { get; set; }
        public string Usuario { get; set; }
        public string Password { get; set; }
    }

    public class MatriculaMedicoDM
    {
        public int Numero { get; set; }
        public TipoMatriculaDM TipoMatricula { get; set; }
    }

    public class RegistroBackofficeResultado
    {
        public bool Ok { get; set; }
        public string Estado { get; set; }
        public string Codigo { get; set; }
        public string Mensaje { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, so code can add errors or read Count without a
        /// null check.
        /// </summary>
        public List<string> Errores { get; set; } = new List<string>();
    }
}
