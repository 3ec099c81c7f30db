/*
 * Serves appointment queries and reception-queue requests over HTTP, with each action building its
 * own repositories or services on the dbContext inherited from WAController. The daily agenda and
 * expreso actions reduce each slot's Esquema to its ID and drop its Agenda. AgendaDiaria can also
 * occupy a holiday's free slots through OcuparSlotsFeriado, reload the agenda, and then fill in
 * Prestacion data that lacks a description. The patient appointment queries limit results to the
 * logged agendable unless the caller may operate others' appointments, and when sessions are
 * enabled they add session appointments projected with getFechas. PedirTurno and
 * DirigirseRecepcion build queue items and pass them to RecepcionService, while GetCheckTurno is
 * anonymous and decodes a pipe-separated parameter string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json;
using log4net;
using System.Reflection;
using Zenmevo.Webfeel;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services.Turnos;
using Zenmevo.Webfeel.Models.Turnos;
using Zenmevo.Webfeel.Application.ExternalIO.Services;
using Zenmevo.Webfeel.Application.Repositories.Turnos;

namespace Zenmevo.PrestadoresAPI.Controllers.Citas
{
    public class TurneroController : WAController
    {
        [HttpGet]
        public ExpresoResultadoDTO AgendaDiaria(int agenda, DateTime fecha, string direccion = null, bool datosCompletos = false, bool incluirLlegada = false, bool incluirFeriado = false, bool incluirRecesos = false)
        {
            var service = new AgendaDiariaService(this.dbContext);
            var repository = new PrestacionesRepository(this.dbContext);
            var res = service.GetAgendaDiaria(agenda, fecha, direccion, datosCompletos, Startup.webApiSettings.UseCollate, Startup.webApiSettings.CastEntroleString, incluirLlegada, incluirFeriado, incluirRecesos);

            // Si el día tiene feriado, bloquear todos los slots disponibles que no tengan
            // ya el feriado registrado como observación.
            if (incluirFeriado && res.Feriados != null)
            {
                // The holiday is matched by calendar date only, using the first slot's date, or
                // the requested fecha when there are no slots.
                var fechaEfectiva = (res.Slots.FirstOrDefault()?.Fecha ?? fecha).Date;
                var feriadoDelDia = res.Feriados.FirstOrDefault(f => f.Fecha.Date == fechaEfectiva);

                // An occupied slot whose Observacion already contains the holiday description
                // (case-insensitive) marks the holiday as applied, so repeated requests do not try
                // to occupy the slots again.
                if (feriadoDelDia != null && !res.Slots.Any(s => s.Estado == "O"
                    && s.Observacion != null
                    && s.Observacion.IndexOf(feriadoDelDia.Descripcion, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    // A second GetAgendaDiaria call follows because OcuparSlotsFeriado works on
                    // the slots already loaded, and the reload returns whatever state the
                    // occupation actually left.
                    this.OcuparSlotsFeriado(res, feriadoDelDia.Descripcion, this.LoggedUserAlias);
                    // Re-obtener para que el cliente reciba los slots ya ocupados
                    res = service.GetAgendaDiaria(agenda, fecha, direccion, datosCompletos, Startup.webApiSettings.UseCollate, Startup.webApiSettings.CastEntroleString, incluirLlegada, incluirFeriado, incluirRecesos);
                }
            }

            // Each slot keeps only its schema ID in a new Esquema and loses its Agenda reference,
            // so the response does not carry those object graphs.
            res.Slots.ForEach(s =>
            {
                s.Esquema = new Esquema() { ID = s.Esquema.ID };
                s.Agenda = null;
            });

            // The cache is keyed by EntityID, so each unresolved prestacion is fetched at most
            // once per request; for example, three slots that reference "12" without a description
            // cause one repository call. IDs that resolve to null are not cached, so every later
            // occurrence queries them again.
            var prestacionCache = new Dictionary<string, Prestacion>();
            foreach (var slot in res.Slots)
            {
                if (slot.Prestaciones == null) continue;
                foreach (var cp in slot.Prestaciones)
                {
                    var prestacion = cp?.Prestacion;
                    // The lookup is done only for a present prestacion that has a usable ID other
                    // than "0" and no Description yet; already described entries are left
                    // untouched.
                    if (prestacion == null
                        || string.IsNullOrEmpty(prestacion.EntityID)
                        || prestacion.EntityID == "0"
                        || !string.IsNullOrEmpty(prestacion.Description))
                        continue;

                    if (!prestacionCache.TryGetValue(prestacion.EntityID, out var resuelta))
                    {
                        // The async repository call is blocked on synchronously because this
                        // action is not async.
                        resuelta = repository.Get(prestacion.EntityID).GetAwaiter().GetResult();
                        if (resuelta == null) continue;
                        prestacionCache[prestacion.EntityID] = resuelta;
                    }

                    cp.Prestacion = resuelta;
                }
            }
            return res;
        }

        public int GetCantidadTurnosPorPaciente(int pacienteId, bool incluirHistorialCitas = false, bool incluirAgendables = false)
        {
            int? idAgendable = null;
            // An agendable caller without the OperarTurnosOtros permission is limited to their own
            // appointments, unless incluirAgendables asks for the wider count.
            if (IsLoggedRole(Roles.Agendable) && !this.RequestAppPermissions.OperarTurnosOtros.AccessFlag && !incluirAgendables)
                idAgendable = this.LoggedRole(Roles.Agendable).EntRoleID;
            
            var citasRepository = new CitasRepository(this.dbContext);
            // The count uses the same patient, history and agendable criteria as
            // GetTurnosPorPaciente and also excludes state "M", but it applies no date lower
            // bound.
            return citasRepository.GetCount(new CriterioBuscaCitasDTO()
            {
                idPaciente = pacienteId,
                excluirEstadosCita = new List<string>() { "M" },
                incluirHistorialCitas = incluirHistorialCitas,
                idAgendable = idAgendable,
            });
        }

        public IEnumerable<Cita> GetTurnosPorPaciente(int pacienteId, DateTime? desdeFecha = null, bool incluirHistorialCitas = false, bool incluirAgendables = false, int start = -1, int limit = -1)
        {
            // Paging is on only when both start >= 0 and limit > 0. Without paging and without
            // desdeFecha the query starts one year back; with paging no lower bound is set and
            // results come newest first.
            bool conPaginacion = start >= 0 && limit > 0;
            if (!desdeFecha.HasValue && !conPaginacion) desdeFecha = DateTime.Today.AddYears(-1);

            int? idAgendable = null;
            if (IsLoggedRole(Roles.Agendable) && !this.RequestAppPermissions.OperarTurnosOtros.AccessFlag && !incluirAgendables)
                idAgendable = this.LoggedRole(Roles.Agendable).EntRoleID;

            var citasRepository = new CitasRepository(this.dbContext);
            // Session data is requested only when sessions are enabled in the settings, because
            // the flag value 0 adds nothing to the TraerDatos mask.
            var citas = citasRepository.GetCitasFiltered(new CriterioBuscaCitasDTO()
            {
                desde = desdeFecha,
                idPaciente = pacienteId,
                excluirEstadosCita = new List<string>() { "M" },
                incluirHistorialCitas = incluirHistorialCitas,
                idAgendable = idAgendable,
                TraerDatos = Webfeel.Models.Turnos.TraerDatos.DatosPersonales | Webfeel.Models.Turnos.TraerDatos.DatosPaciente
                    | (AppConfig.Instance.WebfeelSettings.SesionesHabilitadas ? Webfeel.Models.Turnos.TraerDatos.Sesiones : 0),
                start = conPaginacion ? start : -1,
                limit = conPaginacion ? limit : -1,
                orderDescending = conPaginacion
            }, false, Startup.webApiSettings.UseCollate);

            var ret = new List<Cita>(citas);

            // Session appointments are projected only for an unpaged call or for the page that
            // starts at 0, so they do not repeat on later pages.
            bool firstPage = !conPaginacion || start == 0;
            if (AppConfig.Instance.WebfeelSettings.SesionesHabilitadas && firstPage)
            {
                // The window covers today only: Hasta is tomorrow minus one millisecond, which is
                // 23:59:59.999 today.
                CriterioBuscaSesiones criterio = new CriterioBuscaSesiones()
                {
                    PacienteID = pacienteId,
                    Desde = DateTime.Today,
                    Hasta = DateTime.Today.AddDays(1).AddMilliseconds(-1),
                    TraerDatos = Webfeel.Models.Turnos.TraerDatosSesiones.DatosPersonales | Webfeel.Models.Turnos.TraerDatosSesiones.DatosPaciente,
                    SoloActivas = true,
                    AgendableID = idAgendable,
                    ActTypeIDDatosPersonales = AppConfig.Instance.ActTypeIdDatosPersonales
                };

                IEnumerable<Sesion> sesiones = new Webfeel.Application.Repositories.Turnos.SesionesRepository(this.dbContext).Search(criterio).GetAwaiter().GetResult();

                if (sesiones == null)
                { sesiones = new List<Sesion>(); }
                
                var sesionesCitas = new List<Cita>();

                foreach (var sesion in sesiones)
                {
                    // DiaSemana counts from Sunday = 1, so DayOfWeek is shifted by one; Monday (1)
                    // matches DiaSemana 2. Today's session appointment is added unless a cita of
                    // the same session already exists today with a state other than "N".
                    if (sesion.DiaSemana == ((int)DateTime.Today.DayOfWeek) + 1 && sesion.CorrespondePeriodicidad(DateTime.Today, 'M') && !citas.Where(c => c.IdSesion == sesion.IdSesion && (c.Fecha == DateTime.Today && (c.Estado == null || !c.Estado.Equals("N")))).Any())
                    {
                        sesionesCitas.Add(sesion.GetCita(DateTime.Today, "TurnosAC2019.WebApi"));
                    }

                    // The session's Fechas list is filled for every returned session, whether or
                    // not today's appointment was added.
                    sesion.Fechas = this.getFechas(sesion, DateTime.Today, citas);

                    // The backward search starts at VigenciaHasta when that is tomorrow or later,
                    // otherwise at tomorrow; with a past VigenciaHasta only tomorrow is checked.
                    DateTime hasta = (DateTime.Today.AddDays(1) <= sesion.VigenciaHasta ? sesion.VigenciaHasta.Date : DateTime.Today.AddDays(1));
                    // The search walks back day by day toward tomorrow and stops at the first
                    // matching day, so each session adds at most one future appointment, the
                    // latest valid one.
                    for (DateTime dt = hasta; dt > DateTime.Today; dt = dt.AddDays(-1))
                    {
                        if (sesion.DiaSemana == ((int)dt.DayOfWeek) + 1 && sesion.CorrespondePeriodicidad(dt, 'M'))
                        {
                            sesionesCitas.Add(sesion.GetCita(dt, "TurnosAC2019.WebApi"));
                            break;
                        }
                    }
                }

                foreach (var cita in sesionesCitas)
                {
                    ret.Add(cita);
                }
            }
            // The merged list is sorted by FechaHora descending, so projected session appointments
            // sit among the repository results instead of trailing them.
            return ret.OrderByDescending(c => c.FechaHora);
        }

        /// <summary>
        /// Only slots with ID 0 that are not already in state "O" are occupied. A failure is logged
        /// as a warning and the loop goes on to the next slot, so a holiday can end up only partly
        /// blocked.
        /// </summary>
        private void OcuparSlotsFeriado(ExpresoResultadoDTO agenda, string descripcionFeriado, string usuarioAlias)
        {
            var slotsService = new SlotsService(this.dbContext, false);
            foreach (var s in agenda.Slots.Where(s => s.ID == 0 && s.Estado != "O"))
            {
                try
                {
                    slotsService.Ocupar(s, usuarioAlias, descripcionFeriado);
                }
                catch (Exception e)
                {
                    LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType)
                        .Warn($"OcuparSlotsFeriado: no se pudo bloquear slot {s.Hora} — {e.Message}");
                }
            }
        }

        /// <summary>
        /// Walks day by day from the later of VigenciaDesde and desdeDia through VigenciaHasta
        /// inclusive, and collects the days that match the session weekday and
        /// CorrespondePeriodicidad. For example, from Monday the 1st to Sunday the 14th with
        /// DiaSemana 4, Wednesday the 3rd and the 10th are the candidates. The result is empty when
        /// the start falls after VigenciaHasta.
        /// </summary>
        public List<DateTime> getFechas(Sesion sesion, DateTime desdeDia, IEnumerable<Cita> citas)
        {
            DateTime punteroDia;
            if (sesion.VigenciaDesde > desdeDia)
                punteroDia = sesion.VigenciaDesde;
            else
                punteroDia = desdeDia;

            List<DateTime> fechasSesion = new List<DateTime>();
            while (punteroDia <= sesion.VigenciaHasta)
            {
                // A day with a cita of this session in state "N" is skipped. This is the opposite
                // test from the one in GetTurnosPorPaciente, where a cita in any other state
                // suppresses today's projection.
                if (citas.Where(c => c.IdSesion == sesion.IdSesion && (c.Fecha == punteroDia && c.Estado != null && c.Estado.Equals("N"))).Any())
                {
                    punteroDia = punteroDia.AddDays(1);
                    continue;
                }

                if (sesion.DiaSemana == ((int)punteroDia.DayOfWeek) + 1 && sesion.CorrespondePeriodicidad(punteroDia, 'M'))
                {
                    fechasSesion.Add(punteroDia);
                }
                punteroDia = punteroDia.AddDays(1);
            }
            return fechasSesion;
        }
        
        /// <summary>
        /// Without desdeFecha the search starts one year back, and hastaFecha stays open when not
        /// given. The plan is looked up only when a coverage ID is also present.
        /// </summary>
        public IEnumerable<Cita> GetCitasFueraRango(DateTime? desdeFecha = null, DateTime? hastaFecha = null, int? agendableID = null, int? especialidadID = null, int? sedeID = null, int? coberturaID = null, int? planID = null, bool? conSeguimiento = null, bool conRegla = false, string sedes = null)
        {
            if (!desdeFecha.HasValue)
                desdeFecha = DateTime.Today.AddYears(-1);

            var repo = new WebfeelRepository(this.dbContext);
            Cobertura cobertura = null;
            Plan plan = null;
            if (coberturaID.HasValue)
            {
                cobertura = repo.Coberturas.Get(coberturaID.Value);
                if (planID.HasValue)
                    plan = repo.Planes.Get(planID.Value);
            }

            List<int> sedesFilter = null;
            // A list such as "3, 7" becomes [3, 7]. Any entry that is not an integer, including an
            // empty one from "3,,7", makes int.Parse throw a FormatException.
            if (!string.IsNullOrWhiteSpace(sedes))
                sedesFilter = sedes.Split(',').Select(s => int.Parse(s.Trim())).ToList();

            var filter = new CriterioBuscaCitasDTO()
            {
                desde = desdeFecha,
                hasta = hastaFecha,
                idAgendable = agendableID,
                idEspecialidad = especialidadID,
                idSede = sedeID,
                Sedes = sedesFilter,
                Cobertura = cobertura?.EntityID,
                Plan = plan?.EntityID,
                FueraRango = Webfeel.Models.Turnos.FueraRango.SoloParticular,
                TraerDatos = Webfeel.Models.Turnos.TraerDatos.DatosPersonales | Webfeel.Models.Turnos.TraerDatos.DatosPaciente
            };

            var citasRepository = new CitasRepository(this.dbContext);
            var citas = citasRepository.GetCitasFiltered(filter, false, false);

            // The seguimiento filter runs in memory on the query result: true keeps citas with
            // Mensajeria, false keeps those without it, and null keeps all of them.
            if (conSeguimiento.HasValue)
            {
                if (conSeguimiento.Value)
                    citas = citas.Where(c => c.Mensajeria != null);
                else
                    citas = citas.Where(c => c.Mensajeria == null);
            }

            return citas;
        }

        public Cita GetTurnoByCitaID(int citaID)
        {
            var citasRepository = new CitasRepository(this.dbContext);
            // Returns null when no cita has the given ID.
            return citasRepository.GetCitasFiltered(new CriterioBuscaCitasDTO()
            {
                idCita = citaID,
                TraerDatos = Webfeel.Models.Turnos.TraerDatos.DatosPersonales
            }, false, false).FirstOrDefault();
        }
        
        [HttpGet]
        public IEnumerable<Cita> SearchCitas(int? pacienteID = null, int? sedeID = null, int? especialidadID = null, int? agendableID = null, DateTime? fechaHora = null)
        {
            // At least one criterion is required, so the search never runs unfiltered.
            if (pacienteID == null && sedeID == null && especialidadID == null && agendableID == null && fechaHora == null)
            {
                throw new BusinessException(Textos.ParametrosIncorrectos);
            }

            var criterios = new CriterioBuscaCitasDTO()
            {
                idPaciente = pacienteID,
                idSede = sedeID,
                idEspecialidad = especialidadID,
                idAgendable = agendableID,
                fechaHora = fechaHora,
                TraerDatos = Webfeel.Models.Turnos.TraerDatos.DatosPersonales
            };

            var citasRepository = new CitasRepository(this.dbContext);
            return citasRepository.GetCitasFiltered(criterios, false, false);
        }

        public ExpresoResultadoDTO GetExpreso([FromUri]CriterioExpresoDTO criterio)
        {
            if (criterio == null)
                throw new ArgumentNullException(nameof(criterio));

            // DateTime.MinValue is the default of a DateTime, so a Desde or Hasta left at that
            // value is rejected.
            if (criterio.Desde == DateTime.MinValue || criterio.Hasta == DateTime.MinValue)
                throw new BusinessException(Textos.FechasIncorrectas);

            // Empresas always comes from the logged user, replacing any value bound from the
            // request URI.
            criterio.Empresas = this.LoggedUserEmpresas.Select(e => new Empresa() { EntityID = e });

            var svc = new Webfeel.Application.Services.Turnos.Expreso.ExpresoService(this.dbContext);
            var res = svc.GetExpreso(criterio, criterio.ForzarReglas, false);
            
            res.Slots.ForEach(s =>
            {
                s.Esquema = new Esquema() { ID = s.Esquema.ID };
                s.Agenda = null;
            });

            return res;
        }

        public ExpresoResultadoDTO GetProximoDisponible([FromUri]CriterioExpresoDTO criterio)
        {
            if (criterio == null)
                throw new ArgumentNullException(nameof(criterio));

            // The same company scoping as GetExpreso applies here, but no date check is made
            // before the search.
            criterio.Empresas = this.LoggedUserEmpresas.Select(e => new Empresa() { EntityID = e });

            var svc = new Webfeel.Application.Services.Turnos.Expreso.ExpresoService(this.dbContext);
            return svc.GetProximoDisponible(criterio, criterio.ForzarReglas);
        }

        public async Task<Prestacion> GetDefaultPractice()
        {
            var repo = new WebfeelRepository(this.dbContext);
            // Single() throws unless the search returns exactly one prestacion.
            var practica = await repo.Prestaciones.Search(1, null, null).ConfigureAwait(false);
            return practica.Single();
        }

        public async Task<IEnumerable<Sede>> GetSedesHistoricasPaciente(int IdPaciente)
        {
            Webfeel.Models.Turnos.CriterioBuscaCitasDTO criteriosBusqueda = new Webfeel.Models.Turnos.CriterioBuscaCitasDTO() { idPaciente = IdPaciente };

            var repo = new CitasRepository(this.dbContext);
            // Citas are grouped by sede, and each group becomes a Sede carrying only its ID and
            // description.
            var sedeTurnos = await repo.GetGroupedCount(criteriosBusqueda, Webfeel.Models.Turnos.AgruparCitas.Sede).ConfigureAwait(false);

            return sedeTurnos.Select(c => new Sede() { EntRoleID = c.IdSede, Description = c.DescripSede });
        }

        [HttpPost]
        public RecepcionColaItem PedirTurno(int IdSede, string Servicio, int? IdPaciente = null, string TipoDoc = null, string NroDoc = null, int? IdCobertura = null, int? IdPlan = null, string NroAfiliado = null, int? IdCita = null, string codEspacioFisico = null, int? IdEspacioFisico = null, string descEspacioFisico = null)
        {
            EspacioFisico espacio = null;

            // An EspacioFisico is passed to the service only when an ID is supplied; otherwise
            // null goes through.
            if (IdEspacioFisico is not null)
            {
                espacio = new()
                {
                    Codigo = codEspacioFisico,
                    ID = IdEspacioFisico ?? throw new BusinessException("El ID del espacio fisico no puede ser nulo"),
                    Descripcion = descEspacioFisico
                };
            }

            // A new item always starts in the queue with letter "C" and the current server time
            // for both creation and state. The document and coverage fields travel as a JSON
            // object in ExtraInfo.
            RecepcionColaItem turno = new RecepcionColaItem()
            {
                FechaGenerado = DateTime.Now,
                IdSede = IdSede,
                Servicio = Servicio,
                Letra = "C",
                Estado = RecepcionColaEstado.EnCola,
                FechaEstado = DateTime.Now,
                IdPaciente = IdPaciente,
                IdCita = IdCita,
                ExtraInfo = Newtonsoft.Json.JsonConvert.SerializeObject(new { TipoDoc, NroDoc, IdCobertura, IdPlan, NroAfiliado })
            };

            var externalServices = AppConfig.Instance.ExternalIOFactory.GetPacientesExternalServices(this.dbContext);
            var recepcionService = new RecepcionService(this.dbContext, externalServices);
            // NroDoc is passed both inside ExtraInfo and as a separate argument. The action
            // returns the same turno instance it handed to the service.
            recepcionService.DemandaEspontanea(turno, NroDoc, espacio);

            return turno;
        }

        [HttpPost]
        public RecepcionColaItem DirigirseRecepcion(int IdSede, string Servicio, int idRecepcion, int? IdPaciente = null, string TipoDoc = null, string NroDoc = null, int? IdCobertura = null, int? IdPlan = null, string NroAfiliado = null, int? IdCita = null, int? MotivoId = null, string MotivoDescripcion = null, string Comentarios = null)
        {
            // Built like PedirTurno's item, except that ExtraInfo also holds a nested Motivo
            // object and the Comentarios.
            RecepcionColaItem turno = new RecepcionColaItem()
            {
                FechaGenerado = DateTime.Now,
                IdSede = IdSede,
                Servicio = Servicio,
                Letra = "C",
                Estado = RecepcionColaEstado.EnCola,
                FechaEstado = DateTime.Now,
                IdPaciente = IdPaciente,
                IdCita = IdCita,
                ExtraInfo = Newtonsoft.Json.JsonConvert.SerializeObject(new { TipoDoc, NroDoc, IdCobertura, IdPlan, NroAfiliado, Motivo = new { MotivoId, MotivoDescripcion }, Comentarios })
            };

            var externalServices = AppConfig.Instance.ExternalIOFactory.GetPacientesExternalServices(this.dbContext);
            var recepcionService = new RecepcionService(this.dbContext, externalServices);
            // The item goes to the reception given by idRecepcion, whereas PedirTurno uses
            // DemandaEspontanea.
            recepcionService.NuevoTurnoRecepcion(turno, NroDoc, idRecepcion);

            return turno;
        }

        public IEnumerable<Cita> GetCitasPrevias(int IdPaciente, int Sede)
        {
            var repo = new CitasRepository(this.dbContext);

            // The query covers the last year up to today, and the time-of-day check is applied
            // afterwards in memory.
            var desde = DateTime.Today.AddYears(-1);
            var hasta = DateTime.Today;

            var criteriosBusqueda = new Webfeel.Models.Turnos.CriterioBuscaCitasDTO { idPaciente = IdPaciente, idSede = Sede, desde = desde, hasta = hasta };
            var turnosPrevios = repo.GetCitasFiltered(criteriosBusqueda, false, false);
            
            // Keeps past citas in state "C" or "A", in state "O" unless observed as "Turno Libre",
            // and in state "S" only with the two listed observations. They are sorted newest first
            // and grouped by the first agendable of each agenda. Grouping keeps that order, so
            // each agendable yields only its most recent cita.
            return turnosPrevios.Where(c => (c.Fecha.Add(c.Hora) <= DateTime.Now && (c.Estado == "C" || c.Estado == "A" || (c.Estado == "O" && c.Observacion != "Turno Libre") || (c.Estado == "S" && (c.Observacion == "Paciente ausente" || c.Observacion == "Postergado administrativamente"))))).OrderByDescending(c => c.Fecha.Add(c.Hora)).GroupBy(c => ((c.Agenda.Agendables).First()).EntRoleID).Select(c => c.First());
        }

        [AllowAnonymous]
        [HttpGet]
        public Cita GetCheckTurno(string parametros)
        {
            // The expected format is "idCita|idPaciente|idAgendable|epochMillis". A null string,
            // fewer than four parts or a non-numeric part all raise an exception inside the try
            // block and end as ParametrosIncorrectos.
            string[] parametrosArray = parametros?.Split('|');
            int idCita;
            int idPaciente;
            int idAgendable;
            DateTime fechaHora;

            try
            {
                idCita = int.Parse(parametrosArray[0]);
                idPaciente = int.Parse(parametrosArray[1]);
                idAgendable = int.Parse(parametrosArray[2]);
                DateTime dtEpochUTC = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // The fourth part is milliseconds since 1970-01-01 UTC and is converted to server
                // local time; for example, 0 becomes midnight UTC on that date shown in the local
                // zone.
                dtEpochUTC = dtEpochUTC.AddMilliseconds(long.Parse(parametrosArray[3]));
                fechaHora = dtEpochUTC.ToLocalTime();
            }
            catch (Exception)
            {
                throw new BusinessException(Textos.ParametrosIncorrectos);
            }

            var citasRepository = new CitasRepository(this.dbContext);
            // The cita must match the ID, patient, agendable and exact date-time together;
            // otherwise CitaNoEncontrada is thrown.
            var turno = citasRepository.GetCitasFiltered(new Webfeel.Models.Turnos.CriterioBuscaCitasDTO
            {
                idCita = idCita,
                idPaciente = idPaciente,
                idAgendable = idAgendable,
                fechaHora = fechaHora,
                TraerDatos = Webfeel.Models.Turnos.TraerDatos.DatosPersonales
            }, false, false);

            if (!turno.Any())
                throw new BusinessException(Textos.CitaNoEncontrada);

            return turno.First();
        }
    }
}
