/*
 * Records and reads a patient's attestation of attending an appointment, stored as an act on that
 * appointment. PatientAttest and UpdateAttestation both build an XML document with Xml and hand it
 * to CitasService.GuardarActo together with the act type from ActType. PatientAttest first loads
 * the appointment to pass its patient, while UpdateAttestation passes the existing act instead.
 * GetPatientAttestation returns the first of the appointment's acts with that type, or null. All
 * work runs synchronously, and the results come back as already completed tasks.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Zenmevo.Webfeel.Application.Repositories.Turnos;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.General;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.Webfeel.Application.Services.Turnos
{
    /// <summary>
    /// La atestación de que el paciente asistió a su cita: lo que registró el dispositivo (firma, biometría), en un acto de la cita
    /// de tipo ActTypeIDAttestation. El dispositivo debe ser uno de AttestationDevices, si se configuran.
    /// </summary>
    public class AttestationService
    {
        private readonly DBContext dbContext;

        public AttestationService(DBContext dbContext)
        {
            this.dbContext = dbContext;
        }

        /// <summary>
        /// Read on every access, and throws a BusinessException when the setting is null.
        /// GetPatientAttestation reads it only once per act, so an appointment with no acts returns
        /// null without ever checking the setting.
        /// </summary>
        private static int ActType => AppConfig.Instance.ActTypeIDAttestation ?? throw new BusinessException(Textos.AplicacionMalConfigurada);

        public async Task<Act> GetPatientAttestation(int idCita) =>
            (await new CitasRepository(dbContext).GetActsAsync(idCita).ConfigureAwait(false)).FirstOrDefault(a => a.ActTypeID == ActType);

        public Task<Act> PatientAttest(int idCita, string payload, AttestationDevice device, string comment, bool thirdPersonAttestator)
        {
            var cita = new CitasRepository(dbContext).Get(idCita, TraerDatos.SOLO_TURNO, false);
            return Task.FromResult(new CitasService(dbContext).GuardarActo(idCita, ActType, Xml(idCita, payload, device, comment, thirdPersonAttestator), cita.PacienteID, null));
        }

        public Task<Act> UpdateAttestation(Act act, int idCita, string payload, AttestationDevice device, string comment, bool thirdPersonAttestator) =>
            Task.FromResult(new CitasService(dbContext).GuardarActo(idCita, ActType, Xml(idCita, payload, device, comment, thirdPersonAttestator), null, act));

        private static XDocument Xml(int idCita, string payload, AttestationDevice device, string comment, bool thirdPersonAttestator)
        {
            var habilitados = AppConfig.Instance.WebfeelSettings.AttestationDevices;
            // The check runs only when the configured list is non-null and non-empty. A device
            // then passes only if some non-null entry matches both its type and its model, and two
            // null models count as a match.
            if (habilitados?.Count > 0 && !habilitados.Any(d => d != null && d.AttestationDeviceType == device.AttestationDeviceType && d.Model == device.Model))
                throw new BusinessException("El dispositivo de atestación no está habilitado.");
            // A null payload, model or comment leaves its element out, because XElement skips null
            // content. The third-person flag is written as true or false.
            return new XDocument(new XElement("Attestation", new XElement("IdCita", idCita), payload == null ? null : new XElement("AttestationData", payload),
                new XElement("AttestationDevice", new XElement("AttestationDeviceType", device.AttestationDeviceType), device.Model == null ? null : new XElement("AttestationDeviceModel", device.Model),
                    new XElement("AttestationThirdPersonAttestator", thirdPersonAttestator), comment == null ? null : new XElement("AttestationComment", comment))));
        }
    }
}
