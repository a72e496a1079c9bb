/*
 * Tests the cloud helpers against a local WebDAV server started with rclone, so no external
 * service is needed except in the OAuth test. The constructor builds a small served tree, picks a
 * free loopback port, starts rclone serve webdav with a user and password, and waits until the
 * port accepts connections. Tests then configure a uniquely named Synology remote against that
 * server through Connect. Dispose removes the remote and its stored credentials, stops the server
 * and deletes the files. The path-helper test needs no server, and the OAuth test starts a Dropbox
 * configuration only to cancel it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace WelleVik.Tests
{
    // Cloud locale: "rclone serve webdav" su 127.0.0.1 (porta libera) con utente e password,
    // collegato come remote Synology con un nome unico che il test cancella alla fine.
    public sealed class CloudTests : IDisposable
    {
        /// <summary>
        /// A temporary root for each instance; the served folder and every local copy live below
        /// it.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "wv_cloud_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Eight hex characters make the remote name unique, so tests do not collide with each
        /// other or with remotes already in the rclone config.
        /// </summary>
        private readonly string _remote = "talrovel_synology_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Resolved from a default AppConfig; every server start and every CloudSupport call in the
        /// tests uses this executable.
        /// </summary>
        private readonly string _rclone = CloudSupport.ResolveRclonePath(new AppConfig());
        private readonly Process _server;
        private readonly string _url;

        /// <summary>
        /// The folder the WebDAV server exports, so tests can check uploads directly on disk.
        /// </summary>
        private string Served => Path.Combine(_root, "served");

        public CloudTests()
        {
            // Docs/a.txt holds alfa (4 bytes) and Docs/Sub/b.txt holds beta! (5 bytes); the
            // listing and size assertions below depend on these.
            Directory.CreateDirectory(Path.Combine(Served, "Docs", "Sub"));
            File.WriteAllText(Path.Combine(Served, "Docs", "a.txt"), "alfa");
            File.WriteAllText(Path.Combine(Served, "Docs", "Sub", "b.txt"), "beta!");
            // Binding to port 0 lets the system pick a free port, which is read and then released
            // so rclone can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _url = "http://127.0.0.1:" + port + "/";
            // --dir-cache-time 1s keeps the server's cached directory listings short-lived, so
            // files changed between test steps show up promptly.
            _server = Process.Start(new ProcessStartInfo(_rclone, "serve webdav " + Served + " --addr 127.0.0.1:" + port + " --user nasuser --pass naspass --dir-cache-time 1s")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            });
            // An empty handler with BeginErrorReadLine keeps consuming the server's error output
            // so it does not pile up in the pipe.
            _server.ErrorDataReceived += (s, e) => { };
            _server.BeginErrorReadLine();
            // Polls up to 100 times, 100 ms apart (about ten seconds), until a connection
            // succeeds; if none does, the constructor still returns and the tests fail later.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            // Remote deletion and server shutdown swallow their errors so the remaining cleanup
            // still runs; the server is stopped before the folder it serves is deleted.
            try { CloudSupport.DeleteRemote(_rclone, _remote); } catch (Exception) { }
            SynologyCredentialStore.Delete(_remote);
            try { _server.Kill(); _server.WaitForExit(); } catch (Exception) { }
            if (Directory.Exists(_root)) Directory.Delete(_root, true);
        }

        /// <summary>
        /// Defaults to the server's password; the wrong-password test passes another one.
        /// </summary>
        private void Connect(string password = "naspass")
        {
            // Come ConnectCloudAsync: indirizzo del modulo Synology, utente, password, certificato.
            CloudSupport.ConfigureSynologyWebDavAsync(_rclone, _remote, _url, "nasuser", password, false).GetAwaiter().GetResult();
        }

        [Fact]
        public void PathHelpersTellCloudPathsFromLocalAndUncPaths()
        {
            // A remote name followed by a colon marks a cloud path even with nothing after it;
            // null, empty, drive, Unix and UNC paths, and a colon after a slash, do not.
            Assert.True(CloudSupport.IsCloudPath("talrovel_google:Documenti/Sub"));
            Assert.True(CloudSupport.IsCloudPath("talrovel_google:"));
            foreach (string local in new[] { null, "", @"C:\x", "/tmp/x", @"\\srv\share", "/tmp/a:b" })
                Assert.False(CloudSupport.IsCloudPath(local));

            // Backslashes become / and leading and trailing separators are trimmed; a remote given
            // with its colon does not get a second one.
            Assert.Equal("talrovel_google:Documenti/Sub", CloudSupport.BuildCloudPath("talrovel_google", @"\Documenti\Sub\"));
            Assert.Equal("talrovel_google:", CloudSupport.BuildCloudPath("talrovel_google:", ""));
            // A one-letter remote name is refused.
            Assert.Throws<InvalidOperationException>(() => CloudSupport.BuildCloudPath("C", "x"));
            Assert.Equal("Documenti/Sub", CloudSupport.CloudSubPath("talrovel_google:Documenti/Sub"));
            Assert.Equal(string.Empty, CloudSupport.CloudSubPath("talrovel_google:"));
            Assert.Equal("talrovel_google:a.txt", CloudSupport.CombineCloudPath("talrovel_google:", "a.txt"));
            // A backslash in the relative part is converted to / when joined.
            Assert.Equal("talrovel_google:Doc/x/a.txt", CloudSupport.CombineCloudPath("talrovel_google:Doc", @"x\a.txt"));
            // Provider and display names come from the remote prefix: DisplayName gives the last
            // path segment, or the provider name at the remote root.
            Assert.Equal("Google Drive", CloudSupport.ProviderNameFromCloudPath("talrovel_google:Doc"));
            Assert.Equal("Sub", CloudSupport.DisplayName("talrovel_google:Doc/Sub"));
            Assert.Equal("Synology Drive", CloudSupport.DisplayName("talrovel_synology:"));
            // IsSynologyProvider accepts both the provider label and the remote prefix, and
            // rejects empty text.
            Assert.True(CloudSupport.IsSynologyProvider("Synology Drive") && CloudSupport.IsSynologyProvider("talrovel_synology"));
            Assert.False(CloudSupport.IsSynologyProvider(""));
        }

        [Fact]
        public void SynologyRemoteConnectsBrowsesTestsAndRejectsAWrongPassword()
        {
            Connect();
            Assert.True(CloudSupport.IsRemoteConfigured(_rclone, _remote));
            Assert.Contains(_remote, CloudSupport.GetRemotesAsync(_rclone).Result);
            // The connected remote appears in the remote list and passes verification at its root.
            CloudSupport.VerifyCloudDriveAsync(_rclone, _remote, _remote + ":").GetAwaiter().GetResult();

            var entries = CloudSupport.ListEntries(_rclone, CloudSupport.BuildCloudPath(_remote, "Docs"));
            // Docs lists in the order Sub, a.txt; a.txt has the 4-byte size of alfa.
            Assert.Equal(new[] { "Sub", "a.txt" }, entries.Select(e => e.Name));
            Assert.True(entries[0].IsDirectory);
            Assert.Equal(4, entries[1].Size);

            CloudSupport.TestPath(_rclone, CloudSupport.BuildCloudPath(_remote, "Docs/Sub"));
            // A missing folder is reported with a message that starts with the localized text.
            var missing = Assert.Throws<InvalidOperationException>(() => CloudSupport.TestPath(_rclone, _remote + ":Manca"));
            Assert.StartsWith(Localization.L("Percorso cloud non accessibile."), missing.Message);

            // Reconfiguring with a wrong password is rejected, and afterwards listing the remote
            // fails with the same credentials message.
            var wrong = Assert.Throws<InvalidOperationException>(() => Connect("sbagliata"));
            Assert.Equal(Localization.L("Credenziali non accettate. Controllare nome utente, password e autorizzazioni."), wrong.Message);
            Assert.Equal(Localization.L("Credenziali non accettate. Controllare nome utente, password e autorizzazioni."),
                Assert.Throws<InvalidOperationException>(() => CloudSupport.ListEntries(_rclone, _remote + ":")).Message);

            // Deleting the remote removes it from the rclone configuration.
            CloudSupport.DeleteRemoteAsync(_rclone, _remote, false).GetAwaiter().GetResult();
            Assert.False(CloudSupport.IsRemoteConfigured(_rclone, _remote));
        }

        [Fact]
        public void TransferCopiesAndMirrorsLocalDataToTheCloud()
        {
            Connect();
            string local = Path.Combine(_root, "local", "Lavoro");
            Directory.CreateDirectory(Path.Combine(local, "dir"));
            File.WriteAllText(Path.Combine(local, "uno.txt"), "1");
            File.WriteAllText(Path.Combine(local, "dir", "due.txt"), "22");
            var lines = new List<string>();
            var reports = new List<BackupProgress>();
            // The target is Backup/Lavoro on the remote; neither folder exists on the server yet,
            // and the first transfer creates them.
            string target = CloudSupport.CombineCloudPath(CloudSupport.BuildCloudPath(_remote, "Backup"), "Lavoro");

            // false selects a plain copy, and the run below passes true for a mirror; the lists
            // are locked in case reports arrive on more than one thread.
            CloudSupport.Transfer(_rclone, local, target, false, 2, 4, (m, d) => { lock (lines) lines.Add(m); }, new SyncProgress(reports), CancellationToken.None);
            Assert.Equal("22", File.ReadAllText(Path.Combine(Served, "Backup", "Lavoro", "dir", "due.txt")));
            Assert.NotEmpty(lines);
            // Every logged line carries the RCLONE: prefix.
            Assert.All(lines, m => Assert.StartsWith("RCLONE: ", m));
            Assert.Contains(reports, r => r.FilesProcessed > 0);

            // Specchio: ciò che manca nella sorgente viene tolto dal cloud; un singolo file va in dest/<file>.
            File.Delete(Path.Combine(local, "uno.txt"));
            // Mirror mode removes uno.txt from the server because it was deleted locally, while
            // dir/due.txt stays.
            CloudSupport.Transfer(_rclone, local, target, true, 2, 4, null, null, CancellationToken.None);
            Assert.False(File.Exists(Path.Combine(Served, "Backup", "Lavoro", "uno.txt")));
            Assert.True(File.Exists(Path.Combine(Served, "Backup", "Lavoro", "dir", "due.txt")));
            // A single-file source with a target ending in the file name lands as Lavoro/due.txt.
            CloudSupport.Transfer(_rclone, Path.Combine(local, "dir", "due.txt"), CloudSupport.CombineCloudPath(target, "due.txt"), false, 1, 1, null, null, CancellationToken.None);
            Assert.Equal("22", File.ReadAllText(Path.Combine(Served, "Backup", "Lavoro", "due.txt")));

            // A missing source makes rclone exit with an error, reported as an
            // InvalidOperationException that names the exit code.
            var failed = Assert.Throws<InvalidOperationException>(() => CloudSupport.Transfer(_rclone, Path.Combine(_root, "non-esiste"), target, false, 1, 1, null, null, CancellationToken.None));
            Assert.StartsWith(Localization.L("rclone ha terminato con codice "), failed.Message);
        }

        [Fact]
        public void CloudFilesAreListedAndReadForTheArchive()
        {
            Connect();
            string docs = CloudSupport.BuildCloudPath(_remote, "Docs");
            // Paths are relative to Docs with / separators; the ordinal ordering in the assertion
            // puts Sub/b.txt before a.txt.
            var files = CloudSupport.ListFilesRecursiveWithSize(_rclone, docs).OrderBy(f => f.RelativePath).ToList();
            Assert.Equal(new[] { "Sub/b.txt", "a.txt" }, files.Select(f => f.RelativePath).OrderBy(x => x, StringComparer.Ordinal));
            Assert.Equal(5, files.Single(f => f.RelativePath == "Sub/b.txt").Size);

            string staging = Path.Combine(_root, "staging");
            // The listed relative paths are copied into staging, with the Sub folder recreated.
            CloudSupport.CopyCloudBatchToDirectory(_rclone, docs, files.Select(f => f.RelativePath).ToList(), staging, 2, CancellationToken.None);
            Assert.Equal("beta!", File.ReadAllText(Path.Combine(staging, "Sub", "b.txt")));
            Assert.Equal("alfa", File.ReadAllText(Path.Combine(staging, "a.txt")));
            // A relative path containing a line break is refused.
            Assert.Throws<InvalidOperationException>(() => CloudSupport.CopyCloudBatchToDirectory(_rclone, docs, new List<string> { "a\r\nb" }, staging, 1, CancellationToken.None));

            using (var output = new MemoryStream())
            {
                // Streams one cloud file into the MemoryStream; a missing file fails with the
                // rclone read message followed by its code.
                CloudSupport.CopyCloudFileToStream(_rclone, CloudSupport.CombineCloudPath(docs, "Sub/b.txt"), output, CancellationToken.None);
                Assert.Equal("beta!", System.Text.Encoding.UTF8.GetString(output.ToArray()));
                var missing = Assert.Throws<InvalidOperationException>(() => CloudSupport.CopyCloudFileToStream(_rclone, CloudSupport.CombineCloudPath(docs, "manca.txt"), output, CancellationToken.None));
                Assert.StartsWith(Localization.L("rclone non ha potuto leggere il file cloud (codice "), missing.Message);
            }
        }

        [Fact]
        public void OAuthConnectionWaitsForTheBrowserAndCanBeCancelled()
        {
            // A uniquely named Dropbox remote; the finally block deletes it whatever the outcome.
            string remote = "talrovel_dropbox_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            try
            {
                string probe = CloudSupport.CreateTemporaryProbeFile();
                // Not awaited: the task stays pending while rclone waits for the browser login.
                Task connect = CloudSupport.ConfigureCloudRemoteAsync(_rclone, remote, "Dropbox", remote + ":", probe, remote + ":ZALNONIA_TEST_EQUILIBRIO.txt");
                // rclone attende il login sul callback locale 127.0.0.1:53682.
                bool listening = false;
                // Polls the local callback port for up to about ten seconds, stopping early if the
                // task has already ended.
                for (int i = 0; i < 100 && !listening && !connect.IsCompleted; i++)
                {
                    try { using (new TcpClient("127.0.0.1", 53682)) listening = true; }
                    catch (SocketException) { Thread.Sleep(100); }
                }
                Assert.True(listening);
                // Cancelling the running rclone operation ends the pending task with an
                // OperationCanceledException carrying a localized message.
                CloudSupport.CancelCurrentRcloneOperation();
                var cancelled = Assert.Throws<OperationCanceledException>(() => connect.GetAwaiter().GetResult());
                Assert.Equal(Localization.L("Collegamento cloud annullato dall'utente."), cancelled.Message);
                // Removes the partial remote and the probe file the configuration was given.
                CloudSupport.DeleteRemoteAsync(_rclone, remote, false).GetAwaiter().GetResult();
                CloudSupport.ForceDeleteFile(probe);
                Assert.False(File.Exists(probe));

                // Box is not among the providers ConfigureOAuthRemote accepts.
                var unsupported = Assert.Throws<InvalidOperationException>(() => CloudSupport.ConfigureOAuthRemote(_rclone, "Box", remote, false));
                Assert.Equal(Localization.L("Provider OAuth non supportato."), unsupported.Message);
            }
            finally { try { CloudSupport.DeleteRemote(_rclone, remote); } catch (Exception) { } }
        }

        /// <summary>
        /// Collects progress reports, locking the shared list on each add.
        /// </summary>
        private sealed class SyncProgress : IProgress<BackupProgress>
        {
            private readonly List<BackupProgress> _reports;
            public SyncProgress(List<BackupProgress> reports) { _reports = reports; }
            public void Report(BackupProgress value) { lock (_reports) _reports.Add(value); }
        }
    }
}
