using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Newtonsoft.Json;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.Webfeel.Application.Services
{
    /// <summary>El servicio de los tokens de las imágenes de estudios del paciente, que la aplicación da al visor.</summary>
    public interface IImagesTokenService
    {
        /// <summary>Un token nuevo del visor para el estudio del paciente ("true": para todos sus estudios), guardado en su acto.</summary>
        System.Threading.Tasks.Task<(string token, DateTime fechaGeneracion)> RefreshTokenAsync(int entRoleID, string studyId);
    }
}

namespace Zenmevo.Webfeel.Application.Services.Acts
{
    /// <summary>
    /// El visor de la historia clínica: los actos en que participa el paciente (participación 10), del más nuevo al más viejo,
    /// con su tipo y su autor (participación 998); el árbol de documentos pone los adjuntos debajo del acto al que se adjuntaron.
    /// </summary>
    public class ActVisorServices : RepositoryBase
    {
        public ActVisorServices(DBContext dbContext) : base(dbContext) { }

        private readonly IImagesTokenService imagesTokenService;

        /// <summary>Con el servicio de imágenes, el visor renueva el token vencido de los actos de imágenes de estudios que lista.</summary>
        public ActVisorServices(DBContext dbContext, IImagesTokenService imagesTokenService) : this(dbContext) { this.imagesTokenService = imagesTokenService; }

        /// <summary>El autor del acto a: su participación de usuario u, su persona pe.</summary>
        internal const string Autor = @" LEFT JOIN Participation u ON u.ActID = a.ActID AND u.ParticipationType = 998
 LEFT JOIN EntityRole ur ON ur.EntRoleID = u.EntRoleID LEFT JOIN Person pe ON pe.EntityID = ur.EntityID ";

        internal static string Nombre(string names, string surNames)
        {
            var nombre = string.Join(" ", new[] { names, surNames }.Where(s => !string.IsNullOrWhiteSpace(s)));
            return nombre == "" ? null : nombre;
        }

        private const string Columns = "a.ActID, a.ActTypeID, t.ActTypeDesc, t.RendererType, a.ActDateFrom, a.LastUpdateDT, pe.Names, pe.SurNames, u.EntRoleID AS AutorEntRoleID";
        private const string From = "FROM Act a LEFT JOIN ActType t ON t.ActTypeID = a.ActTypeID" + Autor;
        private const string DelPaciente = "WHERE a.ActID IN (SELECT p.ActID FROM Participation p WHERE p.EntRoleID = @paciente AND p.ParticipationType = 10)";
        private const string NoAdjunto = " AND NOT EXISTS (SELECT 1 FROM ActRelation r WHERE r.RelatedActID = a.ActID AND r.RelationTypeID = 1)";
        private const string Orden = "a.ActDateFrom DESC, a.ID DESC";

        private class Row : DocumentTreeNode
        {
            [JsonIgnore] public string Names { get; set; }
            [JsonIgnore] public string SurNames { get; set; }
            [JsonIgnore] public int? AutorEntRoleID { get; set; }
            [JsonIgnore] public string ParentActID { get; set; }
        }

        /// <summary>usuario: el EntRoleID del usuario que consulta, para marcar los actos que registró él.</summary>
        public IEnumerable<ActVisorHeader> GetAll(int paciente, IEnumerable<int?> actTypeIDs, int? usuario = null) =>
            Headers(RenovarTokens(paciente, Query<Row>("SELECT " + Columns + " " + From + DelPaciente + Tipos(actTypeIDs) + " ORDER BY " + Orden, Param(paciente, actTypeIDs))), usuario);

        public ActVisorPagedResult GetAllPaginated(int paciente, IEnumerable<int?> actTypeIDs, int page, int pageSize)
        {
            var pagina = Pagina(paciente, actTypeIDs, "", ref page, ref pageSize);
            return new ActVisorPagedResult { Page = page, PageSize = pageSize, Total = pagina.Total, Items = pagina.Items.ToList<ActVisorHeader>() };
        }

        /// <summary>Una página de los documentos del paciente que no son adjuntos de otro, cada uno con sus adjuntos (de cualquier tipo).</summary>
        public DocumentTreePagedResult GetDocumentTreePaginated(int paciente, IEnumerable<int?> actTypeIDs, int page, int pageSize)
        {
            var pagina = Pagina(paciente, actTypeIDs, NoAdjunto, ref page, ref pageSize);
            var padres = pagina.Items.Select(i => i.ActID).ToList();
            var adjuntos = padres.Count == 0 ? new List<Row>() : Headers(Query<Row>("SELECT " + Columns + ", r.ActID AS ParentActID FROM ActRelation r JOIN Act a ON a.ActID = r.RelatedActID LEFT JOIN ActType t ON t.ActTypeID = a.ActTypeID"
                + Autor + "WHERE r.RelationTypeID = 1 AND r.ActID IN @padres ORDER BY a.ActDateFrom, a.ID", new { padres }), null);
            foreach (var nodo in pagina.Items)
                nodo.Adjuntos = adjuntos.Where(a => a.ParentActID == nodo.ActID).ToList<ActVisorHeader>();
            return new DocumentTreePagedResult { Page = page, PageSize = pageSize, Total = pagina.Total, Items = pagina.Items.ToList<DocumentTreeNode>() };
        }

        private Models.General.PagedList<Row> Pagina(int paciente, IEnumerable<int?> actTypeIDs, string condicion, ref int page, ref int pageSize)
        {
            page = Math.Max(1, page);
            pageSize = Math.Max(1, pageSize);
            var pagina = Page<Row>(Columns, From + DelPaciente + Tipos(actTypeIDs) + condicion, Orden, Param(paciente, actTypeIDs), (page - 1) * pageSize, pageSize);
            Headers(RenovarTokens(paciente, pagina.Items), null);
            return pagina;
        }

        /// <summary>Pide un token nuevo del visor para los actos de imágenes de estudios (106374) de la lista cuyo token venció.</summary>
        private List<Row> RenovarTokens(int paciente, List<Row> rows)
        {
            var actos = rows.Where(r => r.ActTypeID == 106374).Select(r => r.ActID).ToList();
            if (imagesTokenService == null || actos.Count == 0) return rows;
            foreach (var xml in Query<string>("SELECT CAST(XMLData AS nvarchar(max)) FROM Act WHERE ActID IN @actos", new { actos }).Select(XElement.Parse))
                if (DateTime.TryParseExact((string)xml.Element("ExpirationDate"), "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var vence) && vence < DateTime.Today)
                    imagesTokenService.RefreshTokenAsync(paciente, (string)xml.Element("StudyId")).GetAwaiter().GetResult();
            return rows;
        }

        private static List<Row> Headers(List<Row> rows, int? usuario)
        {
            rows.ForEach(r => { r.Autor = Nombre(r.Names, r.SurNames); r.Propio = usuario != null && r.AutorEntRoleID == usuario; });
            return rows;
        }

        private static List<int> TiposDe(IEnumerable<int?> actTypeIDs) => actTypeIDs?.Where(t => t.HasValue).Select(t => t.Value).ToList() ?? new List<int>();

        private static string Tipos(IEnumerable<int?> actTypeIDs) => TiposDe(actTypeIDs).Count > 0 ? " AND a.ActTypeID IN @tipos" : "";

        private static object Param(int paciente, IEnumerable<int?> actTypeIDs) => new { paciente, tipos = TiposDe(actTypeIDs) };
    }

    /// <summary>Los archivos que describe un acto de archivos (/ACT/Files/File, o el propio /ACT), según File.xsd; su contenido está en tblFiles.</summary>
    public class FilesConverter
    {
        public const string Esquema = "File.xsd";

        /// <summary>Los archivos del acto con su contenido en base64 (sin Data si tblFiles no lo tiene, p. ej. porque está en GED).</summary>
        public static List<Files> ActoToFiles(Act act)
        {
            var elementos = act.XMLData?.XPathSelectElements("/ACT/Files/File").ToList() ?? new List<XElement>();
            if (elementos.Count == 0 && act.XMLData?.Root != null) elementos.Add(act.XMLData.Root);
            var files = elementos.Select(e => new Files
            {
                ID = int.TryParse(e.Element("DBID")?.Value, out int id) ? id : (int?)null,
                FileName = Valor(e, "FileName"),
                FileDesc = Valor(e, "FileDesc"),
                ContentType = Valor(e, "ContentType"),
                TipoArchivo = Valor(e, "TipoArchivo")
            }).ToList();
            if (files.Any(f => f.ID != null))
                using (var ctx = new DBContext())
                    foreach (var file in files.Where(f => f.ID != null))
                    {
                        var data = new TblFilesRepository(ctx).GetData(file.ID.Value);
                        file.Data = data == null ? null : Convert.ToBase64String(data);
                    }
            return files;
        }

        private static string Valor(XElement file, string nombre) => string.IsNullOrEmpty(file.Element(nombre)?.Value) ? null : file.Element(nombre).Value;

        /// <summary>El XML del acto de un archivo ya guardado en tblFiles.</summary>
        public static XDocument FilesToActo(Files file) => new XDocument(new XElement("ACT", new XElement("Files", new XElement("File",
            new XElement("FileName", file.FileName), new XElement("Extension", System.IO.Path.GetExtension(file.FileName)), new XElement("ContentType", file.ContentType),
            new XElement("URL"), new XElement("TipoArchivo", file.TipoArchivo), new XElement("DBID", file.ID), new XElement("FileDesc", file.FileDesc)))));
    }
}
