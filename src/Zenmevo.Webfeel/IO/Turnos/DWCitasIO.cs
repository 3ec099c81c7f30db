using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.XPath;
using Dapper;

namespace Zenmevo.Webfeel.IO.Turnos
{
    /// <summary>La fila de una cita en el data warehouse de citas: cobertura (IDClient) y plan (IDPlan) por EntityID, afiliado,
    /// prestador (EntRoleID), transacción, número de factura o bono, número de autorización y las respuestas en XMLData.</summary>
    public class DWCita
    {
        public int IDCita { get; set; }
        public string IDClient { get; set; }
        public string IDPlan { get; set; }
        public string NroAfiliado { get; set; }
        public int? ProviderID { get; set; }
        public int idTransaccion { get; set; }
        public int? NroFactura { get; set; }
        public string NroAutorizacion { get; set; }
        public string XMLData { get; set; }
    }

    public class DWCitasIO
    {
        private readonly SqlConnection connection;
        private readonly SqlTransaction transaction;

        public DWCitasIO(SqlConnection connection, SqlTransaction transaction)
        {
            this.connection = connection;
            this.transaction = transaction;
        }

        /// <summary>
        /// XMLData is cast to nvarchar(max) so it comes back as text for the string property. Every
        /// query appends its own condition after the trailing WHERE.
        /// </summary>
        private const string Select = "SELECT IDCita, IDClient, IDPlan, NroAfiliado, ProviderID, idTransaccion, NroFactura, NroAutorizacion, CAST(XMLData AS nvarchar(max)) AS XMLData FROM DWCitas WHERE ";

        /// <summary>
        /// Gets null when no row has that IDCita.
        /// </summary>
        public async Task<DWCita> Get(int idCita) =>
            (await connection.QueryAsync<DWCita>(Select + "IDCita = @idCita", new { idCita }, transaction).ConfigureAwait(false)).FirstOrDefault();

        /// <summary>Guarda en la fila de la cita (la crea si falta) el número de factura y el de autorización (o el código de control de la
        /// cita) que no sean null, y pasa a su XMLData los atributos y elementos de la raíz de xml, que reemplazan a los del mismo nombre.</summary>
        public void Update(int idCita, int? nroFactura, string nroAutorizacion, XDocument xml)
        {
            // This runs before the merge because it changes xml in place, so the Quantity and
            // Autorizacion elements it adds reach the stored XMLData.
            Completar(xml);
            // The current row is read first because Merge needs its XMLData and the branch below
            // needs to know whether the row exists.
            var cita = connection.Query<DWCita>(Select + "IDCita = @idCita", new { idCita }, transaction).FirstOrDefault();
            // Without an explicit number, the root's AuthorizationControlCode attribute is used.
            // If both are null, the UPDATE keeps the stored value through ISNULL, and the same
            // holds for nroFactura.
            var param = new { idCita, nroFactura, nroAutorizacion = nroAutorizacion ?? (string)xml?.Root?.Attribute("AuthorizationControlCode"), xml = Merge(cita?.XMLData, xml) };
            // A new row gets only these four columns. IDClient, IDPlan and the rest stay as the
            // table leaves them.
            if (cita == null)
                connection.Execute("INSERT INTO DWCitas (IDCita, NroFactura, NroAutorizacion, XMLData) VALUES (@idCita, @nroFactura, @nroAutorizacion, @xml)", param, transaction);
            else
                connection.Execute(@"UPDATE DWCitas SET NroFactura = ISNULL(@nroFactura, NroFactura), NroAutorizacion = ISNULL(@nroAutorizacion, NroAutorizacion),
 XMLData = @xml WHERE IDCita = @idCita", param, transaction);
        }

        /// <summary>Cada práctica lleva su cantidad en Prestacion/Quantity y, si la cita se autorizó sólo práctica por práctica (la manual),
        /// Cita/Autorizacion lleva el momento, si alguna quedó autorizada y el código de control: donde los leen las consultas.</summary>
        private static void Completar(XDocument xml)
        {
            var practicas = xml?.Root?.Element("Prestaciones")?.Elements("Prestacion").ToList();
            // A null document, a missing root or no Prestacion elements leaves xml unchanged.
            if (practicas == null || practicas.Count == 0) return;
            foreach (var p in practicas.Where(p => p.Element("Quantity") == null))
                p.Add(new XElement("Quantity", (string)p.Element("Autorizacion")?.Element("Quantity")));
            // This is added only if the root has none yet. Timestamp comes from the first
            // practice. IsAuthorized is true if any AuthorizedQuantity parses above zero, e.g. "0"
            // and "2" give true, while unparsable or missing values count as not authorized.
            if (xml.Root.Element("Autorizacion") == null)
                xml.Root.Add(new XElement("Autorizacion", new XElement("Timestamp", (string)practicas[0].Element("Autorizacion")?.Element("Timestamp")),
                    new XElement("IsAuthorized", practicas.Any(p => decimal.TryParse((string)p.Element("Autorizacion")?.Element("AuthorizedQuantity"), out decimal q) && q > 0)),
                    new XElement("AuthorizationControlCode", (string)xml.Root.Attribute("AuthorizationControlCode"))));
        }

        /// <summary>Deja anulada (Cancelada, IsAuthorized false) la autorización de ese código de control en la cita que la tiene.</summary>
        public void Anular(string codigo)
        {
            // Only the first row with that NroAutorizacion is changed. With no row or an empty
            // XMLData, nothing is written.
            var cita = connection.Query<DWCita>(Select + "NroAutorizacion = @codigo", new { codigo }, transaction).FirstOrDefault();
            if (string.IsNullOrWhiteSpace(cita?.XMLData)) return;
            var xml = XDocument.Parse(cita.XMLData);
            // The paths are relative to the document, so the root must be named Cita. Both the
            // cita-level and the per-practice authorizations carrying the code are matched.
            foreach (var autorizacion in xml.XPathSelectElements("Cita/Autorizacion|Cita/Prestaciones/Prestacion/Autorizacion").Where(a => (string)a.Element("AuthorizationControlCode") == codigo))
            {
                autorizacion.SetElementValue("IsAuthorized", false);
                autorizacion.SetElementValue("Cancelada", true);
            }
            connection.Execute("UPDATE DWCitas SET XMLData = @xml WHERE IDCita = @IDCita", new { cita.IDCita, xml = xml.ToString(SaveOptions.DisableFormatting) }, transaction);
        }

        private static string Merge(string actual, XDocument xml)
        {
            // A missing new root keeps the stored text, and no stored text stores the new document
            // as is.
            if (xml?.Root == null) return actual;
            if (string.IsNullOrWhiteSpace(actual)) return xml.ToString(SaveOptions.DisableFormatting);
            var root = XDocument.Parse(actual).Root;
            // Attributes overwrite by name. The stored root's name is kept even if the new root's
            // differs.
            foreach (var attribute in xml.Root.Attributes()) root.SetAttributeValue(attribute.Name, attribute.Value);
            var nuevos = xml.Root.Elements().ToList();
            // Every stored element that shares a name with any new one is removed, so repeated
            // elements are replaced as a group. Stored <X/><Y/><Y/> plus new <Y/> gives <X/><Y/>.
            // Replaced elements move to the end.
            root.Elements().Where(e => nuevos.Any(n => n.Name == e.Name)).Remove();
            root.Add(nuevos);
            return root.ToString(SaveOptions.DisableFormatting);
        }
    }
}
