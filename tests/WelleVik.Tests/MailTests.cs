/*
 * Sends mail through MailService to real local servers and checks what arrives. StartServer
 * launches a Python script, waits until its port accepts connections and returns the folder where
 * that server drops each received message; WaitFile and WaitMessage poll that folder. The SMTP
 * sink (aiosmtpd) stores each message as JSON, a throwaway openssl certificate serves the
 * implicit-TLS test on port 465, and a local OAuth script serves the Gmail flow. Dispose kills
 * every started server and deletes the temporary folder. The tests need /usr/bin/python3, openssl,
 * cert-sync and Mono's user certificate stores.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace WelleVik.Tests
{
    public class MailTests : IDisposable
    {
        // Server SMTP di prova: aiosmtpd (Debian python3-aiosmtpd); ogni messaggio ricevuto diventa un JSON nella cartella.
        private const string SmtpSink = @"
import sys, os, ssl, json, time, threading, email, email.policy
from aiosmtpd.controller import Controller
port, folder = int(sys.argv[1]), sys.argv[2]
class Sink:
    async def handle_DATA(self, server, session, env):
        m = email.message_from_bytes(env.original_content, policy=email.policy.default)
        att = {a.get_filename(): a.get_payload(decode=True).decode() for a in m.iter_attachments()}
        data = {'from': env.mail_from, 'to': env.rcpt_tos, 'subject': m['subject'], 'body': m.get_body(('plain',)).get_content(), 'attachments': att}
        name = os.path.join(folder, str(time.time_ns()))
        open(name + '.tmp', 'w').write(json.dumps(data))
        os.rename(name + '.tmp', name + '.json')
        return '250 OK'
ctx = None
if len(sys.argv) > 3:
    ctx = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
    ctx.load_cert_chain(sys.argv[3], sys.argv[4])
Controller(Sink(), hostname='127.0.0.1', port=port, ssl_context=ctx).start()
threading.Event().wait()
";

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "wv_mail_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Every started server is tracked so that Dispose can stop it.
        /// </summary>
        private readonly List<Process> _servers = new List<Process>();

        public MailTests()
        {
            Directory.CreateDirectory(_dir);
            File.WriteAllText(Path.Combine(_dir, "sink.py"), SmtpSink);
        }

        public void Dispose()
        {
            foreach (Process p in _servers)
            {
                // A server that has already exited makes Kill throw; the error is ignored so the
                // rest are still stopped.
                try { p.Kill(); p.WaitForExit(5000); } catch { }
            }
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// The system picks a free port; the listener is closed at once so the server can bind that
        /// port.
        /// </summary>
        private static int FreePort()
        {
            TcpListener l = new TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Both output streams are read to the end before WaitForExit, and on a nonzero exit code
        /// the assertion message carries the tool's output.
        /// </summary>
        private static string Run(string file, string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                string output = p.StandardOutput.ReadToEnd(), errors = p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, output + errors);
                return output;
            }
        }

        /// <summary>
        /// Each server gets its own inbox named after its port; the {dir} placeholder in args
        /// becomes the quoted folder, and the port is polled up to 150 times at 100 ms intervals
        /// (about 15 seconds) before giving up with TimeoutException.
        /// </summary>
        private string StartServer(string script, int port, string args)
        {
            string folder = Path.Combine(_dir, "in_" + port);
            Directory.CreateDirectory(folder);
            _servers.Add(Process.Start(new ProcessStartInfo("/usr/bin/python3", "\"" + script + "\" " + args.Replace("{dir}", "\"" + folder + "\""))
            {
                UseShellExecute = false
            }));
            for (int i = 0; i < 150; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return folder; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new TimeoutException("server on port " + port + " did not start");
        }

        /// <summary>
        /// Polls up to 100 times at 100 ms intervals (about 10 seconds) and returns the content of
        /// the first matching file.
        /// </summary>
        private static string WaitFile(string folder, string pattern)
        {
            for (int i = 0; i < 100; i++)
            {
                string file = Directory.GetFiles(folder, pattern).FirstOrDefault();
                if (file != null) return File.ReadAllText(file);
                Thread.Sleep(100);
            }
            throw new TimeoutException("no message in " + folder);
        }

        private static Dictionary<string, object> WaitMessage(string folder)
        {
            // JavaScriptSerializer turns JSON arrays into ArrayList and objects into nested
            // dictionaries, which is why the tests cast "to" and "attachments" that way.
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(WaitFile(folder, "*.json"));
        }

        private static AppConfig Config(int port, bool ssl)
        {
            return new AppConfig
            {
                MailSenderAddress = "backup@zalnonia.test", MailSenderName = "ZalnoNia Backup", MailSmtpServer = "127.0.0.1",
                MailSmtpPort = port, MailUseSsl = ssl, MailRecipient1 = "uno@a.test", MailRecipient2 = "due@b.test", MailRecipient3 = "tre@c.test"
            };
        }

        [Fact]
        public void ResultMailArrivesWithSubjectBodySenderRecipientsAndAttachment()
        {
            int port = FreePort();
            string inbox = StartServer(Path.Combine(_dir, "sink.py"), port, port + " {dir}");
            string log = Path.Combine(_dir, "Backup_20250101_120000.log");
            File.WriteAllText(log, "Copiati: 3 file");

            MailService.Send(Config(port, false), string.Empty, "Esito backup ZalnoNia - Completato", "Esito: Completato", log);

            Dictionary<string, object> m = WaitMessage(inbox);
            Assert.Equal("backup@zalnonia.test", m["from"]);
            // All three configured recipients must appear, in the order they were set.
            Assert.Equal(new object[] { "uno@a.test", "due@b.test", "tre@c.test" }, (object[])((System.Collections.ArrayList)m["to"]).ToArray());
            Assert.Equal("Esito backup ZalnoNia - Completato", m["subject"]);
            Assert.Equal("Esito: Completato", ((string)m["body"]).Trim());
            // The attachment arrives under the log file's name with its text unchanged.
            Assert.Equal("Copiati: 3 file", ((Dictionary<string, object>)m["attachments"])["Backup_20250101_120000.log"]);
        }

        [Fact]
        public void Port465UsesImplicitTlsAndValidatesTheCertificate()
        {
            string cert = Path.Combine(_dir, "cert.pem"), key = Path.Combine(_dir, "key.pem");
            // The certificate is valid for one day, carries a random CN so each run adds a
            // distinct certificate, and names localhost in its subject alternative name to match
            // MailSmtpServer.
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 1 -subj \"/CN=ZalnoNia test " + Guid.NewGuid().ToString("N") +
                "\" -addext subjectAltName=DNS:localhost -keyout \"" + key + "\" -out \"" + cert + "\"");
            string inbox = StartServer(Path.Combine(_dir, "sink.py"), 465, "465 {dir} \"" + cert + "\" \"" + key + "\"");
            AppConfig config = Config(465, true);
            config.MailSmtpServer = "localhost"; // Mono non confronta i nomi IP del certificato

            // Certificato non attendibile: l'invio viene rifiutato.
            Assert.ThrowsAny<Exception>(() => MailService.Send(config, string.Empty, "SMTPS", "Prova 465", null));

            // Attendibile solo per questa prova: archivio utente di Mono (legacy e BTLS), tolto alla fine.
            string btlsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust",
                Run("openssl", "x509 -noout -hash -in \"" + cert + "\"").Trim() + ".0");
            Run("cert-sync", "--user \"" + cert + "\"");
            try
            {
                MailService.Send(config, string.Empty, "SMTPS", "Prova 465", null);
                Dictionary<string, object> m = WaitMessage(inbox);
                Assert.Equal("SMTPS", m["subject"]);
                Assert.Equal("Prova 465", ((string)m["body"]).Trim());
            }
            finally
            {
                // Removes the certificate from the user's Root store and deletes the BTLS copy, so
                // trust granted by cert-sync does not outlive the test.
                X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Remove(new X509Certificate2(cert));
                store.Close();
                File.Delete(btlsFile);
            }
        }

        [Fact]
        public void RecipientsAndSettingsAreCheckedWithTheTranslatedMessages()
        {
            AppConfig config = Config(25, false);
            config.MailRecipient1 = config.MailRecipient2 = config.MailRecipient3 = " ";
            config.MailRecipient = "a@x.test; b@x.test, A@x.test";
            Assert.Equal(new[] { "a@x.test", "b@x.test" }, MailService.GetRecipients(config));

            config.MailRecipient = string.Empty;
            Exception ex = Assert.ThrowsAny<Exception>(() => MailService.Send(config, "", "s", "b", null));
            Assert.Equal(Localization.L("Inserire almeno un destinatario."), ex.Message);

            // With a recipient present, port 0 is the next check to fail.
            config.MailRecipient2 = "due@b.test";
            config.MailSmtpPort = 0;
            Assert.Equal(Localization.L("La porta SMTP non è valida."), Assert.ThrowsAny<Exception>(() => MailService.Send(config, "", "s", "b", null)).Message);
            // With the port still 0, enabling OAuth yields the Gmail message instead, so under
            // OAuth the missing Gmail link is reported ahead of the port.
            config.MailUseGmailOAuth = true;
            Assert.Equal(Localization.L("Collegare prima l'account Gmail dal pulsante dedicato."), Assert.ThrowsAny<Exception>(() => MailService.Send(config, "", "s", "b", null)).Message);
        }

        [Fact]
        public void GmailAuthorizeSendAndRevokeAgainstTheStandIn()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "google_oauth.py"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            int port = FreePort();
            string sent = StartServer(Path.Combine(root, "stubs", "google_oauth.py"), port, "--port " + port + " --dir {dir} --account collegato@gmail.com");

            // Il "browser": apre la pagina di consenso con una GET e segue il rinvio al loopback del programma.
            string bin = Path.Combine(_dir, "bin");
            Directory.CreateDirectory(bin);
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\n/usr/bin/python3 -c 'import sys,urllib.request; urllib.request.urlopen(sys.argv[1])' \"$1\"\n");
            Run("chmod", "+x \"" + Path.Combine(bin, "xdg-open") + "\"");
            string oldPath = Environment.GetEnvironmentVariable("PATH");
            // Prefixing PATH makes this script the xdg-open that gets found first.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + oldPath);
            // Points the OAuth service at the local server, with a client id after the space.
            Environment.SetEnvironmentVariable("WELLEVIK_GOOGLE_OAUTH", "http://127.0.0.1:" + port + " wellevik-test-client");
            try
            {
                AppConfig config = Config(587, true);
                Assert.Equal("collegato@gmail.com", GmailOAuthService.Authorize(config));
                // Authorize stores the refresh token in protected form on the config; it must
                // decrypt to a non-empty value.
                string refreshToken = CredentialProtector.Unprotect(config.MailGoogleRefreshTokenProtected);
                Assert.NotEmpty(refreshToken);

                config.MailUseGmailOAuth = true;
                MailService.Send(config, string.Empty, "Esito via Gmail", "Corpo Gmail", null);
                // The local server saves each message sent through the Gmail path as .eml; headers
                // end in CRLF and the body is base64-encoded.
                string message = WaitFile(sent, "*.eml");
                Assert.Contains("Subject: Esito via Gmail\r\n", message);
                Assert.Contains("To: uno@a.test, due@b.test, tre@c.test\r\n", message);
                Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("Corpo Gmail")), message);

                // After revocation, the stored token no longer works and Send fails with the
                // localized Gmail error prefix.
                GmailOAuthService.Revoke(refreshToken);
                Exception ex = Assert.ThrowsAny<Exception>(() => MailService.Send(config, string.Empty, "Dopo revoca", "x", null));
                Assert.StartsWith(Localization.L("Comunicazione con Gmail non riuscita"), ex.Message);
            }
            finally
            {
                // Restores PATH and removes the OAuth override so later tests see the original
                // environment.
                Environment.SetEnvironmentVariable("PATH", oldPath);
                Environment.SetEnvironmentVariable("WELLEVIK_GOOGLE_OAUTH", null);
            }
        }
    }
}
