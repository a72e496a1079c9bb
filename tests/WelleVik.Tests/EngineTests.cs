/*
 * Runs BackupEngine end to end on a temporary tree of two source folders and checks the copied
 * files, the archive contents read back through ProprietaryBackupService, or the summary lines
 * captured in _log. Every test builds an AppConfig with Config, then runs one or more backups into
 * _dest through the private Backup helper, which also applies RetentionService after each run. The
 * constructor seeds fixed content and fixed timestamps so that a second run finds the files
 * unchanged, and Dispose removes the whole root. Some tests need outside tools (mkfifo, rclone)
 * and write to the application's per-user data folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace WelleVik.Tests
{
    // BackupEngine guidato come StartBackupAsync (MainForm.BackupRun.cs): Run / RunCloudArchiveOnly, poi RetentionService.Apply.
    public sealed class EngineTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each fact, so every test gets its own random root and
        /// never sees files left by another test.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "wv_eng_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Filled by the logging callbacks under a lock; assertions match whole lines, so the exact
        /// text and the leading two spaces of the summary lines matter.
        /// </summary>
        private readonly List<string> _log = new List<string>();
        /// <summary>
        /// The leaf names of _a and _b (Documenti, Foto) become the top-level folder names in the
        /// destination and the first segment of archive entry names.
        /// </summary>
        private readonly string _a;
        private readonly string _b;
        private readonly string _dest;

        /// <summary>
        /// Unlike Progress&lt;T&gt;, which posts to a synchronization context, Report runs
        /// synchronously on the reporting thread, so Seen can cancel the run at an exact point.
        /// </summary>
        private sealed class SyncProgress : IProgress<BackupProgress>
        {
            public int Count;
            public Action<BackupProgress> Seen;
            /// <summary>
            /// Count is incremented atomically because reports may come from a thread other than
            /// the test's.
            /// </summary>
            public void Report(BackupProgress value) { Interlocked.Increment(ref Count); Seen?.Invoke(value); }
        }

        /// <summary>
        /// Builds src/Documenti with a nested sub folder and src/Foto, three files in all, which is
        /// why the copy test expects counts of 3.
        /// </summary>
        public EngineTests()
        {
            _a = Path.Combine(_root, "src", "Documenti");
            _b = Path.Combine(_root, "src", "Foto");
            _dest = Path.Combine(_root, "dest");
            Directory.CreateDirectory(Path.Combine(_a, "sub"));
            Directory.CreateDirectory(_b);
            File.WriteAllText(Path.Combine(_a, "nota.txt"), "testo");
            File.WriteAllText(Path.Combine(_a, "sub", "dati.txt"), "dati annidati");
            File.WriteAllText(Path.Combine(_b, "foto.txt"), "immagine");
            // Mono riscrive la data di modifica al microsecondo (ext4 la tiene al ns): date intere, così il confronto esatto regge come su NTFS.
            foreach (string file in Directory.GetFiles(Path.Combine(_root, "src"), "*", SearchOption.AllDirectories))
                File.SetLastWriteTimeUtc(file, new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc));
        }

        public void Dispose()
        {
            // The recursive delete also removes the destination, because _dest lies under _root.
            if (Directory.Exists(_root)) Directory.Delete(_root, true);
        }

        // Come ReadUi: Sources = percorsi, SourceItems = BackupSource, Destination, opzioni.
        private AppConfig Config(params string[] sources)
        {
            // The random eight-character suffix keeps profile names distinct between configs, and
            // Sources and SourceItems are filled from the same list in the same order.
            return new AppConfig
            {
                ProfileName = "EngineTest_" + Guid.NewGuid().ToString("N").Substring(0, 8),
                Sources = sources.ToList(),
                SourceItems = sources.Select(p => new BackupSource { Path = p }).ToList(),
                Destination = _dest
            };
        }

        // Come StartBackupAsync: NormalizeCloudLocalArchive, scelta del percorso cloud, poi la conservazione.
        private void Backup(AppConfig config, string encryptionPassword = "")
        {
            // Only a cloud source combined with a non-cloud destination forces the local
            // proprietary archive with mirroring off; a cloud destination keeps the ordinary Run
            // path.
            bool cloudSource = config.Sources.Any(CloudSupport.IsCloudPath) && !CloudSupport.IsCloudPath(config.Destination);
            if (cloudSource) { config.ProprietaryArchive = true; config.Mirror = false; }
            var engine = new BackupEngine((m, d) => { lock (_log) _log.Add(m); }, new SyncProgress());
            // Because cloudSource already set ProprietaryArchive to true, this branch is taken
            // whenever cloudSource is true; every other configuration goes through Run.
            if (cloudSource && config.ProprietaryArchive)
                engine.RunCloudArchiveOnly(config, encryptionPassword, CancellationToken.None);
            else
                engine.Run(config, string.Empty, string.Empty, encryptionPassword, CancellationToken.None);
            // Apply is called after every backup whatever the retention settings are, so the
            // retention test sees old sets pruned right after the new set is written.
            RetentionService.Apply(config, (m, d) => { lock (_log) _log.Add(m); });
        }

        private string SingleArchive()
        {
            // Single throws when there are zero archives or more than one, so the tests delete the
            // first archive before producing another.
            return Directory.GetFiles(_dest, "Backup_*.emmebackup").Single();
        }

        private static string Read(TalrovelBackupArchiveSession session, string name)
        {
            // Entry names use forward slashes and begin with the source's leaf name, as in
            // "Documenti/sub/dati.txt"; Single throws when the name is missing.
            using (var reader = new StreamReader(session.Entries.Single(e => e.FullName == name).Open()))
                return reader.ReadToEnd();
        }

        [Fact]
        public void CopyBackupOfTwoSourcesCopiesTreesAndSkipsUnchangedFilesOnTheSecondRun()
        {
            AppConfig config = Config(_a, _b);
            Backup(config);
            Assert.Equal("testo", File.ReadAllText(Path.Combine(_dest, "Documenti", "nota.txt")));
            Assert.Equal("dati annidati", File.ReadAllText(Path.Combine(_dest, "Documenti", "sub", "dati.txt")));
            Assert.Equal("immagine", File.ReadAllText(Path.Combine(_dest, "Foto", "foto.txt")));
            Assert.Contains("  File copiati/aggiornati: 3", _log);
            Assert.Contains("  File previsti presenti in destinazione: 3 / 3", _log);

            // Clearing the log keeps the first run's "3" lines from satisfying the second run's
            // assertions.
            _log.Clear();
            Backup(config);
            // The second run copies nothing because the content and the fixed timestamps set in
            // the constructor are unchanged.
            Assert.Contains("  File copiati/aggiornati: 0", _log);
            Assert.Contains("  File gia' invariati: 3", _log);
        }

        [Fact]
        public void MirrorRemovesFromTheDestinationAFileDeletedAtTheSource()
        {
            AppConfig config = Config(_a);
            config.Mirror = true;
            Backup(config);
            Assert.True(File.Exists(Path.Combine(_dest, "Documenti", "sub", "dati.txt")));
            File.Delete(Path.Combine(_a, "sub", "dati.txt"));
            Backup(config);
            // With Mirror on, the deleted file is removed and so is the sub folder it leaves
            // empty, while nota.txt stays.
            Assert.False(File.Exists(Path.Combine(_dest, "Documenti", "sub", "dati.txt")));
            Assert.False(Directory.Exists(Path.Combine(_dest, "Documenti", "sub")));
            Assert.True(File.Exists(Path.Combine(_dest, "Documenti", "nota.txt")));
            Assert.Contains("  File eliminati dalla destinazione (specchio): 1", _log);
        }

        [Fact]
        public void ProprietaryArchiveHoldsBothSourcesAndSameLeafNamesAreRefused()
        {
            AppConfig config = Config(_a, _b);
            config.ProprietaryArchive = true;
            Backup(config);
            using (var session = ProprietaryBackupService.Open(SingleArchive(), ""))
            {
                Assert.Equal("dati annidati", Read(session, "Documenti/sub/dati.txt"));
                Assert.Equal("immagine", Read(session, "Foto/foto.txt"));
            }

            // The twin has the same leaf name "Documenti" as _a under a different parent; an empty
            // folder is enough to trigger the clash.
            string twin = Path.Combine(_root, "altro", "Documenti");
            Directory.CreateDirectory(twin);
            AppConfig clash = Config(_a, twin);
            clash.ProprietaryArchive = true;
            var refused = Assert.Throws<InvalidOperationException>(() => Backup(clash));
            // The expected message is built from localized fragments with the paths placed between
            // them, so the comparison follows whatever language is active.
            Assert.Equal(Localization.L("Le sorgenti '") + _a + Localization.L("' e '") + twin + Localization.L("' avrebbero lo stesso nome radice '") + "Documenti" + Localization.L("' dentro l'archivio. Rinominare una delle cartelle o creare due backup distinti."), refused.Message);
            Assert.Contains("' e '", refused.Message);

            // Copia semplice: le due sorgenti finirebbero nella stessa cartella di destinazione.
            clash.ProprietaryArchive = false;
            var conflict = Assert.Throws<InvalidOperationException>(() => Backup(clash));
            Assert.StartsWith(Localization.L("CONFLITTO DESTINAZIONE: le sorgenti '") + _a + Localization.L("' e '") + twin + "'", conflict.Message);
            // Cifratura per singolo file: anche qui le due sorgenti finirebbero nella stessa cartella.
            clash.EncryptionEnabled = clash.EncryptIndividualFiles = true;
            conflict = Assert.Throws<InvalidOperationException>(() => Backup(clash, "pw"));
            Assert.StartsWith(Localization.L("CONFLITTO DESTINAZIONE: le sorgenti '") + _a + Localization.L("' e '") + twin + "'", conflict.Message);

            // Stop mentre il lettore anticipato attende un file lento: l'archivio non viene chiuso come completato.
            string slow = Path.Combine(_root, "lento");
            Directory.CreateDirectory(slow);
            string fifo = Path.Combine(slow, "flusso");
            // A FIFO blocks its reader until a writer opens it and then until data arrives, so the
            // engine's read of this file stalls.
            Process.Start("mkfifo", "\"" + fifo + "\"").WaitForExit();
            // Removes the archive from the first part so that the final check sees only what the
            // stopped run leaves behind.
            File.Delete(SingleArchive());
            AppConfig stopped = Config(_a, slow);
            stopped.ProprietaryArchive = true;
            var stop = new CancellationTokenSource();
            // The writer opens the pipe, which completes only once the engine opens it for
            // reading, then waits for cancellation before writing 4096 bytes, so the engine's read
            // stays pending until after Cancel.
            var writer = new Thread(() => { using (var w = new FileStream(fifo, FileMode.Open, FileAccess.Write, FileShare.ReadWrite)) { stop.Token.WaitHandle.WaitOne(); w.Write(new byte[4096], 0, 4096); } });
            writer.Start();
            // _a holds two files (nota.txt, sub/dati.txt), so the cancel fires once both are
            // reported, while the reader is waiting on the pipe in the second source.
            var progress = new SyncProgress { Seen = p => { if (p.TotalFiles > 0 && p.FilesProcessed >= 2) stop.Cancel(); } };
            var engine = new BackupEngine((m, d) => { lock (_log) _log.Add(m); }, progress);
            // The engine is called directly rather than through Backup, so the custom progress and
            // the token reach it and no retention runs.
            Assert.ThrowsAny<OperationCanceledException>(() => engine.Run(stopped, string.Empty, string.Empty, string.Empty, stop.Token));
            // The writer thread can only finish after the engine has opened the pipe and the token
            // has been cancelled; it gets ten seconds.
            Assert.True(writer.Join(10000));
            // The trailing * also matches temporary or partial files named after the archive.
            Assert.Empty(Directory.GetFiles(_dest, "*.emmebackup*"));
        }

        [Fact]
        public void EncryptedArchivesOpenOnlyWithThePassword()
        {
            AppConfig config = Config(_a, _b);
            config.ProprietaryArchive = true;
            config.EncryptionEnabled = true;
            Backup(config, "Segreta!1");
            string archive = SingleArchive();
            // Without the password, Open throws InvalidOperationException instead of returning a
            // session.
            Assert.Throws<InvalidOperationException>(() => ProprietaryBackupService.Open(archive, ""));
            using (var session = ProprietaryBackupService.Open(archive, "Segreta!1"))
                Assert.Equal("testo", Read(session, "Documenti/nota.txt"));
            File.Delete(archive);

            // Archivio cifrato senza .emmebackup proprietario: Zip cifrato in flusso.
            config.ProprietaryArchive = false;
            Backup(config, "Segreta!2");
            archive = SingleArchive();
            // No .tmp file may be left beside the finished encrypted Zip.
            Assert.False(File.Exists(archive + ".tmp"));
            // This kind of archive is read through OpenLegacyEncrypted, not through Open.
            using (var session = ProprietaryBackupService.OpenLegacyEncrypted(archive, "Segreta!2", CancellationToken.None, null))
                Assert.Equal("immagine", Read(session, "Foto/foto.txt"));
        }

        [Fact]
        public void IndividualEncryptionWritesOneEmmecryptPerFile()
        {
            AppConfig config = Config(_a);
            config.EncryptionEnabled = true;
            config.EncryptIndividualFiles = true;
            Backup(config, "pw-file");
            // Per-file encryption keeps the relative tree and appends .emmecrypt to every file
            // name.
            string encrypted = Path.Combine(_dest, "Documenti", "sub", "dati.txt.emmecrypt");
            Assert.True(EncryptionService.IsEncryptedBackupFile(encrypted));
            Assert.True(File.Exists(Path.Combine(_dest, "Documenti", "nota.txt.emmecrypt")));
            string restored = Path.Combine(_root, "restored.txt");
            EncryptionService.DecryptFile(encrypted, restored, "pw-file", CancellationToken.None, null);
            Assert.Equal("dati annidati", File.ReadAllText(restored));
        }

        [Fact]
        public void CloudSourceGoesIntoALocalEmmebackupArchive()
        {
            // This folder is exported over WebDAV by a local rclone server and becomes the cloud
            // source.
            string served = Path.Combine(_root, "served");
            Directory.CreateDirectory(Path.Combine(served, "Docs", "Sub"));
            File.WriteAllText(Path.Combine(served, "Docs", "a.txt"), "alfa");
            File.WriteAllText(Path.Combine(served, "Docs", "Sub", "b.txt"), "beta!");
            Directory.CreateDirectory(_dest);
            string rclone = CloudSupport.ResolveRclonePath(new AppConfig());
            string remote = "talrovel_synology_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Port 0 lets the system pick a free port; the listener is stopped right away so
            // rclone can bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = Process.Start(new ProcessStartInfo(rclone, "serve webdav " + served + " --addr 127.0.0.1:" + port + " --user nasuser --pass naspass") { UseShellExecute = false });
            try
            {
                // Polls up to 100 times at 100 ms intervals, about ten seconds, until the server
                // accepts a connection; after the last try the loop simply ends without throwing.
                for (int i = 0; i < 100; i++)
                {
                    try { using (new TcpClient("127.0.0.1", port)) break; }
                    catch (SocketException) { Thread.Sleep(100); }
                }
                // Registers a remote under the random name, pointing at the loopback server, so
                // remotes from different runs stay apart.
                CloudSupport.ConfigureSynologyWebDavAsync(rclone, remote, "http://127.0.0.1:" + port + "/", "nasuser", "naspass", false).GetAwaiter().GetResult();

                // The cloud source is mixed with the local _b, so Backup takes the
                // RunCloudArchiveOnly path and all three files land in one archive.
                AppConfig config = Config(CloudSupport.BuildCloudPath(remote, "Docs"), _b);
                Backup(config);
                using (var session = ProprietaryBackupService.Open(SingleArchive(), ""))
                {
                    // Cloud entries are rooted at the remote name followed by the remote path,
                    // while the local source stays rooted at its leaf name.
                    Assert.Equal("alfa", Read(session, remote + "/Docs/a.txt"));
                    Assert.Equal("beta!", Read(session, remote + "/Docs/Sub/b.txt"));
                    Assert.Equal("immagine", Read(session, "Foto/foto.txt"));
                }
            }
            finally
            {
                // Cleanup errors are swallowed so the credential removal and the server shutdown
                // still run.
                try { CloudSupport.DeleteRemote(rclone, remote); } catch (Exception) { }
                SynologyCredentialStore.Delete(remote);
                try { server.Kill(); server.WaitForExit(); } catch (Exception) { }
            }
        }

        // Set storico "vecchio" con il nome dato dal motore, registrato alla famiglia come fa il motore.
        private string OldSet(AppConfig config, int daysAgo)
        {
            // The set is named by BackupNaming for a past moment and is given a family marker, so
            // the catalog and retention treat it as a set of this config; an empty folder is
            // enough.
            string path = Path.Combine(_dest, BackupNaming.CreateBaseName(config, DateTime.Now.AddDays(-daysAgo)));
            Directory.CreateDirectory(path);
            BackupNaming.WriteFamilyMarker(path, config);
            return path;
        }

        [Fact]
        public void RetentionKeepsTheNewestSetsOfThisProfileOnly()
        {
            // Altro profilo con la stessa etichetta "Documenti" ma un'altra sorgente: altra famiglia.
            AppConfig other = Config(Path.Combine(_root, "altro", "Documenti"));
            string othersOld = OldSet(other, 30);
            AppConfig config = Config(_a);
            config.RetentionEnabled = true;
            config.RetentionCriterion = "Count";
            config.RetentionValue = 2;
            // Three old sets at 20, 10 and 5 days plus the set made by Backup: with Count 2, the
            // fresh set and the 5-day set stay, and the 20-day and 10-day sets go.
            string oldest = OldSet(config, 20), older = OldSet(config, 10), newest = OldSet(config, 5);
            Backup(config);
            Assert.False(Directory.Exists(oldest) || Directory.Exists(older));
            Assert.True(Directory.Exists(newest) && Directory.Exists(othersOld));
            // After the pruning, the fresh set is the only Backup_Documenti_ folder besides newest
            // and othersOld.
            string fresh = Directory.GetDirectories(_dest, "Backup_Documenti_*").Single(d => d != newest && d != othersOld);
            Assert.Equal("testo", File.ReadAllText(Path.Combine(fresh, "Documenti", "nota.txt")));
            string family;
            // A deleted set is also dropped from the family catalog.
            Assert.False(BackupCatalog.TryGetFamily(oldest, out family));
            Assert.Contains("CONSERVAZIONE: eliminato il set " + oldest, _log);

            // Giorni: via solo i set più vecchi di N giorni; in modalità specchio nulla viene toccato.
            config.RetentionCriterion = "Days";
            config.RetentionValue = 3;
            config.Mirror = true;
            RetentionService.Apply(config, (m, d) => _log.Add(m));
            Assert.True(Directory.Exists(newest));
            config.Mirror = false;
            RetentionService.Apply(config, (m, d) => _log.Add(m));
            Assert.False(Directory.Exists(newest));
            Assert.True(Directory.Exists(fresh) && Directory.Exists(othersOld));

            // Spazio residuo irraggiungibile: elimina tutto tranne il set più recente.
            OldSet(config, 8);
            config.RetentionCriterion = "FreeSpace";
            config.RetentionValue = 1000000;
            RetentionService.Apply(config, (m, d) => _log.Add(m));
            Assert.Equal(new[] { fresh, othersOld }.OrderBy(x => x), Directory.GetDirectories(_dest, "Backup_Documenti_*").OrderBy(x => x));
            Assert.DoesNotContain(_log, m => m.StartsWith("ERRORE CONSERVAZIONE"));

            // Catalogo delle famiglie bloccato mentre si registra un nuovo set: le famiglie già note restano.
            using (new FileStream(Path.Combine(AppConfig.DataFolder, "backup_families.dat"), FileMode.Open, FileAccess.Read, FileShare.None))
                OldSet(config, 1);
            Assert.True(BackupCatalog.TryGetFamily(fresh, out family));
        }
    }
}
