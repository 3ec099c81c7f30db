/*
 * Plain configuration classes with public getters and setters and no initial values. Any property
 * that is never assigned stays null for strings, lists and nested objects, and 0 or false for
 * numbers and flags. Code that reads them must tolerate those defaults. Other services reach these
 * settings through AppConfig.Instance.WebfeelSettings. For example, AttestationService checks
 * devices against AttestationDevices, and UsuarioService takes paths from RoleXmlDefinitions to
 * read values out of the role XML column.
 */
using System.Collections.Generic;
using Zenmevo.Webfeel.Application.Config;
using Zenmevo.Webfeel.Application.Messaging;
using Zenmevo.Webfeel.Models.General;

namespace Zenmevo.Webfeel.Application
{
    /// <summary>
    /// AttestationService and UsuarioService dereference AppConfig.Instance.WebfeelSettings without
    /// a null check, so those paths need this object to be present. The properties beneath it are
    /// read with null checks where the shown code uses them.
    /// </summary>
    public class WebfeelSettings
    {
        public string AppName { get; set; }
        public string DefaultLanguage { get; set; }
        /// <summary>
        /// A null or empty list lets every device through in AttestationService. Otherwise a device
        /// is accepted only when an entry matches both its type and its model. Null entries are
        /// ignored.
        /// </summary>
        public List<AttestationDevice> AttestationDevices { get; set; }
        public bool MultiEmpresa { get; set; }
        public int ActTypeIdDatosPersonales { get; set; }
        public int ActTypeIdDisclaimer { get; set; }
        public int ActTypeIDDisclaimerVideoConsulta { get; set; }
        public int ActTypeIDAttestation { get; set; }
        public DatosPersonalesXmlPaths DatosPersonalesXmlPaths { get; set; }
        public RiesgoCaidaXMLPaths RiesgoCaidaXMLPaths { get; set; }
        public InfoAdministrativaXMLPaths InfoAdministrativaXMLPaths { get; set; }
        public ResponsablePacienteXMLPaths ResponsablePacienteXMLPaths { get; set; }
        public WebfeelPaths Paths { get; set; }
        public string ExternalIOAssembly { get; set; }
        public string ExternalIOFactoryType { get; set; }
        /// <summary>
        /// The user lookups reach this object and its Usuario and UsuarioWeb entries through
        /// null-conditional access, so a missing section does not throw there. In that case
        /// GetUserByEmail returns null, and GetWebUserByAlias passes a null path on to the
        /// repository.
        /// </summary>
        public RoleXmlDefinitions RoleXmlDefinitions { get; set; }
        public int CantidadMaximaMedicamentosRecetaDefault { get; set; }
        public string FarmaLinkSend { get; set; }
        public bool SesionesHabilitadas { get; set; }
        public bool ValidarCoberturaObligatoria { get; set; }
        public bool CheckElegibilityPreConfirmarTurno { get; set; }
        public bool CheckConnectivityPreConfirmarTurno { get; set; }
        public List<string> Empresas { get; set; }
        public List<string> ErroresExternalIOMails { get; set; }
        public List<string> EmailForzado { get; set; }
        public string ClientName { get; set; }
        public string RecesoEsquemaKey { get; set; }
        public string RecesoEsquemaValue { get; set; }
        public EmailSettings EmailSettings { get; set; }
        public string ListaPreciosBase { get; set; }
        public bool UseCID { get; set; }
        public string CIDSedes { get; set; }
        public string CIDPrestaciones { get; set; }
        public bool UseFacturacionAPI { get; set; }
        public bool UseCatalogMWAlfabeta { get; set; }
        public int PlanParticularEntRoleID { get; set; }
        public string CepUrl { get; set; }
        public string CepUser { get; set; }
        public string CepPassword { get; set; }
        public string SPInfoPlanOdontologico { get; set; }
        public string SmsServiceUrl { get; set; }
        public List<int> ExcludedPlanesEntRoleIDs { get; set; }
    }
}

namespace Zenmevo.Webfeel.Application.Config
{
    public class WebfeelPaths
    {
        public string Schemas { get; set; }
        public string FacturaElectronicaDataPath { get; set; }
    }

    /// <summary>XPaths de los datos de cada rol dentro de EntityRole.ConsolidatedXML.</summary>
    public class RoleXmlDefinitions
    {
        public AgendableXmlDefinition Agendable { get; set; }
        public ProfesionalXmlDefinition Profesional { get; set; }
        /// <summary>
        /// Alias is the path that GetWebUserByAlias passes to UsersRepository.GetByAlias, together
        /// with the Guest role, to find a web user by alias.
        /// </summary>
        public UsuarioWebXmlDefinition UsuarioWeb { get; set; }
        /// <summary>
        /// Email decides whether lookup by e-mail works at all. When it is null, GetUserByEmail
        /// returns null without querying. Otherwise the path is inserted into the SQL through
        /// XmlValue over er.ConsolidatedXML. The match is limited to rows of the Usuario role with
        /// no DateTo. It compares both sides lowercased after trimming the input, so an input with
        /// surrounding spaces and capital letters still finds the lowercase stored value.
        /// </summary>
        public UsuarioXmlDefinition Usuario { get; set; }
        public EmpresaXmlDefinition Empresa { get; set; }
        public CoberturaXmlDefinition Cobertura { get; set; }
        public PlanXmlDefinition Plan { get; set; }
        public SedeXmlDefinition Sede { get; set; }
        public PrestadorXmlDefinition Prestador { get; set; }
        public SistemaExternoXmlDefinition SistemaExterno { get; set; }
        public EspecialidadXmlDefinition Especialidad { get; set; }
    }

    public class AgendableXmlDefinition
    {
        public string MatriculaTipo { get; set; }
        public string MatriculaNro { get; set; }
        public string StampSignature { get; set; }
        public string StampName { get; set; }
        public string StampTitle { get; set; }
        public string Photo { get; set; }
        public string Celular { get; set; }
        public string CUIT { get; set; }
        public string Email { get; set; }
        public string ProvinciaID { get; set; }
    }

    public class ProfesionalXmlDefinition
    {
        public string MatriculaTipo { get; set; }
        public string MatriculaNro { get; set; }
    }

    public class UsuarioWebXmlDefinition
    {
        public string Alias { get; set; }
        public string Celular { get; set; }
        public string Email { get; set; }
        public string Clave { get; set; }
        public string ActivationToken { get; set; }
    }

    public class UsuarioXmlDefinition
    {
        public string Alias { get; set; }
        /// <summary>
        /// When null, e-mail lookup of system users is off. GetUserByEmail and
        /// PrestadorServices.GetByEmail then return null even for a blank-free, valid input.
        /// </summary>
        public string Email { get; set; }
        public string Clave { get; set; }
        public string ActivationToken { get; set; }
    }

    public class EmpresaXmlDefinition
    {
        public string Description { get; set; }
        public string CUIT { get; set; }
        public string RazonSocial { get; set; }
        public string ConnectionString { get; set; }
        public string BD { get; set; }
    }

    public class CoberturaXmlDefinition
    {
        public string Description { get; set; }
        public string IDCondicionIVA { get; set; }
        public string CantMaxMedicamentosReceta { get; set; }
        public string UsaToken { get; set; }
        public string Direccion { get; set; }
        public string Cuit { get; set; }
        public string Provincia { get; set; }
        public string RazonSocial { get; set; }
        public string Telefono { get; set; }
        public string IDTipoFacturacion { get; set; }
        public string UsaPad { get; set; }
        public string EsCopago { get; set; }
        public string TieneExcepcion { get; set; }
    }

    public class PlanXmlDefinition
    {
        public string Description { get; set; }
        public string Organizacion { get; set; }
    }

    public class SedeXmlDefinition
    {
        public string Description { get; set; }
        public string RazonSocial { get; set; }
        public string Telefono { get; set; }
        public string Email { get; set; }
    }

    public class PrestadorXmlDefinition
    {
        public string Description { get; set; }
    }

    public class SistemaExternoXmlDefinition
    {
        public string Description { get; set; }
        public string ConnectionString { get; set; }
        public string SOAPURL { get; set; }
        public string BD { get; set; }
    }

    public class EspecialidadXmlDefinition
    {
        public string Description { get; set; }
    }

    public class DatosPersonalesXmlPaths
    {
        public int ActTypeID { get; set; }
        public string TipoDoc { get; set; }
        public string NroDoc { get; set; }
        public string Cobertura { get; set; }
        public string Planes { get; set; }
        public string Afiliado { get; set; }
        public string Titularidad { get; set; }
        public string NroHC { get; set; }
        public string Domicilio { get; set; }
        public string CodPos { get; set; }
        public string Localidad { get; set; }
        public string TelefonoPart { get; set; }
        public string TelefonoCelular { get; set; }
        public string TelefonoLaboral { get; set; }
        public string HorarioTipoContacto { get; set; }
        public string Mail { get; set; }
        public string VideoLlamada { get; set; }
        public string EstCivil { get; set; }
        public string Nacionalidad { get; set; }
        public string Religion { get; set; }
        public string Turnos_Web { get; set; }
        public string CondicionIVA { get; set; }
        public string EsGravado { get; set; }
        public string CUIT { get; set; }
        public string DocNroTramite { get; set; }
        public string Provincia { get; set; }
        public string DomicilioLaboral { get; set; }
        public string CodPosLaboral { get; set; }
        public string LocalidadLaboral { get; set; }
        public string ProvinciaLaboral { get; set; }
        public string Pais { get; set; }
        public string PaisLaboral { get; set; }
        public string HorarioContactoTelefono { get; set; }
        public string MailBR { get; set; }
        public string OperadoraMatriculaDigito { get; set; }
        public string Operadora { get; set; }
        public string Plano { get; set; }
        public string SMSDataAutorizacion { get; set; }
        public string SMSHorarioDesde { get; set; }
        public string SMSHorarioHasta { get; set; }
        public string NombreSocial { get; set; }
        public string CPF { get; set; }
        public string RG { get; set; }
        public string CPFNo { get; set; }
        public string Pasaporte { get; set; }
        public string DomicilioResidencialDOMCEP { get; set; }
        public string ContactoNombre { get; set; }
        public string SMSCancela { get; set; }
        public string ComoConocio { get; set; }
        public string MailBRNo { get; set; }
        public string AcessoInternet { get; set; }
        public string Profesion { get; set; }
        public string Escolaridad { get; set; }
        public string ConjugeNombre { get; set; }
        public string ConjugeCPF { get; set; }
        public string EmpresaNombre { get; set; }
        public string EmpresaDOMCEP { get; set; }
        public string TelefonoParticularDDD_BR { get; set; }
        public string TelefonoParticularNum_BR { get; set; }
        public string TelefonoCelularDDD_BR { get; set; }
        public string TelefonoCelularNum_BR { get; set; }
        public string TelefonoLaboralDDD_BR { get; set; }
        public string TelefonoLaboralNum_BR { get; set; }
    }

    public class RiesgoCaidaXMLPaths
    {
        public string RiscoQuedaSN { get; set; }
        public string RiscoQuedaDet { get; set; }
        public string CondicionesReligEspiritual { get; set; }
        public string CondicionesImportantesDet { get; set; }
        public string BarrerraIdioma { get; set; }
        public string BarrerraAuditiva { get; set; }
        public string VulnerabilidadIncapMental { get; set; }
        public string VulnerabilidadIncapFisica { get; set; }
        public string VulnerabilidadIncapEmocional { get; set; }
        public string BiometriaIsento { get; set; }
    }

    public class InfoAdministrativaXMLPaths
    {
        public string DireitosDeveresData { get; set; }
        public string DireitosDeveresUsuario { get; set; }
        public string DerechosDeberesSN { get; set; }
    }

    public class ResponsablePacienteXMLPaths
    {
        public string NomeResponsavel { get; set; }
        public string ParentescoResponsavel { get; set; }
        public string CPFResponsavel { get; set; }
        public string CPFResponsavelNo { get; set; }
        public string RGResponsavel { get; set; }
        public string NacionalidadResponsavel { get; set; }
        public string PasaporteResponsavel { get; set; }
        public string DomicilioDOMCEP { get; set; }
        public string ResponsavelMail { get; set; }
        public string ResponsavelMailBRNo { get; set; }
    }
}
