using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using log4net;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services.Schemas;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.DTO;

namespace Zenmevo.Webfeel.Application.Services
{
    /// <summary>Base de los servicios de la aplicación que trabajan sobre un DBContext.</summary>
    public abstract class ServiceWithDbContext : RepositoryBase
    {
        protected ServiceWithDbContext(DBContext dbContext) : base(dbContext) { }
    }

    /// <summary>
    /// Los actos de la historia clínica. Cada uno se escribe según su esquema XSD (XSDPath, o el de su tipo); al modificarse,
    /// lo que tenía queda como otro acto, su versión anterior (ActRelationTypes.VersionAnterior); al borrarse se lleva sus
    /// problemas, sus medicamentos y sus versiones anteriores.
    /// </summary>
    public class ActService : RepositoryBase
    {
        private static readonly ILog DeletionLog = LogManager.GetLogger("ActDeletion");
        private readonly WebfeelSettings settings;

        public ActService(DBContext dbContext) : this(dbContext, AppConfig.Instance.WebfeelSettings) { }

        public ActService(DBContext dbContext, WebfeelSettings settings) : base(dbContext)
        {
            this.settings = settings;
        }

        private ActRepository Acts => new ActRepository(dbContext);

        public Act Get(string actID) => Acts.Get(actID);

        public Act Get(int id) => Acts.Get(id);

        /// <summary>Guarda el acto (y sus participaciones) si respeta su esquema; devuelve su ID.</summary>
        public int Insert(Act act)
        {
            act.ActID = act.ActID ?? Guid.NewGuid().ToString();
            act.CreationDT = act.CreationDT ?? DateTime.Now;
            // LastUpdateDT is not nullable, so when it is unset a new act takes its creation time
            // and starts with both dates equal.
            if (act.LastUpdateDT == default(DateTime)) act.LastUpdateDT = act.CreationDT.Value;
            // Validation runs before the transaction, so an act that breaks its schema never
            // reaches the database.
            Validar(act);
            InTransaction(() => Acts.Insert(act));
            return act.ID;
        }

        /// <summary>Guarda el acto que manda un cliente, escrito según el esquema de su tipo.</summary>
        public Task InsertDTOAsync(NewActDTO dto)
        {
            XDocument xml;
            // Blank XMLData becomes null, which Validar rejects only when the act type has a
            // schema.
            try { xml = string.IsNullOrWhiteSpace(dto.XMLData) ? null : XDocument.Parse(dto.XMLData); }
            catch (XmlException e) { throw new BusinessException("Los datos del acto no son un XML válido: " + e.Message); }
            // ActMood 0 falls back to EventOccurrence and an unset DateFrom to now. An unknown
            // ActTypeID leaves XSDPath null, so no schema check is done.
            Insert(new Act
            {
                ActID = (dto.ActID ?? Guid.NewGuid()).ToString(),
                ActTypeID = dto.ActTypeID,
                ActMood = dto.ActMood == 0 ? ActMoodType.EventOccurrence : dto.ActMood,
                ActDateFrom = dto.DateFrom == default(DateTime) ? DateTime.Now : dto.DateFrom,
                XSDPath = new ActTypesRepository(dbContext).Get(dto.ActTypeID)?.ActTypeSchema,
                XMLData = xml,
                Participation = (dto.Participations ?? new ParticipationDTO[0])
                    .Select(p => new Participation { EntRoleID = p.EntRoleID, ParticipationType = p.ParticipationType }).ToList()
            });
            // All the work is synchronous; the task is already completed when returned.
            return Task.CompletedTask;
        }

        /// <summary>El acto del estudio (el que lleva ese StudyId en /ACT/StudyId, no una versión anterior) toma el XML nuevo; lo que tenía queda como su versión anterior.</summary>
        public Task RefreshActDTOAsync(string studyId, string xmlData)
        {
            // The NOT IN leaves out stored previous versions, which keep the same XML and so the
            // same StudyId. Without it each refresh would also version the old copies. Every
            // current act with that StudyId is updated.
            foreach (var act in Query<string>("SELECT ActID FROM Act WHERE " + XmlValue("XMLData", "/ACT/StudyId") + " = @studyId AND ActID NOT IN (SELECT RelatedActID FROM ActRelation WHERE RelationTypeID = @version)",
                new { studyId, version = ActRelationTypes.VersionAnterior }).Select(Acts.Get))
            {
                // Parsed once per act; malformed xmlData throws XmlException, not
                // BusinessException.
                act.XMLData = XDocument.Parse(xmlData);
                act.LastUpdateDT = DateTime.Now;
                // No participations are sent, so only the XML and the update date change.
                act.Participation = null;
                UpdateAct(act);
            }
            return Task.CompletedTask;
        }

        /// <summary>Guarda los datos nuevos del acto (y sus participaciones, si trae); lo que tenía queda como su versión anterior.</summary>
        public void UpdateAct(Act act)
        {
            var anterior = Acts.Get(act.ActID) ?? throw new BusinessException("No existe el acto " + act.ActID + ".");
            if (act.LastUpdateDT == default(DateTime)) act.LastUpdateDT = DateTime.Now;
            // Schema falls back to the stored act's path, then its type's, so an update that omits
            // XSDPath is still validated.
            act.XSDPath = act.XSDPath ?? anterior.XSDPath ?? anterior.ActType?.ActTypeSchema;
            Validar(act);
            InTransaction(() =>
            {
                // The stored content is reinserted under a new ActID with no participations, dated
                // by its own last update. The current act keeps its ActID, so every previous
                // version hangs directly off it.
                anterior.ActID = Guid.NewGuid().ToString();
                anterior.CreationDT = anterior.LastUpdateDT;
                anterior.Participation = null;
                Acts.Insert(anterior);
                // Direction is current act → old copy (RelatedActID); RefreshActDTOAsync and
                // DeleteAct both depend on it.
                Acts.Relate(act.ActID, anterior.ActID, ActRelationTypes.VersionAnterior);
                // Copy, relation and update share one transaction, so a failure cannot leave a
                // copy without the change or the reverse.
                Acts.Update(act);
            });
        }

        /// <summary>
        /// Borra el acto con sus participaciones, relaciones y versiones anteriores, y sus problemas y medicamentos: los de las
        /// listas y los que queden del acto. Deja constancia en el registro de borrados; true si el acto se borró.
        /// </summary>
        public Task<bool> DeleteAct(string actID, int actTypeID, IEnumerable<Problem> problems, IEnumerable<Medicament> medications,
            string user, string traceId, string actTypeDesc, IEnumerable<int> roleIDs)
        {
            int problemas = 0, medicamentos = 0, versiones = 0;
            bool borrado = false;
            InTransaction(() =>
            {
                problemas = new ProblemServices(dbContext).DeleteByAct(actID, problems?.Select(p => p.EntityID));
                medicamentos = new MedicamentIO(dbContext.Connection, dbContext.Transaction).DeleteByAct(actID, medications?.Select(m => m.EntityID));
                // Only direct previous versions are fetched; since updates always relate to the
                // current ActID, that covers all of them.
                foreach (var version in Acts.GetRelated(actID, ActRelationTypes.VersionAnterior))
                    versiones += Acts.Delete(version) ? 1 : 0;
                // The act goes last, after everything that refers to it.
                borrado = Acts.Delete(actID);
            });
            // Written after the transaction; if InTransaction throws, nothing is logged.
            DeletionLog.Info($"TraceId={traceId}, User={user}, UserRoleIDs=[{string.Join(",", roleIDs ?? Enumerable.Empty<int>())}], ActID={actID}. " +
                $"Event=DeletionDataRemoved, ActTypeID={actTypeID}, ActTypeDesc={actTypeDesc ?? "unknown"}, Problems={problemas}, Medications={medicamentos}, Versions={versiones}, ActRemoved={borrado}.");
            return Task.FromResult(borrado);
        }

        private void Validar(Act act)
        {
            // Acts without a schema are stored as they come, even with no XML.
            if (string.IsNullOrWhiteSpace(act.XSDPath)) return;
            // Only the first error is reported.
            var errores = act.XMLData == null ? new List<string> { "no tiene datos" } : XSD.Validate(act.XMLData, act.XSDPath, settings?.Paths?.Schemas);
            if (errores.Count > 0)
                throw new BusinessException("El acto no respeta su esquema " + Path.GetFileName(act.XSDPath) + ": " + errores[0]);
        }
    }

    /// <summary>
    /// Adjunta archivos a un acto: cada uno se guarda en tblFiles y en un acto de archivo (el tipo 3 de FilesService, según
    /// File.xsd) con las participaciones dadas, relacionado con el acto como adjunto.
    /// </summary>
    public class AttachmentsService : RepositoryBase
    {
        private const int ActTypeArchivo = 3;

        public AttachmentsService(DBContext dbContext) : base(dbContext) { }

        public void Upload(string actParentID, List<AttachmentDTO> attachments, List<ParticipationDTO> participations)
        {
            var acts = new ActRepository(dbContext);
            // The parent is checked before any file is stored.
            if (string.IsNullOrWhiteSpace(actParentID) || acts.Get(actParentID) == null)
                throw new BusinessException("No existe el acto al que se adjuntan los archivos.");
            // Every attachment is checked up front, so one missing name or data rejects the whole
            // upload before anything is written.
            if (attachments == null || attachments.Count == 0 || attachments.Any(a => string.IsNullOrWhiteSpace(a?.FileName) || string.IsNullOrEmpty(a.Data)))
                throw new BusinessException(Textos.FaltanCompletarDatosObligatorios);
            InTransaction(() =>
            {
                foreach (var adjunto in attachments)
                {
                    // Data is Base64; invalid text throws FormatException partway through the
                    // loop, inside the transaction.
                    var file = new Files { FileName = adjunto.FileName, FileDesc = adjunto.FileDesc, ContentType = adjunto.ContentType, TipoArchivo = adjunto.TipoArchivo, BinaryData = Convert.FromBase64String(adjunto.Data) };
                    // The file row goes first because the act's XML is built from the file with
                    // its new ID.
                    file.ID = new TblFilesRepository(dbContext).InsertFile(file);
                    var act = Act.NewAct(ActTypeArchivo);
                    act.ActDateFrom = act.CreationDT;
                    act.XSDPath = Acts.FilesConverter.Esquema;
                    act.XMLData = Acts.FilesConverter.FilesToActo(file);
                    // All file acts get the same participations.
                    act.Participation = (participations ?? new List<ParticipationDTO>())
                        .Select(p => new Participation { EntRoleID = p.EntRoleID, ParticipationType = p.ParticipationType }).ToList();
                    // Inserted through ActService so the act is validated against the converter's
                    // schema.
                    new ActService(dbContext).Insert(act);
                    acts.Relate(actParentID, act.ActID, ActRelationTypes.Adjunto);
                }
            });
        }
    }
}
