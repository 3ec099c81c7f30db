/*
 * Describes an attestation device by type and model; new instances default to Ninguno (0).
 */
namespace Zenmevo.Webfeel.Models.General
{
    public enum AttestationDeviceType
    {
        Ninguno = 0,
        Tablet = 1,
        Biometrico = 2
    }

    public class AttestationDevice
    {
        public AttestationDeviceType AttestationDeviceType { get; set; }
        public string Model { get; set; }
    }
}
