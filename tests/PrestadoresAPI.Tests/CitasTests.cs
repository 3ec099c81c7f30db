/*
 * Drives the appointment and booking-desk endpoints end to end over HTTP through the shared API
 * fixture, and checks results both in the JSON replies and directly in the database through
 * Dapper. Each test logs in through the Turnos helper, creates an agenda and the roles it needs,
 * and books slots with Reservar. It then walks one flow, such as confirming, noting, transferring,
 * cancelling, overbooking or looking up. Slot and Paciente build the request bodies the endpoints
 * take, and Sql and Estado read single values back from tables. Tests in the same 'api' collection
 * do not run in parallel.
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
using Zenmevo.Webfeel.Application;

namespace PrestadoresAPI.Tests
{
    /// <summary>Appointments and booking desk views.</summary>
    [Collection("api")]
    public class CitasTests
    {
        /// <summary>
        /// Shared fixture injected through the 'api' collection; it supplies HTTP calls, tokens,
        /// role creation and database connections.
        /// </summary>
        private readonly Api api;
        /// <summary>
        /// Short aliases for the verbs passed to the fixture's Json, Send and Refused helpers.
        /// </summary>
        private static readonly HttpMethod Post = HttpMethod.Post, Put = HttpMethod.Put, Get = HttpMethod.Get;

        public CitasTests(Api api) { this.api = api; }

        /// <summary>
        /// Builds the booking body: a slot on the given agenda at hora, on Turnos.Dia shifted by
        /// whole weeks, so semanas = 2 targets the same weekday 14 days later.
        /// </summary>
        private static object Slot(int agenda, string hora, int semanas = 0) => new { Slot = new { Agenda = new { ID = agenda }, Fecha = Turnos.Dia.AddDays(7 * semanas), Hora = hora } };

        /// <summary>
        /// Builds the one-element Pacientes array that ConfirmarTurno takes: the patient role with
        /// a single coverage whose plan role is 0 and whose affiliate number defaults to "123".
        /// </summary>
        private static object Paciente(int paciente, int cobertura, string afiliado = "123") =>
            new[] { new { EntRoleID = paciente, Coberturas = new[] { new { Financiador = new { EntRoleID = cobertura }, Plan = new { EntRoleID = 0 }, NroAfiliado = afiliado } } } };

        /// <summary>
        /// Creates a user with a unique alias and logs it in, returning its token; Transferir,
        /// Sobreturno and TomarTurnoAcordado accept this token where they answer 401 to the Turnos
        /// login.
        /// </summary>
        private async Task<string> Efector()
        {
            string alias = Unique("efector");
            api.CreateUser(alias, "clave123", 998, 300);
            return await api.Token(alias, "clave123");
        }

        /// <summary>
        /// Opens a new connection for each call and returns the first column of the first row;
        /// Sql&lt;int&gt; is also used just to run INSERT and UPDATE statements, and their result
        /// is ignored.
        /// </summary>
        private T Sql<T>(string sql, object param = null) { using (var db = api.Db()) return db.ExecuteScalar<T>(sql, param); }

        /// <summary>
        /// Reads an appointment's state letter; it is null once the row is deleted, which the
        /// reservation deletion check relies on.
        /// </summary>
        private string Estado(int id) => Sql<string>("SELECT Estado FROM Cita WHERE ID = @id", new { id });

        /// <summary>
        /// Books a slot and returns the new appointment ID taken from contenido.ID in the reply.
        /// </summary>
        private static async Task<int> Reservar(Turnos t, int agenda, string hora, int semanas = 0) =>
            (int)(await t.Json(Post, "api/Citas/ReservarTurno", Slot(agenda, hora, semanas)))["contenido"]["ID"];

        /// <summary>
        /// Takes one appointment through booking, a refused duplicate, confirmation, notes, a
        /// change of practices, transfer, single and bulk cancellation, and finally the reservation
        /// state changes and its deletion.
        /// </summary>
        [Fact]
        public async Task AppointmentIsReservedConfirmedNotedTransferredAndCancelled()
        {
            var t = await new Turnos(api).Login();
            int agenda = await t.Agenda(), paciente = api.CreateRole(10, names: "Ana"), cobertura = api.CreateRole(600);
            string practica = Guid.NewGuid().ToString(), motivo = Unique("M");
            // Seeds a practice keyed by a GUID and a cancellation reason with a unique Id, so the
            // later practice and reason lookups find this test's rows.
            Sql<int>("INSERT INTO Prestacion (EntityID, Code, Description) VALUES (@practica, 7, 'Consulta'); INSERT INTO Motivo (Id, Descripcion, Tipo) VALUES (@motivo, 'Viaja', 'Cita')", new { practica, motivo });

            int id = await Reservar(t, agenda, "09:00:00");
            // Booking the same agenda, day and hour again is refused while the first appointment
            // holds it.
            Assert.Contains("El turno ya está dado.", await t.Refused(Post, "api/Citas/ReservarTurno", Slot(agenda, "09:00:00")));
            // A bare PacienteID without the Pacientes coverage data does not confirm; the reply's
            // mensaje says that coverage is required.
            Assert.Contains("cobertura del paciente es obligatoria", (string)(await t.Json(Post, "api/Citas/ConfirmarTurno", new { ID = id, PacienteID = paciente }))["mensaje"]);
            var prestaciones = new[] { new { Prestacion = new { EntityID = practica }, Cantidad = 2 } };
            // Confirming with patient, coverage and two units of the practice succeeds and writes
            // a LogTurnos row with method ASIGNAR TURNO and state OK.
            Assert.True((bool)(await t.Json(Post, "api/Citas/ConfirmarTurno", new { ID = id, Pacientes = Paciente(paciente, cobertura), Prestaciones = prestaciones }))["success"]);
            Assert.Equal("ASIGNAR TURNO", Sql<string>("SELECT Metodo FROM LogTurnos WHERE IdCita = @id AND Estado = 'OK'", new { id }));

            // UpdateObservacion appends instead of replacing: GetTurnoByCitaID later returns both
            // notes joined by Environment.NewLine, in call order.
            await t.Json(Post, $"api/Citas/UpdateObservacion?IDCita={id}&observacion=Llega tarde");
            await t.Json(Post, $"api/Citas/UpdateObservacion?IDCita={id}&observacion=Trae estudios");
            await t.Json(Post, $"api/Citas/InsertSeguimiento?IDCita={id}", new { Usuario = "ana", Mensaje = "Se la llamó" });
            // Sets the practice quantity to 1 in place of the 2 given at confirmation, so the
            // lookup must return exactly one line with Cantidad 1.
            await t.Json(Put, "api/Citas/UpdatePrestacion", new { IdCita = id, Prestaciones = new[] { new { Prestacion = new { EntityID = practica }, Cantidad = 1 } } });
            var practicas = (await t.Json(Get, "api/Citas/GetPrestacionesByCitaId?idCita=" + id))["Prestaciones"].Single();
            Assert.Equal(("Consulta", 1), ((string)practicas["Prestacion"]["Description"], (int)practicas["Cantidad"]));
            // The default practice is the one with the lowest Code, with ties broken by EntityID,
            // across every Prestacion row and not only the one seeded here.
            Assert.Equal(Sql<string>("SELECT TOP 1 EntityID FROM Prestacion ORDER BY Code, EntityID"), (string)(await t.Json(Get, "api/Turnero/GetDefaultPractice"))["EntityID"]);
            var cita = await t.Json(Get, "api/Turnero/GetTurnoByCitaID?citaID=" + id);
            // After confirmation the state is C, and the notes, the first patient's name and the
            // single follow-up message come back in the same reply.
            Assert.Equal(("C", "Llega tarde" + Environment.NewLine + "Trae estudios", "Ana", "Se la llamó"),
                ((string)cita["Estado"], (string)cita["Observacion"], (string)cita["Pacientes"][0]["Names"], (string)cita["Mensajeria"].Single()["Mensaje"]));
            // UpdateObservaciones overwrites the whole observation text, unlike the appending
            // calls above.
            await t.Json(Post, $"api/Citas/UpdateObservaciones?IDCita={id}", new { Observaciones = "Otra" });
            Assert.Equal("Otra", Sql<string>("SELECT Observacion FROM Cita WHERE ID = @id", new { id }));

            // Queues the appointment as EnCola in reception, so that the transfer can be seen to
            // close that queue entry.
            Sql<int>("INSERT INTO RecepcionCola (IdSede, IdCita, Numero, Estado, FechaGenerado, FechaEstado) VALUES (@Sede, @id, 1, 'EnCola', GETDATE(), GETDATE())", new { t.Sede, id });
            var transferir = new { idCitaVieja = id, cita = Slot(agenda, "10:00:00"), observacion = "Pide otro horario" };
            // The Turnos login token gets 401 on Transferir; the token from Efector is accepted.
            Assert.Equal(HttpStatusCode.Unauthorized, (await api.Send(Post, "api/Citas/Transferir", t.Token, transferir)).StatusCode);
            int nueva = (int)(await api.Json(Post, "api/Citas/Transferir", await Efector(), transferir))["contenido"]["ID"];
            // After the transfer the old appointment is M and its queue entry is AtendidoOK, while
            // the new one is C for the same patient without a second ConfirmarTurno.
            Assert.Equal(("M", "AtendidoOK", "C", paciente), (Estado(id), Sql<string>("SELECT Estado FROM RecepcionCola WHERE IdCita = @id", new { id }), Estado(nueva), Sql<int>("SELECT PacienteID FROM Cita WHERE ID = @nueva", new { nueva })));
            // The new appointment's DWCitas row stores the coverage's EntityID as IDClient, not
            // its EntRoleID.
            Assert.Equal(Sql<string>("SELECT EntityID FROM EntityRole WHERE EntRoleID = @cobertura", new { cobertura }), Sql<string>("SELECT IDClient FROM DWCitas WHERE IDCita = @nueva", new { nueva }));

            Assert.Contains(motivo, (await t.Json(Get, "api/Motivos/GetMotivosCita")).Select(m => (string)m["Id"]));
            // The first cancellation succeeds, the second on the same appointment returns no
            // success field, and the 10:00 slot can be booked again.
            Assert.True((bool)(await t.Json(Put, $"api/Citas/Cancelar?IdCita={nueva}&motivo={motivo}&observacion=Viaja"))["success"]);
            Assert.Null((await t.Json(Put, $"api/Citas/Cancelar?IdCita={nueva}&motivo={motivo}"))["success"]);
            await Reservar(t, agenda, "10:00:00");

            int otra = await Reservar(t, agenda, "11:00:00");
            // Bulk cancellation gets one active appointment and one already cancelled; cantidad 1
            // shows that only the active one counts, and its state becomes S.
            var masivo = await t.Json(Put, $"api/Citas/CancelarMasivo?motivo={motivo}", new[] { new { ID = otra }, new { ID = nueva } });
            Assert.Equal((1, 1, "S"), ((int)masivo["cantidad"], (int)masivo["estado"], Estado(otra)));
            int reserva = await Reservar(t, agenda, "11:15:00");
            // State A is accepted, but deletion is refused until NuevoEstado sets R, and an
            // unknown letter such as Z is rejected.
            await t.Json(Put, $"api/Citas/NuevoEstado?IdCita={reserva}&estado=A");
            Assert.Contains("estado no es válido", await t.Refused(Put, $"api/Citas/NuevoEstado?IdCita={reserva}&estado=Z"));
            Assert.Contains("no es una reserva", await t.Refused(HttpMethod.Delete, "api/Citas/EliminarReserva?IdCita=" + reserva));
            await t.Json(Put, $"api/Citas/NuevoEstado?IdCita={reserva}&estado=R");
            await t.Json(HttpMethod.Delete, "api/Citas/EliminarReserva?IdCita=" + reserva);
            Assert.Null(Estado(reserva));
        }

        /// <summary>
        /// Overbooking a taken slot is refused to the Turnos login with 401 and allowed with the
        /// Efector token, which can also take the agreed-turn slot; the daily view then shows the
        /// overbooking next to the regular booking.
        /// </summary>
        [Fact]
        public async Task OverbookingAndAgreedTurnsNeedTheEfectorRole()
        {
            var t = await new Turnos(api).Login();
            int agenda = await t.Agenda("09:00", "12:00"), paciente = api.CreateRole(10);
            // Adds a second schema from 14:00 to 15:00 flagged TurnoAcordado, whose slots
            // ReservarTurno refuses as not being a regular turn.
            await t.Json(Post, "api/Esquemas/Insert", JObject.FromObject(Turnos.Esquema(agenda, "14:00", "15:00")).With("TurnoAcordado", true));
            await Reservar(t, agenda, "09:00:00");
            var sobreturno = JObject.FromObject(Slot(agenda, "09:00:00")).With("Sobreturno", true).With("PacienteID", paciente);
            Assert.Equal(HttpStatusCode.Unauthorized, (await api.Send(Post, "api/Citas/Sobreturno", t.Token, sobreturno)).StatusCode);
            string efector = await Efector();
            Assert.True((bool)(await api.Json(Post, "api/Citas/Sobreturno", efector, sobreturno))["contenido"]["Sobreturno"]);
            // An overbooking at 13:00 falls outside the agenda's 09:00–12:00 hours, and the reply
            // text says so.
            var fuera = await api.Send(Post, "api/Citas/Sobreturno", efector, JObject.FromObject(Slot(agenda, "13:00:00")).With("Sobreturno", true).With("PacienteID", paciente));
            Assert.Contains("El horario no es de la agenda.", await fuera.Content.ReadAsStringAsync());

            Assert.Contains("no es un turno", await t.Refused(Post, "api/Citas/ReservarTurno", Slot(agenda, "14:00:00")));
            // TomarTurnoAcordado books the 14:00 agreed slot for the patient passed in PacienteID.
            var acordado = await api.Json(Post, "api/Citas/TomarTurnoAcordado", efector, JObject.FromObject(Slot(agenda, "14:00:00")).With("TurnoAcordado", true).With("PacienteID", paciente));
            Assert.Equal(paciente, (int)acordado["contenido"]["PacienteID"]);
            var dia = (await t.Json(Get, $"api/Turnero/AgendaDiaria?agenda={agenda}&fecha={Turnos.Dia:yyyy-MM-dd}"))["Slots"];
            // 17 slots in all: 09:00–12:00 in 15-minute steps gives 12 and the 14:00–15:00 schema
            // gives 4, plus the overbooking as a second 09:00 entry.
            Assert.Equal((17, 2), (dia.Count(), dia.Count(s => (string)s["Hora"] == "09:00:00")));
        }

        /// <summary>
        /// A blocking rule refuses bookings on its day unless an exception code is given, a warning
        /// rule books with its message, and a holiday marks its day's slots as taken; the
        /// next-available and express searches skip all of these.
        /// </summary>
        [Fact]
        public async Task RulesBlockOrWarnHolidaysBlockFreeSlotsAndNextAvailableSkipsThem()
        {
            var t = await new Turnos(api).Login();
            int agenda = await t.Agenda("09:00", "10:00");
            // A rule for the login's site that covers exactly one day, Turnos.Dia plus whole
            // weeks; bloqueante chooses between blocking and warning.
            object Regla(string mensaje, bool bloqueante, int semanas) => new { Schema = "Test", Mensaje = mensaje, SedeID = t.Sede, Bloqueante = bloqueante, FechaDesde = Turnos.Dia.AddDays(7 * semanas), FechaHasta = Turnos.Dia.AddDays(7 * semanas) };
            await t.Json(Post, "api/Reglas/Guardar", Regla("No atiende ese día", true, 0));
            string proximo = $"api/Turnero/GetProximoDisponible?Desde={Turnos.Dia:yyyy-MM-dd}&idAgendable={t.Agendable}";

            Assert.Contains("No atiende ese día", await t.Refused(Post, "api/Citas/ReservarTurno", Slot(agenda, "09:00:00")));
            // While the rule blocks Turnos.Dia the next free slot is a week later;
            // ForzarReglas=true ignores the rule and returns Turnos.Dia itself.
            Assert.Equal(Turnos.Dia.AddDays(7), (DateTime)(await t.Json(Get, proximo))["Slots"].Single()["Fecha"]);
            Assert.Equal(Turnos.Dia, (DateTime)(await t.Json(Get, proximo + "&ForzarReglas=true"))["Slots"].Single()["Fecha"]);
            // With codigoExcepcion the booking goes through with estado 1 and the rule's message,
            // and it becomes the site's only appointment in GetCitasFueraRango.
            var conExcepcion = await t.Json(Post, "api/Citas/ReservarTurno?codigoExcepcion=AUT-1", Slot(agenda, "09:00:00"));
            Assert.Equal((1, "No atiende ese día"), ((int)conExcepcion["estado"], (string)conExcepcion["mensaje"]));
            Assert.Equal((int)conExcepcion["contenido"]["ID"], (int)(await t.Json(Get, $"api/Turnero/GetCitasFueraRango?sedeID={t.Sede}")).Single()["ID"]);

            await t.Json(Post, "api/Reglas/Guardar", Regla("Pedir estudios", false, 1));
            // The warning rule a week later still books 09:00 but replies estado 1 with the
            // warning, so that day's next free slot is 09:15.
            var aviso = await t.Json(Post, "api/Citas/ReservarTurno", Slot(agenda, "09:00:00", 1));
            Assert.Equal((1, "Pedir estudios"), ((int)aviso["estado"], (string)aviso["mensaje"]));
            var libre = (await t.Json(Get, proximo))["Slots"].Single();
            Assert.Equal((Turnos.Dia.AddDays(7), "09:15:00"), ((DateTime)libre["Fecha"], (string)libre["Hora"]));

            using (var db = api.Db()) db.Execute("INSERT INTO Feriado (Fecha, Descripcion, IDSede) VALUES (@dia, 'Día del Test', @Sede)", new { dia = Turnos.Dia.AddDays(14), t.Sede });
            var feriado = await t.Json(Get, $"api/Turnero/AgendaDiaria?agenda={agenda}&fecha={Turnos.Dia.AddDays(14):yyyy-MM-dd}&incluirFeriado=true");
            Assert.Equal("Día del Test", (string)feriado["Feriados"].Single()["Descripcion"]);
            // The 09:00–10:00 agenda has four slots, and each comes back with state O and the
            // holiday description as its observation; booking one is refused as taken.
            Assert.Equal(Enumerable.Repeat(("O", "Día del Test"), 4), feriado["Slots"].Select(s => ((string)s["Estado"], (string)s["Observacion"])));
            Assert.Contains("ya está dado", await t.Refused(Post, "api/Citas/ReservarTurno", Slot(agenda, "09:30:00", 2)));
            var expreso = await t.Json(Get, $"api/Turnero/GetExpreso?Desde={Turnos.Dia:yyyy-MM-dd}&Hasta={Turnos.Dia.AddDays(21):yyyy-MM-dd}&idAgendable={t.Agendable}");
            // Over three weeks: 3 free slots a week on, where 09:00 is taken, and 4 three weeks
            // on; the blocked Turnos.Dia and the holiday day give no group.
            Assert.Equal(new[] { 3, 4 }, expreso["Slots"].GroupBy(s => (DateTime)s["Fecha"]).Select(g => g.Count()));
        }

        /// <summary>
        /// Books two appointments for one patient and moves one to yesterday, then checks the
        /// desk's counts, lists and search, the site history, the public check without login, the
        /// next-week view and the print log.
        /// </summary>
        [Fact]
        public async Task BookingDeskFindsThePatientsAppointmentsAndChecksOneWithoutLogin()
        {
            var t = await new Turnos(api).Login();
            int agenda = await t.Agenda(), paciente = api.CreateRole(10), cobertura = api.CreateRole(600);
            int pasada = await Reservar(t, agenda, "09:00:00"), futura = await Reservar(t, agenda, "09:15:00");
            foreach (int id in new[] { pasada, futura })
                await t.Json(Post, "api/Citas/ConfirmarTurno", new { ID = id, Pacientes = Paciente(paciente, cobertura, "A-" + id) });
            // Moving pasada to yesterday makes it history: the count without incluirHistorialCitas
            // is 1, and with it 2.
            Sql<int>("UPDATE Cita SET Fecha = @ayer WHERE ID = @pasada", new { ayer = DateTime.Today.AddDays(-1), pasada });

            string cantidad = "api/Turnero/GetCantidadTurnosPorPaciente?pacienteId=" + paciente;
            Assert.Equal((1, 2), ((int)await t.Json(Get, cantidad), (int)await t.Json(Get, cantidad + "&incluirHistorialCitas=true")));
            var turnos = await t.Json(Get, $"api/Turnero/GetTurnosPorPaciente?pacienteId={paciente}&incluirHistorialCitas=true");
            // GetTurnosPorPaciente lists newest first, while SearchCitas below lists oldest first.
            Assert.Equal(new[] { futura, pasada }, turnos.Select(c => (int)c["ID"]));
            var deLaCita = turnos[0]["Pacientes"][0]["Coberturas"][0];
            // The coverage comes from each appointment's own confirmation, so the first entry
            // carries the affiliate number A-<futura>.
            Assert.Equal((cobertura, "A-" + futura), ((int)deLaCita["FinanciadorID"], (string)deLaCita["NroAfiliado"]));
            Assert.Equal(new[] { pasada }, (await t.Json(Get, $"api/Turnero/GetCitasPrevias?IdPaciente={paciente}&Sede={t.Sede}")).Select(c => (int)c["ID"]));
            Assert.Equal(new[] { pasada, futura }, (await t.Json(Get, "api/Turnero/SearchCitas?pacienteID=" + paciente)).Select(c => (int)c["ID"]));
            Assert.Contains("parámetros son incorrectos", await t.Refused(Get, "api/Turnero/SearchCitas"));
            var sede = (await t.Json(Get, "api/Turnero/GetSedesHistoricasPaciente?IdPaciente=" + paciente)).Single();
            Assert.Equal((t.Sede, "Sede Centro"), ((int)sede["EntRoleID"], (string)sede["Description"]));

            // The public check key joins appointment, patient, agendable and the appointment time
            // in Unix milliseconds; futura is at 09:15, which is 9*60+15 minutes after Turnos.Dia.
            long epoch = new DateTimeOffset(Turnos.Dia.AddMinutes(9 * 60 + 15)).ToUnixTimeMilliseconds();
            var publica = await api.Get($"api/Turnero/GetCheckTurno?parametros={futura}|{paciente}|{t.Agendable}|{epoch}", null);
            Assert.Equal(futura, (int)JObject.Parse(await publica.Content.ReadAsStringAsync())["ID"]);
            // A time off by 60000 ms, one minute, fails the check with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await api.Get($"api/Turnero/GetCheckTurno?parametros={futura}|{paciente}|{t.Agendable}|{epoch + 60000}", null)).StatusCode);

            // direccion=siguiente jumps to the next day with slots, one week after Turnos.Dia.
            var siguiente = await t.Json(Get, $"api/Turnero/AgendaDiaria?agenda={agenda}&fecha={Turnos.Dia:yyyy-MM-dd}&direccion=siguiente");
            Assert.Equal(Turnos.Dia.AddDays(7), (DateTime)siguiente["Slots"][0]["Fecha"]);
            await t.Json(Post, "api/TurnosLog/Insert", new { IdCita = futura, Metodo = "IMPRIMIR", Mensaje = "Comprobante" });
            Assert.Equal("Comprobante", Sql<string>("SELECT Mensaje FROM LogTurnos WHERE IdCita = @futura AND Metodo = 'IMPRIMIR'", new { futura }));
        }

        /// <summary>
        /// Turns on the pre-confirmation eligibility and connectivity checks and shows that
        /// confirmation still succeeds, returning warnings for a coverage without an agreement, one
        /// without a VAT condition and one without a provider for the appointment.
        /// </summary>
        [Fact]
        public async Task ConfirmingWarnsOfEligibilityAndConnectivityWhenAskedTo()
        {
            var t = await new Turnos(api).Login();
            string entidad = Sql<string>("SELECT EntityID FROM EntityRole WHERE EntRoleID = @Agendable", new { t.Agendable });
            int cobertura = api.CreateRole(600, "<Cobertura><IDCondicionIVA>1</IDCondicionIVA></Cobertura>"), sinIva = api.CreateRole(600), prestador = api.CreateRole(610), agenda = await t.Agenda();
            // Gives the agendable's entity one more role and relates the new provider to both
            // coverages and the site; the CASE makes coverage links PrestadorCobertura and the
            // site link PrestadorEfector.
            Sql<int>(@"INSERT INTO EntityRole (EntityID, RoleID) VALUES (@entidad, 403);
INSERT INTO EntityRelation (EntityID, RolID, EntityRelatedID, RolRelatedID, RelationType) SELECT p.EntityID, 610, r.EntityID, r.RoleID, CASE r.RoleID WHEN 600 THEN 'PrestadorCobertura' ELSE 'PrestadorEfector' END
 FROM EntityRole p, EntityRole r WHERE p.EntRoleID = @prestador AND r.EntRoleID IN (@cobertura, @sinIva, @Sede)", new { entidad, cobertura, sinIva, prestador, t.Sede });
            int id = await Reservar(t, agenda, "09:00:00");
            var cita = new
            {
                ID = id, Slot = new { Agenda = new { ID = agenda, Sede = new { EntRoleID = t.Sede }, Agendables = new[] { new { EntRoleID = t.Agendable, EntityID = entidad } } } },
                Pacientes = Paciente(api.CreateRole(10), cobertura), Prestaciones = new[] { new { Prestacion = new { EntityID = "x" } } },
            };
            // These settings are process-wide, so the finally block resets both flags to keep
            // later tests from confirming with the checks on.
            var settings = AppConfig.Instance.WebfeelSettings;
            settings.CheckElegibilityPreConfirmarTurno = settings.CheckConnectivityPreConfirmarTurno = true;
            try
            {
                var res = await t.Json(Post, "api/Citas/ConfirmarTurno", cita);
                Assert.True((bool)res["success"]);
                // Both warnings come back in mensajes in this order while success stays true.
                Assert.Equal(new[] { "Estado de elegibilidad : Cobertura sin convenio con HLServer", "Cobertura sin Conectividad" }, res["mensajes"].Select(m => (string)m));
                // sinIva has no VAT condition in its XML; the new coverage has one but no provider
                // relation, so each case gets its own eligibility warning next to the connectivity
                // one.
                foreach (var (otra, hora, aviso) in new[] { (sinIva, "09:15:00", "Cobertura sin condición de IVA"), (api.CreateRole(600, "<Cobertura><IDCondicionIVA>1</IDCondicionIVA></Cobertura>"), "09:30:00", "Cobertura sin prestador para la cita") })
                {
                    var avisos = await t.Json(Post, "api/Citas/ConfirmarTurno", new { ID = await Reservar(t, agenda, hora), cita.Slot, Pacientes = Paciente(api.CreateRole(10), otra), cita.Prestaciones });
                    Assert.Equal(new[] { "Estado de elegibilidad : " + aviso, "Cobertura sin Conectividad" }, avisos["mensajes"].Select(m => (string)m));
                }
            }
            finally { settings.CheckElegibilityPreConfirmarTurno = settings.CheckConnectivityPreConfirmarTurno = false; }
            // The provider found for the first confirmation is stored as ProviderID in DWCitas.
            Assert.Equal(prestador, Sql<int>("SELECT ProviderID FROM DWCitas WHERE IDCita = @id", new { id }));
        }
    }
}
