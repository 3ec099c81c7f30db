using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Zenmevo.Webfeel.Models
{
    public class Especialidad : EntityRole
    {
        public string Description { get; set; }

        public override void ReadXml() => Description = GetXmlValue(Definitions.Especialidad?.Description);

        public override void WriteXml() => SetXmlValue(Definitions.Especialidad?.Description, Description);
    }

    public class Cobertura : EntityRole
    {
        public string Description { get; set; }
        public List<Plan> Planes { get; set; }

        public override void ReadXml() => Description = GetXmlValue(Definitions.Cobertura?.Description);

        public override void WriteXml() => SetXmlValue(Definitions.Cobertura?.Description, Description);
    }

    /// <summary>Plan de una cobertura: la cobertura es la organización (/Plan/Organizacion) del plan.</summary>
    public class Plan : EntityRole
    {
        public string Description { get; set; }

        public override void ReadXml() => Description = GetXmlValue(Definitions.Plan?.Description);

        public override void WriteXml() => SetXmlValue(Definitions.Plan?.Description, Description);
    }

    /// <summary>Un acto clínico o administrativo; sus datos van en XMLData.</summary>
    public class Act
    {
        public string ActID { get; set; }
        public int ActTypeID { get; set; }
        public int ActMood { get; set; }
        public DateTime? ActDateFrom { get; set; }
        public DateTime? CreationDT { get; set; }
        public DateTime? LastUpdateDT { get; set; }
        public string XSDPath { get; set; }
        public XDocument XMLData { get; set; }
    }
}

namespace Zenmevo.Webfeel.Models.DTO
{
    public class ParticipationDTO
    {
        public int EntRoleID { get; set; }
        public int ParticipationType { get; set; }
    }
}
