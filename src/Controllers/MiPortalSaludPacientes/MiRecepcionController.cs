using Zenmevo.PrestadoresAPI.Models;
using Zenmevo.PrestadoresAPI.Models.MiPortalSaludPacientes;
using Zenmevo.Webfeel;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.ExternalIO.Services;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services.Turnos;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Turnos;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;

namespace Zenmevo.PrestadoresAPI.Controllers.MiPortalSaludPacientes {
	/// <summary>
	/// Funcionalidades del portal de salud de pacientes relacionadas a internaciones en sanatorios o recepciones médicas de admision
	/// </summary>
	public class MiRecepcionController : WAController
	{
		protected readonly RecepcionService recepcionService;
		protected readonly PacientesExternalServices externalServices;

		public MiRecepcionController() : base() {
			externalServices = AppConfig.Instance.ExternalIOFactory.GetPacientesExternalServices(dbContext);
			recepcionService = new RecepcionService(dbContext, externalServices);
		}

		/// <summary>
		/// Obtiene las citas de hoy (del logueado)
		/// </summary>
		/// <param name="IdSede">Id de la sede de donde obtener las citas</param>
		[HttpGet]
		public IEnumerable<Cita> CitasHoy(int? IdSede = null) {
			// The patient role wins over guest. Either one is enough; with neither, access is
			// refused.
			var l_loggedPerson = LoggedRole(Roles.Paciente) ?? LoggedRole(Roles.Guest);
			if (l_loggedPerson == null)
				throw new UnauthorizedAccessException();
			
			// The window runs from one hour ago to the last millisecond of today. At 10:30 that is
			// 09:30 to 23:59:59.999. Just after midnight the lower bound falls on the previous
			// day.
			var f = new CriterioBuscaCitasDTO
			{
				desde = DateTime.Now.AddHours(-1),//Menores a la hora actual no se muestran
				hasta = DateTime.Today.AddDays(1).AddMilliseconds(-1),
				idPaciente = l_loggedPerson.EntRoleID,
				excluirEstadosCita = Webfeel.Models.Turnos.Cita.EstadosCitasUnicas,
				TraerDatos = TraerDatos.SOLO_TURNO_Y_PACIENTES,
				idSede = IdSede
			};

			var WRepository = new WebfeelRepository(dbContext);
			var l_citas = WRepository.Turnos.Citas.GetCitasFiltered(f, includesNavProps: false);

			#region Sesiones Habilitadas
			// With sessions disabled, only stored appointments are returned.
			if (!AppConfig.Instance.WebfeelSettings.SesionesHabilitadas)
				return l_citas.OrderBy(o => o.Hora_Real);

			var f_s = new CriterioBuscaSesiones
			{
				PacienteID = l_loggedPerson.EntRoleID,
				Desde = DateTime.Today,
				Hasta = DateTime.Today.AddDays(1).AddMilliseconds(-1),
				DiaSemana = (int)DateTime.Today.DayOfWeek + 1,
				TraerDatos = Zenmevo.Webfeel.Models.Turnos.TraerDatosSesiones.SOLO_SESIONES_Y_PACIENTES,
				SoloActivas = true,
				ActTypeIDDatosPersonales = AppConfig.Instance.ActTypeIdDatosPersonales
			};

			var l_sesiones = WRepository.Turnos.Sesiones.Search(f_s).GetAwaiter().GetResult() ?? new List<Sesion>();

			// A deferred query. Each Any in the loop below re-enumerates it and calls GetCita
			// again.
			var l_crSesiones = l_sesiones.Where(s => s.DiaSemana == (int)DateTime.Today.DayOfWeek + 1 && s.CorrespondePeriodicidad(DateTime.Today, 'M')).Select(s => s.GetCita(DateTime.Today, "TurnosAC2019.WebApi"));

			foreach (var citaSesion in l_citas) {
				// A stored appointment is appended unless a generated session appointment has the
				// same nonzero ID. Generated ones with ID 0 never match, so they never hide a
				// stored one.
				if (!l_crSesiones.Where(s => s.ID != default(int) && s.ID == citaSesion.ID).Any())
					l_crSesiones = l_crSesiones.Append(citaSesion);
			}

			return l_crSesiones.OrderBy(o => o.Hora_Real);
			#endregion
		}

		/// <summary>
		/// Obtiene la situación de las colas del paciente logueado
		/// </summary>
		[HttpGet]
		public IEnumerable<RecepcionColaItem> ColaHoy() {
			var l_loggedPerson = LoggedRole(Roles.Paciente) ?? LoggedRole(Roles.Guest);
			if (l_loggedPerson == null)
				throw new UnauthorizedAccessException();

			return recepcionService.GetColaPacienteHoy(idPaciente: l_loggedPerson.EntRoleID);			
		}

		/// <summary>
		/// CheckIn en la recepción
		/// </summary>
		/// <param name="IdCita">Id de la cita a realizar CheckIn</param>
		/// <param name="traeEstudios">¿Imprime estudios con indicaciones de preparación?</param>
		/// <param name="checkInType">Tipo de checkIn. Predeterminado, armar cola en recepción</param>
		/// <param name="IdSesion">Id de la sesion del paciente (en caso de existir)</param>
		[HttpPost]
		public RecepcionColaItem DoCheckIn([FromUri]int IdCita, [FromUri]bool traeEstudios = false, [FromUri] RecepcionService.CheckInType checkInType = default, [FromUri]int? IdSesion = null)
		{
			// These locals shadow the fields of the same name.
			var externalServices = AppConfig.Instance.ExternalIOFactory.GetPacientesExternalServices(dbContext);
			var recepcionService = new RecepcionService(dbContext, externalServices);

			return recepcionService.DoCheckInConsultorios(IdCita,
														  traeEstudios,
														  LoggedUserAlias,
														  checkInType,
														  IdSesion: IdSesion,
														  entityId: Startup.webApiSettings.HLServerConfig.EntityID,
														  useCollate: Startup.webApiSettings.UseCollate);
		}

		/// <summary>
		/// Obtiene las sedes disponibles para el nuevo turno
		/// </summary>
		[HttpGet]
		public IEnumerable<Sede> Sedes()
		{			
			var sedeRepository = new SedeRepository(dbContext);
			var sedes = sedeRepository.GetAll();

			return sedes;
		}

		/// <summary>
		/// Obtiene los puestos de recepción en la sede
		/// </summary>
		/// <param name="idSede">Id de la sede</param>
		[HttpGet]
		public IEnumerable<EspacioFisico> Recepciones(int idSede)
		{
			var wrep = new WebfeelRepository(dbContext);
			var recepciones = wrep.Turnos.Recepciones.GetSedesRecepcionesPuestos(idSede: idSede);

			return recepciones;
		}

		/// <summary>
		/// Obtiene nuevo turno para el puesto de recepción seleccionado
		/// </summary>
		/// <param name="nuevoTurno">Información del puesto de recepción y el tipo de motivo de consulta</param>
		[HttpPost]
        public RecepcionColaItem NuevoTurnoRecepcion(NuevoTurnoRecepcionDTO nuevoTurno) {
			if (nuevoTurno == null) 
				throw new ArgumentNullException(nameof(nuevoTurno));

			// An ID of 0 counts as missing for both reception and site.
			if (nuevoTurno.RecepcionId == 0 || nuevoTurno.SedeId == 0)
				throw new ArgumentNullException(nameof(nuevoTurno), Textos.FaltanCompletarDatosObligatorios);
			
			var l_loggedPerson = LoggedRole(Roles.Paciente) ?? LoggedRole(Roles.Guest);
			if (l_loggedPerson == null)
				throw new UnauthorizedAccessException();
			
			var row = new RecepcionColaItem {
				IdSede = nuevoTurno.SedeId,				
				Servicio = nuevoTurno.Servicio,
				IdRecepcion = nuevoTurno.RecepcionId,
				IdPaciente = l_loggedPerson.EntRoleID,
				Letra = "C",
				FechaGenerado = DateTime.Now,
				Estado = RecepcionColaEstado.EnCola,
				FechaEstado = DateTime.Now,
				ExtraInfo = JsonConvert.SerializeObject(new {
					EspecialidadId = nuevoTurno.EspecialidadId,
					MotivoConsultaId = nuevoTurno.MotivoConsultaId,
					MotivoConsultaDescrip = nuevoTurno.MotivoConsultaDescrip,
					Comentarios = nuevoTurno.Comentarios
				})
			};

			var externalServices = AppConfig.Instance.ExternalIOFactory.GetPacientesExternalServices(dbContext);
			var recepcionService = new RecepcionService(dbContext, externalServices);
			recepcionService.NuevoTurnoRecepcion(row, idGuestPersonNotLogged: null, nuevoTurno.RecepcionId);

			return row;
		}

		public class CrearCitaParams {
			public int? IdSesion;
			public DateTime? fecha;
		}

		/// <summary>
		/// Crea una cita para la sesión
		/// </summary>
		[HttpPost]
		public Cita CrearCita(CrearCitaParams pars) {
			var l_loggedPerson = LoggedRole(Roles.Paciente) ?? LoggedRole(Roles.Guest);
			// A null IdSesion is looked up as 0. Access is refused only when a session is found
			// and belongs to another patient. A missing session lets the call through.
			var sesion = new WebfeelRepository(dbContext).Turnos.Sesiones.Get(pars.IdSesion ?? 0);
			if (l_loggedPerson == null || (sesion != null && sesion.PacienteID != l_loggedPerson.EntRoleID))
				throw new UnauthorizedAccessException();

			var externalServices = AppConfig.Instance.ExternalIOFactory.GetPacientesExternalServices(dbContext);
			var recepcionService = new RecepcionService(dbContext, externalServices);
			return recepcionService.CrearCita(pars.IdSesion, pars.fecha);
		}
	}
}
