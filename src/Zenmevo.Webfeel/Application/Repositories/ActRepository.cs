/*
 * Reads and writes acts in the Act table, together with their Participation rows and ActRelation
 * links, and adds to WebfeelRepository properties that build act, act type, file and coverage
 * repositories. Reads share one Select and append a WHERE clause; reading one act also loads its
 * participations ordered by type and its act type. Inserts and updates send the XML as unformatted
 * text through Row. InsertParticipations stamps the act's ActID on each participation before
 * writing them. GetLastVersion follows replacement relations forward until none remains or a cycle
 * is found, then reads the act it stopped at.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.Webfeel.Application.Repositories
{
    public partial class WebfeelRepository
    {
        /// <summary>
        /// Each property access builds a new repository over the same dbContext, and nothing is
        /// cached.
        /// </summary>
        public ActRepository Acts => new ActRepository(dbContext);
        public ActTypesRepository ActTypes => new ActTypesRepository(dbContext);
        public TblFilesRepository TblFiles => new TblFilesRepository(dbContext);
        public CoberturasRepository Coberturas => new CoberturasRepository(dbContext, "DENOMINACION");
    }

    /// <summary>Los actos (tabla Act) con sus participaciones y su tipo.</summary>
    public partial class ActRepository : RepositoryBase
    {
        public ActRepository(DBContext dbContext) : base(dbContext) { }

        /// <summary>
        /// XMLData is cast to nvarchar(max) so it comes back as text. Callers append their WHERE
        /// clause, which is why the string ends with a space.
        /// </summary>
        private const string Select = "SELECT ID, ActID, ActTypeID, ActMood, ActDateFrom, CreationDT, LastUpdateDT, XSDPath, CAST(XMLData AS nvarchar(max)) AS XMLData FROM Act ";

        public Act Get(string actID) => Get("WHERE ActID = @actID", new { actID });

        public Act Get(int id) => Get("WHERE ID = @id", new { id });

        private Act Get(string where, object param)
        {
            // Only the first matching row is used. When nothing matches, null is returned and no
            // child queries run.
            var act = Query<Act>(Select + where, param).FirstOrDefault();
            if (act != null)
            {
                // The act itself is the parameter object, so @ActID binds to its ActID property.
                act.Participation = Query<Participation>("SELECT ActID, EntRoleID, ParticipationType FROM Participation WHERE ActID = @ActID ORDER BY ParticipationType", act);
                act.ActType = new ActTypesRepository(dbContext).Get(act.ActTypeID);
            }
            return act;
        }

        /// <summary>La última versión del acto: se sigue, mientras haya, el acto que reemplaza al actual (relación relationTypeID desde él).</summary>
        public Act GetLastVersion(string actID, int relationTypeID)
        {
            // The case-insensitive visited set stops the walk on a cycle. For example, if B
            // replaces A and A replaces B, starting at A visits A, then B, finds A already seen,
            // and returns B.
            var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (string siguiente = actID; siguiente != null && vistos.Add(siguiente);)
            {
                actID = siguiente;
                // If several acts replace the same one, TOP 1 with CreationDT DESC picks the most
                // recently created.
                siguiente = Query<string>(@"SELECT TOP 1 r.ActID FROM ActRelation r JOIN Act a ON a.ActID = r.ActID
 WHERE r.RelatedActID = @actID AND r.RelationTypeID = @relationTypeID ORDER BY a.CreationDT DESC", new { actID, relationTypeID }).FirstOrDefault();
            }
            // With no replacement found, this is the starting act itself, or null if it does not
            // exist.
            return Get(actID);
        }

        /// <summary>Guarda el acto y sus participaciones; devuelve su ID.</summary>
        public int Insert(Act act)
        {
            // OUTPUT INSERTED.ID returns the new identity. It is stored on act before the
            // participations are written.
            act.ID = ExecuteScalar<int>(@"INSERT INTO Act (ActID, ActTypeID, ActMood, ActDateFrom, XSDPath, CreationDT, LastUpdateDT, XMLData)
 OUTPUT INSERTED.ID VALUES (@ActID, @ActTypeID, @ActMood, @ActDateFrom, @XSDPath, @CreationDT, @LastUpdateDT, @xml)", Row(act));
            InsertParticipations(act);
            return act.ID;
        }

        /// <summary>Guarda los datos del acto; si trae participaciones, reemplazan a las que tenía.</summary>
        public void Update(Act act)
        {
            // Only the date, schema path, update time and XML change; ActTypeID, ActMood and
            // CreationDT keep their stored values.
            Execute("UPDATE Act SET ActDateFrom = @ActDateFrom, XSDPath = @XSDPath, LastUpdateDT = @LastUpdateDT, XMLData = @xml WHERE ActID = @ActID", Row(act));
            // A null Participation leaves the stored participations untouched. An empty list
            // deletes them all and inserts none.
            if (act.Participation == null) return;
            Execute("DELETE FROM Participation WHERE ActID = @ActID", act);
            InsertParticipations(act);
        }

        public void Relate(string actID, string relatedActID, int relationTypeID) =>
            Execute("INSERT INTO ActRelation (ActID, RelatedActID, RelationTypeID) VALUES (@actID, @relatedActID, @relationTypeID)", new { actID, relatedActID, relationTypeID });

        /// <summary>Los actos relacionados con el acto por ese tipo de relación.</summary>
        public List<string> GetRelated(string actID, int relationTypeID) =>
            Query<string>("SELECT RelatedActID FROM ActRelation WHERE ActID = @actID AND RelationTypeID = @relationTypeID", new { actID, relationTypeID });

        /// <summary>Borra el acto, sus participaciones y sus relaciones; true si el acto existía.</summary>
        public bool Delete(string actID)
        {
            // Participations, and relations pointing either way, are removed before the Act row.
            // The result is true only if the Act delete affected a row.
            Execute("DELETE FROM Participation WHERE ActID = @actID; DELETE FROM ActRelation WHERE ActID = @actID OR RelatedActID = @actID", new { actID });
            return Execute("DELETE FROM Act WHERE ActID = @actID", new { actID }) > 0;
        }

        private void InsertParticipations(Act act)
        {
            // Overwrites each participation's ActID with the act's, so the insert binds to the
            // right act whatever the caller set.
            foreach (var p in act.Participation ?? new List<Participation>()) p.ActID = act.ActID;
            // A null or empty list skips the insert entirely.
            if (act.Participation?.Count > 0)
                Execute("INSERT INTO Participation (ActID, EntRoleID, ParticipationType) VALUES (@ActID, @EntRoleID, @ParticipationType)", act.Participation);
        }

        private static object Row(Act act) => new
        {
            act.ActID, act.ActTypeID, ActMood = (int)act.ActMood, act.ActDateFrom, act.XSDPath, act.CreationDT, act.LastUpdateDT,
            xml = act.XMLData?.ToString(SaveOptions.DisableFormatting)
        };
    }

    public class ActTypesRepository : RepositoryBase
    {
        public ActTypesRepository(DBContext dbContext) : base(dbContext) { }

        private const string Select = "SELECT ActTypeID, ActTypeDesc, RendererType, ActTypePathJson, ActTypeSchema FROM ActType ";

        public ActType Get(int actTypeID) => Query<ActType>(Select + "WHERE ActTypeID = @actTypeID", new { actTypeID }).FirstOrDefault();

        /// <summary>
        /// Runs the query synchronously and wraps the result in an already completed task.
        /// </summary>
        public Task<ActType> GetAsync(int actTypeID) => Task.FromResult(Get(actTypeID));

        /// <summary>Los tipos de acto que puede registrar alguno de los roles (ActTypeRole).</summary>
        public Task<IEnumerable<ActType>> GetAvailableByRoles(IEnumerable<int> roleIDs) =>
            Task.FromResult<IEnumerable<ActType>>(Query<ActType>(Select + "WHERE ActTypeID IN (SELECT ActTypeID FROM ActTypeRole WHERE RoleID IN @roleIDs)", new { roleIDs = roleIDs.ToList() }));
    }

    /// <summary>El contenido de los archivos de la historia clínica (tblFiles); ExternalId es su documento en GED, si está allá.</summary>
    public class TblFilesRepository : RepositoryBase
    {
        public TblFilesRepository(DBContext dbContext) : base(dbContext) { }

        /// <summary>
        /// The Data column is filled from the BinaryData property, and the new id comes back
        /// through OUTPUT INSERTED.id.
        /// </summary>
        public int? InsertFile(Files file) =>
            ExecuteScalar<int>("INSERT INTO tblFiles (FileName, FileDesc, ContentType, TipoArchivo, Data) OUTPUT INSERTED.id VALUES (@FileName, @FileDesc, @ContentType, @TipoArchivo, @BinaryData)", file);

        public void UpdateFile(Files file) =>
            Execute("UPDATE tblFiles SET FileName = @FileName, FileDesc = @FileDesc, ContentType = @ContentType, TipoArchivo = @TipoArchivo, Data = @BinaryData WHERE id = @ID", file);

        public byte[] GetData(int id) => ExecuteScalar<byte[]>("SELECT Data FROM tblFiles WHERE id = @id", new { id });
    }
}

namespace Zenmevo.Webfeel.Application.Repositories
{
    public partial class EntityRoleRepository
    {
        /// <summary>
        /// T only constrains the call. The query is the same for every role type and reads EntityID
        /// by EntRoleID.
        /// </summary>
        public string GetEntityID<T>(int entRoleID) where T : EntityRole =>
            ExecuteScalar<string>("SELECT EntityID FROM EntityRole WHERE EntRoleID = @entRoleID", new { entRoleID });
    }

    public partial class UsersRepository
    {
        /// <summary>Los usuarios vigentes cuyo alias o mail es el dado.</summary>
        public List<Usuario> GetByAliasOrMail(string aliasOrMail)
        {
            // Where the alias and the email sit inside ConsolidatedXML comes from the configured
            // Usuario role definition.
            var def = AppConfig.Instance.WebfeelSettings?.RoleXmlDefinitions?.Usuario;
            // With no input or either path missing, an empty list is returned without a query. The
            // alias must match exactly, while the email is compared case-insensitively by applying
            // LOWER to both sides. Only rows with no DateTo are returned.
            return aliasOrMail == null || def?.Alias == null || def.Email == null ? new List<Usuario>() :
                QueryRoles<Usuario>("WHERE er.RoleID = @role AND er.DateTo IS NULL AND (" + XmlValue("er.ConsolidatedXML", def.Alias) + " = @aliasOrMail OR LOWER("
                    + XmlValue("er.ConsolidatedXML", def.Email) + ") = LOWER(@aliasOrMail))", new { role = (int)Models.Enums.Roles.Usuario, aliasOrMail });
        }
    }
}
