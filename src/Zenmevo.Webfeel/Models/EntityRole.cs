/*
 * Models entity roles whose specific data lives as elements inside one XML string,
 * ConsolidatedXml, at XPaths taken from the configured RoleXmlDefinitions. Each subclass fixes its
 * RoleID in its constructor and overrides ReadXml, which copies XPath values into properties, and
 * WriteXml, which copies properties back and creates missing elements. Nothing keeps the two in
 * sync on its own: a property set after ReadXml reaches the string only when WriteXml runs. Person
 * roles also write name, sex and document under a root they choose, and EntityRelation maps its
 * stored type name to an enum.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Newtonsoft.Json.Linq;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Config;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.Models
{
    /// <summary>Un rol de una entidad: sus datos viven en ConsolidatedXml, en los XPaths de RoleXmlDefinitions.</summary>
    public class EntityRole
    {
        public int EntRoleID { get; set; }
        public string EntityID { get; set; }
        public int RoleID { get; set; }
        /// <summary>
        /// Each GetXmlValue call parses this string, and each SetXmlValue call replaces it with a
        /// reserialized copy.
        /// </summary>
        public string ConsolidatedXml { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }

        /// <summary>
        /// Read fresh from the AppConfig singleton on every access. When the settings or their
        /// RoleXmlDefinitions are null, an empty instance is used instead. ReadXml overrides return
        /// early when their per-role definition is null, which leaves properties unchanged.
        /// </summary>
        protected static RoleXmlDefinitions Definitions => AppConfig.Instance.WebfeelSettings?.RoleXmlDefinitions ?? new RoleXmlDefinitions();

        /// <summary>
        /// Parses again on every access. It returns null for a null, empty or whitespace string;
        /// malformed XML throws from XDocument.Parse.
        /// </summary>
        public XDocument ParseConsolidatedXml => string.IsNullOrWhiteSpace(ConsolidatedXml) ? null : XDocument.Parse(ConsolidatedXml);

        /// <summary>Lee los datos del XML; cada tipo de rol sabe qué XPaths usa.</summary>
        public virtual void ReadXml() { }

        /// <summary>Escribe los datos en el XML antes de guardar.</summary>
        public virtual void WriteXml() { }

        public string GetXmlValue(string xpath)
        {
            // Returns null when the XPath or the XML is blank. It also returns null when nothing
            // matches.
            if (string.IsNullOrWhiteSpace(xpath) || string.IsNullOrWhiteSpace(ConsolidatedXml)) return null;
            // The whole string is parsed on each call, so Agendable.ReadXml parses it ten times.
            // With several matches the first one wins, and Value joins all descendant text.
            return XDocument.Parse(ConsolidatedXml).XPathSelectElement(xpath)?.Value;
        }

        /// <summary>Guarda un valor en un XPath simple (/A/B/C), creando los elementos que falten.</summary>
        public void SetXmlValue(string xpath, string value)
        {
            // A null value leaves any existing element as it is, so setting a property to null
            // never clears it in the XML. An empty string does overwrite it.
            if (string.IsNullOrWhiteSpace(xpath) || value == null) return;
            // Output is written without indentation. A blank ConsolidatedXml gives a null
            // document, so the static overload builds a new one.
            ConsolidatedXml = SetXmlValue(ParseConsolidatedXml, xpath, value).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>Guarda un valor en un XPath simple (/A/B/C) del documento (o de uno nuevo), creando los elementos que falten.</summary>
        public static XDocument SetXmlValue(XDocument doc, string xpath, string value)
        {
            // Outer slashes are trimmed, so "/Usuario/Alias" becomes Usuario and Alias. Each
            // segment is used as a literal element name.
            var names = xpath.Trim('/').Split('/');
            // Only a new document takes its root name from the first segment. With an existing
            // document that segment is skipped without comparing it to the root, so
            // "/Sede/Domicilio/Direccion" on a document rooted at Usuario writes under
            // Usuario/Domicilio.
            doc = doc ?? new XDocument(new XElement(names[0]));
            XElement current = doc.Root;
            foreach (var name in names.Skip(1))
            {
                var next = current.Element(name);
                // Element returns the first child with that name; a missing child is appended
                // after the existing ones.
                if (next == null) current.Add(next = new XElement(name));
                current = next;
            }
            // Replaces all content of the last element with the text. A one-segment path sets the
            // root itself.
            current.Value = value;
            return doc;
        }
    }

    public class Person
    {
        public string EntityID { get; set; }
        public string Names { get; set; }
        public string FatherSurname { get; set; }
        public string SurNames { get; set; }
        public DateTime DOB { get; set; }
        public string Sexo { get; set; }
    }

    public class Usuario : PersonRole
    {
        public Usuario() { RoleID = (int)Roles.Usuario; }

        public string Alias { get; set; }
        /// <summary>Clave en texto plano, sólo al crear o cambiar la clave.</summary>
        public string Clave { get; set; }
        /// <summary>
        /// ReadXml and WriteXml map this property, not Clave, to the Clave XPath, so the plain
        /// Clave is never stored by this class.
        /// </summary>
        public string HashedPassword { get; set; }
        public string Email { get; set; }
        public string ActivationToken { get; set; }

        public override void ReadXml()
        {
            var def = Definitions.Usuario;
            if (def == null) return;
            Alias = GetXmlValue(def.Alias);
            HashedPassword = GetXmlValue(def.Clave);
            Email = GetXmlValue(def.Email);
            ActivationToken = GetXmlValue(def.ActivationToken);
        }

        public override void WriteXml()
        {
            var def = Definitions.Usuario;
            SetXmlValue(def.Alias, Alias);
            SetXmlValue(def.Clave, HashedPassword);
            SetXmlValue(def.Email, Email);
            SetXmlValue(def.ActivationToken, ActivationToken);
            // Names, SurNames, SEX and DNI go under /Usuario after the role fields.
            WritePersonXml("/Usuario");
        }
    }

    /// <summary>Usuario del portal de pacientes.</summary>
    public class UsuarioWeb : Usuario
    {
        /// <summary>
        /// Runs after the Usuario constructor, so Guest replaces the Usuario RoleID.
        /// </summary>
        public UsuarioWeb() { RoleID = (int)Roles.Guest; }

        public string Celular { get; set; }

        /// <summary>
        /// Uses the UsuarioWeb definitions rather than Usuario's and also reads Celular.
        /// </summary>
        public override void ReadXml()
        {
            var def = Definitions.UsuarioWeb;
            if (def == null) return;
            Alias = GetXmlValue(def.Alias);
            HashedPassword = GetXmlValue(def.Clave);
            Email = GetXmlValue(def.Email);
            Celular = GetXmlValue(def.Celular);
            ActivationToken = GetXmlValue(def.ActivationToken);
        }

        /// <summary>
        /// Unlike Usuario.WriteXml, this override does not call WritePersonXml.
        /// </summary>
        public override void WriteXml()
        {
            var def = Definitions.UsuarioWeb;
            SetXmlValue(def.Alias, Alias);
            SetXmlValue(def.Clave, HashedPassword);
            SetXmlValue(def.Email, Email);
            SetXmlValue(def.Celular, Celular);
            SetXmlValue(def.ActivationToken, ActivationToken);
        }
    }

    public class Agendable : PersonRole
    {
        public Agendable() { RoleID = (int)Roles.Agendable; }

        public string Description { get; set; }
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
        /// <summary>Datos que manda el sistema externo al registrarlo (p. ej. ExternalID); no se guardan en el XML.</summary>
        public JObject ExtraInfo { get; set; }

        private string matriculaNacional, matriculaProvincial;
        /// <summary>
        /// "1" and "MN" match case-sensitively, so "mn" counts as provincial; only "Nacional"
        /// ignores case.
        /// </summary>
        private bool EsNacional => MatriculaTipo == "1" || MatriculaTipo == "MN" || string.Equals(MatriculaTipo, "Nacional", StringComparison.OrdinalIgnoreCase);
        /// <summary>La matrícula nacional (la de MatriculaNro si es de tipo nacional) y la provincial (si no lo es).</summary>
        public string MatriculaNacionalNro { get => matriculaNacional ?? (EsNacional ? MatriculaNro : null); set => matriculaNacional = value; }
        /// <summary>
        /// An explicitly set value wins. Otherwise MatriculaNro lands in exactly one of the two
        /// properties: with Tipo "MN" and Nro "1234", the national number is 1234 and the
        /// provincial one is null. Assigning null brings back the derived value.
        /// </summary>
        public string MatriculaProvincialNro { get => matriculaProvincial ?? (EsNacional ? null : MatriculaNro); set => matriculaProvincial = value; }

        public override void ReadXml()
        {
            var def = Definitions.Agendable;
            if (def == null) return;
            MatriculaTipo = GetXmlValue(def.MatriculaTipo);
            MatriculaNro = GetXmlValue(def.MatriculaNro);
            StampSignature = GetXmlValue(def.StampSignature);
            StampName = GetXmlValue(def.StampName);
            StampTitle = GetXmlValue(def.StampTitle);
            Photo = GetXmlValue(def.Photo);
            Celular = GetXmlValue(def.Celular);
            CUIT = GetXmlValue(def.CUIT);
            Email = GetXmlValue(def.Email);
            ProvinciaID = GetXmlValue(def.ProvinciaID);
        }

        /// <summary>
        /// Writes no person fields, unlike Profesional.WriteXml.
        /// </summary>
        public override void WriteXml()
        {
            var def = Definitions.Agendable;
            SetXmlValue(def.MatriculaTipo, MatriculaTipo);
            SetXmlValue(def.MatriculaNro, MatriculaNro);
            SetXmlValue(def.StampSignature, StampSignature);
            SetXmlValue(def.StampName, StampName);
            SetXmlValue(def.StampTitle, StampTitle);
            SetXmlValue(def.Photo, Photo);
            SetXmlValue(def.Celular, Celular);
            SetXmlValue(def.CUIT, CUIT);
            SetXmlValue(def.Email, Email);
            SetXmlValue(def.ProvinciaID, ProvinciaID);
        }
    }

    public class Profesional : PersonRole
    {
        public Profesional() { RoleID = (int)Roles.Profesional; }

        public string MatriculaTipo { get; set; }
        public string MatriculaNro { get; set; }

        /// <summary>
        /// Copies identity and registration fields only. EntRoleID, ConsolidatedXml and the dates
        /// keep their defaults, and RoleID comes from the Profesional constructor.
        /// </summary>
        public static Profesional NewFromAgendable(Agendable agendable) => new Profesional
        {
            EntityID = agendable.EntityID,
            Names = agendable.Names,
            FatherSurname = agendable.FatherSurname,
            SurNames = agendable.SurNames,
            DOB = agendable.DOB,
            Sexo = agendable.Sexo,
            DNI = agendable.DNI,
            MatriculaTipo = agendable.MatriculaTipo,
            MatriculaNro = agendable.MatriculaNro
        };

        public override void ReadXml()
        {
            var def = Definitions.Profesional;
            if (def == null) return;
            MatriculaTipo = GetXmlValue(def.MatriculaTipo);
            MatriculaNro = GetXmlValue(def.MatriculaNro);
        }

        public override void WriteXml()
        {
            var def = Definitions.Profesional;
            SetXmlValue(def.MatriculaTipo, MatriculaTipo);
            SetXmlValue(def.MatriculaNro, MatriculaNro);
            // Writes the person fields under /Profesional after the registration fields.
            WritePersonXml("/Profesional");
        }
    }

    public class Sede : EntityRole
    {
        public Sede() { RoleID = (int)Roles.Sede; }

        public string Description { get; set; }
        public string RazonSocial { get; set; }
        public string Telefono { get; set; }
        public string Email { get; set; }
        /// <summary>Código de la sede en el sistema externo que la registra.</summary>
        public string ExternalID { get; set; }
        public System.Collections.Generic.IEnumerable<string> EmpresaEntityIDs { get; set; }
        public Domicilio Domicilio { get; set; } = new Domicilio();

        public override void ReadXml()
        {
            // The address is read before the definition check with its fixed paths, so it is
            // filled even when Definitions.Sede is null. ExternalID and EmpresaEntityIDs are not
            // read from the XML here.
            Domicilio = new Domicilio { Direccion = GetXmlValue(Domicilio.DireccionXPath), Localidad = GetXmlValue(Domicilio.LocalidadXPath) };
            var def = Definitions.Sede;
            if (def == null) return;
            Description = GetXmlValue(def.Description);
            RazonSocial = GetXmlValue(def.RazonSocial);
            Telefono = GetXmlValue(def.Telefono);
            Email = GetXmlValue(def.Email);
        }

        public override void WriteXml()
        {
            var def = Definitions.Sede;
            SetXmlValue(def.Description, Description);
            SetXmlValue(def.RazonSocial, RazonSocial);
            SetXmlValue(def.Telefono, Telefono);
            SetXmlValue(def.Email, Email);
            // Domicilio.DireccionXPath resolves to the constant on the Domicilio class, while
            // Domicilio?.Direccion reads the property. A null property yields a null value, which
            // SetXmlValue skips.
            SetXmlValue(Domicilio.DireccionXPath, Domicilio?.Direccion);
            SetXmlValue(Domicilio.LocalidadXPath, Domicilio?.Localidad);
        }
    }

    /// <summary>El domicilio de una sede, en su XML.</summary>
    public class Domicilio
    {
        public const string DireccionXPath = "/Sede/Domicilio/Direccion", LocalidadXPath = "/Sede/Domicilio/Localidad";
        public string Direccion { get; set; }
        public string Localidad { get; set; }
    }

    public class Empresa : EntityRole
    {
        public Empresa() { RoleID = (int)Roles.Empresa; }

        public string Description { get; set; }
        public string RazonSocial { get; set; }
        public string CUIT { get; set; }
        public string ConnectionString { get; set; }
        public string BD { get; set; }
        /// <summary>
        /// True only for a non-null string with at least one non-whitespace character.
        /// </summary>
        public bool TieneConnectionString => !string.IsNullOrWhiteSpace(ConnectionString);

        public override void ReadXml()
        {
            var def = Definitions.Empresa;
            if (def == null) return;
            Description = GetXmlValue(def.Description);
            RazonSocial = GetXmlValue(def.RazonSocial);
            CUIT = GetXmlValue(def.CUIT);
            ConnectionString = GetXmlValue(def.ConnectionString);
            BD = GetXmlValue(def.BD);
        }

        public override void WriteXml()
        {
            var def = Definitions.Empresa;
            SetXmlValue(def.Description, Description);
            SetXmlValue(def.RazonSocial, RazonSocial);
            SetXmlValue(def.CUIT, CUIT);
            SetXmlValue(def.ConnectionString, ConnectionString);
            SetXmlValue(def.BD, BD);
        }
    }

    public class EntityRelation
    {
        public int IdRelation { get; set; }
        public string EntityID { get; set; }
        public int RolID { get; set; }
        public string EntityRelatedID { get; set; }
        public int? RolRelatedID { get; set; }
        public string RelationTypeName { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public string XMLData { get; set; }

        public RelationTypes RelationType
        {
            // An unknown or null name gives the enum's zero value. Parsing is case-sensitive and
            // also accepts numeric strings such as "2".
            get => Enum.TryParse(RelationTypeName, out RelationTypes type) ? type : default(RelationTypes);
            set => RelationTypeName = value.ToString();
        }

        /// <summary>Código del sistema externo, en /EntityRelation/ExternalID del XMLData.</summary>
        public string ExternalID => string.IsNullOrWhiteSpace(XMLData) ? null : XDocument.Parse(XMLData).Root?.Element("ExternalID")?.Value;
    }
}

namespace Zenmevo.Webfeel.Models.Entities
{
    /// <summary>Un rol de una persona (EntityRole + Person).</summary>
    public class PersonRole : EntityRole
    {
        public string Names { get; set; }
        public string FatherSurname { get; set; }
        public string SurNames { get; set; }
        public DateTime DOB { get; set; }
        public string Sexo { get; set; }
        public string DNI { get; set; }
        /// <summary>
        /// Joins only the non-blank parts with one space and leaves out FatherSurname, so Names
        /// "Ana" with SurNames null gives "Ana".
        /// </summary>
        public virtual string FullName => string.Join(" ", new[] { Names, SurNames }.Where(s => !string.IsNullOrWhiteSpace(s)));

        /// <summary>Guarda el nombre, el sexo y el documento de la persona en la raíz del XML del rol, donde los leen los servicios.</summary>
        protected void WritePersonXml(string root)
        {
            // Element names are fixed, with Sexo stored as SEX; root "/Usuario" gives
            // "/Usuario/Names". A null value is skipped, so a null DNI keeps any existing DNI
            // element.
            foreach (var (name, value) in new[] { ("Names", Names), ("SurNames", SurNames), ("SEX", Sexo), ("DNI", DNI) })
                SetXmlValue(root + "/" + name, value);
        }
    }
}
