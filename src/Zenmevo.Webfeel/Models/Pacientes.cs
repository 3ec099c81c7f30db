using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Config;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.Models
{
    public class GenericIdentifier
    {
        public string Type { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Rol Paciente de una persona. Sus datos personales viven en el último acto de tipo ActTypeIdDatosPersonales en que participa
    /// como paciente (XMLData), en los XPaths de DatosPersonalesXmlPaths: documento, mail, celular y cobertura; el documento
    /// también queda consolidado en el XML del rol, donde se lo busca.
    /// </summary>
    public partial class Paciente : PersonRole
    {
        public const string TipoDocumentoXPath = "/Paciente/TipoDocumento", NumeroDocumentoXPath = "/Paciente/NumeroDocumento";

        public Paciente() : this(Roles.Paciente) { }

        public Paciente(Roles role) { RoleID = (int)role; }

        public string ActID { get; set; }
        public DateTime? FechaActoDatos { get; set; }
        public List<GenericIdentifier> Documentos { get; set; }
        public List<CoberturaPaciente> Coberturas { get; set; }
        public string Email { get; set; }
        public string TelefonoCelular { get; set; }
        public int PlanERID => Coberturas?.FirstOrDefault()?.PlanID ?? 0;
        public string PlanDescrip => Coberturas?.FirstOrDefault()?.Plan?.Description;
        public int Edad => DOB == default ? 0 : DateTime.Today.Year - DOB.Year - (DOB.Date > DateTime.Today.AddYears(-(DateTime.Today.Year - DOB.Year)) ? 1 : 0);

        public XDocument XMLData { get; set; }

        /// <summary>El XML del acto de datos personales tal como sale de la base.</summary>
        internal string ActXml { set => XMLData = string.IsNullOrWhiteSpace(value) ? null : XDocument.Parse(value); }

        private static DatosPersonalesXmlPaths Paths => AppConfig.Instance.WebfeelSettings?.DatosPersonalesXmlPaths ?? new DatosPersonalesXmlPaths();

        public override void ReadXml()
        {
            var p = Paths;
            XMLData = XMLData ?? new XDocument(new XElement("ACT"));
            string Get(string xpath) => string.IsNullOrWhiteSpace(xpath) ? null : XMLData.XPathSelectElement(xpath)?.Value;
            var nroDoc = GetXmlValue(NumeroDocumentoXPath) ?? Get(p.NroDoc);
            Documentos = nroDoc == null ? new List<GenericIdentifier>() : new List<GenericIdentifier> { new GenericIdentifier { Type = GetXmlValue(TipoDocumentoXPath) ?? Get(p.TipoDoc), Value = nroDoc } };
            Email = Get(p.Mail);
            TelefonoCelular = Get(p.TelefonoCelular);
            Coberturas = int.TryParse(Get(p.Cobertura), out int cobertura)
                ? new List<CoberturaPaciente> { new CoberturaPaciente { FinanciadorID = cobertura, PlanID = int.TryParse(Get(p.Planes), out int plan) ? plan : (int?)null, NroAfiliado = Get(p.Afiliado) } }
                : new List<CoberturaPaciente>();
        }

        /// <summary>Pasa documento, contacto y cobertura (la primera de cada lista) al XML del acto de datos personales, y el documento al del rol.</summary>
        public override void WriteXml()
        {
            var p = Paths;
            XMLData = XMLData ?? new XDocument(new XElement("ACT"));
            var doc = Documentos?.FirstOrDefault();
            var cob = Coberturas?.FirstOrDefault();
            foreach (var (xpath, value) in new[] { (p.TipoDoc, doc?.Type), (p.NroDoc, doc?.Value), (p.Mail, Email), (p.TelefonoCelular, TelefonoCelular),
                (p.Cobertura, cob?.FinanciadorID?.ToString()), (p.Planes, cob?.PlanID?.ToString()), (p.Afiliado, cob?.NroAfiliado) })
                if (!string.IsNullOrWhiteSpace(xpath) && value != null) SetXmlValue(XMLData, xpath, value);
            SetXmlValue(TipoDocumentoXPath, doc?.Type);
            SetXmlValue(NumeroDocumentoXPath, doc?.Value);
        }
    }

    /// <summary>Cobertura (financiador) de un paciente, con su plan y número de afiliado.</summary>
    public class CoberturaPaciente
    {
        public int? FinanciadorID { get; set; }
        public Cobertura Financiador { get; set; }
        public int? PlanID { get; set; }
        public Plan Plan { get; set; }
        public string NroAfiliado { get; set; }
    }

    public class ActDTO
    {
        public string ActID { get; set; }
        public int ActTypeID { get; set; }
        public DateTime CreationDT { get; set; }
        public DateTime LastUpdateDT { get; set; }
        public string XMLData { get; set; }
    }

    /// <summary>Tipos de acto que la aplicación nombra (ActTypeID).</summary>
    public enum ActTypes
    {
        DeclaracionJurada = 10620,
        DeclaracionSaludCovid = 10621
    }

    /// <summary>Qué hacer con el paciente al registrar un usuario web: Ninguno = sólo vincularlo con el paciente que ya tenga ese documento.</summary>
    public enum ManejoPaciente
    {
        Ninguno
    }

    /// <summary>Notificación push a la app del paciente (API PAD).</summary>
    public class NotificacionPushDTO
    {
        public NotificacionPushDTO(string type, string targetClientId, string typeCode, PushElement element, string title)
        {
            this.type = type;
            this.targetClientId = targetClientId;
            this.typeCode = typeCode;
            this.element = element;
            this.title = title;
        }

        public string type { get; }
        public string targetClientId { get; }
        public string typeCode { get; }
        public PushElement element { get; }
        public string title { get; }
    }

    public class PushElement
    {
        public PushElement(string redirectUrl, string message, string tooltipMessage, string isInternal)
        {
            this.redirectUrl = redirectUrl;
            this.message = message;
            this.tooltipMessage = tooltipMessage;
            this.isInternal = isInternal;
        }

        public string redirectUrl { get; }
        public string message { get; }
        public string tooltipMessage { get; }
        public string isInternal { get; }
    }
}

namespace Zenmevo.Webfeel.Models.Models
{
    /// <summary>Alta de un usuario del portal de pacientes: su cuenta y el documento con que se lo vincula a su paciente.</summary>
    public class PatientWebUserRegistrationModel
    {
        public string Alias { get; set; }
        public string Email { get; set; }
        public string Celular { get; set; }
        public string Clave { get; set; }
        public string TipoDoc { get; set; }
        public string NroDoc { get; set; }
        public string Names { get; set; }
        public string SurNames { get; set; }
        public DateTime? DOB { get; set; }
        public string Sexo { get; set; }
    }
}
