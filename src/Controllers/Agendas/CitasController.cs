/*
 * Web API controller for appointments (citas): reserving, confirming, overbooking, agreed
 * appointments, transfers, slot occupation, deletion, cancellation, state changes, observations,
 * follow-up messages and services (prestaciones). Each action builds a CitasService, SlotsService
 * or repository over the shared dbContext from WAController and delegates the persistence work to
 * it. ConfirmarTurno, Sobreturno and TomarTurnoAcordado can first run an eligibility check against
 * the remote authorization service and a connectivity check, each switched on by a WebfeelSettings
 * flag. A failed check becomes a warning in the result and does not block the booking. Permission
 * is checked per action from the logged roles or the request's Turnos.DarTurnoFlag.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Http;
using System.Linq;
using Zenmevo.Webfeel;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Repositories.Turnos;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.IO.Turnos;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Services.Turnos;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos;
using Zenmevo.Webfeel.Models.Turnos.DTOs;
using Zenmevo.NoPos.Application.Services;
using Zenmevo.NoPos.Models.Operation;
using log4net;
using Zenmevo.PrestadoresAPI.Models;
using Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Application.Services.HLServer;

namespace Zenmevo.PrestadoresAPI.Controllers.Agendas
{
    public class CitasController : WAController
    {
        /// <summary>
        /// Connection factory for the authorization (NoPos) database, kept apart from the inherited
        /// dbConnectionFactory used for the main data.
        /// </summary>
        protected internal readonly IDbConnectionFactory authorizationdbConnectionFactory;
        /// <summary>
        /// Client for the remote HLServer; it is only reached through authServices.
        /// </summary>
        private readonly HLServerAuthorizationBridge hlserverAuthorizationBridge;
        /// <summary>
        /// Runs the eligibility and connectivity checks, combining the HLServer bridge with both
        /// connection factories.
        /// </summary>
        private readonly AuthorizationServices authServices;
        /// <summary>
        /// Writes the audit rows that ConfirmarTurno adds after each confirmation attempt.
        /// </summary>
        private readonly TurnosLogReportesRepository TurnosLogReportesRepository;

        /// <summary>
        /// Reads Startup.webApiSettings, so those settings must be loaded before any request
        /// creates this controller.
        /// </summary>
        public CitasController()
        {
            authorizationdbConnectionFactory =
                new SqlConnectionFactory(Startup.webApiSettings.NoPosConnectionstring);

            hlserverAuthorizationBridge = new HLServerAuthorizationBridge(Startup.webApiSettings.HLServerConfig.RemoteAddress,
                Startup.webApiSettings.HLServerConfig.EntityID);

            authServices = new AuthorizationServices(hlserverAuthorizationBridge, authorizationdbConnectionFactory, dbConnectionFactory);
            TurnosLogReportesRepository = new TurnosLogReportesRepository(dbContext);
        }

        /// <summary>
        /// Reserves an appointment in state "R" for the logged user. Callers need the DarTurno app
        /// permission or the AdministracionTurnos role.
        /// </summary>
        [HttpPost]
        public Resultado<Cita> ReservarTurno(Cita cita, string codigoExcepcion = null)
        {
            var ret = new Resultado<Cita>();

            if (cita == null)
                throw new ArgumentNullException(nameof(cita));

            if (!RequestAppPermissions.Turnos.DarTurnoFlag && !IsLoggedRole(Roles.AdministracionTurnos))
                throw new HttpResponseException(HttpStatusCode.Unauthorized);

            // These fields are stamped here and not taken from the client: the reserve state, the
            // state time, the acting user alias and the app name as origin.
            cita.Estado = "R";
            cita.FechaHora_Estado = DateTime.Now;

            cita.Usuario = LoggedUserAlias;
            cita.Origen = AppConfig.Instance.WebfeelSettings.AppName;

            // The second argument is passed as null. codigoExcepcion is forwarded unchanged.
            var res = new CitasService(dbContext).TomarTurno(cita, null, codigoExcepcion: codigoExcepcion);

            // The cita is returned even when the service result is not OK. In that case the
            // outcome is downgraded to OK-with-warning that carries the service message, so the
            // caller sees no error status.
            ret.contenido = cita;
            if (res.estado != Resultado.Estado.OK)
                ret.setOKConAvisos(res.mensaje);

            return ret;
        }

        /// <summary>
        /// Builds an ElegibilityRequest from the first agendable, first patient, first coverage and
        /// first prestación of the cita, then asks authServices whether the patient is eligible.
        /// Every failure path ends in a BusinessException, which the callers turn into a warning.
        /// Exceptions thrown before the try block are not logged here, such as a missing prestador
        /// or IVA condition.
        /// </summary>
        private async Task CheckElegibilityMiddleware(Cita cita) 
        {
            PrestadorServices prestadorServices = new PrestadorServices(dbContext);
            var profesionalesRepository = new ProfesionalesRepository(dbContext);
            var coberturasRepository = new CoberturasRepository(dbContext, "DENOMINACION");

            // The effector is looked up by the agendable's EntityID under the Profesional role.
            // The prestador lookup below uses the agendable's EntRoleID instead.
            var efector = (profesionalesRepository.Get(cita.Slot.Agenda.Agendables[0].EntityID ,Roles.Profesional));
            int efectorID= efector.EntRoleID;
            var profesional = cita.Slot.Agenda.Agendables[0];
            var sede = cita.Slot.Agenda.Sede;

            var paciente = cita.Pacientes.ElementAt(0);
            var cobertura = paciente.Coberturas[0];

            var financiador = cobertura.Financiador;
            var plan = cobertura.Plan;

            var nroAfiliado = cita.Prestaciones.ElementAt(0).NroAfiliado;
            var pacienteID = paciente.EntRoleID;
            var observacion = cita.Observacion;

            // The prestador is resolved from financiador, plan, professional and sede, with the
            // fourth criterion left null. No match aborts the check with a business error.
            Prestador prestador = prestadorServices.GetPrestadorCita(financiador.EntRoleID, plan.EntRoleID, profesional.EntRoleID, null, sede.EntRoleID) ?? throw new BusinessException("Cobertura sin prestador para la cita");            
            List<CitaPrestacion> prestaciones = cita.Prestaciones;

            // EsGravado of the coverage is sent as the IVA identifier. A coverage that is not
            // found is reported as having no IVA condition.
            int isHealthCoverageGravado = coberturasRepository.Get(financiador.EntRoleID)?.EsGravado ?? throw new BusinessException("Cobertura sin condición de IVA");

            // UserID prefers the logged Efector role, then AdministracionTurnos. If neither role
            // is logged it stays an empty string.
            String UserID = "";
            var efectorRole = LoggedRole(Roles.Efector);
            var medicoRole = LoggedRole(Roles.AdministracionTurnos);
            if (efectorRole != null) {
                UserID = Convert.ToString(efectorRole.EntityID);
            } else if (medicoRole != null) {
                UserID = Convert.ToString(medicoRole.EntityID);
            }

            ElegibilityRequest request = new ElegibilityRequest()
            {
                TestOProdu = ConfigurationSettings.AppSettings["Ambiente"] ?? "T",
                UserID = UserID ,
                ProviderID = prestador.EntRoleID,
                PatientID = pacienteID,
                HealthCoverageID = financiador.EntRoleID,
                HealthCoverageIVAID = isHealthCoverageGravado,
                HealthPlanID = plan.EntRoleID,
                AffiliateNumber = nroAfiliado,
                Observations = observacion,
                Prestaciones = prestaciones,
                EffectorID = efectorID,
                RequestStartTime = DateTime.Now
            };

            // The not-eligible case is thrown inside the try, so it is also logged. Every
            // exception, including transport errors, is rethrown as a BusinessException with the
            // same message, so callers only need to catch that type.
            try
            {
                ElegibilityResponse response = await authServices.CheckElegibility(request).ConfigureAwait(false);
                if (!response.ElegibilityStatus)
                {
                    throw new BusinessException(response.Message);
                }
            } catch (Exception ex) {
                LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error("Error en HLServer", ex);
                throw new BusinessException(ex.Message);
            }
        }

        /// <summary>
        /// Resolves the prestador the same way as the eligibility check, but uses
        /// Agendables[0].EntRoleID directly, and then asks authServices whether financiador and
        /// prestador are connected at the sede.
        /// </summary>
        private void CheckConnectivityMiddleware(Cita cita)
        {
            var financiador = cita.Pacientes.ElementAt(0).Coberturas[0].Financiador;
            var plan = cita.Pacientes.ElementAt(0).Coberturas[0].Plan;
            var sede = cita.Slot.Agenda.Sede;

            var profesionalID = cita.Slot.Agenda.Agendables[0].EntRoleID;
            PrestadorServices prestadorServices = new PrestadorServices(dbContext);
            var prestador = prestadorServices.GetPrestadorCita(financiador.EntRoleID, plan.EntRoleID, profesionalID, null, sede.EntRoleID);

            // A missing prestador and a failed connectivity check produce the same message.
            if (prestador == null || !authServices.CheckConnectivity(financiador.EntRoleID, prestador.EntRoleID, null, sede.EntRoleID))
                throw new BusinessException("Cobertura sin Conectividad");
        }

        /// <summary>
        /// Confirms an appointment. The optional pre-checks run first, then the service
        /// confirmation, then a best-effort audit log row.
        /// </summary>
        [HttpPost]
        public async Task<Resultado> ConfirmarTurno(Cita cita)
        {
            if (!RequestAppPermissions.Turnos.DarTurnoFlag && !IsLoggedRole(Roles.AdministracionTurnos))
                throw new HttpResponseException(HttpStatusCode.Unauthorized);

            var res = new Resultado();
            string elegibilityMessage = null;
            // The eligibility and connectivity messages are kept in locals because res is later
            // replaced by conf. The warnings set on res are lost, and only the copies added to
            // conf.mensajes reach the caller.
            if (AppConfig.Instance.WebfeelSettings.CheckElegibilityPreConfirmarTurno)
            {
                try
                {
                    await CheckElegibilityMiddleware(cita);
                } catch (BusinessException ex)
                {
                    elegibilityMessage = $"Estado de elegibilidad : {ex.Message}";
                    res.setOKConAvisos(elegibilityMessage);
                }
            }
            string connectivityMessage = null;
            if (AppConfig.Instance.WebfeelSettings.CheckConnectivityPreConfirmarTurno)
            {
                try
                {
                    CheckConnectivityMiddleware(cita);
                }
                catch (BusinessException ex)
                {
                    connectivityMessage = ex.Message;
                    res.setOKConAvisos(connectivityMessage);
                }
            }

            // Confirmation runs even when a pre-check failed; a failed check only adds a message.
            var citaService = new CitasService(dbContext);
            var conf = citaService.ConfirmarCita(cita, LoggedUserAlias);
          
            // Ensures the list exists before the check messages are appended.
            conf.mensajes = conf.mensajes ?? new List<string>();
            if (elegibilityMessage != null) conf.mensajes.Add(elegibilityMessage);
            if (connectivityMessage != null) conf.mensajes.Add(connectivityMessage);

            try
            {
                // Audit row for this attempt. Its state is "OK" or "ERROR" from conf.success, and
                // the appointment time is sent as text in the form 2024-03-05T14:30:00.
                await TurnosLogReportesRepository.InsertLogTurnos(
                    id_log: cita.ID,
                    modifiedUser: LoggedUserAlias ?? string.Empty,  
                    modifiedApp: "PrestadoresAPI",
                    method: "ASIGNAR TURNO",
                    cita?.Agenda?.Sede?.EntRoleID,
                    null,
                    null,
                    cita.FechaHora.ToString("yyyy-MM-ddTHH:mm:ss"),
                    estadoOperacion: conf.success ? "OK" : "ERROR",
                    mensaje: conf.success ? "Turno asignado exitosamente" : $"Error al asignar: {conf.mensaje}",
                    oficina:"CLEVER"
                ).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A logging failure is only written to log4net and never changes the response.
                LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error("Error al insertar en LogTurnos", ex);
            }
            // Both branches return conf: a failure is returned as is, and a success also carries
            // any appended check messages.
            if (!conf.success) return conf;
            res = conf;
            return res;
        }

        /// <summary>
        /// Books an overbooking appointment. It needs cita.Sobreturno set and the Efector role, and
        /// the pre-checks behave as in ConfirmarTurno.
        /// </summary>
        [HttpPost]
        public async Task<Resultado<Cita>> Sobreturno(Cita cita, string codigoExcepcion = null)
        {
            //validación de parámetros
            if (cita == null)
                throw new ArgumentNullException(nameof(cita));

            //validación de reglas de negocio
            if (!cita.Sobreturno)
                throw new ArgumentException(Textos.ParametrosIncorrectos);

            if (!IsLoggedRole(Roles.Efector))
                throw new HttpResponseException(HttpStatusCode.Unauthorized);

            var ret = new Resultado<Cita>();
            string elegibilityMessage = null;
            if (AppConfig.Instance.WebfeelSettings.CheckElegibilityPreConfirmarTurno)
            {
                try
                {
                    await CheckElegibilityMiddleware(cita);
                } catch (BusinessException ex)
                {
                    elegibilityMessage = $"Estado de elegibilidad : {ex.Message}";
                    ret.setOKConAvisos(elegibilityMessage);
                }
            }
            string connectivityMessage = null;
            if (AppConfig.Instance.WebfeelSettings.CheckConnectivityPreConfirmarTurno)
            {
                try
                {
                    CheckConnectivityMiddleware(cita);
                }
                catch (BusinessException ex)
                {
                    connectivityMessage = ex.Message;
                    ret.setOKConAvisos(connectivityMessage);
                }
            }

            // update campos
            cita.Estado = null;

            // Estado is cleared and not set to "R" as ReservarTurno does, so the service decides
            // the state of the overbooking.
            cita.FechaHora_Estado = DateTime.Now;
            cita.Usuario = LoggedUserAlias;
            cita.Origen = AppConfig.Instance.WebfeelSettings.AppName;
            // Unlike ReservarTurno, no second argument is passed, so its default applies.
            var res = new CitasService(dbContext).TomarTurno(
                cita, codigoExcepcion: codigoExcepcion);

            ret.contenido = cita;
            // On a non-OK service result, the service message and both check messages go into one
            // warning list. Entries for checks that passed or did not run are null.
            if (res.estado != Resultado.Estado.OK)
            {
                List<string> mensajes = new List<string>();
                mensajes.Add(res.mensaje);
                mensajes.Add(elegibilityMessage);
                mensajes.Add(connectivityMessage);
                ret.setOKConListaDeAvisos(mensajes);
            }
            return ret;
        }

        /// <summary>
        /// Same flow as Sobreturno, but for appointments flagged TurnoAcordado; it also needs the
        /// Efector role.
        /// </summary>
        [HttpPost]
        public async Task<Resultado<Cita>> TomarTurnoAcordado(Cita cita, string codigoExcepcion = null)
        {
            //validación de parámetros
            if (cita == null)
                throw new ArgumentNullException(nameof(cita));

            //validación de reglas de negocio
            if (!cita.TurnoAcordado)
                throw new ArgumentException(Textos.ParametrosIncorrectos);

            if (!IsLoggedRole(Roles.Efector))
                throw new HttpResponseException(HttpStatusCode.Unauthorized);

            var ret = new Resultado<Cita>();
            string elegibilityMessage = null;
            if (AppConfig.Instance.WebfeelSettings.CheckElegibilityPreConfirmarTurno)
            {
                try
                {
                    await CheckElegibilityMiddleware(cita);
                } catch (BusinessException ex)
                {
                    elegibilityMessage = $"Estado de elegibilidad : {ex.Message}";
                    ret.setOKConAvisos(elegibilityMessage);
                }
            }
            string connectivityMessage = null;
            if (AppConfig.Instance.WebfeelSettings.CheckConnectivityPreConfirmarTurno)
            {
                try
                {
                    CheckConnectivityMiddleware(cita);
                }
                catch (BusinessException ex)
                {
                    connectivityMessage = ex.Message;
                    ret.setOKConAvisos(connectivityMessage);
                }
            }

            // update campos
            cita.Estado = null;

            // Stamps the state time, user and origin, as the other booking actions do.
            cita.FechaHora_Estado = DateTime.Now;
            cita.Usuario = LoggedUserAlias;
            cita.Origen = AppConfig.Instance.WebfeelSettings.AppName;
            var res = new CitasService(dbContext).TomarTurno(
                cita, codigoExcepcion: codigoExcepcion);

            ret.contenido = cita;
            // Builds the same three-entry warning list as Sobreturno when the service does not
            // return OK.
            if (res.estado != Resultado.Estado.OK)
            {
                List<string> mensajes = new List<string>();
                mensajes.Add(res.mensaje);
                mensajes.Add(elegibilityMessage);
                mensajes.Add(connectivityMessage);
                ret.setOKConListaDeAvisos(mensajes);
            }
            return ret;
        }

        /// <summary>
        /// Request body for Transferir, which moves an existing appointment (idCitaVieja) into a
        /// new one.
        /// </summary>
        public class TransferirParams
        {
            public int idCitaVieja { get; set; }
            public Cita cita { get; set; }
            public string observacion { get; set; }
            public string codigoExcepcion { get; set; }
        }

      
        /// <summary>
        /// Transfers an appointment for an Efector, then closes the old appointment's reception
        /// queue entry.
        /// </summary>
        [HttpPost]
        public Resultado<Cita> Transferir(TransferirParams transferirParams)
        {
            var ret = new Resultado<Cita>();

            if (transferirParams == null)
                throw new ArgumentNullException(nameof(transferirParams));

            if (transferirParams.cita == null)
                throw new ArgumentNullException(nameof(transferirParams.cita));

            if (!IsLoggedRole(Roles.Efector))
                throw new HttpResponseException(HttpStatusCode.Unauthorized);

            transferirParams.cita.Usuario = LoggedUserAlias;
            transferirParams.cita.Origen = AppConfig.Instance.WebfeelSettings.AppName;

            var service = new CitasService(dbContext);
            // The literal true and codigoExcepcion are passed positionally after the user alias.
            var res = service.Transferir(transferirParams.idCitaVieja, transferirParams.cita,
                transferirParams.observacion, LoggedUserAlias, true, transferirParams.codigoExcepcion);

            // The queue IO reuses the context's connection and transaction, so its update takes
            // part in the same unit of work as the transfer.
            var recepcionCola = new RecepcionColaIO(dbContext.Connection, dbContext.Transaction);

            // Only the first queue entry of the old appointment is marked AtendidoOK. This happens
            // whatever the transfer result was.
            var recepcionCitaVieja = recepcionCola.GetByCita(transferirParams.idCitaVieja, false).FirstOrDefault();
            if (recepcionCitaVieja != null)
            {
                recepcionCitaVieja.FechaEstado = DateTime.Now;
                recepcionCitaVieja.Estado = RecepcionColaEstado.AtendidoOK;
                recepcionCola.UpdateEstado(recepcionCitaVieja);
            }

            ret.contenido = transferirParams.cita;
            // As in ReservarTurno, a non-OK transfer is still returned as OK with a warning.
            if (res.estado != Resultado.Estado.OK)
            {
                ret.setOKConAvisos(res.mensaje);
            }

            return ret;

        }

        /// <summary>
        /// Occupies a slot for the cita through SlotsService, which is built with false as its
        /// second argument. The service result is returned in a 200 response.
        /// </summary>
        public IHttpActionResult Ocupar(Cita cita)
        {
            if (cita == null)
                throw new ArgumentNullException(nameof(cita));

            var service = new SlotsService(dbContext, false);

            // Keeps an origin sent by the client and falls back to the app name only when it is
            // null.
            cita.Origen = cita.Origen ?? AppConfig.Instance.WebfeelSettings.AppName;
            var ret = service.Ocupar(cita, LoggedUserAlias, cita.Observacion, cita.Origen);

            return Ok(ret);
        }

        /// <summary>
        /// Deletes a reservation by id. Ids of zero or less are rejected before the role check, and
        /// a missing role answers 401 instead of throwing.
        /// </summary>
        [HttpDelete]
        public IHttpActionResult EliminarReserva(int IdCita)
        {
            if (IdCita <= 0)
                throw new ArgumentException(Textos.ParametrosIncorrectos, nameof(IdCita));
            if(!IsLoggedRole(Roles.Efector) && !IsLoggedRole(Roles.AdministracionTurnos))
                return Unauthorized();

            var repo = new CitasRepository(dbContext);
            repo.EliminarReserva(IdCita);

            return Ok();
        }

        /// <summary>
        /// Cancels one appointment with a reason. The collate flag from settings is passed through
        /// to the service.
        /// </summary>
        [HttpPut]
        public Resultado Cancelar(int IdCita, string motivo, string observacion = null)
        {
            var service = new CitasService(dbContext);
            return service.CancelarCita(IdCita, LoggedUserAlias, motivo, observacion, collate: Startup.webApiSettings.UseCollate);
        }

        /// <summary>
        /// Bulk form of Cancelar: the whole list goes to the service with one reason and one
        /// observation.
        /// </summary>
        [HttpPut]
        public Resultado CancelarMasivo(List<Cita> citas, string motivo, string observacion = null)
        {
            var servicio = new CitasService(dbContext);
            return servicio.CancelarMasivo(citas, LoggedUserAlias, motivo, observacion, collate: Startup.webApiSettings.UseCollate);
        }

        /// <summary>
        /// Sets an arbitrary state code on an appointment. The value is passed to the service
        /// unchanged.
        /// </summary>
        [HttpPut]
        public IHttpActionResult NuevoEstado(int IdCita, string estado, string observacion = null)
        {
            var service = new CitasService(dbContext);
            service.CambiarEstado(IdCita, estado, observacion, LoggedUserAlias);
            return Ok();
        }

        /// <summary>
        /// Modifies the observation of one appointment through the repository.
        /// </summary>
        [HttpPost]
        public IHttpActionResult UpdateObservacion(int IDCita, string observacion)
        {
            var repo = new CitasRepository(dbContext);
            repo.ModificaObservacion(IDCita, observacion);

            return Ok();
        }

        /// <summary>
        /// Replaces the observations with those from the request body. A null body would fail when
        /// Observaciones is read.
        /// </summary>
        [HttpPost]
        public IHttpActionResult UpdateObservaciones(int IDCita, [FromBody] UpdateObservacionesRequest request)
        {
            var repo = new CitasRepository(dbContext);
            repo.ReemplazaObservacion(IDCita, request.Observaciones);

            return Ok();
        }

        /// <summary>
        /// Appends a follow-up message to the appointment. The id comes from the URI and the
        /// message from the body.
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> InsertSeguimiento([FromUri] int IDCita, [FromBody] MensajeCita NuevoSeguimiento)
        {
            var repo = new CitasRepository(dbContext);
            await repo.InsertSeguimiento(IDCita, NuevoSeguimiento);

            return Ok();
        }

        /// <summary>
        /// Updates the services (prestaciones) of an appointment from the DTO.
        /// </summary>
        [HttpPut]
        public IHttpActionResult UpdatePrestacion(PrestacionesCitaDTO UpdateCita)
        {
            var repo = new CitasRepository(dbContext);
            repo.UpdatePrestacion(UpdateCita);

            return Ok();
        }

        /// <summary>
        /// Returns the services (prestaciones) of one appointment.
        /// </summary>
        [HttpGet]
        public PrestacionesCitaDTO GetPrestacionesByCitaId(int idCita)
        {
            var repo = new CitasRepository(dbContext);
            return repo.GetPrestacionesByCitaId(idCita);
        }


        }
}
