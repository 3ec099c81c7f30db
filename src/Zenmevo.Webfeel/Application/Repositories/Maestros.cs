using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.Webfeel.Application.Repositories
{
    public partial class AgendablesRepository
    {
        /// <summary>withStampData: con la firma y el sello, que sólo hacen falta para imprimir.</summary>
        public Agendable Get(int entRoleID, bool withStampData = false)
        {
            // Returns null when no agendable has that EntRoleID.
            var agendable = QueryRole<Agendable>(Roles.Agendable, "er.EntRoleID = @entRoleID", new { entRoleID }).FirstOrDefault();
            // The stamp fields are cleared unless requested, so ordinary reads do not carry them.
            if (agendable != null && !withStampData)
                agendable.StampSignature = agendable.StampName = agendable.StampTitle = null;
            return agendable;
        }

        /// <summary>Los agendables de las empresas, vigentes o no.</summary>
        public IEnumerable<Agendable> GetAll(List<string> empresas, bool useCollate = false) =>
            QueryRole<Agendable>(Roles.Agendable, DeEmpresas(useCollate) + OrdenNombre, new { empresas });

        public IEnumerable<Agendable> GetMany(IEnumerable<int> ids) =>
            QueryRole<Agendable>(Roles.Agendable, "er.EntRoleID IN @ids" + OrdenNombre, new { ids = ids.ToList() });

        /// <summary>Guarda en el XML del agendable los datos que trae (los que faltan quedan como estaban) y los nombres de su persona.</summary>
        public Task UpdateAsync(Agendable agendable)
        {
            // The stored XML is loaded first so that WriteXml merges into it. If the role does not
            // exist, this is null and the UPDATE below matches no rows.
            agendable.ConsolidatedXml = ExecuteScalar<string>("SELECT CAST(ConsolidatedXML AS nvarchar(max)) FROM EntityRole WHERE EntRoleID = @EntRoleID AND RoleID = @role",
                new { agendable.EntRoleID, role = (int)Roles.Agendable });
            agendable.WriteXml();
            // ISNULL keeps the stored name whenever the agendable's is null, so a name cannot be
            // cleared through this method.
            Execute(@"UPDATE EntityRole SET ConsolidatedXML = @ConsolidatedXml WHERE EntRoleID = @EntRoleID AND RoleID = @role;
UPDATE Person SET Names = ISNULL(@Names, Names), FatherSurname = ISNULL(@FatherSurname, FatherSurname), SurNames = ISNULL(@SurNames, SurNames)
 WHERE EntityID = (SELECT EntityID FROM EntityRole WHERE EntRoleID = @EntRoleID AND RoleID = @role)",
                new { agendable.ConsolidatedXml, agendable.EntRoleID, role = (int)Roles.Agendable, agendable.Names, agendable.FatherSurname, agendable.SurNames });
            // The work is synchronous. The task is already complete when returned.
            return Task.CompletedTask;
        }

        /// <summary>
        /// It is appended after the condition, so conditions used with it must not have their own
        /// ORDER BY.
        /// </summary>
        private const string OrdenNombre = " ORDER BY p.SurNames, p.Names";

        /// <summary>Condición: el agendable (er.) está relacionado con alguna de las @empresas o con una de sus sedes.</summary>
        internal static string DeEmpresas(bool useCollate) => "er.EntityID" + Collate(useCollate) + @" IN (SELECT rel.EntityRelatedID FROM EntityRelation rel WHERE rel.RelationType = 'SedeAgendable'
 AND (rel.EntityID IN @empresas OR rel.EntityID IN (SELECT s.EntityRelatedID FROM EntityRelation s WHERE s.RelationType = 'InstanciaSede' AND s.EntityID IN @empresas)))";
    }

    public partial class EntityRelationRepository
    {
        /// <summary>
        /// DateFrom defaults to now when not given. IdRelation is filled from OUTPUT INSERTED.
        /// </summary>
        public void Insert(EntityRelation relation)
        {
            relation.DateFrom = relation.DateFrom ?? DateTime.Now;
            relation.IdRelation = ExecuteScalar<int>(@"INSERT INTO EntityRelation (EntityID, RolID, EntityRelatedID, RolRelatedID, RelationType, DateFrom, DateTo, XMLData)
 OUTPUT INSERTED.IdRelation VALUES (@EntityID, @RolID, @EntityRelatedID, @RolRelatedID, @RelationTypeName, @DateFrom, @DateTo, @XMLData)", relation);
        }

        /// <summary>
        /// A null DateFrom keeps the stored value, but a null DateTo writes NULL and so reopens the
        /// relation.
        /// </summary>
        public void Update(EntityRelation relation) =>
            Execute(@"UPDATE EntityRelation SET EntityID = @EntityID, RolID = @RolID, EntityRelatedID = @EntityRelatedID, RolRelatedID = @RolRelatedID, RelationType = @RelationTypeName,
 DateFrom = ISNULL(@DateFrom, DateFrom), DateTo = @DateTo, XMLData = @XMLData WHERE IdRelation = @IdRelation", relation);

        /// <summary>Códigos con que el sistema externo conoce a la entidad del rol, ordenados por los elementos de XMLData nombrados
        /// (orderByField ascendente, orderByDescending descendente).</summary>
        public IEnumerable<EntityRelation> GetExternalIDs(int entRoleID, string sistemaEntityID, RelationTypes relationType, string orderByField = null, string orderByDescending = null, bool useCollate = false)
        {
            // The ascending field comes first, then the descending one. With neither, rows are
            // ordered by IdRelation. Both names are placed into the SQL text as XML path steps.
            var orden = new[] { orderByField == null ? null : Dato(orderByField), orderByDescending == null ? null : Dato(orderByDescending) + " DESC" }.Where(o => o != null);
            return Query<EntityRelation>(Select + "WHERE EntityID = @sistemaEntityID AND RelationType = @relationType AND EntityRelatedID" + Collate(useCollate)
                + " = (SELECT EntityID FROM EntityRole WHERE EntRoleID = @entRoleID) AND " + Dato("ExternalID") + " IS NOT NULL ORDER BY " + string.Join(", ", orden.DefaultIfEmpty("IdRelation")),
                new { entRoleID, sistemaEntityID, relationType = relationType.ToString() });
        }

        /// <summary>Las relaciones que cumplen los filtros y tienen código externo.</summary>
        public IEnumerable<EntityRelation> GetExternalIDs(string entityID, IEnumerable<int> rolIDs, string entityRelatedID = null, IEnumerable<int> rolRelatedIDs = null, RelationTypes? relationType = null) =>
            Get(entityID, rolIDs, entityRelatedID, rolRelatedIDs, relationType).Where(r => r.ExternalID != null).ToList();

        /// <summary>
        /// An element under the EntityRelation root of XMLData.
        /// </summary>
        private static string Dato(string elemento) => XmlValue("EntityRelation.XMLData", "/EntityRelation/" + elemento);
    }

    public partial class EmpresaSedesRepository
    {
        /// <summary>Las empresas de las que la sede es instancia.</summary>
        public List<Empresa> GetBySede(int? sedeEntRoleID, bool useCollate) =>
            QueryRole<Empresa>(Roles.Empresa, "er.EntityID" + Collate(useCollate) + @" IN (SELECT rel.EntityID FROM EntityRelation rel WHERE rel.RelationType = 'InstanciaSede'
 AND rel.EntityRelatedID = (SELECT s.EntityID FROM EntityRole s WHERE s.EntRoleID = @sedeEntRoleID))", new { sedeEntRoleID });
    }

    public partial class EntityRoleRepository
    {
        /// <summary>El EntRoleID del rol de la entidad (el vigente, si tiene varios); 0 si no lo tiene.</summary>
        public int GetEntRoleID<T>(Roles role, string entityID) where T : EntityRole =>
            ExecuteScalar<int>("SELECT TOP 1 EntRoleID FROM EntityRole WHERE RoleID = @role AND EntityID = @entityID ORDER BY CASE WHEN DateTo IS NULL THEN 0 ELSE 1 END, EntRoleID DESC",
                new { role = (int)role, entityID });
    }

    public partial class SedeRepository
    {
        public Sede Get(int entRoleID) => QueryRole<Sede>(Roles.Sede, "er.EntRoleID = @entRoleID", new { entRoleID }).FirstOrDefault();

        /// <summary>Las sedes vigentes de las empresas (sin empresas, todas).</summary>
        public IEnumerable<Sede> GetAll(List<string> empresas = null) =>
            QueryRole<Sede>(Roles.Sede, "er.DateTo IS NULL" + (empresas == null ? "" : " AND " + DeEmpresas(false)), new { empresas }).OrderBy(s => s.Description);

        /// <summary>Condición: la sede (er.) es instancia de alguna de las @empresas.</summary>
        internal static string DeEmpresas(bool useCollate) =>
            "er.EntityID" + Collate(useCollate) + " IN (SELECT rel.EntityRelatedID FROM EntityRelation rel WHERE rel.RelationType = 'InstanciaSede' AND rel.EntityID IN @empresas)";

        /// <summary>
        /// Every space of the sede, ordered by Codigo.
        /// </summary>
        public EspacioFisicoRecepPuesto GetConsultorios(int sedeID, bool useCollate = false) =>
            PorTipo(Query<EspacioFisico>(Espacios + "IDSede = @sedeID ORDER BY Codigo", new { sedeID }));

        /// <summary>Los espacios de la sede de la agenda del esquema; soloDisponibles quita los consultorios que otro esquema
        /// ocupa el mismo día de la semana en horas y fechas que se superponen.</summary>
        public EspacioFisicoRecepPuesto GetConsultoriosByEsquema(Esquema esquema, bool soloDisponibles, bool useCollate = false) =>
            PorTipo(Query<EspacioFisico>(Espacios + "IDSede = (SELECT SedeID FROM Agenda WHERE ID = @IDAgenda)" + (soloDisponibles ? @" AND ID NOT IN (SELECT e.EspacioFisicoID FROM Esquema e
 WHERE e.ID <> @ID AND e.EspacioFisicoID IS NOT NULL AND e.DiaSemana = @DiaSemana AND e.HoraDesde < @HoraHasta AND e.HoraHasta > @HoraDesde
 AND (e.DateTo IS NULL OR e.DateTo >= @DateFrom)" + (esquema.DateTo == null ? "" : " AND e.DateFrom <= @DateTo") + ")" : "") + " ORDER BY Codigo",
                new { esquema.IDAgenda, esquema.ID, esquema.DiaSemana, esquema.HoraDesde, esquema.HoraHasta, esquema.DateFrom, esquema.DateTo }));

        /// <summary>
        /// Ends in WHERE, so every caller appends a condition.
        /// </summary>
        private const string Espacios = "SELECT ID, Codigo, Descripcion, Tipo, IDRecepcion FROM EspacioFisico WHERE ";

        /// <summary>
        /// Tipo is compared exactly. A space whose Tipo is none of the three is left out of all
        /// lists.
        /// </summary>
        private static EspacioFisicoRecepPuesto PorTipo(List<EspacioFisico> espacios) => new EspacioFisicoRecepPuesto
        {
            Consultorios = espacios.Where(e => e.Tipo == "Consultorio").ToList(),
            Recepciones = espacios.Where(e => e.Tipo == "Recepcion").ToList(),
            Puestos = espacios.Where(e => e.Tipo == "Puesto").ToList()
        };
    }

    public class Especialidades : RepositoryBase
    {
        public Especialidades(DBContext dbContext) : base(dbContext) { }

        /// <summary>
        /// Only current specialties, sorted in memory.
        /// </summary>
        public IEnumerable<Especialidad> GetAll() => QueryRole<Especialidad>(Roles.Especialidad, "er.DateTo IS NULL").OrderBy(e => e.Description);
    }

    public partial class ProfesionalesRepository
    {
        /// <summary>
        /// In SQL Server NULLs sort first, so a current role (no DateTo) wins over ended ones.
        /// Among ended roles, the earliest end comes first.
        /// </summary>
        public Profesional Get(string entityID, Roles role) =>
            QueryRole<Profesional>(role, "er.EntityID = @entityID ORDER BY er.DateTo", new { entityID }).FirstOrDefault();
    }

    /// <summary>Roles de catálogo (coberturas, planes) con la descripción en el elemento descriptionField de su XML.</summary>
    public abstract class CatalogoRepository<T> : RepositoryBase where T : EntityRole
    {
        private readonly Roles role;
        private readonly string descripcion;

        protected CatalogoRepository(DBContext dbContext, Roles role, string descriptionField) : base(dbContext)
        {
            this.role = role;
            // The descriptionField element under whatever root the XML has. The same expression is
            // used both to order and to search.
            descripcion = XmlValue("er.ConsolidatedXML", "/*/" + descriptionField);
        }

        protected List<T> Where(string condition, object param = null) => QueryRole<T>(role, condition + " ORDER BY " + descripcion, param);

        /// <summary>
        /// Unlike GetAll, this also returns roles that are no longer current.
        /// </summary>
        public T Get(int id) => Where("er.EntRoleID = @id", new { id }).FirstOrDefault();

        public IEnumerable<T> GetAll() => Where("er.DateTo IS NULL");

        public List<T> GetByEntityID(string entityID) => Where("er.EntityID = @entityID", new { entityID });

        /// <summary>Los que el sistema externo conoce por ese código.</summary>
        public List<T> GetByExternalID(string externalID, string sistemaEntityID) => Where(PorExternalID, new { externalID, sistemaEntityID });

        /// <summary>Condición: el sistema @sistemaEntityID conoce al rol (er.) por el código @externalID.</summary>
        protected static readonly string PorExternalID = "er.EntityID IN (SELECT rel.EntityRelatedID FROM EntityRelation rel WHERE rel.EntityID = @sistemaEntityID AND rel.RolRelatedID = @role AND "
            + XmlValue("rel.XMLData", "/EntityRelation/ExternalID") + " = @externalID)";

        /// <summary>Los vigentes algún día del rango cuya descripción contiene el texto buscado.</summary>
        protected List<T> SearchWhere(string query, RangoFechas rango, string condition = null, object param = null)
        {
            // The caller's parameters are merged with query, desde and hasta, so they must not use
            // those names.
            var parameters = new DynamicParameters(param);
            // The text is wrapped in %, so it matches anywhere, and a null text becomes "%%",
            // which matches everything. hasta is moved one day ahead so the last day counts: a
            // Hasta at midnight becomes "DateFrom < next midnight".
            parameters.AddDynamicParams(new { query = "%" + query + "%", desde = rango.Desde, hasta = rango.Hasta?.AddDays(1) });
            // The role qualifies when it starts before the end of the range and ends on or after
            // its start, or has no end.
            return Where(descripcion + " LIKE @query" + (rango.Hasta == null ? "" : " AND er.DateFrom < @hasta") + (rango.Desde == null ? "" : " AND (er.DateTo IS NULL OR er.DateTo >= @desde)")
                + (condition == null ? "" : " AND " + condition), parameters);
        }
    }

    public class CoberturasRepository : CatalogoRepository<Cobertura>
    {
        /// <summary>
        /// descriptionField is the XML element that holds the description.
        /// </summary>
        public CoberturasRepository(DBContext dbContext, string descriptionField) : base(dbContext, Roles.Cobertura, descriptionField) { }

        public IEnumerable<Cobertura> Search(string query, RangoFechas rangoFechas) => SearchWhere(query, rangoFechas);

        /// <summary>Los EntRoleID de las coberturas vigentes que tienen tipo de facturación.</summary>
        public IEnumerable<int> GetAllByTipoFacturacion() => GetAll().Where(c => c.IDTipoFacturacion != null).Select(c => c.EntRoleID).ToList();
    }

    public class PlanesRepository : CatalogoRepository<Plan>
    {
        public PlanesRepository(DBContext dbContext, string descriptionField) : base(dbContext, Roles.Plan, descriptionField) { }

        /// <summary>coberturaId: sólo los planes de esa cobertura; incluyeInfoCobertura: cada plan con su cobertura (el EntityID).</summary>
        public IEnumerable<Plan> Search(string query, bool incluyeInfoCobertura, int? coberturaId, RangoFechas rangoFechas)
        {
            // coberturaId is always passed as a parameter, but it is only used when the condition
            // is added.
            var planes = SearchWhere(query, rangoFechas, coberturaId == null ? null : DeCobertura, new { coberturaId });
            // The attached Cobertura holds only the EntityID taken from Organizacion. Nothing else
            // about it is loaded.
            if (incluyeInfoCobertura)
                planes.ForEach(p => p.Cobertura = p.Organizacion == null ? null : new Cobertura { EntityID = p.Organizacion });
            return planes;
        }

        /// <summary>Los planes de la cobertura que el sistema externo conoce por ese código.</summary>
        public List<Plan> GetByExternalID(string externalID, int coberturaEntRoleID, string sistemaEntityID) =>
            Where(PorExternalID + " AND " + DeCobertura, new { externalID, sistemaEntityID, coberturaId = coberturaEntRoleID });

        /// <summary>Condición: el plan (er.) es de la cobertura @coberturaId (su organización es el EntityID de la cobertura).</summary>
        private static string DeCobertura =>
            XmlValue("er.ConsolidatedXML", AppConfig.Instance.WebfeelSettings.RoleXmlDefinitions.Plan.Organizacion) + " = (SELECT c.EntityID FROM EntityRole c WHERE c.EntRoleID = @coberturaId)";
    }

    /// <summary>Las prácticas de la tabla Prestacion.</summary>
    public class PrestacionesRepository : RepositoryBase
    {
        public PrestacionesRepository(DBContext dbContext) : base(dbContext) { }

        /// <summary>
        /// Ends with a space so a WHERE clause can be appended.
        /// </summary>
        private const string Select = "SELECT EntityID, Code, Description FROM Prestacion ";

        /// <summary>
        /// Null when no practice has that EntityID.
        /// </summary>
        public async Task<Prestacion> Get(string id) => (await QueryAsync(Select + "WHERE EntityID = @id", new { id })).FirstOrDefault();

        public Task<IEnumerable<Prestacion>> GetAll() => QueryAsync(Select);

        /// <summary>Las primeras (por código) que tienen el texto en la descripción y ese código, si se dan.</summary>
        public Task<IEnumerable<Prestacion>> Search(int top, string texto, int? code) =>
            QueryAsync(Select.Replace("SELECT", "SELECT TOP (@top)") + "WHERE (@texto IS NULL OR Description LIKE @like) AND (@code IS NULL OR Code = @code) ORDER BY Code, EntityID",
                new { top, texto, like = "%" + texto + "%", code });

        /// <summary>where: la cláusula WHERE, sobre las columnas de Prestacion.</summary>
        public Task<IEnumerable<Prestacion>> GetAllWithWhere(string where) => QueryAsync(Select + where);

        /// <summary>Las prestaciones de las agendas que cumplen los filtros (vigentes en fechaHora, si se da); sin filtros, todas.</summary>
        public Task<IEnumerable<Prestacion>> GetFilterPrestaciones(int? sedeID, int? especialidadID, int? agendableID, DateTime? fechaHora, bool useCollate = false) =>
            sedeID == null && especialidadID == null && agendableID == null && fechaHora == null ? GetAll()
            : QueryAsync(Select + "WHERE EntityID" + Collate(useCollate) + " IN (SELECT PrestacionID FROM AgendaPrestacion WHERE AgendaID IN ("
                + SelectAgendas("ID", fechaHora != null, sedeID, especialidadID, agendableID) + "))",
                new { sede = sedeID, especialidad = especialidadID, agendable = agendableID, fechaHora });

        /// <summary>
        /// Every query runs inside the context's current transaction, if there is one.
        /// </summary>
        private async Task<IEnumerable<Prestacion>> QueryAsync(string sql, object param = null) =>
            await dbContext.Connection.QueryAsync<Prestacion>(sql, param, dbContext.Transaction).ConfigureAwait(false);
    }
}
