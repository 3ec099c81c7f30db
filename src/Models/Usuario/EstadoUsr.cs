/*
 * Three states numbered 1 to 3; 0 is not a defined state.
 */
namespace Zenmevo.PrestadoresAPI.Models
{
    public enum EstadoUsr
    {
       Aprobado = 1, 
       Revision = 2, 
       Rechazado = 3
    }
}
