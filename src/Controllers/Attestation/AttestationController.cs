/*
 * Saves and reads a patient's attestation for a cita, held as an Act through AttestationService.
 * SaveAttestation validates the request and the app configuration, then looks up any existing
 * attestation for the cita. It creates a new one when none is found and updates the found act
 * otherwise. GetAttestation converts the looked-up act, possibly null, into an AttestationDTO.
 */
using Zenmevo.PrestadoresAPI.Models;
using Zenmevo.Webfeel;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Repositories.Turnos;
using Zenmevo.Webfeel.Application.Services.Turnos;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.DTO;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace Zenmevo.PrestadoresAPI.Controllers.Attestation
{
    public class AttestationController : WAController
    {
        private AttestationService attestationService;

        public AttestationController()
        {
            attestationService = new AttestationService(dbContext);
        }

        [HttpPost]
        public async Task<Webfeel.Models.Act> SaveAttestation(AttestationDTO attestationDTO)
        {


            // Rejected with a BusinessException, before any lookup, when the body or its device is
            // missing.
            if (attestationDTO == null || attestationDTO.AttestationDevice == null)
            {
                throw new BusinessException(Textos.ParametrosIncorrectos);
            }


            // The attestation act type must be configured; without it the request fails even when
            // the input is valid.
            if (!AppConfig.Instance.ActTypeIDAttestation.HasValue)
            {

                throw new BusinessException(Textos.AplicacionMalConfigurada);
            }


            var act = await attestationService.GetPatientAttestation(attestationDTO.IdCita);
            
            // No existing act for this cita means a new attestation; otherwise the found act is
            // updated with the same fields.
            if (act == null)
            {
                return await attestationService.PatientAttest(
                    attestationDTO.IdCita,
                    attestationDTO.Payload,
                    attestationDTO.AttestationDevice,
                    attestationDTO.Comment,
                    attestationDTO.ThirdPersonAttestator
                    );
            }

            return await attestationService.UpdateAttestation(
                act,
                attestationDTO.IdCita,
                attestationDTO.Payload,
                attestationDTO.AttestationDevice,
                attestationDTO.Comment,
                attestationDTO.ThirdPersonAttestator
            );
        }
        [HttpGet]
        public async Task<AttestationDTO> GetAttestation(int IDCita)
        {
            var act = await attestationService.GetPatientAttestation(IDCita);

            return AttestationDTO.FromAct(act, IDCita);
        }
    }
}
