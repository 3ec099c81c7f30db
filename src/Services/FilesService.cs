/*
 * Stores uploaded files as clinical acts and reads them back. Insert saves the bytes to the file
 * table and builds an ACT/Files/File XML document that carries the stored row's DBID. It then
 * gives the act and its participations to ActService. Get loads an act and rejects any type
 * outside the allowed set. It then either converts the act's XML to a file or, when usaGED is
 * true, goes through GetFileWithGED, which can fetch the bytes from GED through GEDService using
 * that DBID.
 */
using Zenmevo.PrestadoresAPI.Models;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Application.Services.Acts;
using Zenmevo.Webfeel.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Zenmevo.PrestadoresAPI.Services
{
    public class FilesService : ServiceWithDbContext
    {
        ActService _ActService;
        WebfeelRepository _WebfeelRepository;
        FilesConverter _FilesConverter;

        public FilesService(DBContext dBContext) : base(dBContext)
        {
            _ActService = new ActService(dBContext);
            _WebfeelRepository = new WebfeelRepository(dBContext);
        }

        public void Insert(FileDTO fileDTO)
        {
            var act = Webfeel.Models.Act.NewAct();

            //XML Principal
            var ACT = new XElement("Files");
            //Elementos hijos de ACT

            if (fileDTO.File.BinaryData == null)
            {
                // Callers may send only the Base64 text in Data, and decoding it here ensures the
                // repository receives bytes. Invalid Base64 makes Convert throw before anything is
                // saved.
                fileDTO.File.BinaryData = Convert.FromBase64String(fileDTO.File.Data);
            }
            // A missing ID means a new row, and the generated ID is written back so the DBID
            // element below refers to it. An existing ID updates that row in place.
            if (!fileDTO.File.ID.HasValue)
            {
                var id = _WebfeelRepository.TblFiles.InsertFile(fileDTO.File);
                fileDTO.File.ID = id;
            }
            else
            {
                _WebfeelRepository.TblFiles.UpdateFile(fileDTO.File);
            }

            // GetFileWithGED reads these element names (DBID, FileName, FileDesc, ContentType)
            // back under /ACT/Files/File, so renaming them breaks its fallback path.
            var files = new XElement("File");
            files.Add(new XElement("FileName", fileDTO.File.FileName),
                new XElement("Extension", System.IO.Path.GetExtension(fileDTO.File.FileName)),
                new XElement("ContentType", fileDTO.File.ContentType),
                new XElement("URL"),
                new XElement("TipoArchivo", fileDTO.File.TipoArchivo),
                new XElement("DBID", fileDTO.File.ID),
                new XElement("Usuario", fileDTO.Usuario),
                new XElement("idAtencion", fileDTO.IdAtencion),
                new XElement("FileCategory", fileDTO.FileCategory),
                new XElement("FileDesc", fileDTO.File.FileDesc)

                );
            ACT.Add(files);
            var xmlDocument = new XDocument(
                new XElement("ACT", ACT)
                );

            act.ActDateFrom = act.CreationDT;
            act.XSDPath = "File.xsd";
            act.XMLData = xmlDocument;

            // FileCategory 2 gives act type 4, 3 gives 106371, and any other value gives 3.
            act.ActTypeID = fileDTO.FileCategory == 2 ? 4 : fileDTO.FileCategory == 3 ? 106371 : 3;
            act.ActMood = Webfeel.Models.Act.ActMoodType.IsEventOccurenceInformation;

            act.Participation = new List<Webfeel.Models.Participation>();

            // An explicit participation list takes precedence. ParticipationId alone adds one
            // patient participation, and with neither the act is saved with an empty list.
            if (fileDTO.Participations != null && fileDTO.Participations.Any())
            {
                foreach (var part in fileDTO.Participations)
                {
                    act.Participation.Add(new Webfeel.Models.Participation()
                    {
                        ActID = act.ActID,
                        EntRoleID = part.EntRoleID,
                        ParticipationType = part.ParticipationType
                    });
                }
            }
            else if (fileDTO.ParticipationId.HasValue)
            {
                act.Participation.Add(new Webfeel.Models.Participation()
                {
                    ActID = act.ActID,
                    EntRoleID = fileDTO.ParticipationId.Value,
                    ParticipationType = (int)ParticipacionTipo.Paciente
                });
            }

            // The act is inserted only after the file row is written, so a failure here leaves the
            // stored file without an act.
            _ActService.Insert(act);
        }

        public Webfeel.Models.Files Get(string actId)
        {
            var act = _ActService.Get(actId);

            // A missing setting is treated as no extra types, so only the fixed types pass the
            // check below.
            var adminDocTypes = ContactosSettingsProvider.Current.AdministrativeDocumentActTypeIDs ?? Enumerable.Empty<int>();

            // Tipos válidos: Remisión (3), Derivación (106371), Constancia (134) y cualquier tipo configurado en AdministrativeDocumentActTypeIDs
            if (act == null ||
                (act.ActTypeID != 3 && act.ActTypeID != 106371 && act.ActTypeID != 134 && !adminDocTypes.Contains(act.ActTypeID)))
                throw new Exception("El acto solicitado es incorrecto");

            // Any value other than a parseable true, including a missing key, takes the plain
            // converter path.
            if (bool.TryParse(ConfigurationManager.AppSettings["usaGED"], out bool usaGED) && usaGED)
            {
                return GetFileWithGED(act);
            }

            // This returns null when the converter yields no files.
            return FilesConverter.ActoToFiles(act).FirstOrDefault();
        }

        private Webfeel.Models.Files GetFileWithGED(Webfeel.Models.Act ActFile)
        {
            try
            {
                // The converter result is used whenever it carries Base64 data. Any exception it
                // raises is swallowed so the GED lookup can still run.
                var fileFromAct = FilesConverter.ActoToFiles(ActFile).FirstOrDefault();
                if (fileFromAct != null && !string.IsNullOrEmpty(fileFromAct.Data))
                    return fileFromAct;
            }
            catch
            {
                // Si falla el FilesConverter, continuar con el fallback manual
            }

            IEnumerable<XElement> xElement = ActFile.XMLData.XPathSelectElements("/ACT/Files/File");
            if (!xElement.Any())
            {
                // When the XML lacks the Files wrapper, the fields are read straight from the ACT
                // root element.
                xElement = ActFile.XMLData.XPathSelectElements("/ACT");
            }

            var xe = xElement.FirstOrDefault();
            if (xe == null)
                throw new Exception("No se encontró información del archivo en el acto");

            // A missing or non-numeric DBID parses to 0 and is rejected by the next check.
            int.TryParse(xe.Element("DBID")?.Value, out int idDB);
            if (idDB <= 0)
                throw new Exception("No se encontró el DBID del archivo en el acto");

            // DBID is the file-table row, and its ExternalId column is the GED document number
            // used to fetch the bytes.
            int? anexoId = GEDService.GetExternalId(idDB);
            if (!anexoId.HasValue)
                throw new Exception("No se encontró el ExternalId del archivo en tblFiles");

            GEDService ged = new GEDService();
            var bytes = ged.GetFileData(anexoId.Value);

            // The GED bytes are re-encoded to Base64 so Data has the same form as on the converter
            // path.
            return new Webfeel.Models.Files
            {
                ID = idDB,
                FileName = xe.Element("FileName")?.Value,
                FileDesc = xe.Element("FileDesc")?.Value,
                ContentType = xe.Element("ContentType")?.Value,
                Data = Convert.ToBase64String(bytes)
            };
        }
    }
}
