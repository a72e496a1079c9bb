using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;

namespace WelleVik
{
    /// <summary>
    /// Implicit TLS: the TLS handshake runs right after connecting and the 220 greeting is read
    /// over TLS. No STARTTLS is used.
    /// </summary>
    internal static class SmtpImplicitTlsClient
    {
        private const int TimeoutMilliseconds = 30000;

        public static void Send(string host, int port, string username, string password, string fromAddress, string fromName, IList<string> recipients, string subject, string body, string attachmentPath)
        {
            // The message is built before connecting, so an attachment read error fails without
            // any network traffic.
            byte[] message = BuildMessage(fromAddress, fromName, recipients, subject, body, attachmentPath);
            using (TcpClient client = new TcpClient())
            {
                IAsyncResult connected = client.BeginConnect(host, port, null, null);
                // BeginConnect has no timeout of its own. After 30 s the client is closed and a
                // timeout is reported.
                if (!connected.AsyncWaitHandle.WaitOne(TimeoutMilliseconds))
                {
                    try { client.Close(); } catch {}
                    throw new TimeoutException(Localization.L("Il server SMTP non risponde. Verificare nome del server, porta e che il firewall non blocchi la connessione."));
                }
                // Rethrows any connection failure, such as a refused connection or an unknown
                // host.
                client.EndConnect(connected);
                client.ReceiveTimeout = TimeoutMilliseconds;
                client.SendTimeout = TimeoutMilliseconds;

                using (SslStream ssl = new SslStream(client.GetStream(), false))
                {
                    ssl.ReadTimeout = TimeoutMilliseconds;
                    ssl.WriteTimeout = TimeoutMilliseconds;
                    // Certificate revocation is checked and no client certificate is sent.
                    ssl.AuthenticateAsClient(host, null, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, true);
                    Expect(ssl, 220, null);

                    string ehlo = Command(ssl, "EHLO " + LocalHostName(), 250, null);
                    if (!string.IsNullOrEmpty(username))
                    {
                        // This is a substring test over the whole EHLO reply. It picks PLAIN when
                        // "AUTH" and "PLAIN" both appear anywhere, otherwise it falls back to
                        // LOGIN.
                        string ehloUpper = ehlo.ToUpperInvariant();
                        if (ehloUpper.Contains("AUTH") && ehloUpper.Contains("PLAIN"))
                        {
                            // PLAIN payload: empty authorization identity, NUL, user, NUL,
                            // password.
                            string plain = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + username + "\0" + (password ?? string.Empty)));
                            // The masked log text keeps credentials out of error messages.
                            Command(ssl, "AUTH PLAIN " + plain, 235, "AUTH PLAIN ***");
                        }
                        else
                        {
                            Command(ssl, "AUTH LOGIN", 334, null);
                            Command(ssl, Convert.ToBase64String(Encoding.UTF8.GetBytes(username)), 334, null);
                            Command(ssl, Convert.ToBase64String(Encoding.UTF8.GetBytes(password ?? string.Empty)), 235, "AUTH LOGIN ***");
                        }
                    }

                    Command(ssl, "MAIL FROM:<" + fromAddress + ">", 250, null);
                    foreach (string recipient in recipients)
                    {
                        // 251 means the server will forward to the recipient, so it also counts as
                        // accepted.
                        Command(ssl, "RCPT TO:<" + recipient + ">", 250, 251);
                    }
                    Command(ssl, "DATA", 354, null);
                    // The message ends in CRLF and every body line is base64, so no line starts
                    // with '.'. That lets the lone "." below end DATA without dot-stuffing.
                    ssl.Write(message, 0, message.Length);
                    Command(ssl, ".", 250, null);
                    // The message is already accepted here, so QUIT is sent without waiting for a
                    // reply and failures are ignored.
                    try { WriteLine(ssl, "QUIT"); } catch {}
                }
            }
        }

        internal static byte[] BuildMessage(string fromAddress, string fromName, IList<string> recipients, string subject, string body, string attachmentPath)
        {
            StringBuilder m = new StringBuilder();
            // The display name is omitted when it is blank or equal to the address.
            string fromDisplay = string.IsNullOrWhiteSpace(fromName) || fromName == fromAddress ? "<" + fromAddress + ">" : EncodeWord(fromName) + " <" + fromAddress + ">";
            m.Append("From: ").Append(fromDisplay).Append("\r\n");
            m.Append("To: ").Append(string.Join(", ", recipients)).Append("\r\n");
            m.Append("Subject: ").Append(EncodeWord(subject ?? string.Empty)).Append("\r\n");
            // Invariant culture keeps day and month names in English, e.g. "Mon, 03 Feb 2025
            // 14:05:09 +0100".
            m.Append("Date: ").Append(DateTime.Now.ToString("ddd, dd MMM yyyy HH:mm:ss ", System.Globalization.CultureInfo.InvariantCulture)).Append(TimeZoneOffset()).Append("\r\n");
            string domain = fromAddress.Contains("@") ? fromAddress.Substring(fromAddress.IndexOf('@') + 1) : "localhost";
            m.Append("Message-ID: <").Append(Guid.NewGuid().ToString("N")).Append("@").Append(domain).Append(">\r\n");
            m.Append("MIME-Version: 1.0\r\n");

            // A path that does not exist sends the message without an attachment and without an
            // error.
            bool hasAttachment = !string.IsNullOrWhiteSpace(attachmentPath) && File.Exists(attachmentPath);
            string textPart = "Content-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n" + Base64Lines(Encoding.UTF8.GetBytes(body ?? string.Empty));
            if (!hasAttachment)
            {
                m.Append(textPart);
            }
            else
            {
                string boundary = "=_ZalnoNia_" + Guid.NewGuid().ToString("N");
                string name = EncodeWord(Path.GetFileName(attachmentPath));
                m.Append("Content-Type: multipart/mixed; boundary=\"").Append(boundary).Append("\"\r\n\r\n");
                m.Append("--").Append(boundary).Append("\r\n").Append(textPart);
                m.Append("--").Append(boundary).Append("\r\n");
                m.Append("Content-Type: application/octet-stream; name=\"").Append(name).Append("\"\r\n");
                m.Append("Content-Transfer-Encoding: base64\r\n");
                m.Append("Content-Disposition: attachment; filename=\"").Append(name).Append("\"\r\n\r\n");
                m.Append(Base64Lines(File.ReadAllBytes(attachmentPath)));
                m.Append("--").Append(boundary).Append("--\r\n");
            }
            // Body, subject, display name and file name are already base64 or encoded-words, so
            // ASCII only has to carry the addresses as given.
            return Encoding.ASCII.GetBytes(m.ToString());
        }

        private static string Base64Lines(byte[] data)
        {
            string b = Convert.ToBase64String(data);
            // Lines are 76 chars plus CRLF. Example: 100 bytes give 136 chars, i.e. lines of 76
            // and 60, 140 chars with CRLFs.
            StringBuilder sb = new StringBuilder(b.Length + (b.Length / 76) * 2 + 2);
            for (int i = 0; i < b.Length; i += 76)
            {
                sb.Append(b, i, Math.Min(76, b.Length - i)).Append("\r\n");
            }
            return sb.ToString();
        }

        private static string EncodeWord(string text)
        {
            bool ascii = true;
            foreach (char c in text)
            {
                // Control characters and '"' also force encoding, because the file name is written
                // inside quoted parameters.
                if (c < 32 || c > 126 || c == '"') { ascii = false; break; }
            }
            if (ascii) return text;
            // The whole text becomes one encoded-word and is not split for line length.
            return "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) + "?=";
        }

        private static string TimeZoneOffset()
        {
            TimeSpan o = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
            // Hours and minutes are taken absolute separately. Example: UTC-3:30 gives "-0330".
            return (o < TimeSpan.Zero ? "-" : "+") + Math.Abs(o.Hours).ToString("00") + Math.Abs(o.Minutes).ToString("00");
        }

        private static string LocalHostName()
        {
            try
            {
                string name = Dns.GetHostName();
                StringBuilder sb = new StringBuilder();
                foreach (char c in name)
                {
                    // && binds tighter than ||, so only ASCII letters and digits, '-' and '.' are
                    // kept for the EHLO argument.
                    if (char.IsLetterOrDigit(c) && c < 128 || c == '-' || c == '.') sb.Append(c);
                }
                return sb.Length > 0 ? sb.ToString() : "localhost";
            }
            catch { return "localhost"; }
        }

        private static string Command(Stream stream, string line, int expected, string logText = null)
        {
            WriteLine(stream, line);
            return Expect(stream, expected, logText ?? line);
        }

        /// <summary>
        /// For commands that accept a second reply code. The command line itself is used as the log
        /// text.
        /// </summary>
        private static string Command(Stream stream, string line, int expected, int alternative)
        {
            WriteLine(stream, line);
            return Expect(stream, expected, line, alternative);
        }

        private static void WriteLine(Stream stream, string line)
        {
            byte[] data = Encoding.UTF8.GetBytes(line + "\r\n");
            stream.Write(data, 0, data.Length);
            stream.Flush();
        }

        private static string Expect(Stream stream, int expected, string sentCommand, int alternative = -1)
        {
            StringBuilder response = new StringBuilder();
            int code;
            string line;
            do
            {
                line = ReadLine(stream);
                response.Append(line).Append("\n");
                // A "250-" line continues a multiline reply. The loop stops at a line without '-'
                // after the code, and that last line's code is the one checked.
                if (line.Length < 3 || !int.TryParse(line.Substring(0, 3), out code))
                    throw new IOException(Localization.L("Risposta non valida dal server SMTP") + ": " + line);
            }
            while (line.Length > 3 && line[3] == '-');

            if (code != expected && code != alternative)
            {
                string text = response.ToString().Trim();
                // 530, 534 and 535 are reported as a credentials problem.
                if (code == 535 || code == 534 || code == 530)
                    throw new InvalidOperationException(Localization.L("Il server SMTP ha rifiutato nome utente o password.") + "\r\n\r\n" + text);
                throw new InvalidOperationException(Localization.L("Il server SMTP ha rifiutato l'invio") + (string.IsNullOrEmpty(sentCommand) ? string.Empty : " (" + sentCommand + ")") + ":\r\n\r\n" + text);
            }
            return response.ToString();
        }

        private static string ReadLine(Stream stream)
        {
            List<byte> bytes = new List<byte>(128);
            while (true)
            {
                int value = stream.ReadByte();
                if (value < 0) throw new IOException(Localization.L("Il server SMTP ha chiuso la connessione."));
                if (value == '\n') break;
                if (value != '\r') bytes.Add((byte)value);
                // A line longer than 8192 bytes is cut, and the rest is read as the next line.
                if (bytes.Count > 8192) break;
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }
    }
}
