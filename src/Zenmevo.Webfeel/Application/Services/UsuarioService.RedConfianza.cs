/*
 * Two static helpers mail a doctor the patient's answer to a Red Médica invitation. The acceptance
 * mail uses urlCliente as both the link target and the visible text, and the rejection mail has no
 * link. Each one blocks on EmailSender.SendAsync with GetAwaiter().GetResult(). The caller
 * therefore waits for the send, and a failure surfaces as the original exception rather than as an
 * AggregateException.
 */
using Zenmevo.Webfeel.Application.Messaging;

namespace Zenmevo.Webfeel.Application.Services
{
    /// <summary>Los mails que recibe el médico cuando el paciente responde su invitación a la Red Médica.</summary>
    public partial class UsuarioService
    {
        public static void SendConfirmacionAccesoMail(string email, string prefijoMedico, string nombreMedico, string nombrePaciente, string urlCliente, EmailSenderConfig config, string remitente) =>
            EmailSender.SendAsync(config, remitente, email, "Red Médica: solicitud aceptada",
                $"<p>{prefijoMedico} {nombreMedico}:</p><p>{nombrePaciente} aceptó sumarse a su Red Médica. Ya puede ver sus estudios en <a href=\"{urlCliente}\">{urlCliente}</a>.</p>").GetAwaiter().GetResult();

        public static void SendRechazoAccesoMail(string email, string prefijoMedico, string nombreMedico, string nombrePaciente, EmailSenderConfig config, string remitente) =>
            EmailSender.SendAsync(config, remitente, email, "Red Médica: solicitud rechazada",
                $"<p>{prefijoMedico} {nombreMedico}:</p><p>{nombrePaciente} no aceptó sumarse a su Red Médica.</p>").GetAwaiter().GetResult();
    }
}
