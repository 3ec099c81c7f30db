/*
 * One entry of CepApiResponse.resultado: street type code and text, street, postal code, state,
 * city code and district, all as strings.
 */
using System.Web;

namespace Zenmevo.PrestadoresAPI.Models
{
    public class CepResultadoDTO
    {
        public string cd_tpLogradouro { get; set; }
        public string ds_tpLogradouro { get; set; }
        public string ds_Logradouro { get; set; }
        public string nr_cep { get; set; }
        public string cd_UF { get; set; }
        public string cd_Cidade { get; set; }
        public string ds_Bairro { get; set; }
    }
}
