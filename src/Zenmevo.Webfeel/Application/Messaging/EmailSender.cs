/*
 * Sends one HTML mail over SMTP with a UTF-8 subject and body; the client and the message are
 * disposed once the send finishes.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;

namespace Zenmevo.Webfeel.Application.Messaging
{
    /// <summary>Envía mails por SMTP con la configuración de EmailSettings; si EmailForzado tiene direcciones, van a ellas; los adjuntos son archivos.</summary>
    public static class EmailSender
    {
        public static async Task SendAsync(EmailSenderConfig config, string remitente, string destinatario, string asunto, string cuerpoHtml, IEnumerable<string> adjuntos = null)
        {
            // A non-empty EmailForzado list replaces the recipient: destinatario is then ignored
            // and the mail goes to every forced address.
            var forzados = AppConfig.Instance.WebfeelSettings?.EmailForzado;
            using (var client = new SmtpClient(config.Host.URL, config.Host.Port) { EnableSsl = config.Host.SSL, DeliveryMethod = SmtpDeliveryMethod.Network })
            using (var mail = new MailMessage { From = new MailAddress(remitente), Subject = asunto, Body = cuerpoHtml, IsBodyHtml = true, SubjectEncoding = Encoding.UTF8, BodyEncoding = Encoding.UTF8 })
            {
                foreach (var to in forzados != null && forzados.Count > 0 ? forzados : new List<string> { destinatario })
                    mail.To.Add(to);
                // Each entry is a file path opened as an attachment; null means no attachments.
                foreach (var file in adjuntos ?? new string[0])
                    mail.Attachments.Add(new Attachment(file));
                // Credentials are set only when a user name is given; otherwise the client sends
                // without them.
                if (!string.IsNullOrEmpty(config.Credenciales?.User))
                    client.Credentials = new NetworkCredential(config.Credenciales.User, config.Credenciales.Pass);
                await client.SendMailAsync(mail).ConfigureAwait(false);
            }
        }
    }
}
