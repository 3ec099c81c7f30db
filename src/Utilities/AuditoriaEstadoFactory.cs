/*
 * Serializes any object to compact XML without a declaration, for use as an audit state. Null
 * input yields null, and output above a fixed UTF-8 byte limit raises an exception instead of
 * being returned.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Zenmevo.PrestadoresAPI.Utilities
{
    internal static class AuditoriaEstadoFactory
    {
        /// <summary>
        /// The limit is in UTF-8 bytes, not characters.
        /// </summary>
        private const int MaxBytesPorEstado = 262144;

        public static string Crear(object estado)
        {
            if (estado == null)
                return null;

            var serializer = new XmlSerializer(estado.GetType());
            var settings = new XmlWriterSettings
            {
                Indent = false,
                OmitXmlDeclaration = true
            };

            string xml;
            using (StringWriter stringWriter = new StringWriter())
            {
                using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter, settings))
                {
                    serializer.Serialize(xmlWriter, estado);
                    xml = stringWriter.ToString();
                }
            }

            // Counting bytes means non-ASCII text weighs more: "í" counts as 2 bytes, so a string
            // can pass a character check and still fail here.
            if (Encoding.UTF8.GetByteCount(xml) > MaxBytesPorEstado)
                throw new InvalidOperationException("El estado de auditoría supera el límite permitido.");

            return xml;
        }
    }
}
