/*
 * Groups an Empresa, an ExternalPatient, a Cobertura held as MapeoCobertura, and an
 * EntityRelation, so the four travel together in one object.
 */
using Zenmevo.Webfeel.Application.ExternalIO.Models;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.PrestadoresAPI.Models
{
    public class PacienteEmpresaExternaDTO
    {
        public Empresa Empresa { get; set; }
        public ExternalPatient Paciente { get; set; }
        public Cobertura MapeoCobertura { get; set; }
        public EntityRelation Relacion { get; set; }
    }
}
