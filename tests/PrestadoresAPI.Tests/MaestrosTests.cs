/*
 * Exercises the master-data endpoints for holidays, agendables, professionals, entity relations,
 * sites, rooms, specialties, practices, coverages and plans. Each test builds its own data.
 * Company creates a role-995 entity and a role-994 site joined by InstanciaSede, plus a user
 * permitted in that entity. Roles come from CreateRole, relations from Relation and agendas from
 * Agenda, with plain inserts written directly through Dapper. Answers are read as JSON through Get
 * or api.Json and are usually compared as sorted id arrays from Ids, so response order matters
 * only where a test compares names or ids in sequence. Refused checks the status and a message
 * fragment of a call that must fail.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Dapper;
using Newtonsoft.Json.Linq;
using Xunit;
using static PrestadoresAPI.Tests.Api;

namespace PrestadoresAPI.Tests
{
    /// <summary>Holidays, agendables/professionals/relations, sites and specialties, practices, coverages and plans.</summary>
    [Collection("api")]
    public class MaestrosTests
    {
        private readonly Api api;

        public MaestrosTests(Api api) { this.api = api; }

        private Task<JToken> Get(string path, string token) => api.Json(HttpMethod.Get, path, token);

        /// <summary>
        /// Sorts the ids ascending so comparisons ignore response order. For example,
        /// [{EntRoleID:9},{EntRoleID:4}] gives [4, 9]. key lets room lists be compared by "ID".
        /// </summary>
        private static int[] Ids(JToken list, string key = "EntRoleID") => list.Select(x => (int)x[key]).OrderBy(i => i).ToArray();

        /// <summary>
        /// Opens one connection per call and returns the first column of the first row. Inserts
        /// with OUTPUT INSERTED.ID return the new id; for plain inserts the result is ignored.
        /// </summary>
        private int Sql(string sql, object param)
        {
            using (var db = api.Db()) return db.ExecuteScalar<int>(sql, param);
        }

        /// <summary>
        /// XMLData stays NULL unless an external code is given. For example, "M-2" becomes
        /// &lt;EntityRelation&gt;&lt;ExternalID&gt;M-2&lt;/ExternalID&gt;&lt;/EntityRelation&gt;.
        /// </summary>
        private void Relation(string from, int rol, string to, int rolRelated, string type, string externalId = null) =>
            Sql("INSERT INTO EntityRelation (EntityID, RolID, EntityRelatedID, RolRelatedID, RelationType, XMLData) VALUES (@from, @rol, @to, @rolRelated, @type, @xml)",
                new { from, rol, to, rolRelated, type, xml = externalId == null ? null : $"<EntityRelation><ExternalID>{externalId}</ExternalID></EntityRelation>" });

        /// <summary>An agenda of the site with its agendables, specialties (EntRoleIDs) and practices; returns its ID.</summary>
        private int Agenda(int sede, int[] agendables = null, int[] especialidades = null, string[] prestaciones = null, string desde = "2020-01-01", string hasta = null)
        {
            // A null hasta leaves the agenda open-ended. desde defaults to 2020-01-01, so a
            // default agenda is current.
            int id = Sql("INSERT INTO Agenda (SedeID, DateFrom, DateTo) OUTPUT INSERTED.ID VALUES (@sede, @desde, @hasta)", new { sede, desde, hasta });
            // Null arrays count as empty, so callers pass only the links they need.
            foreach (int p in agendables ?? new int[0]) Sql("INSERT INTO AgendaAgendable (AgendaID, AgendableID) VALUES (@id, @p)", new { id, p });
            foreach (int p in especialidades ?? new int[0]) Sql("INSERT INTO AgendaEspecialidad (AgendaID, EspecialidadID) VALUES (@id, @p)", new { id, p });
            foreach (string p in prestaciones ?? new string[0]) Sql("INSERT INTO AgendaPrestacion (AgendaID, PrestacionID) VALUES (@id, @p)", new { id, p });
            return id;
        }

        /// <summary>A company with one site, and the token of a user (with the extra roles) allowed into the company.</summary>
        private async Task<(string Empresa, string Sede, int SedeRole, string Token)> Company(params int[] userRoles)
        {
            // Fresh names on each call keep tests from seeing each other's companies in the shared
            // database.
            string empresa = Unique("emp"), sede = Unique("sede"), alias = Unique("user");
            api.CreateRole(995, "<Empresa><Description>Empresa</Description></Empresa>", entityId: empresa);
            int sedeRole = api.CreateRole(994, $"<Sede><Description>Sede {sede}</Description></Sede>", entityId: sede);
            Relation(empresa, 995, sede, 994, "InstanciaSede");
            // The user is related to the company through its role-998 entity. userRoles adds extra
            // roles; Company(1) gives administrator rights, as the Put checks later show.
            Relation(empresa, 995, api.CreateUser(alias, "clave123", 998, userRoles), 998, "UsuarioPermisoEmpresa");
            // The token is taken only after both relations exist.
            return (empresa, sede, sedeRole, await api.Token(alias, "clave123"));
        }

        /// <summary>
        /// Uses Contains on the raw body, so the message may be wrapped in JSON.
        /// </summary>
        private async Task Refused(HttpStatusCode status, string message, HttpMethod method, string path, string token, object body = null)
        {
            var answer = await api.Send(method, path, token, body);
            Assert.Equal(status, answer.StatusCode);
            Assert.Contains(message, await answer.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task HolidaysAreListedChangedDeletedAndTransferredOnce()
        {
            var (_, _, _, token) = await Company();
            // A holiday sent without IDSede comes back with IDSede null.
            var global = await api.Json(HttpMethod.Post, "api/Feriados/Insert", token, new { Fecha = "2061-05-01", Descripcion = "Trabajador" });
            int id = (int)global["ID"];
            Assert.Null(global["IDSede"]);
            await api.Json(HttpMethod.Post, "api/Feriados/Insert", token, new { Fecha = "2061-07-09", Descripcion = "Independencia", IDSede = 7 });

            Assert.Equal(new[] { "Trabajador" }, (await Get($"api/Feriados/Get/{id}", token)).Select(f => (string)f["Descripcion"]));
            // The range ends exactly on 2061-07-09 and still lists that holiday, so Hasta is
            // inclusive. The holiday with IDSede 7 is listed alongside the one without a site.
            Assert.Equal(new[] { "Trabajador", "Independencia" }, (await Get("api/Feriados?Desde=2061-01-01&Hasta=2061-07-09", token)).Select(f => (string)f["Descripcion"]));

            await api.Json(HttpMethod.Post, "api/Feriados/Update", token, new { ID = id, Fecha = "2061-05-01", Descripcion = "Día del Trabajador" });
            // Transferir takes an array and moves each holiday one year ahead: 2061-05-01 becomes
            // 2062-05-01.
            var moved = await api.Json(HttpMethod.Post, "api/Feriados/Transferir", token, new[] { new { ID = id, Fecha = "2061-05-01", Descripcion = "Día del Trabajador" } });
            Assert.Equal("2062-05-01", ((DateTime)moved[0]["Fecha"]).ToString("yyyy-MM-dd"));

            // A second transfer from 2061-05-01 would land on the already moved 2062-05-01, so the
            // whole call is refused with the date shown as dd/MM/yyyy.
            await Refused(HttpStatusCode.BadRequest, "Ya existe feriado para la fecha 01/05/2062", HttpMethod.Post, "api/Feriados/Transferir", token, new[] { new { Fecha = "2061-05-01" } });
            await Refused(HttpStatusCode.BadRequest, "La fecha del feriado no es válida.", HttpMethod.Post, "api/Feriados/Insert", token, new { Fecha = "1700-01-01" });

            Assert.True((bool)(await api.Json(HttpMethod.Post, "api/Feriados/Delete", token, new { ID = id }))["success"]);
            // After Delete, fetching by the old id gives an empty list, not an error.
            Assert.Empty(await Get($"api/Feriados/Get/{id}", token));
        }

        [Fact]
        public async Task AgendablesAreScopedByPermissionAndOnlyAdministratorsUpdateThem()
        {
            var (empresa, sede, _, admin) = await Company(1);
            string a1 = Unique("ag"), a2 = Unique("ag"), old = Unique("ag"), other = Unique("ag");
            // a1 hangs from the site, a2 and old hang from the company directly, and other has no
            // relation. rOld's past date makes it inactive, as soloActivos shows.
            int r1 = api.CreateRole(200, "<Agendable><Nro_Matricula>111</Nro_Matricula><StampName>Dra. Uno</StampName></Agendable>", "Uno", entityId: a1);
            int r2 = api.CreateRole(200, "<Agendable/>", "Dos", entityId: a2);
            int rOld = api.CreateRole(200, "<Agendable/>", "Viejo", new DateTime(2021, 1, 1), entityId: old);
            api.CreateRole(200, "<Agendable/>", "Ajeno", entityId: other);
            Relation(sede, 994, a1, 200, "SedeAgendable");
            Relation(empresa, 995, a2, 200, "SedeAgendable");
            Relation(empresa, 995, old, 200, "SedeAgendable");

            // The administrator sees agendables of both the company and its site, but not the
            // unrelated one.
            Assert.Equal(new[] { r1, r2, rOld }, Ids(await Get("api/Agendables/GetAll", admin)));
            Assert.Equal(new[] { r1, r2 }, Ids(await Get("api/Agendables/GetAll?soloActivos=true", admin)));

            string own = Unique("prof");
            string ownEntity = api.CreateUser(own, "clave123", 998, 200);
            Relation(empresa, 995, ownEntity, 998, "UsuarioPermisoEmpresa");
            string ownToken = await api.Token(own, "clave123");
            // A user who is itself an agendable (role 200) sees only its own entity, despite the
            // company permission.
            Assert.Equal(ownEntity, (string)(await Get("api/Agendables/GetAll", ownToken)).Single()["EntityID"]);

            var agendable = await Get($"api/Agendables/Get?agendableID={r1}", admin);
            Assert.Equal("111", (string)agendable["MatriculaNro"]);
            // MatriculaNro comes from Nro_Matricula in the XML. StampName stays null unless
            // withStampData is asked for.
            Assert.Null(agendable["StampName"]);

            // Updates need an administrator: the user without role 1 gets 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await api.Send(HttpMethod.Put, "api/Agendables/Put", ownToken, new { EntRoleID = r1, MatriculaNro = "999" })).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await api.Send(HttpMethod.Put, "api/Agendables/Put", admin, new { EntRoleID = r1, MatriculaNro = "222", Names = "Una" })).StatusCode);
            var updated = await Get($"api/Agendables/Get?agendableID={r1}&withStampData=true", admin);
            // MatriculaNro and Names change, while StampName keeps its XML value because the
            // update did not send it.
            Assert.Equal(("222", "Dra. Uno", "Una"), ((string)updated["MatriculaNro"], (string)updated["StampName"], (string)updated["Names"]));
        }

        [Fact]
        public async Task AgendablesFilterThroughAgendasAndExternalCodes()
        {
            var (empresa, _, sedeRole, token) = await Company();
            string a1 = Unique("ag"), a2 = Unique("ag"), esp = Unique("esp"), sistema = Unique("ws");
            int r1 = api.CreateRole(200, "<Agendable><Nro_Matricula>111</Nro_Matricula></Agendable>", "Uno", entityId: a1);
            int r2 = api.CreateRole(200, "<Agendable/>", "Dos", entityId: a2);
            int espRole = api.CreateRole(500, "<Especialidad><Description>Cardiología</Description></Especialidad>", entityId: esp);
            Relation(empresa, 995, a1, 200, "SedeAgendable");
            Relation(empresa, 995, a2, 200, "SedeAgendable");
            Agenda(sedeRole, new[] { r1 }, new[] { espRole });
            // r2's agenda ended on 2021-01-01, while r1's is open and carries the specialty.
            Agenda(sedeRole, new[] { r2 }, hasta: "2021-01-01");

            var byEspecialidad = await Get($"api/Agendables/Get?especialidad={espRole}", token);
            // The specialty filter reaches agendables through current agendas, so only r1 returns,
            // and this answer shape leaves EntityID null.
            Assert.Equal((r1, "Uno Test"), ((int)byEspecialidad.Single()["EntRoleID"], (string)byEspecialidad.Single()["Description"]));
            Assert.Null(byEspecialidad.Single()["EntityID"]);
            var complete = await Get($"api/Agendables?sede={sedeRole}&datosCompletos=true", token);
            // With datosCompletos the answer adds EntityID and matrícula. Again only r1 is listed,
            // because r2's agenda is over.
            Assert.Equal((a1, "111"), ((string)complete.Single()["EntityID"], (string)complete.Single()["MatriculaNro"]));
            Assert.Equal(new[] { r1, r2 }, Ids(await Get("api/Agendables/Get", token)));

            Relation(sistema, 700, a1, 200, "SistemaExternoAgendable", "M-2");
            Relation(sistema, 700, a1, 200, "SistemaExternoAgendable", "M-1");
            // The third relation has no external code and must not appear in the list.
            Relation(sistema, 700, a1, 200, "SistemaExternoAgendable");
            // The codes return as M-1 then M-2 although they were inserted as M-2 then M-1, so the
            // list is sorted by code.
            Assert.Equal(new[] { "M-1", "M-2" }, (await Get($"api/Agendables/GetExternalIDs?agendableID={r1}&empresaID={sistema}", token)).Select(e => (string)e));
            Assert.Equal(new[] { r1 }, Ids(await Get($"api/Agendables/SearchByExternalID?externalID=M-2&empresaID={sistema}", token)));

            string prof = Unique("prof");
            api.CreateRole(406, "<Profesional><Tipo_Matricula>MN</Tipo_Matricula><Nro_Matricula>4455</Nro_Matricula></Profesional>", "Profe", entityId: prof);
            var profesional = await Get($"api/Profesional/Get/{prof}", token);
            // A role-406 entity is read by its entity id, with Tipo_Matricula and Nro_Matricula
            // mapped to MatriculaTipo and MatriculaNro.
            Assert.Equal(("MN", "4455", "Profe Test"), ((string)profesional["MatriculaTipo"], (string)profesional["MatriculaNro"], (string)profesional["FullName"]));
        }

        [Fact]
        public async Task EntityRelationsTakeTheirTypeFromTheRolesOfBothEnds()
        {
            var (empresa, _, _, token) = await Company();
            string agendable = Unique("ag");
            var created = await api.Json(HttpMethod.Post, "api/EntityRelations/Post", token, new { EntityID = empresa, RolID = 995, EntityRelatedID = agendable, RolRelatedID = 200 });
            int id = (int)created["IdRelation"];
            // No type is sent. The role pair 995 to 200 yields SedeAgendable.
            Assert.Equal("SedeAgendable", (string)created["RelationTypeName"]);

            // Changing RolRelatedID to 994 makes the type InstanciaSede. The SQL check also shows
            // DateTo stored and DateFrom set no earlier than today.
            await api.Json(HttpMethod.Put, "api/EntityRelations/Put", token, new { IdRelation = id, EntityID = empresa, RolID = 995, EntityRelatedID = agendable, RolRelatedID = 994, DateTo = "2030-01-01" });
            Assert.Equal(1, Sql("SELECT COUNT(*) FROM EntityRelation WHERE IdRelation = @id AND RelationType = 'InstanciaSede' AND RolRelatedID = 994 AND DateTo = @to AND DateFrom >= CAST(GETDATE() AS date)", new { id, to = new DateTime(2030, 1, 1) }));
            // A role pair with no known type ends in 500 rather than a 400.
            Assert.Equal(HttpStatusCode.InternalServerError, (await api.Send(HttpMethod.Post, "api/EntityRelations/Post", token, new { EntityID = empresa, RolID = 10, EntityRelatedID = agendable, RolRelatedID = 10 })).StatusCode);
        }

        [Fact]
        public async Task SitesRoomsAndSpecialtiesFollowCompaniesRelationsAndAgendas()
        {
            var (empresa, sede, sedeRole, token) = await Company();
            string sede2 = Unique("sede"), agendable = Unique("ag"), esp = Unique("esp");
            int sede2Role = api.CreateRole(994, $"<Sede><Description>Anexo {sede2}</Description></Sede>", entityId: sede2);
            Relation(empresa, 995, sede2, 994, "InstanciaSede");
            int agRole = api.CreateRole(200, "<Agendable/>", "Ag", entityId: agendable);
            Relation(sede2, 994, agendable, 200, "SedeAgendable");
            int espRole = api.CreateRole(500, $"<Especialidad><Description>Pediatría {esp}</Description></Especialidad>", entityId: esp);
            // The agenda ties agRole and the specialty to the first site, while the relation ties
            // agRole to sede2 only.
            Agenda(sedeRole, new[] { agRole }, new[] { espRole });

            Assert.Equal(new[] { sedeRole, sede2Role }, Ids(await Get("api/Sedes/GetAll", token)));
            Assert.Equal(new[] { sedeRole }, Ids(await Get($"api/Sedes?especialidad={espRole}", token)));
            // The agendable filter returns sede2 and not the site of its agenda, so it follows
            // SedeAgendable relations, not agendas.
            Assert.Equal(new[] { sede2Role }, Ids(await Get($"api/Sedes?agendableEntRoleId={agRole}", token)));
            Assert.Equal(new[] { $"Pediatría {esp}" }, (await Get($"api/Especialidades?sede={sedeRole}", token)).Select(e => (string)e["Description"]));
            Assert.Contains(espRole, Ids(await Get("api/Especialidades/GetAll", token)));

            // a FENROLOR clinics operator who is also an agendable sees only the company's sites related to that agendable
            string op = Unique("op");
            // The operator has roles 702 and 200 and is related to sede2 as 200 and to the first
            // site as 702.
            string opEntity = api.CreateUser(op, "clave123", 998, 702, 200);
            Relation(empresa, 995, opEntity, 998, "UsuarioPermisoEmpresa");
            Relation(sede2, 994, opEntity, 200, "SedeAgendable");
            Relation(sede, 994, opEntity, 702, "SedeAgendable");
            // With the operator's own token only sede2 is listed, so its relation as an agendable
            // decides the sites, not the 702 one.
            Assert.Equal(new[] { sede2Role }, Ids(await Get("api/Sedes/GetAll", await api.Token(op, "clave123"))));
            var byAgendable = await Get($"api/Sedes/GetByAgendable?entityID={opEntity}", token);
            // Queried by entity id, GetByAgendable lists only the site related through role 702,
            // keyed as entityRoleId with the Sede XML description.
            Assert.Equal((sedeRole, $"Sede {sede}"), ((int)byAgendable.Single()["entityRoleId"], (string)byAgendable.Single()["Description"]));

            int agenda = Agenda(sedeRole);
            const string espacio = "INSERT INTO EspacioFisico (IDSede, Tipo, Codigo) OUTPUT INSERTED.ID VALUES (@sedeRole, @tipo, @codigo)";
            int c1 = Sql(espacio, new { sedeRole, tipo = "Consultorio", codigo = "C1" }), c2 = Sql(espacio, new { sedeRole, tipo = "Consultorio", codigo = "C2" });
            // Rooms are split by Tipo: Consultorio into Consultorios, Recepcion into Recepciones.
            Sql(espacio, new { sedeRole, tipo = "Recepcion", codigo = "R1" });
            // Books C1 on day 2 from 09:00 to 12:00, with frequency 15, from 2020-01-01 on, in an
            // otherwise empty agenda.
            Sql("INSERT INTO Esquema (AgendaID, DiaSemana, HoraDesde, HoraHasta, Frecuencia, DateFrom, EspacioFisicoID) VALUES (@agenda, 2, @desde, @hasta, 15, '2020-01-01', @c1)",
                new { agenda, desde = new TimeSpan(9, 0, 0), hasta = new TimeSpan(12, 0, 0), c1 });
            var espacios = await Get($"api/Sedes/GetConsultoriosBySede?sedeID={sedeRole}", token);
            Assert.Equal(new[] { "C1", "C2" }, espacios["Consultorios"].Select(c => (string)c["Codigo"]));
            Assert.Equal("R1", (string)espacios["Recepciones"].Single()["Codigo"]);
            // The candidate slot, day 2 from 11:00 to 13:00 from 2025, overlaps 09:00–12:00, so
            // soloDisponibles leaves only C2. Without that flag both rooms are listed.
            var esquema = new { IDAgenda = agenda, DiaSemana = 2, HoraDesde = "11:00:00", HoraHasta = "13:00:00", DateFrom = "2025-01-01" };
            Assert.Equal(new[] { c2 }, Ids((await api.Json(HttpMethod.Post, "api/Sedes/GetConsultoriosBySede?soloDisponibles=true", token, esquema))["Consultorios"], "ID"));
            Assert.Equal(2, (await api.Json(HttpMethod.Post, "api/Sedes/GetConsultoriosBySede", token, esquema))["Consultorios"].Count());
            // Starting at 12:00 only touches C1's end, and both rooms count as free, so shared
            // edges are not overlaps.
            Assert.Equal(2, (await api.Json(HttpMethod.Post, "api/Sedes/GetConsultoriosBySede?soloDisponibles=true", token, esquema with { HoraDesde = "12:00:00" }))["Consultorios"].Count());
        }

        [Fact]
        public async Task PracticesAreSortedAndFilteredByAgendasWithFallbackToAll()
        {
            var (_, _, sedeRole, token) = await Company();
            string p1 = Unique("pr"), p2 = Unique("pr"), p3 = Unique("pr");
            // p3 has a NULL description. GetAll lists "aa Consulta" before "zz Radiografía", so it
            // sorts by description.
            Sql("INSERT INTO Prestacion (EntityID, Code, Description) VALUES (@p1, 1, 'zz Radiografía'), (@p2, 2, 'aa Consulta'), (@p3, 3, NULL)", new { p1, p2, p3 });
            // The agenda carries p1 and p3 and covers only 2030.
            Agenda(sedeRole, prestaciones: new[] { p1, p3 }, desde: "2030-01-01", hasta: "2030-12-31");

            var all = (await Get("api/Prestaciones/GetAll", token)).Select(p => (string)p["EntityID"]).ToList();
            Assert.True(all.IndexOf(p2) < all.IndexOf(p1));
            Assert.Equal(2, (int)(await Get($"api/Prestaciones/Get/{p2}", token))["Code"]);

            // Inside the agenda's dates only its practices come back, p3 before p1, with no token
            // needed.
            Assert.Equal(new[] { p3, p1 }, (await Get($"api/Prestaciones/GetFilterPrestaciones?sedeID={sedeRole}&FechaHora=2030-06-01T10:00:00", null)).Select(p => (string)p["EntityID"]));
            // In 2031 no agenda applies and the list falls back to the other practices. It
            // includes p1 but not p3, whose Description is NULL.
            var fallback = (await Get($"api/Prestaciones/GetFilterPrestaciones?sedeID={sedeRole}&FechaHora=2031-06-01T10:00:00", null)).Select(p => (string)p["EntityID"]).ToList();
            Assert.Contains(p1, fallback);
            Assert.DoesNotContain(p3, fallback);
            // Without any filter p3 is listed.
            Assert.Contains(p3, (await Get("api/Prestaciones/GetFilterPrestaciones", null)).Select(p => (string)p["EntityID"]));
        }

        [Fact]
        public async Task CoveragesAndPlansByIdExternalCodeAndSearch()
        {
            var (_, _, _, token) = await Company();
            string cob = Unique("cob"), cob2 = Unique("cob"), plan = Unique("plan"), plan2 = Unique("plan"), ws = Unique("ws"), name = Unique("Salud");
            // cob is current and carries CUIT, IDTipoFacturacion and a prescription limit. cob2
            // ended in 2022. Each plan names its coverage's entity id in Organizacion.
            int cobRole = api.CreateRole(600, $"<Cobertura><DENOMINACION>{name} Total</DENOMINACION><CUIT>30-1</CUIT><IDTipoFacturacion>2</IDTipoFacturacion><CantMaxMedicamentosReceta>3</CantMaxMedicamentosReceta></Cobertura>", entityId: cob);
            int cob2Role = api.CreateRole(600, $"<Cobertura><DENOMINACION>{name} Vieja</DENOMINACION></Cobertura>", dateTo: new DateTime(2022, 1, 1), entityId: cob2);
            int planRole = api.CreateRole(601, $"<Plan><PLAN>{name} 210</PLAN><Organizacion>{cob}</Organizacion></Plan>", entityId: plan);
            Relation(ws, 700, cob, 600, "SistemaExternoAgendable", "OS-1");
            Relation(ws, 700, plan, 601, "SistemaExternoAgendable", "PL-1");
            int plan2Role = api.CreateRole(601, $"<Plan><PLAN>Otro 310</PLAN><Organizacion>{cob2}</Organizacion></Plan>", entityId: plan2);
            // Both plans share the external code PL-1, so a lookup by code alone is ambiguous, and
            // GetByExternalID also takes the coverage.
            Relation(ws, 700, plan2, 601, "SistemaExternoAgendable", "PL-1");

            var cobertura = await Get($"api/Coberturas/Get/{cobRole}", token);
            Assert.Equal(($"{name} Total", "30-1", 3), ((string)cobertura["Description"], (string)cobertura["Cuit"], (int)cobertura["CantMaxMedicamentosReceta"]));
            // GetAll lists only current coverages, so cob2 is left out.
            var activas = Ids(await Get("api/Coberturas/GetAll", token));
            Assert.Contains(cobRole, activas);
            Assert.DoesNotContain(cob2Role, activas);
            Assert.Equal("OS-1", (string)await Get($"api/Coberturas/GetExternalID/{cobRole}?empresa={ws}", token));
            Assert.Equal(cobRole, (int)(await Get($"api/Coberturas/GetByExternalID?externalID=OS-1&empresa={ws}", token))["EntRoleID"]);
            // cob2 has no relation to ws, so its external code comes back null.
            Assert.Null((string)await Get($"api/Coberturas/GetExternalID/{cob2Role}?empresa={ws}", token));
            Assert.Contains(cobRole, (await Get("api/Coberturas/SearchByTipoFacturacion", null)).Select(i => (int)i));

            Assert.Equal(new[] { cobRole }, Ids(await Get($"api/Coberturas/Search?query={name}", null)));
            // The name search alone finds only the current coverage. A 2021 range also finds cob2,
            // which was still in force then.
            Assert.Equal(new[] { cobRole, cob2Role }, Ids(await Get($"api/Coberturas/Search?query={name}&dateFrom=2021-01-01&dateTo=2021-12-31", null)));
            // dateFrom after dateTo is refused with 400.
            await Refused(HttpStatusCode.BadRequest, "Las fechas son incorrectas.", HttpMethod.Get, $"api/Coberturas/Search?query={name}&dateFrom=2021-02-01&dateTo=2021-01-01", null);

            Assert.Equal($"{name} 210", (string)(await Get($"api/Planes/Get/{planRole}", token))["Description"]);
            Assert.Contains(planRole, Ids(await Get("api/Planes/GetAll", token)));
            Assert.Equal("PL-1", (string)await Get($"api/Planes/GetExternalID/{planRole}?empresa={ws}", token));
            // An entity with no such relation gives null rather than an error.
            Assert.Null((string)await Get($"api/Planes/GetExternalID/{planRole}?empresa=otra", token));
            Assert.Equal(planRole, (int)(await Get($"api/Planes/GetByExternalID?externalID=PL-1&cobertura={cobRole}&empresa={ws}", token))["EntRoleID"]);
            // The same code PL-1 resolves to plan2 when cob2 is named as the coverage.
            Assert.Equal(plan2Role, (int)(await Get($"api/Planes/GetByExternalID?externalID=PL-1&cobertura={cob2Role}&empresa={ws}", token))["EntRoleID"]);
            var planes = await Get($"api/Planes/Search?query={name}&incluyeInfoCobertura=true&coberturaId={cobRole}", null);
            // With incluyeInfoCobertura each plan embeds its coverage's description and CUIT.
            Assert.Equal(($"{name} Total", "30-1"), ((string)planes.Single()["Cobertura"]["Description"], (string)planes.Single()["Cobertura"]["Cuit"]));
            // plan2's name "Otro 310" does not contain the searched name, so filtering by cob2
            // leaves nothing.
            Assert.Empty(await Get($"api/Planes/Search?query={name}&coberturaId={cob2Role}", null));
        }
    }
}
