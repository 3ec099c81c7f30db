/*
 * Drives the break (Recesos) and booking-rule (Reglas) endpoints over HTTP as a logged-in Turnos
 * session, using Dapper only to seed a Motivo row straight into the database. Each test starts
 * with its own Login on the shared "api" fixture, builds agendas and appointments, then checks the
 * answers through the Json helper's "contenido", "estado", "mensaje", "success" and item fields.
 * The break test follows one break from overlap preview through insert on all agendas, read,
 * update, a refused insert and a double drop. The rule tests cover date validation, history, paged
 * search, withdrawal, matching rules to an appointment and the external-process flag.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Dapper;
using Newtonsoft.Json.Linq;
using Xunit;
using static PrestadoresAPI.Tests.Api;

namespace PrestadoresAPI.Tests
{
    /// <summary>Breaks and booking rules.</summary>
    [Collection("api")]
    public class RecesosReglasTests
    {
        /// <summary>
        /// Shared fixture injected by xUnit through the "api" collection; it supplies database
        /// connections and role creation.
        /// </summary>
        private readonly Api api;

        public RecesosReglasTests(Api api) { this.api = api; }

        [Fact]
        public async Task BreaksWarnOfTheAppointmentsTheyHitAndReachEveryAgendaOfTheAgendable()
        {
            var t = await new Turnos(api).Login();
            // Two agendas of the same agendable, 09:00-12:00 and 14:00-16:00; the second only
            // matters when the break is applied to all agendas.
            int agenda = await t.Agenda("09:00", "12:00"), otra = await t.Agenda("14:00", "16:00");
            // The 10:00 appointment lies inside the 09:30-11:00 break and the 11:30 one after it,
            // so only this one may be reported as hit.
            int cita = t.Cita(agenda, "10:00");
            t.Cita(agenda, "11:30");
            string motivo = Unique("V");
            // The motive gets a unique Id so repeated runs do not collide on the key.
            using (var db = api.Db()) db.Execute("INSERT INTO Motivo (Id, Descripcion, Tipo) VALUES (@motivo, 'Congreso', 'Receso')", new { motivo });
            // The break spans Dia to Dia+2; the hours bound it within each day.
            var receso = new { FechaDesde = Turnos.Dia, FechaHasta = Turnos.Dia.AddDays(2), HoraDesde = "09:30", HoraHasta = "11:00", Motivo = new { Id = motivo }, Observacion = "Viaje" };

            // Preview only: lists the agenda's appointments that the proposed break overlaps,
            // without saving anything.
            var citas = await t.Json(HttpMethod.Post, $"api/Recesos/GetCitasByAgendas?agendaID={agenda}", receso);
            Assert.Equal(new[] { cita }, citas["contenido"].Select(c => (int)c["ID"]));
            // aplicaTodas=true stores one break per agenda of the agendable, returned in agenda
            // order; the message counts the single hit appointment.
            var insertados = await t.Json(HttpMethod.Post, $"api/Recesos/Insert?agendaID={agenda}&aplicaTodas=true", receso);
            Assert.Equal(1, (int)insertados["estado"]);
            Assert.Contains("1 turno(s)", (string)insertados["mensaje"]);
            Assert.Equal(new[] { agenda, otra }, insertados["contenido"].Select(r => (int)r["AgendaID"]));

            // Single() shows that reading one agenda returns only its own break, not the copy
            // stored on the other agenda.
            var guardado = (await t.Json(HttpMethod.Get, $"api/Recesos/GetByAgenda?agendaID={agenda}")).Single();
            Assert.Equal(("Congreso", "Viaje", "09:30:00", t.Agendable), ((string)guardado["Motivo"]["Descripcion"], (string)guardado["Observacion"], (string)guardado["HoraDesde"], (int)guardado["IDProfesional"]));
            // A desde of Dia+3 is past the break's FechaHasta of Dia+2, so nothing is returned.
            Assert.Empty(await t.Json(HttpMethod.Get, $"api/Recesos/GetByAgenda?agendaID={agenda}&desde={Turnos.Dia.AddDays(3):yyyy-MM-dd}"));

            int id = (int)guardado["IDReceso"];
            // Update takes the whole break body plus IDReceso; only HoraHasta moves to 12:00, and
            // the read back gives the time with seconds.
            Assert.True((bool)(await t.Json(HttpMethod.Put, "api/Recesos/Update", JObject.FromObject(receso).With("IDReceso", id).With("HoraHasta", "12:00")))["success"]);
            Assert.Equal("12:00:00", (string)(await t.Json(HttpMethod.Get, $"api/Recesos/GetByAgenda?agendaID={agenda}")).Single()["HoraHasta"]);
            // HoraHasta 09:00 before HoraDesde 09:30 is refused through the message field, not an
            // HTTP error.
            var alReves = await t.Json(HttpMethod.Post, $"api/Recesos/Insert?agendaID={agenda}", JObject.FromObject(receso).With("HoraHasta", "09:00"));
            Assert.Contains("fechas son incorrectas", (string)alReves["mensaje"]);
            // The first drop succeeds; the second finds no break and says so.
            Assert.True((bool)(await t.Json(HttpMethod.Put, "api/Recesos/Drop?recesoID=" + id))["success"]);
            Assert.Contains("no existe", (string)(await t.Json(HttpMethod.Put, "api/Recesos/Drop?recesoID=" + id))["mensaje"]);
        }

        [Fact]
        public async Task RulesKeepTheirHistoryAreSearchedAndApplyToAppointmentsWithinTheirValidity()
        {
            var t = await new Turnos(api).Login();
            int cita = t.Cita(await t.Agenda(), "10:00");
            // Builds an EdadMaxima rule for the session's sede and specialty, valid from Dia+desde
            // to Dia+hasta; a null efector leaves it unbound to any efector.
            object Regla(string mensaje, int desde, int hasta, int? efector = null) => new
            {
                Schema = "EdadMaxima", Descripcion = "Pediatría", Mensaje = mensaje, Parametros = "<Edad>14</Edad>", SedeID = t.Sede, EspecialidadID = t.Especialidad,
                EfectorID = efector, FechaDesde = Turnos.Dia.AddDays(desde), FechaHasta = Turnos.Dia.AddDays(hasta),
            };
            // Refused returns the error text of a rejected request; here FechaDesde Dia+5 falls
            // after FechaHasta Dia+4, so nothing is saved.
            Assert.Contains("fechas son incorrectas", await t.Refused(HttpMethod.Post, "api/Reglas/Guardar", Regla("Al revés", 5, 4)));
            var vigente = await t.Json(HttpMethod.Post, "api/Reglas/Guardar", Regla("Sólo hasta 14 años", -10, 10));
            int id = (int)vigente["ID"];
            // Besides the current rule, one that ended yesterday and one bound to a newly created
            // efector, giving three saved rules for the sede.
            int vencida = (int)(await t.Json(HttpMethod.Post, "api/Reglas/Guardar", Regla("Vencida", -30, -1)))["ID"];
            int otroEfector = (int)(await t.Json(HttpMethod.Post, "api/Reglas/Guardar", Regla("Otro efector", -10, 10, api.CreateRole(200))))["ID"];

            // Saving again with the same ID and guardarHistorico=true keeps the prior version ("14
            // años") in history; the following save with false overwrites without adding history,
            // so history holds only that entry and the rule now reads "13 años".
            await t.Json(HttpMethod.Post, "api/Reglas/Guardar?guardarHistorico=true", JObject.FromObject(Regla("Sólo hasta 12 años", -10, 10)).With("ID", id));
            await t.Json(HttpMethod.Post, "api/Reglas/Guardar?guardarHistorico=false", JObject.FromObject(Regla("Sólo hasta 13 años", -10, 10)).With("ID", id));
            Assert.Equal("Sólo hasta 13 años", (string)(await t.Json(HttpMethod.Get, "api/Reglas/Get/" + id))["Mensaje"]);
            Assert.Equal(new[] { "Sólo hasta 14 años" }, (await t.Json(HttpMethod.Get, "api/Reglas/GetHistorico/" + id)).Select(r => (string)r["Mensaje"]));

            // Sorted by message descending, two per page: "Vencida" and "Sólo…" come before "Otro
            // efector", while Total still counts all three.
            var pagina = await t.Json(HttpMethod.Get, $"api/Reglas/Search?SedeID={t.Sede}&start=0&limit=2&sort=mensaje&dir=DESC");
            Assert.Equal(3, (int)pagina["Total"]);
            Assert.Equal(new[] { "Vencida", "Sólo hasta 13 años" }, pagina["Items"].Select(r => (string)r["Mensaje"]));
            // Of the three rules only the current one both runs on or after Dia and has "hasta" in
            // its message.
            var desdeDia = await t.Json(HttpMethod.Get, $"api/Reglas/Search?SedeID={t.Sede}&fechaDesde={Turnos.Dia:yyyy-MM-dd}&mensajeDescrip=hasta");
            Assert.Equal(new[] { id }, desdeDia["Items"].Select(r => (int)r["ID"]));

            // Borrar withdraws the rule: the default search drops to two, incluirInactivas counts
            // it again, and its history gets one entry still marked active.
            await t.Json(HttpMethod.Post, "api/Reglas/Borrar/" + otroEfector);
            Assert.Equal(2, (int)(await t.Json(HttpMethod.Get, $"api/Reglas/Search?SedeID={t.Sede}"))["Total"]);
            Assert.Equal(3, (int)(await t.Json(HttpMethod.Get, $"api/Reglas/Search?SedeID={t.Sede}&incluirInactivas=true"))["Total"]);
            Assert.True((bool)(await t.Json(HttpMethod.Get, "api/Reglas/GetHistorico/" + otroEfector)).Single()["Activa"]);

            // Only the current unbound rule applies to the appointment; the expired rule and the
            // one bound to another efector are left out.
            var reglasCita = await t.Json(HttpMethod.Get, "api/Reglas/GetReglasCita?CitaID=" + cita);
            Assert.Equal(new[] { id }, reglasCita["Reglas"].Select(r => (int)r["ID"]));
            // CitaID 0 matches no appointment.
            Assert.Contains("No se encontró la cita", await t.Refused(HttpMethod.Get, "api/Reglas/GetReglasCita?CitaID=0"));
            // An Activa of false sent in the body is kept on save.
            Assert.False((bool)(await t.Json(HttpMethod.Post, "api/Reglas/Guardar", JObject.FromObject(Regla("Inactiva", -10, 10)).With("Activa", false)))["Activa"]);
        }

        [Fact]
        public async Task AWithdrawnRuleKeepsItsExternalProcessFlag()
        {
            var t = await new Turnos(api).Login();
            // A minimal rule with only schema, sede and start date, saved with
            // procesoExterno=true.
            int id = (int)(await t.Json(HttpMethod.Post, "api/Reglas/Guardar?procesoExterno=true", new { Schema = "EdadMaxima", SedeID = t.Sede, FechaDesde = Turnos.Dia }))["ID"];
            await t.Json(HttpMethod.Post, "api/Reglas/Borrar/" + id);
            var borrada = await t.Json(HttpMethod.Get, "api/Reglas/Get/" + id);
            // After Borrar the rule reads inactive yet keeps its external-process flag.
            Assert.Equal((false, true), ((bool)borrada["Activa"], (bool)borrada["ProcesoExterno"]));
        }
    }
}
