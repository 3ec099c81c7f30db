using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.Models
{
    /// <summary>Un paciente (rol Paciente); su documento va en el XML del rol, como lo escribe la aplicación al crearlo.</summary>
    public partial class Paciente : PersonRole
    {
        public const string TipoDocumentoXPath = "/Paciente/TipoDocumento", NumeroDocumentoXPath = "/Paciente/NumeroDocumento";

        public Paciente() { RoleID = (int)Roles.Paciente; }
    }
}
