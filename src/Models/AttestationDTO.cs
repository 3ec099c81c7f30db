using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.General;
using System;
using System.Web;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Zenmevo.PrestadoresAPI.Models
{
    public class AttestationDTO
    {
        public int IdCita { get; set; }

        public string Payload { get; set; }
        public AttestationDevice AttestationDevice { get; set; }
        public bool ThirdPersonAttestator { get; set; }
        public string Comment { get; set; }

        public static AttestationDTO FromAct(Act act, int IDCita)
        {
            AttestationDTO attestation = null;
            if (act != null)
            {
                AttestationDTO attestationDTO = new AttestationDTO();
                attestation = attestationDTO;
                attestationDTO.IdCita = IDCita;
                XDocument xMLData = act?.XMLData;
                string xpathValue = ((!string.IsNullOrWhiteSpace(xMLData != null ? xMLData.XPathSelectElement("/Attestation/AttestationData")?.Value : (string)null)) ? xMLData?.XPathSelectElement("/Attestation/AttestationData")?.Value : null);
                attestationDTO.Payload = ((!string.IsNullOrWhiteSpace(xpathValue)) ? xpathValue : null);
                attestationDTO.AttestationDevice = new AttestationDevice
                {
                    AttestationDeviceType = (AttestationDeviceType)Enum.Parse(typeof(AttestationDeviceType), ((!string.IsNullOrWhiteSpace(xMLData != null ? xMLData.XPathSelectElement("/Attestation/AttestationDevice/AttestationDeviceType")?.Value : (string)null)) ? xMLData?.XPathSelectElement("/Attestation/AttestationDevice/AttestationDeviceType")?.Value : nameof(AttestationDeviceType.Ninguno))),
                    Model = ((!string.IsNullOrWhiteSpace(xMLData != null ? xMLData.XPathSelectElement("/Attestation/AttestationDevice/AttestationDeviceModel")?.Value : (string)null)) ? xMLData?.XPathSelectElement("/Attestation/AttestationDevice/AttestationDeviceModel")?.Value : null)
                };
                attestationDTO.ThirdPersonAttestator = bool.Parse((!string.IsNullOrWhiteSpace(xMLData != null ? xMLData.XPathSelectElement("/Attestation/AttestationDevice/AttestationThirdPersonAttestator")?.Value : (string)null)) ? xMLData?.XPathSelectElement("/Attestation/AttestationDevice/AttestationThirdPersonAttestator")?.Value : bool.FalseString);
                attestationDTO.Comment = ((!string.IsNullOrWhiteSpace(xMLData != null ? xMLData.XPathSelectElement("/Attestation/AttestationDevice/AttestationComment")?.Value : (string)null)) ? xMLData?.XPathSelectElement("/Attestation/AttestationDevice/AttestationComment")?.Value : null);
            }
            return attestation;
        }
    }
}
