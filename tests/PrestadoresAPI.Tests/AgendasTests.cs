/*
 * Builds booking fixtures and tests agendas, schemes and appointment reassignment through the API.
 * Turnos creates a site, an agendable and a specialty as roles. Its Login then makes an
 * administrator tied to a company that holds the site and keeps that user's token. Agenda, Json
 * and Refused all send this token, so Login has to run before them. Cita writes appointments
 * straight into the table on the test day Dia. The tests read results from API answers and from
 * the database, and JsonBody.With adds an ID to anonymous bodies for update calls.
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
    /// <summary>Sites, agendables, specialties, agendas and appointments that the booking tests build on.</summary>
    public class Turnos
    {
        private readonly Api api;
        /// <summary>
        /// EntRoleIDs of the roles made in the constructor.
        /// </summary>
        public readonly int Sede, Agendable, Especialidad;
        /// <summary>
        /// Null until Login runs, so requests made before it go without a bearer token.
        /// </summary>
        public string Token;

        /// <summary>A Monday two weeks ahead: the day the test schemes and appointments fall on.</summary>
        public static readonly DateTime Dia = Enumerable.Range(14, 7).Select(d => DateTime.Today.AddDays(d)).First(d => d.DayOfWeek == DayOfWeek.Monday);

        /// <summary>
        /// Passing sede lets a second Turnos share an existing site, while its agendable and
        /// specialty are always new.
        /// </summary>
        public Turnos(Api api, int? sede = null)
        {
            this.api = api;
            Sede = sede ?? api.CreateRole(994, "<Sede><Description>Sede Centro</Description></Sede>");
            Agendable = api.CreateRole(200);
            Especialidad = api.CreateRole(500);
        }

        /// <summary>Logs in a booking administrator, who works for the company given or else for a new one that holds the site.</summary>
        public async Task<Turnos> Login(string empresa = null)
        {
            string alias = Unique("turnos");
            // A role 998 user with an extra role 210 on the same entity.
            string entityId = api.CreateUser(alias, "clave123", 998, 210);
            using (var db = api.Db())
            {
                // With no company given, a new GUID is assigned to empresa inside the parameter
                // object, so the next statement reuses it. The site's EntityID is looked up from
                // its EntRoleID.
                if (empresa == null)
                    db.Execute("INSERT INTO EntityRelation (EntityID, RolID, EntityRelatedID, RolRelatedID, RelationType) SELECT @empresa, 995, EntityID, 994, 'InstanciaSede' FROM EntityRole WHERE EntRoleID = @Sede", new { empresa = empresa = Guid.NewGuid().ToString(), Sede });
                // Either way, the user is linked to the company through UsuarioPermisoEmpresa.
                db.Execute("INSERT INTO EntityRelation (EntityID, RolID, EntityRelatedID, RolRelatedID, RelationType) VALUES (@empresa, 995, @entityId, 998, 'UsuarioPermisoEmpresa')", new { empresa, entityId });
            }
            Token = await api.Token(alias, "clave123");
            return this;
        }

        /// <summary>
        /// DiaSemana counts Sunday as 1, so Monday (DayOfWeek 1) is sent as 2. Slots fall every 15
        /// minutes, and the scheme starts a week before Dia.
        /// </summary>
        public static object Esquema(int agenda, string desde, string hasta) =>
            new { IDAgenda = agenda, DiaSemana = (int)Dia.DayOfWeek + 1, HoraDesde = desde, HoraHasta = hasta, Frecuencia = 15, DateFrom = Dia.AddDays(-7) };

        /// <summary>Creates an agenda of the agendable at the site from a week before the test day, with one scheme on its weekday.</summary>
        public async Task<int> Agenda(string desde = "09:00", string hasta = "12:00", int? agendable = null, int? sede = null) =>
            (int)(await Json(HttpMethod.Post, "api/Agendas/Insert", new
            {
                Sede = new { EntRoleID = sede ?? Sede },
                DateFrom = Dia.AddDays(-7),
                Agendables = new[] { new { EntRoleID = agendable ?? Agendable } },
                Especialidades = new[] { new { EntRoleID = Especialidad } },
                Esquemas = new[] { Esquema(0, desde, hasta) },
            }))["ID"];

        /// <summary>
        /// The lowest scheme ID of the agenda, which is the one Agenda created while it is the
        /// agenda's only scheme.
        /// </summary>
        public int EsquemaDe(int agenda) { using (var db = api.Db()) return db.ExecuteScalar<int>("SELECT MIN(ID) FROM Esquema WHERE AgendaID = @agenda", new { agenda }); }

        /// <summary>Books an appointment straight in the table, at the given time of the test day (or another day).</summary>
        public int Cita(int agenda, string hora, string estado = "R", DateTime? fecha = null)
        {
            using (var db = api.Db())
                return db.ExecuteScalar<int>("INSERT INTO Cita (AgendaID, EsquemaID, Fecha, Hora, PacienteID, Estado) VALUES (@agenda, @esquema, @fecha, @hora, 1, @estado); SELECT CAST(SCOPE_IDENTITY() AS int)",
                    new { agenda, esquema = EsquemaDe(agenda), fecha = fecha ?? Dia, hora = TimeSpan.Parse(hora), estado });
        }

        /// <summary>
        /// Throws on any error status, so an expected refusal goes through Refused instead.
        /// </summary>
        public Task<JToken> Json(HttpMethod method, string path, object body = null) => api.Json(method, path, Token, body);

        /// <summary>
        /// Asserts a 400 and returns the raw body so that callers can look for the message.
        /// </summary>
        public async Task<string> Refused(HttpMethod method, string path, object body = null)
        {
            var response = await api.Send(method, path, Token, body);
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            return await response.Content.ReadAsStringAsync();
        }
    }

    /// <summary>Agendas and schemes.</summary>
    [Collection("api")]
    public class AgendasTests
    {
        private readonly Api api;

        public AgendasTests(Api api) { this.api = api; }

        [Fact]
        public async Task AgendaIsCreatedListedChangedClosedAndDeleted()
        {
            var t = await new Turnos(api).Login();
            int id = await t.Agenda();

            // Single asserts that the new agenda is the agendable's only one. datosCompletos
            // brings the site, specialties and schemes checked below.
            var agenda = (await t.Json(HttpMethod.Get, $"api/Agendas/GetByAgendable?agendable={t.Agendable}&datosCompletos=true")).Single();
            Assert.Equal(id, (int)agenda["ID"]);
            Assert.Equal("Sede Centro", (string)agenda["Sede"]["Description"]);
            Assert.Equal(t.Especialidad, (int)agenda["Especialidades"][0]["EntRoleID"]);
            Assert.Equal("09:00:00", (string)agenda["Esquemas"].Single()["HoraDesde"]);

            var participantes = await t.Json(HttpMethod.Get, $"api/Agendas/GetParticipantes?agendableID={t.Agendable}");
            Assert.Equal(new[] { t.Sede }, participantes["Sedes"].Select(s => (int)s["EntRoleID"]));
            Assert.Equal(new[] { t.Agendable }, participantes["Agendables"].Select(s => (int)s["EntRoleID"]));
            var especialidades = await t.Json(HttpMethod.Get, $"api/Agendas/GetEspecialidadesDisponiblesBySedeAgendable?SedeID={t.Sede}&AgendableID={t.Agendable}");
            Assert.Contains(t.Especialidad, especialidades.Select(e => (int)e["EntRoleID"]));

            // Update sends no Especialidades, and afterwards the agenda has none.
            await t.Json(HttpMethod.Put, "api/Agendas/Update", new { ID = id, Sede = new { EntRoleID = t.Sede }, DateFrom = Turnos.Dia.AddDays(-7), DateTo = Turnos.Dia.AddDays(60), Web = false, Agendables = new[] { new { EntRoleID = t.Agendable } } });
            // Closing sets DateTo on the agenda and on its scheme to FechaBaja.
            await t.Json(HttpMethod.Put, "api/Agendas/Close", new { AgendaID = id, FechaBaja = Turnos.Dia.AddDays(30) });
            agenda = (await t.Json(HttpMethod.Get, $"api/Agendas/GetByAgendable?agendable={t.Agendable}&datosCompletos=true")).Single();
            Assert.Equal(Turnos.Dia.AddDays(30), (DateTime)agenda["DateTo"]);
            Assert.False((bool)agenda["Web"]);
            Assert.Empty(agenda["Especialidades"]);
            Assert.Equal(Turnos.Dia.AddDays(30), (DateTime)agenda["Esquemas"].Single()["DateTo"]);

            await t.Json(HttpMethod.Delete, "api/Agendas/Delete/" + id);
            // Even with desde far in the past the list is empty, so the agenda is gone, not just
            // out of range.
            Assert.Empty(await t.Json(HttpMethod.Get, $"api/Agendas/GetByAgendable?agendable={t.Agendable}&desde=2000-01-01"));
        }

        [Fact]
        public async Task AvailableSpecialtiesAreThoseOfTheAgendablesAgendasAtTheSite()
        {
            var t = await new Turnos(api).Login();
            var otro = new Turnos(api, t.Sede);
            await t.Agenda();
            string Url(int agendable) => $"api/Agendas/GetEspecialidadesDisponiblesBySedeAgendable?SedeID={t.Sede}&AgendableID={agendable}";
            // With an agenda at the site, only that agenda's specialty is offered.
            Assert.Equal(new[] { t.Especialidad }, (await t.Json(HttpMethod.Get, Url(t.Agendable))).Select(e => (int)e["EntRoleID"]));
            Assert.Contains(otro.Especialidad, (await t.Json(HttpMethod.Get, Url(otro.Agendable))).Select(e => (int)e["EntRoleID"]));   // no agendas there: every specialty
        }

        [Fact]
        public async Task CompanyUsersSeeOnlyTheAgendasOfTheCompanySites()
        {
            var t = new Turnos(api);
            string empresa = Guid.NewGuid().ToString();
            using (var db = api.Db())
                db.Execute("INSERT INTO EntityRelation (EntityID, RolID, EntityRelatedID, RolRelatedID, RelationType) SELECT @empresa, 995, EntityID, 994, 'InstanciaSede' FROM EntityRole WHERE EntRoleID = @Sede", new { empresa, t.Sede });
            await t.Login(empresa);
            int propia = await t.Agenda();
            // A second agenda at a brand-new site outside the company, which neither listing below
            // may show.
            await t.Agenda("14:00", "16:00", sede: new Turnos(api).Sede);

            Assert.Equal(new[] { propia }, (await t.Json(HttpMethod.Get, $"api/Agendas/GetByAgendable?agendable={t.Agendable}")).Select(a => (int)a["ID"]));
            Assert.Equal(new[] { t.Sede }, (await t.Json(HttpMethod.Get, $"api/Agendas/GetParticipantes?agendableID={t.Agendable}"))["Sedes"].Select(s => (int)s["EntRoleID"]));
        }

        [Fact]
        public async Task UsersOfNoCompanySeeNoAgendas()
        {
            var t = await new Turnos(api).Login();
            await t.Agenda();
            // A user linked to no company.
            string token = await api.UserToken();
            Assert.Empty(await api.Json(HttpMethod.Get, $"api/Agendas/GetByAgendable?agendable={t.Agendable}", token));
            Assert.Empty((await api.Json(HttpMethod.Get, $"api/Agendas/GetParticipantes?agendableID={t.Agendable}", token))["Agendables"]);
        }

        [Fact]
        public async Task AgendaWithAppointmentsIsNotClosedBeforeThemNorDeletedAndBadAgendasAreRefused()
        {
            var t = await new Turnos(api).Login();
            int id = await t.Agenda();
            int cita = t.Cita(id, "10:00");

            // Closing before the day of a reserved appointment is refused, and the message counts
            // the appointments.
            Assert.Contains("1 turno(s)", await t.Refused(HttpMethod.Put, "api/Agendas/Close", new { AgendaID = id, FechaBaja = Turnos.Dia.AddDays(-1) }));
            // With the appointment's Estado set to S the same close passes. An agenda that has
            // appointments still cannot be deleted, only closed.
            using (var db = api.Db()) db.Execute("UPDATE Cita SET Estado = 'S' WHERE ID = @cita", new { cita });
            await t.Json(HttpMethod.Put, "api/Agendas/Close", new { AgendaID = id, FechaBaja = Turnos.Dia.AddDays(-1) });
            Assert.Contains("sólo cerrar", await t.Refused(HttpMethod.Delete, "api/Agendas/Delete/" + id));

            var sinAgendables = new { Sede = new { EntRoleID = t.Sede }, DateFrom = Turnos.Dia };
            // An insert with no agendables, one with DateTo before DateFrom, and one whose site
            // EntRoleID is really an agendable role are each refused with their own message.
            Assert.Contains("Faltan completar", await t.Refused(HttpMethod.Post, "api/Agendas/Insert", sinAgendables));
            var alReves = new { Sede = new { EntRoleID = t.Sede }, DateFrom = Turnos.Dia, DateTo = Turnos.Dia.AddDays(-1), Agendables = new[] { new { EntRoleID = t.Agendable } } };
            Assert.Contains("fechas son incorrectas", await t.Refused(HttpMethod.Post, "api/Agendas/Insert", alReves));
            var sedeQueNoEs = new { Sede = new { EntRoleID = t.Agendable }, DateFrom = Turnos.Dia, Agendables = new[] { new { EntRoleID = t.Agendable } } };
            Assert.Contains("parámetros son incorrectos", await t.Refused(HttpMethod.Post, "api/Agendas/Insert", sedeQueNoEs));
        }

        [Fact]
        public async Task SchemesOfAnAgendableDoNotOverlapAndKeepTheirAppointments()
        {
            var t = await new Turnos(api).Login();
            int primera = await t.Agenda("09:00", "12:00");
            int segunda = await t.Agenda("14:00", "16:00");

            // Same agendable and weekday as the first agenda's 09:00–12:00 scheme, so 11:30
            // overlaps even though this is another agenda. The refusal comes back with a success
            // status, success false and a mensaje, so Json does not throw.
            var superpuesto = await t.Json(HttpMethod.Post, "api/Esquemas/Insert", Turnos.Esquema(segunda, "11:30", "13:00"));
            Assert.False((bool?)superpuesto["success"] ?? false);
            Assert.Contains("se superpone", (string)superpuesto["mensaje"]);
            // Starting exactly at 12:00, where the other scheme ends, does not count as an
            // overlap.
            var insertado = await t.Json(HttpMethod.Post, "api/Esquemas/Insert", Turnos.Esquema(segunda, "12:00", "13:00"));
            int nuevo = (int)insertado["contenido"]["ID"];
            Assert.Equal("13:00:00", (string)(await t.Json(HttpMethod.Get, "api/Esquemas/Get/" + nuevo))["HoraHasta"]);
            // The agenda's own 14:00–16:00 scheme plus the new one.
            Assert.Equal(2, (await t.Json(HttpMethod.Get, $"api/Esquemas/GetByAgenda?agenda={segunda}&desde={Turnos.Dia:yyyy-MM-dd}")).Count());

            int esquema = t.EsquemaDe(primera);
            // A 09:00–11:00 scheme would leave this 11:45 appointment out, so the narrowing below
            // is refused.
            t.Cita(primera, "11:45");
            var achicado = await t.Json(HttpMethod.Put, "api/Esquemas/Update", Turnos.Esquema(primera, "09:00", "11:00").With("ID", esquema));
            Assert.Contains("quedarían fuera", (string)achicado["mensaje"]);
            // The scheme cannot be closed before the appointment's day, nor deleted without a date
            // while it has appointments.
            Assert.Contains("después de la fecha de baja", (string)(await t.Json(HttpMethod.Put, "api/Esquemas/Delete", new { EsquemaID = esquema, FechaBaja = Turnos.Dia.AddDays(-1) }))["mensaje"]);
            Assert.Contains("con una fecha", (string)(await t.Json(HttpMethod.Put, "api/Esquemas/Delete", new { EsquemaID = esquema }))["mensaje"]);
            // Widening to 08:00–12:00 keeps 11:45 inside and is accepted.
            Assert.True((bool)(await t.Json(HttpMethod.Put, "api/Esquemas/Update", Turnos.Esquema(primera, "08:00", "12:00").With("ID", esquema)))["success"]);
            // The scheme with no appointments is deleted without a FechaBaja.
            Assert.True((bool)(await t.Json(HttpMethod.Put, "api/Esquemas/Delete", new { EsquemaID = nuevo }))["success"]);
            var borrado = await t.Json(HttpMethod.Get, "api/Esquemas/Get/" + nuevo);
            // A deleted scheme comes back as an empty body or as a JSON null.
            Assert.True(borrado == null || borrado.Type == JTokenType.Null);
        }

        [Fact]
        public async Task ReassignMovesAllAppointmentsOrNoneUnlessForced()
        {
            var t = await new Turnos(api).Login();
            var destino = new Turnos(api, t.Sede);
            // The origin runs until 14:00, but the destination agendable only until 12:00.
            int origen = await t.Agenda("09:00", "14:00");
            int agendaDestino = await t.Agenda("09:00", "12:00", destino.Agendable);
            // 09:00 is free at the destination, 09:15 is taken there by the next line, and 13:00
            // falls outside the destination's hours.
            int libre = t.Cita(origen, "09:00"), ocupada = t.Cita(origen, "09:15"), tarde = t.Cita(origen, "13:00");
            t.Cita(agendaDestino, "09:15");
            string Url(bool forzar, string hasta = "") =>
                $"api/Esquemas/ReassignEsquema?agendaOrigenID={origen}&agendableOrigenID={t.Agendable}&agendableDestinoID={destino.Agendable}&fechaEsquemaStr={Turnos.Dia:yyyy-MM-dd}&forzar={forzar}&horaHasta={hasta}";

            // Without forzar nothing moves when any appointment cannot. The two that cannot are
            // listed with a reason, and the 13:00 one's reason says the destination does not
            // attend then.
            var todo = await t.Json(HttpMethod.Post, Url(false));
            Assert.Empty(todo["Reasignados"] ?? new JArray());
            Assert.Equal(new[] { ocupada, tarde }, todo["NoReasignados"].Select(n => (int)n["Cita"]["ID"]));
            Assert.Contains("no atiende", (string)todo["NoReasignados"][1]["Motivo"]);

            // Forced with horaHasta 12:00, the 13:00 appointment is left out and the two before it
            // move, with the clashing one flagged Sobreturno.
            var forzado = await t.Json(HttpMethod.Post, Url(true, "12:00"));
            Assert.Equal(new[] { libre, ocupada }, forzado["Reasignados"].Select(c => (int)c["ID"]));
            using (var db = api.Db())
            {
                // Read back in ID order, which is creation order: libre, ocupada, tarde.
                var citas = db.Query("SELECT ID, AgendaID, Sobreturno FROM Cita WHERE ID IN @ids ORDER BY ID", new { ids = new[] { libre, ocupada, tarde } }).ToList();
                Assert.Equal(new[] { agendaDestino, agendaDestino, origen }, citas.Select(c => (int)c.AgendaID));
                Assert.Equal(new[] { false, true, false }, citas.Select(c => (bool)c.Sobreturno));
            }
        }
    }

    internal static class JsonBody
    {
        /// <summary>The object as a JSON object with one more property.</summary>
        public static JObject With(this object body, string name, object value)
        {
            // A property of the same name already in the body is replaced.
            var json = JObject.FromObject(body);
            json[name] = JToken.FromObject(value);
            return json;
        }
    }
}
