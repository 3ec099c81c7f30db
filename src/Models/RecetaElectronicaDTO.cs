/*
 * Groups patient, practitioner and a list of medications for an electronic prescription, together
 * with an act ID string.
 */
using System.Collections.Generic;
using System.Web;

namespace Zenmevo.PrestadoresAPI.Models
{
    public class RecetaElectronicaDTO
    {
        public DatosPacienteDTO Patient { get; set; }
        public DatosPrestadorDTO Practitioner { get; set; }
        public List<DatosMedicamentoDTO> Medications { get; set; }
        public string actID { get; set; }
    }

}
