/*
 * Sends a message to the profile's recipients by one of three routes chosen from the settings. The
 * routes are GmailOAuthService with an access token obtained from the stored refresh token,
 * SmtpImplicitTlsClient for port 465 with SSL, or System.Net.Mail's SmtpClient otherwise. The
 * recipient list from GetRecipients is checked before any route, so an empty list stops the send.
 * Missing or invalid settings raise InvalidOperationException with a translated message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace WelleVik
{
    // Invio delle mail (prova ed esito backup): Gmail OAuth, SMTP con SSL implicito (465) o STARTTLS.
    internal static class MailService
    {
        /// <summary>
        /// The three recipient fields take priority; the single MailRecipient field is split on ';'
        /// or ',' only when all three are blank.
        /// </summary>
        public static List<string> GetRecipients(AppConfig config)
        {
            IEnumerable<string> list = new[] { config.MailRecipient1, config.MailRecipient2, config.MailRecipient3 };
            if (list.All(string.IsNullOrWhiteSpace))
                list = (config.MailRecipient ?? string.Empty).Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
            return list.Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static void Send(AppConfig config, string password, string subject, string body, string attachmentPath)
        {
            List<string> recipients = GetRecipients(config);
            if (recipients.Count == 0)
                throw new InvalidOperationException(Localization.L("Inserire almeno un destinatario."));

            // The Gmail route skips the sender, server and port checks, and a null sender becomes
            // an empty string.
            if (config.MailUseGmailOAuth)
            {
                if (string.IsNullOrWhiteSpace(config.MailGoogleRefreshTokenProtected))
                    throw new InvalidOperationException(Localization.L("Collegare prima l'account Gmail dal pulsante dedicato."));
                // The refresh token is stored protected; an empty result after unprotecting means
                // the account has to be linked again.
                string refreshToken = CredentialProtector.Unprotect(config.MailGoogleRefreshTokenProtected);
                if (string.IsNullOrEmpty(refreshToken))
                    throw new InvalidOperationException(Localization.L("Il collegamento Gmail non è disponibile. Collegare di nuovo l'account."));
                string accessToken = GmailOAuthService.GetAccessToken(refreshToken);
                GmailOAuthService.SendMessage(accessToken, SmtpImplicitTlsClient.BuildMessage(config.MailSenderAddress ?? string.Empty,
                    config.MailSenderName, recipients, subject, body, attachmentPath));
                return;
            }

            if (string.IsNullOrWhiteSpace(config.MailSenderAddress))
                throw new InvalidOperationException(Localization.L("Inserire l'indirizzo del mittente."));
            if (string.IsNullOrWhiteSpace(config.MailSmtpServer))
                throw new InvalidOperationException(Localization.L("Inserire il server SMTP."));
            if (config.MailSmtpPort < 1 || config.MailSmtpPort > 65535)
                throw new InvalidOperationException(Localization.L("La porta SMTP non è valida."));

            string server = config.MailSmtpServer.Trim();
            string sender = config.MailSenderAddress.Trim();
            // Port 465 without SSL falls through to SmtpClient with no encryption. Any other port
            // with SSL uses SmtpClient's EnableSsl, which negotiates STARTTLS.
            if (config.MailSmtpPort == 465 && config.MailUseSsl)
            {
                // System.Net.Mail non gestisce l'SSL implicito.
                SmtpImplicitTlsClient.Send(server, config.MailSmtpPort, config.MailUsername, password, sender, config.MailSenderName,
                    recipients, subject, body, attachmentPath);
                return;
            }

            using (MailMessage message = new MailMessage())
            using (SmtpClient client = new SmtpClient(server, config.MailSmtpPort) { EnableSsl = config.MailUseSsl, Timeout = 30000 })
            {
                message.From = new MailAddress(sender, config.MailSenderName);
                foreach (string recipient in recipients) message.To.Add(recipient);
                message.Subject = subject;
                message.Body = body;
                message.SubjectEncoding = message.BodyEncoding = new UTF8Encoding(false); // senza BOM nel testo
                // A missing attachment file is skipped silently and the mail is still sent.
                if (!string.IsNullOrWhiteSpace(attachmentPath) && File.Exists(attachmentPath))
                    message.Attachments.Add(new Attachment(attachmentPath));
                // Credentials are set only when a username is given; the password comes from the
                // caller, not from config.
                if (!string.IsNullOrWhiteSpace(config.MailUsername))
                    client.Credentials = new NetworkCredential(config.MailUsername, password);
                client.Send(message);
            }
        }
    }
}
