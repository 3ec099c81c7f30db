/*
 * Integration tests for the staff reception queue, the kiosk, appointments, attachments, the
 * patient side (MiRecepcion), video consultation and attestation. The constructor builds a private
 * site for each test: a site role, a reception, a desk pointing at that reception, a room with no
 * reception and an agenda. Rows the API needs are inserted straight with Dapper through Scalar,
 * and endpoints are then called with either a staff token from api.UserToken or a patient token
 * from Paciente. Refused asserts a 400 and returns the body, so tests can check the error message.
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
    /// <summary>Reception queue, appointment attachments, patient portal, video consultation, attestation.</summary>
    [Collection("api")]
    public class RecepcionTests
    {
        /// <summary>
        /// The Recepcion prefix is called with staff tokens and the MiRecepcion prefix with patient
        /// tokens; 329 shows a staff token refused on the patient side.
        /// </summary>
        private const string Recepcion = "api/Recepcion/", MiRecepcion = "api/MiRecepcion/";
        private readonly Api api;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own site, spaces and
        /// agenda.
        /// </summary>
        private int sede, recepcion, puesto, consultorio, agenda;

        public RecepcionTests(Api api)
        {
            this.api = api;
            // The returned role ID is the site ID used in every query string and body below.
            sede = api.CreateRole(994, "<Sede><Description>Sede Norte</Description></Sede>");
            // Inserts a physical space of the site, using tipo as both Tipo and Codigo, and
            // returns its new ID through OUTPUT INSERTED.ID. rec is null for spaces outside a
            // reception.
            int Espacio(string tipo, int? rec) => Scalar<int>("INSERT INTO EspacioFisico (IDSede, Tipo, Codigo, IDRecepcion) OUTPUT INSERTED.ID VALUES (@sede, @tipo, @tipo, @rec)", new { sede, tipo, rec });
            recepcion = Espacio("Recepcion", null);
            // The desk points at the reception; TheSiteRoomsTellTheReceptionOfEachDesk reads this
            // link back.
            puesto = Espacio("Puesto", recepcion);
            // The room has no reception; it is where doctors call patients, and Llamar refuses it
            // as a desk.
            consultorio = Espacio("Consultorio", null);
            // Every appointment of the test hangs off this agenda, so 294 can update all of them
            // by AgendaID.
            agenda = Scalar<int>("INSERT INTO Agenda (SedeID, DateFrom) OUTPUT INSERTED.ID VALUES (@sede, '2020-01-01')", new { sede });
        }

        /// <summary>
        /// Opens and disposes a connection per call and returns the first column of the first row.
        /// Statements that return no row still run, and callers ignore the result.
        /// </summary>
        private T Scalar<T>(string sql, object param) { using (var db = api.Db()) return db.ExecuteScalar<T>(sql, param); }

        /// <summary>A patient with a portal login; returns the patient's EntRoleID and token.</summary>
        private async Task<(int Id, string Token)> Paciente()
        {
            string alias = Unique("pac");
            // The new entity gets RoleID 999 and RoleID 10 rows; the RoleID 10 EntRoleID selected
            // next is the patient ID that appointments and queue items use.
            string entityId = api.CreateUser(alias, "clave123", 999, 10);
            return (Scalar<int>("SELECT EntRoleID FROM EntityRole WHERE EntityID = @entityId AND RoleID = 10", new { entityId }), await api.Token(alias, "clave123", "PacientesApp"));
        }

        /// <summary>An appointment of the patient at the site, minutes from now.</summary>
        private int Cita(int paciente, int minutos)
        {
            // Fecha and Hora are stored apart and seconds are dropped. For example, 10:15:42 plus
            // 20 minutes stores Hora 10:35:00 today, while 10:15 plus 23*60 moves Fecha to the
            // next day with Hora 09:15:00.
            var cuando = DateTime.Now.AddMinutes(minutos);
            return Scalar<int>("INSERT INTO Cita (AgendaID, Fecha, Hora, PacienteID) OUTPUT INSERTED.ID VALUES (@agenda, @fecha, @hora, @paciente)",
                    new { agenda, fecha = cuando.Date, hora = new TimeSpan(cuando.Hour, cuando.Minute, 0), paciente });
        }

        /// <summary>
        /// Takes a reception ticket on the patient side for this site and reception; test one shows
        /// successive tickets numbered 1, 2, 3.
        /// </summary>
        private Task<JToken> Ticket(string token) => Post(token, MiRecepcion + "NuevoTurnoRecepcion", new { SedeId = sede, RecepcionId = recepcion, Servicio = "Admisión", MotivoConsultaDescrip = "Control" });

        private Task<JToken> Post(string token, string path, object body = null) => api.Json(HttpMethod.Post, path, token, body);

        private Task<JToken> Get(string token, string path) => api.Json(HttpMethod.Get, path, token);

        /// <summary>
        /// Fails the test unless the call returns 400, then hands back the body text for message
        /// checks.
        /// </summary>
        private async Task<string> Refused(string token, string path, object body = null)
        {
            var response = await api.Send(HttpMethod.Post, path, token, body);
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// IDs of today's items still in EnCola, in the order the server returns them, which the
        /// tests treat as queue order.
        /// </summary>
        private async Task<int[]> EnCola(string token) =>
            (await Get(token, $"{Recepcion}GetColaItems?sedeID={sede}&estados=EnCola&recepcionID=-1&desde={DateTime.Today:yyyy-MM-dd}&hasta={DateTime.Today.AddDays(1):yyyy-MM-dd}"))
                .Select(i => (int)i["Id"]).ToArray();

        [Fact]
        public async Task TheQueueKeepsItsOrderCallsTheNextAndReturnsACalledNumberToItsPlace()
        {
            string staff = await api.UserToken();
            string token = (await Paciente()).Token;
            JToken uno = await Ticket(token), dos = await Ticket(token), tres = await Ticket(token);
            // Three tickets from one patient are numbered in the order they were issued.
            Assert.Equal(new[] { 1, 2, 3 }, new[] { uno, dos, tres }.Select(t => (int)t["Numero"]));
            int a = (int)uno["Id"], b = (int)dos["Id"], c = (int)tres["Id"];
            Assert.Equal(new[] { a, b, c }, await EnCola(staff));

            await Post(staff, Recepcion + "Llamar", new { IDColaItem = a, IDPuesto = puesto });
            // A called item leaves the waiting list, and the rest keep their order.
            Assert.Equal(new[] { b, c }, await EnCola(staff));
            // An item that was already called cannot be called again.
            Assert.Contains("no puede pasar a Llamado", await Refused(staff, Recepcion + "Llamar", new { IDColaItem = a, IDPuesto = puesto }));
            // The room is refused as a desk for calling.
            Assert.Contains("puesto no es de la sede", await Refused(staff, Recepcion + "Llamar", new { IDColaItem = b, IDPuesto = consultorio }));

            Assert.Equal("EnAtencion", (string)(await Post(staff, Recepcion + "Atender?IDColaItem=" + a))["Estado"]);
            var devuelto = await Post(staff, Recepcion + "DevolverALaCola?IDColaItem=" + a);
            // Returning the item to the queue clears its desk.
            Assert.Equal(("EnCola", null), ((string)devuelto["Estado"], (int?)devuelto["IdPuesto"]));
            // The returned item is back in its first place, ahead of b and c, not at the end.
            Assert.Equal(new[] { a, b, c }, await EnCola(staff));
            // b was never called, so it cannot be returned to the queue.
            Assert.Contains("no puede pasar a EnCola", await Refused(staff, Recepcion + "DevolverALaCola?IDColaItem=" + b));
        }

        [Fact]
        public async Task TheKioskGivesDeskTicketsByDocumentAndWalkInTicketsForARoom()
        {
            string staff = await api.UserToken(), dni = Dni();
            int paciente = api.CreateRole(10, $"<Paciente><TipoDocumento>DNI</TipoDocumento><NumeroDocumento>{dni}</NumeroDocumento></Paciente>", "Luis");
            // The kiosk finds the patient created with this DNI and issues the first number of the
            // site for a reception desk.
            var ticket = await Post(staff, $"api/Turnero/DirigirseRecepcion?IdSede={sede}&Servicio=Caja&idRecepcion={recepcion}&TipoDoc=DNI&NroDoc={dni}");
            Assert.Equal(("C", 1, paciente, recepcion), ((string)ticket["Letra"], (int)ticket["Numero"], (int)ticket["IdPaciente"], (int)ticket["IdRecepcion"]));
            var walkIn = await Post(staff, $"api/Turnero/PedirTurno?IdSede={sede}&Servicio=Guardia&IdEspacioFisico={consultorio}&codEspacioFisico=Consultorio");
            // The walk-in ticket for the room carries number 2, after the kiosk's 1, and has no
            // patient.
            Assert.Equal((2, consultorio, null), ((int)walkIn["Numero"], (int)walkIn["IdEspacioFisico"], (int?)walkIn["IdPaciente"]));
            // consultorio + 100 is an ID outside this site's spaces, so the ticket is refused.
            Assert.Contains("no es de la sede", await Refused(staff, $"api/Turnero/PedirTurno?IdSede={sede}&Servicio=Guardia&IdEspacioFisico={consultorio + 100}"));
        }

        [Fact]
        public async Task TheDeskConfirmsAnAppointmentAndTheDoctorCallsAndReceivesThePatient()
        {
            string staff = await api.UserToken();
            var (paciente, token) = await Paciente();
            int cita = Cita(paciente, 10);
            var recepciones = await Get(staff, $"{Recepcion}GetSedesRecepcionesPuestos?sedeID={sede}");
            // The site lists one reception with only the desk under it; the room does not appear.
            Assert.Equal(new[] { puesto }, recepciones.Single()["Puestos"].Select(p => (int)p["ID"]));

            // A patient check-in creates a queue item linked to the appointment and waiting in
            // EnCola.
            var item = await Post(token, $"{MiRecepcion}DoCheckIn?IdCita={cita}&traeEstudios=true");
            int id = (int)item["Id"];
            Assert.Equal(("T", "EnCola", cita), ((string)item["Letra"], (string)item["Estado"], (int)item["IdCita"]));
            // Being called and then confirmed at the desk moves the appointment into the waiting
            // list and the active list with state C.
            await Post(staff, Recepcion + "Llamar", new { IDColaItem = id, IDPuesto = puesto });
            await Post(staff, Recepcion + "ConfirmarCita", new { Id = id });
            var enEspera = (await Get(staff, Recepcion + "GetCitasEnEsperaHoy")).Single(c => (int)c["ID"] == cita);
            Assert.Equal(paciente, (int)enEspera["Pacientes"][0]["EntRoleID"]);
            Assert.Contains(cita, (await Get(staff, $"{Recepcion}GetCitasActivasHoy?idSede={sede}&estado=C")).Select(c => (int)c["ID"]));

            // The desk part ends, and the doctor then calls the same item to the room.
            await Post(staff, Recepcion + "FinalizarItemCola", new { Id = id, IdPuesto = puesto });
            await Post(staff, Recepcion + "LlamarPorMedico", new { IDColaItem = id, IDPuesto = consultorio });
            // The caller screen is read without a token and shows the item with the room it was
            // called to.
            var llamador = await Get(null, $"{Recepcion}GetColaItemsLlamador?sedeID={sede}&recepcionID={recepcion}");
            Assert.Equal(new[] { (id, consultorio) }, llamador.Select(i => ((int)i["Id"], (int)i["IdPuesto"])));
            Assert.Equal("AtendidoPorMedico", (string)(await Post(staff, Recepcion + "RecibirPorMedico?IDColaItem=" + id))["Estado"]);

            var actual = await Get(staff, Recepcion + "GetRecepcionColaFromCita?IdCita=" + cita);
            Assert.Equal(("AtendidoPorMedico", "A"), ((string)actual["Estado"], (string)actual["Cita"]["Estado"]));
            // The history records every state the item passed through, in order.
            Assert.Equal(new[] { "EnCola", "Llamado", "AtendidoOK", "LlamadoPorMedico", "AtendidoPorMedico" },
                (await Get(staff, Recepcion + "GerRecepcionColaFromCitaHistorico?IdCita=" + cita)).Select(i => (string)i["Estado"]));
            Assert.Equal(new[] { id }, (await Get(staff, Recepcion + "GetColaPacienteHoy?idPaciente=" + paciente)).Select(i => (int)i["Id"]));
        }

        [Fact]
        public async Task TheDeskCancelsAnAppointmentSendsAPatientBackAndSetsTheAppointmentsCoverage()
        {
            string staff = await api.UserToken();
            var (paciente, token) = await Paciente();
            int cita = Cita(paciente, 5);
            int id = (int)(await Post(token, $"{MiRecepcion}DoCheckIn?IdCita={cita}"))["Id"];
            string motivo = Unique("R");
            // A reason row with a unique Id is inserted just for this cancellation.
            Scalar<int>("INSERT INTO Motivo (Id, Descripcion, Tipo) VALUES (@motivo, 'Llegó tarde', 'Cita')", new { motivo });
            await Post(staff, $"{Recepcion}CancelarCita?Comentario=Pidió otro día&IDMotivo={motivo}", new { Id = id });
            Scalar<int>("DELETE FROM Motivo WHERE Id = @motivo", new { motivo }); // other tests list the appointment reasons
            using (var db = api.Db())
                Assert.Equal(("S", "Pidió otro día", motivo), db.QuerySingle<(string, string, string)>("SELECT Estado, Observacion, MotivoID FROM Cita WHERE ID = @cita", new { cita }));
            Assert.Equal("Cancelado", (string)(await Get(staff, Recepcion + "GetRecepcionColaFromCita?IdCita=" + cita))["Estado"]);

            int otro = (int)(await Ticket(token))["Id"];
            await Post(staff, Recepcion + "Llamar", new { IDColaItem = otro, IDPuesto = puesto });
            // Sending back a called ticket ends it as AtendidoOK with no desk, and the patient
            // still sees it in ColaHoy.
            await Post(staff, Recepcion + "Volver", new { Id = otro, IdPuesto = puesto });
            var vuelto = (await Get(token, MiRecepcion + "ColaHoy")).Single(i => (int)i["Id"] == otro);
            Assert.Equal(("AtendidoOK", null), ((string)vuelto["Estado"], (int?)vuelto["IdPuesto"]));

            // Creates a coverage, a plan and a provider role for the appointment's coverage
            // update.
            int cobertura = api.CreateRole(600), plan = api.CreateRole(601), prestador = api.CreateRole(610);
            string prestadorEID = Scalar<string>("SELECT EntityID FROM EntityRole WHERE EntRoleID = @prestador", new { prestador });
            var body = new { Cita = new { ID = cita, Prestaciones = new[] { new { Cobertura = new { EntRoleID = cobertura }, Plan = new { EntRoleID = plan } } } } };
            Assert.Equal(HttpStatusCode.OK, (await api.Send(HttpMethod.Put, Recepcion + "UpdateCitaPrestacion?prestadorEID=" + prestadorEID, staff, body)).StatusCode);
            // Joining by EntityID checks in one query that the DWCitas row holds the coverage and
            // plan entities and the provider given by prestadorEID.
            Assert.Equal(prestador, Scalar<int>(@"SELECT d.ProviderID FROM DWCitas d JOIN EntityRole c ON c.EntityID = d.IDClient AND c.EntRoleID = @cobertura
 JOIN EntityRole p ON p.EntityID = d.IDPlan AND p.EntRoleID = @plan WHERE d.IDCita = @cita", new { cita, cobertura, plan }));
        }

        [Fact]
        public async Task TheDeskSetsTheAffiliateNumberAndThePracticeOfAnAppointment()
        {
            string staff = await api.UserToken();
            int cita = Cita((await Paciente()).Id, 5), cobertura = api.CreateRole(600), plan = api.CreateRole(601);
            // The second round overwrites the first. QuerySingle throws on more than one row, so
            // each pass also shows a single CitaPrestacion row.
            foreach (var (afiliado, practica) in new[] { ("AF-1", "P-1"), ("AF-2", "P-2") })
            {
                var body = new { Cita = new { ID = cita, Prestaciones = new[] { new { Cobertura = new { EntRoleID = cobertura }, Plan = new { EntRoleID = plan }, NroAfiliado = afiliado, Prestacion = new { EntityID = practica } } } } };
                Assert.Equal(HttpStatusCode.OK, (await api.Send(HttpMethod.Put, Recepcion + "UpdateCitaPrestacion", staff, body)).StatusCode);
                using (var db = api.Db())
                    Assert.Equal((afiliado, practica, afiliado), db.QuerySingle<(string, string, string)>("SELECT d.NroAfiliado, p.PrestacionID, p.NroAfiliado FROM DWCitas d LEFT JOIN CitaPrestacion p ON p.IDCita = d.IDCita WHERE d.IDCita = @cita", new { cita }));
            }
        }

        [Fact]
        public async Task TodaysListsLeaveOutTheHoursBeforeAndAfterTheirRange()
        {
            var (paciente, token) = await Paciente();
            // One appointment is 90 minutes past, one is 20 minutes ahead, and two are 23 and 25
            // hours ahead.
            int antes = Cita(paciente, -90), ahora = Cita(paciente, 20), manana = Cita(paciente, 25 * 60), mananaMasTemprano = Cita(paciente, 23 * 60);
            // The patient's list for today holds only the appointment 20 minutes ahead.
            Assert.Equal(new[] { ahora }, (await Get(token, MiRecepcion + "CitasHoy?IdSede=" + sede)).Select(c => (int)c["ID"]));
            // Marks every appointment of this test's agenda as C so they match the estado=C filter
            // below.
            Scalar<int>("UPDATE Cita SET Estado = 'C' WHERE AgendaID = @agenda", new { agenda });
            // The staff list also keeps the one 90 minutes past, but still leaves out the two set
            // hours ahead.
            Assert.Equal(new[] { antes, ahora }, (await Get(await api.UserToken(), $"{Recepcion}GetCitasActivasHoy?idSede={sede}&estado=C")).Select(c => (int)c["ID"]));
        }

        [Fact]
        public async Task TheSiteRoomsTellTheReceptionOfEachDesk()
        {
            var espacios = await Get(await api.UserToken(), "api/Sedes/GetConsultoriosBySede?sedeID=" + sede);
            // The desk reports its reception, while the reception itself reports none.
            Assert.Equal((recepcion, null), ((int?)espacios["Puestos"].Single()["IDRecepcion"], (int?)espacios["Recepciones"].Single()["IDRecepcion"]));
        }

        [Fact]
        public async Task AttachmentsOfAnAppointmentAreSavedReadAndDeletedBySignedInUsersOnly()
        {
            var (paciente, _) = await Paciente();
            int cita = Cita(paciente, 60);
            string staff = await api.UserToken();
            var file = new { FileName = "estudio.txt", FileDesc = "Estudio", ContentType = "text/plain", Data = Convert.ToBase64String(new byte[] { 104, 111, 108, 97 }) };
            // A patient ID that does not own the appointment is refused.
            Assert.Contains("no es del paciente", await Refused(staff, Recepcion + "GuardarAdjuntos", new { citaID = cita, paciente = paciente + 1, Files = new[] { file } }));
            var guardar = new { citaID = cita, paciente, NroMatricula = "1234", TipoMatricula = "MN", Files = new[] { file } };
            Assert.Equal(HttpStatusCode.Unauthorized, (await api.Send(HttpMethod.Post, Recepcion + "GuardarAdjuntos", null, guardar)).StatusCode);
            await Post(staff, Recepcion + "GuardarAdjuntos", guardar);
            var adjuntos = await Get(staff, Recepcion + "GetAdjuntosCita?idCita=" + cita);
            // The file name and base64 data come back exactly as sent.
            Assert.Equal(("estudio.txt", file.Data), ((string)adjuntos.Single()["FileName"], (string)adjuntos.Single()["Data"]));
            Assert.Equal(HttpStatusCode.Unauthorized, (await api.Get(Recepcion + "GetAdjuntosCita?idCita=" + cita, null)).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await api.Send(HttpMethod.Post, Recepcion + "EliminarAdjuntos?idCita=" + cita, null)).StatusCode);
            await Post(staff, Recepcion + "EliminarAdjuntos?idCita=" + cita);
            // Deleting by appointment leaves no attachments.
            Assert.Empty(await Get(staff, Recepcion + "GetAdjuntosCita?idCita=" + cita));
        }

        [Fact]
        public async Task PatientsSeeTheirDayCheckInTakeTicketsAndSessionAppointments()
        {
            var (paciente, token) = await Paciente();
            int cita = Cita(paciente, 20), lejos = Cita(paciente, 200);
            Assert.Equal(HttpStatusCode.Unauthorized, (await api.Get(MiRecepcion + "CitasHoy", await api.UserToken())).StatusCode);
            Assert.Equal(new[] { cita, lejos }, (await Get(token, MiRecepcion + "CitasHoy?IdSede=" + sede)).Select(c => (int)c["ID"]));

            // A check-in with type Consultorio is closed at once as AtendidoOK.
            var item = await Post(token, $"{MiRecepcion}DoCheckIn?IdCita={cita}&checkInType=Consultorio");
            Assert.Equal("AtendidoOK", (string)item["Estado"]);
            // Checking in again returns the same queue item instead of a new one, and the
            // appointment is C.
            Assert.Equal((int)item["Id"], (int)(await Post(token, $"{MiRecepcion}DoCheckIn?IdCita={cita}"))["Id"]);
            Assert.Equal("C", Scalar<string>("SELECT Estado FROM Cita WHERE ID = @cita", new { cita }));

            Assert.Contains(sede, (await Get(token, MiRecepcion + "Sedes")).Select(s => (int)s["EntRoleID"]));
            Assert.Equal(new[] { recepcion }, (await Get(token, MiRecepcion + "Recepciones?idSede=" + sede)).Select(r => (int)r["ID"]));
            var ticket = await Ticket(token);
            Assert.Equal(("C", "EnCola", paciente, recepcion), ((string)ticket["Letra"], (string)ticket["Estado"], (int)ticket["IdPaciente"], (int)ticket["IdRecepcion"]));
            // The desk ID is refused where a reception is expected.
            Assert.Contains("recepción no es de la sede", await Refused(token, MiRecepcion + "NuevoTurnoRecepcion", new { SedeId = sede, RecepcionId = puesto }));
            // ColaHoy lists the check-in item before the later ticket.
            Assert.Equal(new[] { (int)item["Id"], (int)ticket["Id"] }, (await Get(token, MiRecepcion + "ColaHoy")).Select(i => (int)i["Id"]));

            // DiaSemana is DayOfWeek + 1, so Sunday (0) is stored as 1 and Saturday (6) as 7. The
            // validity runs from a week back to thirty days ahead, so the session applies today at
            // 18:00.
            int sesion = Scalar<int>(@"INSERT INTO Sesion (AgendaID, PacienteID, DiaSemana, Hora, VigenciaDesde, VigenciaHasta) OUTPUT INSERTED.IdSesion
 VALUES (@agenda, @paciente, @dia, '18:00', @desde, @hasta)", new { agenda, paciente, dia = (int)DateTime.Today.DayOfWeek + 1, desde = DateTime.Today.AddDays(-7), hasta = DateTime.Today.AddDays(30) });
            var creada = await Post(token, MiRecepcion + "CrearCita", new { IdSesion = sesion });
            Assert.Equal((sesion, paciente, "18:00:00"), ((int)creada["IdSesion"], (int)creada["PacienteID"], (string)creada["Hora"]));
            // Asking again for the same session and day returns the existing appointment.
            Assert.Equal((int)creada["ID"], (int)(await Post(token, MiRecepcion + "CrearCita", new { IdSesion = sesion }))["ID"]);
            // Tomorrow's weekday does not match the session, so no appointment is due.
            Assert.Contains("no tiene turno", await Refused(token, MiRecepcion + "CrearCita", new { IdSesion = sesion, fecha = DateTime.Today.AddDays(1) }));
            // Both another patient and a staff user are refused for this patient's session.
            foreach (string ajeno in new[] { (await Paciente()).Token, await api.UserToken() })
                Assert.Equal(HttpStatusCode.Unauthorized, (await api.Send(HttpMethod.Post, MiRecepcion + "CrearCita", ajeno, new { IdSesion = sesion })).StatusCode);
        }

        [Fact]
        public async Task PatientsSignTheVideoConsentAndRoomsOpenAndCloseAtTheVideoBackend()
        {
            var (paciente, token) = await Paciente();
            int cita = Cita(paciente, 30);
            string staff = await api.UserToken();
            var form = await Get(token, "api/VideoCall/GetDisclaimerForm");
            Assert.Equal("Consentimiento para la videoconsulta", (string)form["Header"]);
            // The consent text names the signed-in patient; the Paciente aliases start with "pac".
            Assert.Matches("^Yo, pac\\w+ Test, acepto", (string)form["Text"]);
            // Before signing, the consent read returns JSON null.
            Assert.Equal(JTokenType.Null, (await Get(token, "api/VideoCall/GetDisclaimer?idCita=" + cita)).Type);

            var act = await Post(token, "api/VideoCall/SetDisclaimer", new { IdCita = cita });
            Assert.Equal((cita, paciente), ((int)act["XMLData"]["ACT"]["IdCita"], (int)act["Participation"][0]["EntRoleID"]));
            // Signing again returns the same act, and reading returns it too.
            Assert.Equal((string)act["ActID"], (string)(await Post(token, "api/VideoCall/SetDisclaimer", new { IdCita = cita }))["ActID"]);
            Assert.Equal((string)act["ActID"], (string)(await Get(token, "api/VideoCall/GetDisclaimer?idCita=" + cita))["ActID"]);
            string otro = (await Paciente()).Token;
            // Another patient can neither read nor sign this appointment's consent.
            Assert.Equal(HttpStatusCode.Unauthorized, (await api.Get("api/VideoCall/GetDisclaimer?idCita=" + cita, otro)).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await api.Send(HttpMethod.Post, "api/VideoCall/SetDisclaimer", otro, new { IdCita = cita })).StatusCode);

            var sala = new { RoomID = "cita-" + cita, UserID = paciente, UserName = "Ana", UserRole = "paciente", CitaID = cita };
            Assert.Equal(sala.RoomID, (string)(await Post(staff, "api/IntuitVideocall/Create", sala))["roomId"]);
            // Reads the request the API sent to the video backend, as recorded by api.Received, to
            // check its header and user parameters.
            var recibido = await api.Received("intuit");
            Assert.Equal("intuit-token-local", (string)recibido["headers"]["authorizationToken"]);
            Assert.Contains("userName=Ana&userRol=paciente&userId=" + paciente, (string)recibido["path"]);
            Assert.True((bool)(await Post(staff, "api/IntuitVideocall/End?roomId=" + sala.RoomID))["ended"]);
        }

        [Fact]
        public async Task AnAppointmentsAttestationIsSavedFromAnEnabledDeviceUpdatedAndRead()
        {
            string staff = await api.UserToken();
            int cita = Cita((await Paciente()).Id, 0);
            object Dto(string payload, string model, bool tercero) => new { IdCita = cita, Payload = payload, AttestationDevice = new { AttestationDeviceType = 1, Model = model }, ThirdPersonAttestator = tercero, Comment = "En recepción" };
            // An unlisted device model is refused, and nothing is saved.
            Assert.Contains("no está habilitado", await Refused(staff, "api/Attestation/SaveAttestation", Dto("firma", "Otra", false)));
            Assert.Equal(JTokenType.Null, (await Get(staff, "api/Attestation/GetAttestation?IDCita=" + cita)).Type);

            // Saving from the enabled model stores the payload, device and comment that are read
            // back next.
            var act = await Post(staff, "api/Attestation/SaveAttestation", Dto("firma", "GalaxyTab", false));
            var leida = await Get(staff, "api/Attestation/GetAttestation?IDCita=" + cita);
            Assert.Equal(("firma", "GalaxyTab", 1, "En recepción"), ((string)leida["Payload"], (string)leida["AttestationDevice"]["Model"], (int)leida["AttestationDevice"]["AttestationDeviceType"], (string)leida["Comment"]));

            // A second save updates the same act with the new payload and the third-person flag.
            Assert.Equal((string)act["ActID"], (string)(await Post(staff, "api/Attestation/SaveAttestation", Dto("otra firma", "GalaxyTab", true)))["ActID"]);
            leida = await Get(staff, "api/Attestation/GetAttestation?IDCita=" + cita);
            Assert.Equal(("otra firma", true), ((string)leida["Payload"], (bool)leida["ThirdPersonAttestator"]));

            // an attestation act that names no device nor third person reads as none and false (left out of the answer)
            Scalar<int>("UPDATE Act SET XMLData = @xml WHERE ActID = @act", new { act = (string)act["ActID"], xml = $"<Attestation><IdCita>{cita}</IdCita></Attestation>" });
            // Compact formatting lets the whole answer be compared as one exact string.
            Assert.Equal(@"{""IdCita"":" + cita + @",""AttestationDevice"":{}}", (await Get(staff, "api/Attestation/GetAttestation?IDCita=" + cita)).ToString(Newtonsoft.Json.Formatting.None));
        }
    }
}
