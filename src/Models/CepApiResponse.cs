/*
 * Response envelope holding a success flag and a list of CepResultadoDTO entries.
 */
using System.Collections.Generic;
using System.Web;

namespace Zenmevo.PrestadoresAPI.Models
{
    public class CepApiResponse
    {
        public bool sucesso { get; set; }
        public List<CepResultadoDTO> resultado { get; set; }
    }
}
