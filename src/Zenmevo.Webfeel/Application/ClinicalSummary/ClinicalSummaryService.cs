/*
 * Builds a patient's clinical summary in one call to Get. Get first confirms that the patient role
 * exists. It then reads the patient's acts of the requested types and dates in a single SQL query
 * and turns each act's XML into label-value items. Finally it adds the patient's problems and
 * medications from ProblemServices and MedicamentServices. Labels come from XSD documentation only
 * for act types listed in schemaMapperActTypeIDs; every other element keeps its own name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Application.Services.Acts;
using Zenmevo.Webfeel.Application.Services.Schemas;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.ClinicalSummary;
using Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.Models.ClinicalSummary
{
    /// <summary>El resumen de la historia clínica de un paciente: sus registros, sus problemas activos y su medicación.</summary>
    public class ClinicalSummary
    {
        public int PatientEntRoleID { get; set; }
        /// <summary>
        /// Newest first: acts are ordered by date, then by ID, both descending.
        /// </summary>
        public List<ClinicalSummaryEntry> Entries { get; set; }
        /// <summary>
        /// Active problems, one per code (or per text when there is no code), compared without
        /// case.
        /// </summary>
        public List<Problem> Relevants { get; set; }
        public List<Medicament> Medications { get; set; }
    }

    /// <summary>Un acto del resumen, con sus datos como pares rótulo-valor en el orden de su XML.</summary>
    public class ClinicalSummaryEntry
    {
        public string ActID { get; set; }
        public int ActTypeID { get; set; }
        public string ActTypeDesc { get; set; }
        public DateTime? Date { get; set; }
        public string Autor { get; set; }
        /// <summary>
        /// Leaf elements of the act's XML that have non-blank text, in document order; empty when
        /// the act has no XML.
        /// </summary>
        public List<ClinicalSummaryItem> Items { get; set; }
    }

    public class ClinicalSummaryItem
    {
        public string Label { get; set; }
        public string Value { get; set; }
    }
}

namespace Zenmevo.Webfeel.Application.ClinicalSummary
{
    /// <summary>
    /// Arma el resumen clínico: los actos del paciente de los tipos pedidos en el rango de fechas (cada dato de su XML con el
    /// nombre de su elemento o, para los tipos del mapeo por esquema, con la documentación del elemento en el XSD del acto),
    /// sus problemas activos (el último registro de cada uno) y sus medicamentos.
    /// </summary>
    public class ClinicalSummaryService : RepositoryBase
    {
        /// <summary>Los tipos de acto del resumen cuando el pedido no los dice: las notas de evolución (SOAP).</summary>
        public static List<int> DefaultActTypeIDs { get; } = new List<int> { 10636, 106375 };

        private readonly DBContext dbContextManualFarma;
        /// <summary>
        /// Act types whose labels come from their XSD; it is empty with the short constructor, so
        /// no schema is read.
        /// </summary>
        private readonly int[] schemaMapperActTypeIDs;
        private readonly string schemasPath;
        /// <summary>
        /// Either " COLLATE " plus the name, or empty. It is appended to p.ActID in the join
        /// between Participation and Act.
        /// </summary>
        private readonly string collate;

        /// <summary>
        /// Without schema mapping, so every item is labeled with its XML element name.
        /// </summary>
        public ClinicalSummaryService(DBContext dbContext, DBContext dbContextManualFarma, bool useCollate, string collateName)
            : this(dbContext, dbContextManualFarma, new int[0], null, useCollate, collateName) { }

        public ClinicalSummaryService(DBContext dbContext, DBContext dbContextManualFarma, int[] schemaMapperActTypeIDs, string schemasPath, bool useCollate, string collateName)
            : base(dbContext)
        {
            this.dbContextManualFarma = dbContextManualFarma;
            this.schemaMapperActTypeIDs = schemaMapperActTypeIDs;
            this.schemasPath = schemasPath;
            collate = useCollate ? " COLLATE " + collateName : "";
        }

        /// <summary>
        /// One result row of the act query; its property names match the column aliases of the
        /// SELECT.
        /// </summary>
        private class Row
        {
            public string ActID { get; set; }
            public int ActTypeID { get; set; }
            public string ActTypeDesc { get; set; }
            public string ActTypeSchema { get; set; }
            public string XSDPath { get; set; }
            public DateTime? ActDateFrom { get; set; }
            public string XMLData { get; set; }
            public string Names { get; set; }
            public string SurNames { get; set; }
        }

        /// <summary>El resumen, o null si no existe el paciente.</summary>
        public async Task<Models.ClinicalSummary.ClinicalSummary> Get(int patientEntRoleID, int[] actTypeIDs, DateTime? dateFrom, DateTime? dateTo)
        {
            // Checked before anything else: an ID that is unknown or is not a patient role returns
            // null without running the other queries.
            if (ExecuteScalar<int>("SELECT COUNT(1) FROM EntityRole WHERE EntRoleID = @patientEntRoleID AND RoleID = @role", new { patientEntRoleID, role = (int)Roles.Paciente }) == 0)
                return null;
            // Date filters are added only when given. hasta is midnight of the day after dateTo,
            // compared with a strict <, so dateTo counts as a whole day: a dateTo at 15:00 still
            // takes acts from later that afternoon. pe.Names and pe.SurNames come from the
            // ActVisorServices.Autor fragment spliced in before WHERE.
            var rows = Query<Row>(@"SELECT a.ActID, a.ActTypeID, t.ActTypeDesc, t.ActTypeSchema, a.XSDPath, a.ActDateFrom, CAST(a.XMLData AS nvarchar(max)) AS XMLData, pe.Names, pe.SurNames
 FROM Act a JOIN Participation p ON p.ActID" + collate + " = a.ActID AND p.EntRoleID = @patientEntRoleID AND p.ParticipationType = @participationType LEFT JOIN ActType t ON t.ActTypeID = a.ActTypeID"
                + ActVisorServices.Autor + "WHERE a.ActTypeID IN @actTypeIDs" + (dateFrom == null ? "" : " AND a.ActDateFrom >= @desde") + (dateTo == null ? "" : " AND a.ActDateFrom < @hasta")
                + " ORDER BY a.ActDateFrom DESC, a.ID DESC",
                new { patientEntRoleID, participationType = (int)ParticipacionTipo.Paciente, actTypeIDs, desde = dateFrom?.Date, hasta = dateTo?.Date.AddDays(1) });
            // Problems and medications are awaited one after the other, after the acts have been
            // read.
            var problemas = await new ProblemServices(dbContext).GetAll(patientEntRoleID).ConfigureAwait(false);
            var medicamentos = await new MedicamentServices(dbContext, dbContextManualFarma).GetAllFromPatient(patientEntRoleID).ConfigureAwait(false);
            // Relevants groups problems by upper-cased code, or by text when there is no code. It
            // keeps the first record GetAll returns for each group and drops it if that record is
            // inactive, so an inactive first record hides older active ones.
            return new Models.ClinicalSummary.ClinicalSummary
            {
                PatientEntRoleID = patientEntRoleID,
                Entries = rows.Select(r => new ClinicalSummaryEntry
                {
                    ActID = r.ActID, ActTypeID = r.ActTypeID, ActTypeDesc = r.ActTypeDesc, Date = r.ActDateFrom,
                    Autor = ActVisorServices.Nombre(r.Names, r.SurNames), Items = Items(r)
                }).ToList(),
                Relevants = problemas.GroupBy(p => (p.Code ?? p.Text).ToUpperInvariant()).Select(g => g.First()).Where(p => p.Active).ToList(),
                Medications = medicamentos.ToList()
            };
        }

        /// <summary>
        /// Works in two passes: it collects labels from the schema, then reads the leaves of the
        /// act XML.
        /// </summary>
        private List<ClinicalSummaryItem> Items(Row row)
        {
            if (string.IsNullOrWhiteSpace(row.XMLData)) return new List<ClinicalSummaryItem>();
            var rotulos = new Dictionary<string, string>();
            // The act's own XSDPath wins over its type's schema; with neither, no labels are
            // mapped.
            string esquema = row.XSDPath ?? row.ActTypeSchema;
            if (esquema != null && schemaMapperActTypeIDs.Contains(row.ActTypeID))
                XSD.TraverseSchemaItem(XSD.ReadSchema(esquema, schemasPath).Items[0], (element, documentacion) =>
                {
                    // Elements without documentation keep their own name; a name seen twice keeps
                    // the last documentation.
                    if (!string.IsNullOrWhiteSpace(documentacion)) rotulos[element.Name] = documentacion;
                });
            // Only leaf elements with non-blank text become items, with trimmed values. Example:
            // <Nota><Texto> dolor </Texto><Vacio/></Nota> gives one item, Label "Texto" (or its
            // documentation) and Value "dolor".
            return XDocument.Parse(row.XMLData).Descendants().Where(e => !e.HasElements && !string.IsNullOrWhiteSpace(e.Value))
                .Select(e => new ClinicalSummaryItem { Label = rotulos.TryGetValue(e.Name.LocalName, out var rotulo) ? rotulo : e.Name.LocalName, Value = e.Value.Trim() })
                .ToList();
        }
    }
}
