/*
 * Serves the video-consultation disclaimer to a logged patient or guest. It builds the form's
 * header and text from documentation in the XSD schema of a configured act type, reads the
 * disclaimer act attached to a cita, and creates or updates that act through CitasService. Each
 * action needs a Paciente or Guest role. The two cita actions also require the cita's PacienteID
 * to match that role's EntRoleID.
 */
using Zenmevo.PrestadoresAPI.Models;
using Zenmevo.Webfeel;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services.Schemas;
using Zenmevo.Webfeel.Application.Services.Turnos;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Turnos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Xml.Schema;

namespace Zenmevo.PrestadoresAPI.Controllers.MiPortalSaludPacientes
{
    /// <summary>
    /// Funcionalidades del portal de salud de pacientes relacionadas a Videoconsultas asincronicas
    /// </summary>
    public class VideoCallController : WAController
	{
		private readonly WebfeelRepository webfeelRepository;

		public VideoCallController() : base() {
			webfeelRepository = new WebfeelRepository(dbContext);
		}

		/// <summary>
		/// Obtiene formulario de disclaimer para Videoconsulta
		/// </summary>
		public async Task<GenericForm> GetDisclaimerForm()
		{
			var paciente = LoggedRole(Roles.Paciente) ?? LoggedRole(Roles.Guest);
			if (paciente == null)
			{
				throw new UnauthorizedAccessException();
			}

			// When no disclaimer act type is configured, id 0 is requested. A null result is
			// handled by the ?. check below, which skips the schema step.
			var at = await webfeelRepository.ActTypes.GetAsync(AppConfig.Instance.ActTypeIDDisclaimerVideoConsulta ?? default).ConfigureAwait(false);

			var form = new GenericForm {
				ExtraFields = new Dictionary<string, object>()
			};

			// The schema is read only when the act type names one and a schema folder is
			// configured; otherwise Header and Text stay null.
			if (!string.IsNullOrWhiteSpace(at?.ActTypeSchema) && !string.IsNullOrWhiteSpace(AppConfig.Instance.WebfeelSettings.Paths.Schemas))
			{
				var schema = XSD.ReadSchema(at.ActTypeSchema, AppConfig.Instance.WebfeelSettings.Paths.Schemas);

				// Only the schema's first item is walked. Elements named Encabezado and Texto
				// supply Header and Text from their documentation in the current lang, and other
				// element names are ignored.
				XSD.TraverseSchemaItem(schema.Items[0], (XmlSchemaElement element, string elementDocumentation) => {
					switch (element.Name)
					{
						case "Encabezado":
							form.Header = elementDocumentation;
							break;
						case "Texto":
							form.Text = elementDocumentation;
							break;
					}
				}, lang);
			}

			// The placeholder is filled with the logged role's name; for example, "Hola
			// {paciente}" becomes "Hola " followed by FullName. A null Text stays null.
			form.Text = form.Text?.Replace("{paciente}", paciente?.FullName);

			return form;
		}

		/// <summary>
		/// Obtener Disclaimer
		/// </summary>
		/// <param name="idCita">Id de la cita relacionada</param>
		[HttpGet]
		public async Task<Act> GetDisclaimer(int idCita)
		{
			var role = LoggedRole(Roles.Paciente) ?? LoggedRole(Roles.Guest);
			if (role == null) {
				throw new UnauthorizedAccessException();
			}
			// Comparing the cita's PacienteID with the logged EntRoleID refuses access to another
			// patient's cita.
			if (webfeelRepository.Turnos.Citas.Get(idCita, Zenmevo.Webfeel.Models.Turnos.TraerDatos.SOLO_TURNO, false).PacienteID != role.EntRoleID)
				throw new UnauthorizedAccessException();

			var acts = await webfeelRepository.Turnos.Citas.GetActsAsync(idCita, enumActStatus: default, traerDatosEspecialidadEspecialista: false);

			// The first act of the disclaimer act type is returned, or null when the cita has
			// none.
			return acts.Where(a => a.ActTypeID == AppConfig.Instance.ActTypeIDDisclaimerVideoConsulta).FirstOrDefault();
		}

		/// <summary>
		/// Crear/Actualizar Disclaimer
		/// </summary>
		/// <param name="info">Id de la cita y datos llenados por paciente</param>
		[HttpPost]
		public async Task<Act> SetDisclaimer(DisclaimerInfo info)
		{
			// IdCita 0 counts as missing.
			if (info == null || info.IdCita == default)
			{
				throw new BusinessException(Textos.ParametrosIncorrectos);
			}

			// Without a configured disclaimer act type, a bare Exception is thrown before any
			// lookup.
			if (!AppConfig.Instance.ActTypeIDDisclaimerVideoConsulta.HasValue)
			{
				throw new Exception();
			}
			
			var role = LoggedRole(Roles.Paciente) ?? LoggedRole(Roles.Guest);
			if (role == null)
			{
				throw new UnauthorizedAccessException();
			}

			#region Asignando el paciente de la cita
			var cita = webfeelRepository.Turnos.Citas.Get(info.IdCita, Zenmevo.Webfeel.Models.Turnos.TraerDatos.SOLO_TURNO, false);
			if (cita.PacienteID != role.EntRoleID)
				throw new UnauthorizedAccessException();
			// The cita's patient list is replaced by a single Paciente built from the logged role,
			// so CitasService receives the session's patient identity.
			cita.Pacientes = new List<Paciente> { new Paciente(Roles.Paciente) { EntRoleID = role.EntRoleID, EntityID = role.EntityID } };
			#endregion

			return await new CitasService(dbContext).SetConsultaRemotaDisclaimer(cita).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Request body for SetDisclaimer; IdCita selects the cita and must be nonzero.
	/// </summary>
	public class DisclaimerInfo
	{
		public int IdCita { get; set; }
		public Dictionary<string, object> ExtraInfo { get; set; }
	}

}
