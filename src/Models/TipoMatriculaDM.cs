/*
 * Two values, Nacional = 1 and Provincial = 2; 0 is not defined.
 */
namespace Zenmevo.PrestadoresAPI.Models
{
    public enum TipoMatriculaDM
    {
        Nacional = 1,
        Provincial = 2,
    }
}
