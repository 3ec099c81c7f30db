/*
 * Reads fixed XPath locations in an Act's XML into an AttestationDTO, turning missing or blank
 * values into null or into defaults; the other members are plain properties that FromAct fills.
 */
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

        /// <summary>
        /// Returns null only for a null act; otherwise IdCita comes from the argument, and a null
        /// XMLData leaves every field at its fallback: Payload, Model and Comment null, device type
        /// Ninguno and ThirdPersonAttestator false.
        /// </summary>
        public static AttestationDTO FromAct(Act act, int IDCita)
        {
            AttestationDTO attestation = null;
            if (act != null)
            {
                attestation = new AttestationDTO();
                attestation.IdCita = IDCita;
                XDocument xmlData = act?.XMLData;
                // Each XPath is evaluated twice, once for the blank test and once for the value,
                // and whitespace-only text counts as absent.
                string xpathValue = ((!string.IsNullOrWhiteSpace(xmlData != null ? xmlData.XPathSelectElement("/Attestation/AttestationData")?.Value : null)) ? xmlData?.XPathSelectElement("/Attestation/AttestationData")?.Value : null);
                attestation.Payload = ((!string.IsNullOrWhiteSpace(xpathValue)) ? xpathValue : null);
                // Enum.Parse throws ArgumentException when the element holds text that is neither
                // a member name, matched case-sensitively, nor an integer; only a missing or blank
                // element falls back to Ninguno.
                attestation.AttestationDevice = new AttestationDevice
                {
                    AttestationDeviceType = (AttestationDeviceType)Enum.Parse(typeof(AttestationDeviceType), ((!string.IsNullOrWhiteSpace(xmlData != null ? xmlData.XPathSelectElement("/Attestation/AttestationDevice/AttestationDeviceType")?.Value : null)) ? xmlData?.XPathSelectElement("/Attestation/AttestationDevice/AttestationDeviceType")?.Value : nameof(AttestationDeviceType.Ninguno))),
                    Model = ((!string.IsNullOrWhiteSpace(xmlData != null ? xmlData.XPathSelectElement("/Attestation/AttestationDevice/AttestationDeviceModel")?.Value : null)) ? xmlData?.XPathSelectElement("/Attestation/AttestationDevice/AttestationDeviceModel")?.Value : null)
                };
                // bool.Parse accepts only "true" or "false" in any case, so a value such as "1"
                // throws FormatException; this element and the comment are read under
                // AttestationDevice, not directly under Attestation.
                attestation.ThirdPersonAttestator = bool.Parse((!string.IsNullOrWhiteSpace(xmlData != null ? xmlData.XPathSelectElement("/Attestation/AttestationDevice/AttestationThirdPersonAttestator")?.Value : null)) ? xmlData?.XPathSelectElement("/Attestation/AttestationDevice/AttestationThirdPersonAttestator")?.Value : bool.FalseString);
                attestation.Comment = ((!string.IsNullOrWhiteSpace(xmlData != null ? xmlData.XPathSelectElement("/Attestation/AttestationDevice/AttestationComment")?.Value : null)) ? xmlData?.XPathSelectElement("/Attestation/AttestationDevice/AttestationComment")?.Value : null);
            }
            return attestation;
        }
    }
}
