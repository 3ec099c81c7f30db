using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.Models
{
    /// <summary>Un rol de profesional de la persona (Profesional, ProfesionalSalud ...), con su matrícula.</summary>
    public class Profesional : PersonRole
    {
        public Profesional() { RoleID = (int)Roles.Profesional; }

        public string MatriculaTipo { get; set; }
        public string MatriculaNro { get; set; }

        public override void ReadXml()
        {
            MatriculaTipo = GetXmlValue(Definitions.Profesional?.MatriculaTipo);
            MatriculaNro = GetXmlValue(Definitions.Profesional?.MatriculaNro);
        }
    }
}
