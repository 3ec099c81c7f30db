using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace Zenmevo.Webfeel.Application.Services.Schemas
{
    /// <summary>Los esquemas XSD contra los que se escriben los actos, en la carpeta de esquemas (relativa a la de la aplicación).</summary>
    public static class XSD
    {
        private static readonly ConcurrentDictionary<string, XmlSchemaSet> Compilados = new ConcurrentDictionary<string, XmlSchemaSet>(StringComparer.OrdinalIgnoreCase);

        /// <summary>El archivo del esquema: la ruta dada si es absoluta, si no su nombre en la carpeta de esquemas.</summary>
        public static string PathOf(string file, string folder) =>
            System.IO.Path.IsPathRooted(file) ? file : System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder ?? "", System.IO.Path.GetFileName(file));

        /// <summary>El esquema compilado (se lee una vez por archivo).</summary>
        public static XmlSchemaSet SchemaSet(string file, string folder) => Compilados.GetOrAdd(PathOf(file, folder), ruta =>
        {
            var set = new XmlSchemaSet();
            using (var reader = XmlReader.Create(ruta)) set.Add(null, reader);
            set.Compile();
            return set;
        });

        public static XmlSchema ReadSchema(string file, string folder) => SchemaSet(file, folder).Schemas().Cast<XmlSchema>().First();

        /// <summary>Los errores del XML frente al esquema (ninguno si es válido).</summary>
        public static List<string> Validate(XDocument xml, string file, string folder)
        {
            var errores = new List<string>();
            xml.Validate(SchemaSet(file, folder), (s, e) => errores.Add(e.Message));
            return errores;
        }

        /// <summary>Recorre el elemento y los elementos que contiene; action recibe cada uno con su documentación en el idioma lang (o la primera que tenga).</summary>
        public static void TraverseSchemaItem(XmlSchemaObject item, Action<XmlSchemaElement, string> action, string lang = null)
        {
            if (!(item is XmlSchemaElement element)) return;
            var docs = element.Annotation?.Items.OfType<XmlSchemaDocumentation>().ToList() ?? new List<XmlSchemaDocumentation>();
            var doc = docs.FirstOrDefault(d => lang != null && d.Language != null && lang.StartsWith(d.Language, StringComparison.OrdinalIgnoreCase)) ?? docs.FirstOrDefault();
            action(element, doc == null ? null : string.Concat(doc.Markup.Select(n => n.InnerText)).Trim());
            foreach (var hijo in Elements((element.ElementSchemaType as XmlSchemaComplexType)?.ContentTypeParticle))
                TraverseSchemaItem(hijo, action, lang);
        }

        private static IEnumerable<XmlSchemaElement> Elements(XmlSchemaParticle particle) =>
            particle is XmlSchemaElement element ? new[] { element }
            : particle is XmlSchemaGroupBase group ? group.Items.OfType<XmlSchemaParticle>().SelectMany(Elements)
            : Enumerable.Empty<XmlSchemaElement>();
    }
}
