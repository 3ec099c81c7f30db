/*
 * Reads and writes patients and patient-portal users, both kept as EntityRole rows with a Person
 * row and XML data. Every patient read goes through one SELECT that joins each role of RoleID 10
 * or 11 to its person and to its newest act of the configured personal-data type; callers add AND
 * conditions to it, and each row's XML is then read into properties. A new patient is written as
 * person, then role, then data act with its participations, in that order because each step needs
 * ids set by the one before. Portal users are Guest roles matched on values inside the role's
 * ConsolidatedXML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Zenmevo.Webfeel.Application.Config;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.Application.Repositories
{
    public partial class WebfeelRepository
    {
        /// <summary>
        /// Each access builds a new repository on the same dbContext, so it uses the same
        /// connection and transaction.
        /// </summary>
        public PatientRepository Patients => new PatientRepository(dbContext);
    }

    /// <summary>Pacientes (roles Paciente y PacientePreexistente) con su último acto de datos personales.</summary>
    public partial class PatientRepository : RepositoryBase
    {
        public PatientRepository(DBContext dbContext) : base(dbContext) { }

        private const int ParticipacionPaciente = (int)ParticipacionTipo.Paciente, ParticipacionUsuario = (int)ParticipacionTipo.EmisorConsulta;

        /// <summary>
        /// Read from AppConfig on every access; the act type and the XPaths for coverage and member
        /// number come from here.
        /// </summary>
        private static DatosPersonalesXmlPaths Paths => AppConfig.Instance.WebfeelSettings.DatosPersonalesXmlPaths;

        private const string Select = @"SELECT TOP (@top) er.EntRoleID, er.EntityID, er.RoleID, CAST(er.ConsolidatedXML AS nvarchar(max)) AS ConsolidatedXml, er.DateFrom, er.DateTo,
 p.Names, p.FatherSurname, p.SurNames, CAST(ISNULL(p.DOB, '1800-01-01') AS datetime) AS DOB, p.Sex AS Sexo, a.ActID, a.LastUpdateDT AS FechaActoDatos, CAST(a.XMLData AS nvarchar(max)) AS ActXml
 FROM EntityRole er LEFT JOIN Person p ON p.EntityID = er.EntityID
 LEFT JOIN Act a ON a.ActID = (SELECT TOP 1 x.ActID FROM Act x JOIN Participation pa ON pa.ActID = x.ActID
  WHERE pa.EntRoleID = er.EntRoleID AND pa.ParticipationType = 10 AND x.ActTypeID = @actType ORDER BY x.LastUpdateDT DESC)
 WHERE er.RoleID IN (10, 11)";

        private List<Paciente> Get(IEnumerable<string> where, object param, int top)
        {
            // An empty where list leaves only the RoleID filter. EntRoleID ends the ORDER BY so
            // that people with the same name keep a fixed order.
            var sql = Select + string.Concat(where.Select(w => " AND " + w)) + " ORDER BY p.SurNames, p.Names, er.EntRoleID";
            // Merges the caller's anonymous object with top and actType, so callers never pass
            // those two.
            var args = new Dapper.DynamicParameters(param);
            args.AddDynamicParams(new { top, actType = Paths.ActTypeID });
            var pacientes = Query<Paciente>(sql, args);
            // ReadXml runs on every row, so properties stored in the XML are set before the list
            // is returned.
            pacientes.ForEach(p => p.ReadXml());
            return pacientes;
        }

        /// <summary>El paciente con sus datos personales y, de cada cobertura, el financiador y el plan.</summary>
        public Paciente GetConDatosPers(int entRoleID)
        {
            // Returns null when no role has that id; the loop then runs over an empty list.
            var paciente = Get(new[] { "er.EntRoleID = @entRoleID" }, new { entRoleID }, 1).FirstOrDefault();
            var roles = new EntityRoleRepository(dbContext);
            foreach (var cobertura in paciente?.Coberturas ?? new List<CoberturaPaciente>())
            {
                // Each coverage costs up to two lookups, one for the funder and one for the plan;
                // a missing id leaves that property null.
                cobertura.Financiador = cobertura.FinanciadorID == null ? null : roles.Get<Cobertura>(cobertura.FinanciadorID.Value);
                cobertura.Plan = cobertura.PlanID == null ? null : roles.Get<Plan>(cobertura.PlanID.Value);
            }
            return paciente;
        }

        /// <summary>
        /// Busca pacientes por documento, cobertura, afiliado, sexo, fecha de nacimiento y nombre; fullName es "apellido-nombre"
        /// (cada parte es un prefijo, vacía = sin filtro). soloActivos deja sólo los roles vigentes; castEntroleString y cleverDm
        /// no cambian esta consulta. idCita busca el paciente de esa cita.
        /// </summary>
        public List<Paciente> Search(string nroDoc = null, string tipoDoc = null, int? idCita = null, int? idCobertura = null, string nroAfiliado = null,
            string fullName = null, string sexo = null, int pageSize = 100, bool soloActivos = true, bool castEntroleString = false, bool cleverDm = false, DateTime? fechaNacimiento = null)
        {
            var p = Paths;
            string Xml(string xpath) => XmlValue("a.XMLData", xpath);
            // Splits at the first hyphen only. "Pérez-Ana María" gives surNames "Pérez" and names
            // "Ana María". "Pérez" gives names "", so only the surname is filtered. "-Ana" filters
            // only on names.
            var nombre = (fullName ?? "").Split(new[] { '-' }, 2);
            var surNames = nombre[0].Trim();
            var names = nombre.Length > 1 ? nombre[1].Trim() : "";
            var where = new List<string>();
            if (idCita != null) where.Add("er.EntRoleID = (SELECT c.PacienteID FROM Cita c WHERE c.ID = @idCita)");
            if (!string.IsNullOrWhiteSpace(nroDoc)) where.Add(XmlValue("er.ConsolidatedXML", Paciente.NumeroDocumentoXPath) + " = @nroDoc");
            if (!string.IsNullOrWhiteSpace(tipoDoc)) where.Add("UPPER(" + XmlValue("er.ConsolidatedXML", Paciente.TipoDocumentoXPath) + ") = UPPER(@tipoDoc)");
            // The XML value is text, so the coverage id is passed as a string.
            if (idCobertura != null) where.Add(Xml(p.Cobertura) + " = @cobertura");
            if (!string.IsNullOrWhiteSpace(nroAfiliado)) where.Add(Xml(p.Afiliado) + " = @nroAfiliado");
            if (surNames != "") where.Add("p.SurNames LIKE @surNames");
            if (names != "") where.Add("p.Names LIKE @names");
            if (!string.IsNullOrWhiteSpace(sexo)) where.Add("p.Sex = @sexo");
            // A birth date of 1990-05-03 14:00 becomes the range [1990-05-03, 1990-05-04), so any
            // time on that day matches.
            if (fechaNacimiento != null) where.Add("p.DOB >= @dob AND p.DOB < @dobHasta");
            // Active means the role has no end date.
            if (soloActivos) where.Add("er.DateTo IS NULL");
            // Every parameter is sent even when its condition was not added. The trailing % makes
            // the name filters prefix matches.
            return Get(where, new
            {
                nroDoc = nroDoc?.Trim(), tipoDoc, idCita, cobertura = idCobertura?.ToString(), nroAfiliado, surNames = surNames + "%", names = names + "%", sexo,
                dob = fechaNacimiento?.Date, dobHasta = fechaNacimiento?.Date.AddDays(1)
            }, pageSize);
        }

        /// <summary>Da de alta persona, rol y acto de datos personales; el usuario que lo carga participa del acto.</summary>
        public void Insert(Paciente paciente, int? usuarioEntRoleID)
        {
            // Clearing EntityID keeps an id that comes with the incoming object from being carried
            // over to the new person.
            paciente.EntityID = null;
            new PersonsRepository(dbContext).Create(paciente);
            // A role without XML is stored with an empty root. A null DateTo makes the new role
            // active.
            paciente.ConsolidatedXml = paciente.ConsolidatedXml ?? "<Paciente />";
            paciente.DateTo = null;
            InsertRole(paciente);
            // Runs last because the participation rows need the EntRoleID that InsertRole assigns.
            InsertActoDatos(paciente, usuarioEntRoleID);
        }

        private void InsertActoDatos(Paciente paciente, int? usuarioEntRoleID)
        {
            // The GUID is generated here so that the act and its participations share the same
            // ActID.
            paciente.ActID = Guid.NewGuid().ToString();
            Execute(@"INSERT INTO Act (ActID, ActDateFrom, ActMood, ActTypeID, XSDPath, CreationDT, LastUpdateDT, XMLData) VALUES (@ActID, GETDATE(), 10, @actType, 'Pacientes.xsd', GETDATE(), GETDATE(), @xml);
INSERT INTO Participation (ActID, EntRoleID, ParticipationType) VALUES (@ActID, @EntRoleID, @paciente)",
                new { paciente.ActID, paciente.EntRoleID, actType = Paths.ActTypeID, xml = Xml(paciente), paciente = ParticipacionPaciente });
            // The loading user is linked to the act only when an id is given.
            if (usuarioEntRoleID != null)
                Execute("INSERT INTO Participation (ActID, EntRoleID, ParticipationType) VALUES (@ActID, @usuarioEntRoleID, @usuario)",
                    new { paciente.ActID, usuarioEntRoleID, usuario = ParticipacionUsuario });
        }

        /// <summary>Actualiza la persona y el XML de su acto de datos personales (lo crea si no tenía).</summary>
        public void Update(Paciente paciente, int? usuarioEntRoleID)
        {
            // WriteXml copies the current properties into the XML before both are saved.
            paciente.WriteXml();
            // A DOB left at default(DateTime) is stored as NULL.
            Execute(@"UPDATE Person SET Names = @Names, SurNames = @SurNames, DOB = @DOB, Sex = @Sexo WHERE EntityID = @EntityID;
UPDATE EntityRole SET ConsolidatedXML = @ConsolidatedXml WHERE EntRoleID = @EntRoleID",
                new { paciente.Names, paciente.SurNames, DOB = paciente.DOB == default(DateTime) ? (DateTime?)null : paciente.DOB, paciente.Sexo, paciente.EntityID, paciente.ConsolidatedXml, paciente.EntRoleID });
            // A patient read without a data act has a null ActID, so the act is created instead of
            // updated.
            if (paciente.ActID == null)
            {
                InsertActoDatos(paciente, usuarioEntRoleID);
                return;
            }
            Execute("UPDATE Act SET XMLData = @xml, LastUpdateDT = GETDATE() WHERE ActID = @ActID", new { xml = Xml(paciente), paciente.ActID });
        }

        /// <summary>
        /// Serialized without indentation.
        /// </summary>
        private static string Xml(Paciente paciente) => paciente.XMLData.ToString(SaveOptions.DisableFormatting);

        /// <summary>Relaciona al paciente con la empresa cuyo sistema externo lo identifica con ese código (una vez).</summary>
        public void RelacionarSistemaExterno(string empresaEntityID, Paciente paciente, string externalID)
        {
            // One parameter object serves both the existence check and the insert; the company
            // takes the ObraSocial role in the relation.
            var relacion = new { empresaEntityID, rol = (int)Roles.ObraSocial, paciente.EntityID, paciente.RoleID, tipo = RelationTypes.SistemaExternoPaciente.ToString(), externalID,
                xml = new XElement("EntityRelation", new XElement("ExternalID", externalID)).ToString(SaveOptions.DisableFormatting) };
            // Inserts only when no relation exists with the same company, patient, type and
            // ExternalID. The same pair with a different external code gets another row.
            if (ExecuteScalar<int>(@"SELECT COUNT(1) FROM EntityRelation rel WHERE rel.EntityID = @empresaEntityID AND rel.EntityRelatedID = @EntityID AND rel.RelationType = @tipo AND "
                + XmlValue("rel.XMLData", "/EntityRelation/ExternalID") + " = @externalID", relacion) == 0)
                Execute(@"INSERT INTO EntityRelation (EntityID, RolID, EntityRelatedID, RolRelatedID, RelationType, DateFrom, XMLData)
 VALUES (@empresaEntityID, @rol, @EntityID, @RoleID, @tipo, CAST(GETDATE() AS date), @xml)", relacion);
        }

        /// <summary>El último acto de ese tipo en que participa el paciente.</summary>
        public ActDTO GetLatestAct(int entRoleID, int actTypeID) =>
            Query<ActDTO>(@"SELECT TOP 1 a.ActID, a.ActTypeID, a.CreationDT, a.LastUpdateDT, CAST(a.XMLData AS nvarchar(max)) AS XMLData
 FROM Act a JOIN Participation pa ON pa.ActID = a.ActID
 WHERE pa.EntRoleID = @entRoleID AND pa.ParticipationType = @paciente AND a.ActTypeID = @actTypeID ORDER BY a.LastUpdateDT DESC",
                new { entRoleID, actTypeID, paciente = ParticipacionPaciente }).FirstOrDefault();
    }

    /// <summary>Usuarios del portal de pacientes (rol Guest), con alias, mail, celular, clave y token en el XML del rol.</summary>
    public class WebUsersRepository : RepositoryBase
    {
        public WebUsersRepository(DBContext dbContext) : base(dbContext) { }

        private static UsuarioWebXmlDefinition Def => AppConfig.Instance.WebfeelSettings.RoleXmlDefinitions.UsuarioWeb;

        /// <summary>
        /// Lowercasing both sides makes alias and mail matches case-insensitive.
        /// </summary>
        private static string Lower(string xpath) => "LOWER(" + XmlValue("er.ConsolidatedXML", xpath) + ")";

        /// <summary>
        /// Limits every lookup to Guest roles; the caller's condition is appended after AND.
        /// </summary>
        private List<UsuarioWeb> Get(string where, object param) =>
            QueryRoles<UsuarioWeb>("WHERE er.RoleID = " + (int)Roles.Guest + " AND " + where, param);

        /// <summary>Los usuarios activos con ese alias.</summary>
        public List<UsuarioWeb> GetByAlias(string alias) =>
            Get("er.DateTo IS NULL AND " + Lower(Def.Alias) + " = LOWER(@alias)", new { alias });

        /// <summary>
        /// Returns the entity's Guest roles whether they are active or not.
        /// </summary>
        public List<UsuarioWeb> GetByEntityID(string entityID) => Get("er.EntityID = @entityID", new { entityID });

        /// <summary>Los usuarios, activos o por activar, con ese alias o ese mail.</summary>
        public List<UsuarioWeb> GetUsuarioByAliasOMail(string aliasMail) =>
            Get("(" + Lower(Def.Alias) + " = LOWER(@aliasMail) OR " + Lower(Def.Email) + " = LOWER(@aliasMail))", new { aliasMail });

        /// <summary>
        /// The token is compared exactly, with no lowercasing. Returns the first match, or null.
        /// </summary>
        public UsuarioWeb GetByToken(string token) =>
            Get(XmlValue("er.ConsolidatedXML", Def.ActivationToken) + " = @token", new { token }).FirstOrDefault();

        /// <summary>Da de alta el rol; sin EntityID, también la persona.</summary>
        public void Insert(UsuarioWeb usuario)
        {
            // With an EntityID, the new role is attached to the existing entity and no person is
            // created.
            if (usuario.EntityID == null) new PersonsRepository(dbContext).Create(usuario);
            InsertRole(usuario);
        }

        /// <summary>Guarda el XML del rol (un token vacío lo borra) y su vigencia.</summary>
        public void Update(UsuarioWeb usuario)
        {
            // DateTo is written together with the XML, so setting it ends the role and clearing it
            // makes the role active again.
            usuario.WriteXml();
            Execute("UPDATE EntityRole SET ConsolidatedXML = @ConsolidatedXml, DateTo = @DateTo WHERE EntRoleID = @EntRoleID",
                new { usuario.ConsolidatedXml, usuario.DateTo, usuario.EntRoleID });
        }
    }
}
