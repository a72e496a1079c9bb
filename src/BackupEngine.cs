/*
 * Runs one backup job described by an AppConfig. It validates the settings, opens the SMB
 * connections the sources and destination need, and then sends the work down one output path. The
 * paths are a plain or mirrored file copy, one encrypted file per source file, one encrypted ZIP,
 * a .emmebackup archive of local files, a .emmebackup archive that also pulls cloud sources
 * through rclone, or a direct rclone transfer. Run and RunCloudArchiveOnly reset the shared
 * counters before any work starts. The copy, archive and verification helpers then increase those
 * counters, and the final summary log reads them back. Archive modes build a rename map in one
 * pass with a fresh ArchiveNameSanitizer and write entries in a second pass with another fresh
 * one, so both passes must visit the same paths in the same order for the stored map to match the
 * written names.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace WelleVik
{
    /// <summary>
    /// Run state lives in instance fields that each entry point resets, so two runs on the same
    /// instance at the same time would mix their counters and progress totals.
    /// </summary>
    sealed class BackupEngine
    {
        /// <summary>
        /// Used twice in the cloud archive path: it is the largest cloud item allowed into a staged
        /// batch, and it is the cap on a batch's summed size. For example, items of 40, 50 and 30
        /// MiB give one batch of 90 MiB, and the 30 MiB item opens the next batch.
        /// </summary>
        private const long CloudStreamingBufferBytes = 100L * 1024L * 1024L;
        /// <summary>
        /// Upper clamp for cloud download parallelism, disk copy parallelism and the parallel
        /// verification pass; a configured 50 becomes 32.
        /// </summary>
        private const int CloudStreamingSafetyMaxParallel = 32;
        /// <summary>
        /// Caps how many small cloud files one rclone batch call may copy, even when their summed
        /// size is still under the 100 MiB limit.
        /// </summary>
        private const int CloudBatchMaxFiles = 10000;
        /// <summary>
        /// Number of tries CopyFileCancelableWithRetry makes on IOException; with 3 tries it waits
        /// 500 ms after the first failure and 1000 ms after the second, then rethrows the third
        /// failure.
        /// </summary>
        private const int TransientIoRetryAttempts = 3;
        /// <summary>
        /// The prefetch thread reads source files up to this size (64 MiB) fully into memory;
        /// larger files keep Data null and the single writer thread streams them from disk instead.
        /// </summary>
        private const long ArchivePrefetchMaxFileBytes = 64L * 1024L * 1024L;
        /// <summary>
        /// Bounded capacity of the prefetch queue. With 64 MiB files, memory held is about three
        /// queued buffers, plus one the producer is blocked trying to add and one the writer is
        /// compressing.
        /// </summary>
        private const int ArchivePrefetchQueueDepth = 3;
        /// <summary>
        /// Log sink; each call passes the message and a boolean flag chosen per message.
        /// </summary>
        private readonly Action<string, bool> _log;
        private readonly IProgress<BackupProgress> _progress;
        /// <summary>
        /// Outcome counters for the current run. The parallel copy and verification code updates
        /// them with Interlocked; the sequential paths and archive writers use plain increments.
        /// </summary>
        private long _filesCopied, _filesUnchanged, _filesSkipped;
        /// <summary>
        /// Counts folders whose file or subfolder listing threw during enumeration; their whole
        /// subtree is left out of the run.
        /// </summary>
        private long _directoriesSkipped;
        /// <summary>
        /// Counts destination files removed by MirrorCleanup, including those deleted only after
        /// the unlock retry.
        /// </summary>
        private long _mirrorDeleted;
        /// <summary>
        /// Set by VerifyExpectedFiles from its parallel loop; counts expected destination files not
        /// found after copying.
        /// </summary>
        private long _filesMissingAtDestination;

        /// <summary>
        /// Both delegates are used without null checks, so passing null makes the first log or
        /// progress call throw.
        /// </summary>
        public BackupEngine(Action<string, bool> log, IProgress<BackupProgress> progress)
        {
            _log = log;
            _progress = progress;
        }

        /// <summary>
        /// Entry point for a .emmebackup archive that contains cloud sources. It accepts only
        /// configs that ask for the proprietary archive, have at least one cloud source, point at a
        /// non-cloud destination and can resolve rclone. Unlike Run, it opens no connections for
        /// UNC sources; it connects only to the destination, using the stored protected password,
        /// and keeps that connection open for the whole archive build.
        /// </summary>
        public void RunCloudArchiveOnly(AppConfig config, string encryptionPassword, CancellationToken token)
        {
            _log("FASE 1 - Validazione della configurazione", true);
            _progress.Report(new BackupProgress
            {
                Percent = 0,
                CurrentItem = "Validazione configurazione...",
                FilesProcessed = 0,
                TotalFiles = 0
            });

            // Validation runs before the counters are cleared, so a rejected config leaves the
            // previous run's counters untouched.
            Validate(config, encryptionPassword);
            _filesCopied = 0;
            _filesUnchanged = 0;
            _filesSkipped = 0;
            _directoriesSkipped = 0;
            _mirrorDeleted = 0;
            _filesMissingAtDestination = 0;
            // This runs before the archive-mode checks below, so a non-archive config with two
            // sources mapping to the same folder fails with the destination collision error
            // instead of the archive-mode error.
            ValidateDestinationMappings(config);

            if (!config.ProprietaryArchive)
            {
                throw new InvalidOperationException(Localization.L("Il backup cloud richiesto non e impostato come archivio .emmebackup."));
            }
            // Local sources may be mixed in; RunCloudProprietaryBackup archives them next to the
            // cloud items.
            if (config.Sources == null || !config.Sources.Any(CloudSupport.IsCloudPath))
            {
                throw new InvalidOperationException(Localization.L("La modalita archivio cloud richiede almeno una sorgente cloud."));
            }
            if (CloudSupport.IsCloudPath(config.Destination))
            {
                throw new InvalidOperationException(Localization.L("L'archivio proprietario .emmebackup deve essere creato su una destinazione locale o NAS."));
            }

            // An empty or whitespace path means rclone could not be located from the config, and
            // the run stops before any connection is made.
            string rclone = CloudSupport.ResolveRclonePath(config);
            if (string.IsNullOrWhiteSpace(rclone))
            {
                throw new FileNotFoundException(Localization.L("rclone non e installato o selezionato. Aprire la scheda Cloud."));
            }
            _log("Validazione completata.", true);
            // The using statement's body is the single call below, so the destination connection
            // is disposed as soon as the archive build returns or throws.
            using (new NetworkConnection(config.Destination, config.DestinationUsername, CredentialProtector.Unprotect(config.DestinationPasswordProtected)))
                RunCloudProprietaryBackup(config, rclone, encryptionPassword, token);
        }

        /// <summary>
        /// Main entry point. It validates, resets counters, connects each distinct UNC source
        /// server once, and connects the destination with the password passed in. Any cloud path
        /// hands the work to the cloud methods. Otherwise it checks the sources, prepares the
        /// destination, enumerates files once and runs the chosen disk mode, then verifies and logs
        /// a summary. Source connections are disposed in the outer finally on every exit path.
        /// </summary>
        public void Run(AppConfig config, string sourcePassword, string destinationPassword, string encryptionPassword, CancellationToken token)
        {
            _log("FASE 1 - Validazione della configurazione", true);
            _progress.Report(new BackupProgress { Percent = 0, CurrentItem = "Validazione configurazione...", FilesProcessed = 0, TotalFiles = 0 });
            Validate(config, encryptionPassword);
            _filesCopied = 0;
            _filesUnchanged = 0;
            _filesSkipped = 0;
            _directoriesSkipped = 0;
            _mirrorDeleted = 0;
            _filesMissingAtDestination = 0;
            ValidateDestinationMappings(config);
            _log("Validazione completata.", true);

            // Computed before any connection so that cloud runs still get their UNC sources
            // connected but skip the disk phases, the verification and the summary below.
            bool anyCloud = config.Sources.Any(CloudSupport.IsCloudPath) || CloudSupport.IsCloudPath(config.Destination);
            var createdConnections = new List<NetworkConnection>();
            try
            {
                // Maps each server root to the username already used for it, compared without
                // regard to case, so that a second source on the same server can be checked
                // against the first.
                var sourceAccounts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in EffectiveSourceItems(config))
                {
                    // Only UNC paths need a connection; local drive paths and cloud paths are
                    // passed over here.
                    if (string.IsNullOrWhiteSpace(item.Path) || !item.Path.StartsWith(@"\\")) continue;

                    string serverRoot = NetworkConnection.GetServerRoot(item.Path);
                    // A null username is treated as empty, which the log shows as the current
                    // Windows account. For example, two sources on one server with no username
                    // share one connection, while "alice" on one and an empty username on the
                    // other make the run throw.
                    string username = item.Username ?? string.Empty;
                    string existingUsername;

                    // Windows SMB is generally single-identity per NAS/server for a process/session.
                    // If this server was already authenticated by a previous source with another account,
                    // opening a different NtCreateFile path can fail with ACCESS_DENIED even though the
                    // account may read normally in Explorer. Therefore, reuse the already authenticated
                    // server connection only when a later source specifies exactly the same credential.
                    if (sourceAccounts.TryGetValue(serverRoot, out existingUsername))
                    {
                        if (!string.Equals(existingUsername, username, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException(
                                Localization.L("Sono state configurate credenziali diverse per lo stesso NAS ")
                                + serverRoot
                                + Localization.L(". Windows consente una sola identità SMB per server nella stessa sessione."));
                        }
                        // Same server and same user: no second connection is created, and the
                        // earlier one stays in createdConnections until the finally block.
                        continue;
                    }

                    _log("CONNESSIONE RETE: " + item.Path + " - utente: " + (string.IsNullOrWhiteSpace(username) ? "account Windows corrente" : username), true);
                    _progress.Report(new BackupProgress { Percent = 0, CurrentItem = "Connessione alla sorgente di rete: " + serverRoot, FilesProcessed = 0, TotalFiles = 0 });
                    // Each connection is added before the next is attempted, so if a later
                    // NetworkConnection constructor throws, the ones already opened are still
                    // disposed by the finally block.
                    createdConnections.Add(new NetworkConnection(
                        item.Path,
                        username,
                        CredentialProtector.Unprotect(item.PasswordProtected)));
                    sourceAccounts[serverRoot] = username;
                    _log("Connessione sorgente riuscita: " + serverRoot, true);
                }

                _log("CONNESSIONE DESTINAZIONE: " + config.Destination + " - utente: " + (string.IsNullOrWhiteSpace(config.DestinationUsername) ? "account Windows corrente" : config.DestinationUsername), true);
                // The destination connection uses the destinationPassword argument, not the stored
                // protected value. It is disposed at the end of this using block, before the
                // source connections are released in the finally block.
                using (var destinationConnection = new NetworkConnection(config.Destination, config.DestinationUsername, destinationPassword))
                {
                    // Every cloud route returns from inside this block, so the source existence
                    // check, destination creation, enumeration, verification and summary below run
                    // only for runs with no cloud paths at all.
                    if (anyCloud)
                    {
                        if (config.ProprietaryArchive)
                        {
                            // Archivio ZalnoNia richiesto: la destinazione è creata localmente e le sorgenti
                            // cloud sono prelevate temporaneamente con rclone prima della chiusura del file.
                            string archiveRclone = CloudSupport.ResolveRclonePath(config);
                            if (string.IsNullOrWhiteSpace(archiveRclone))
                            {
                                throw new System.IO.FileNotFoundException(Localization.L("rclone non è installato o selezionato. Aprire la scheda Cloud."));
                            }
                            // A cloud destination is rejected here, so reaching the call below
                            // means anyCloud was true because at least one source is a cloud path.
                            if (CloudSupport.IsCloudPath(config.Destination))
                            {
                                throw new InvalidOperationException(Localization.L("L'archivio proprietario .emmebackup deve essere creato su una destinazione locale o NAS."));
                            }
                            RunCloudProprietaryBackup(config, archiveRclone, encryptionPassword, token);
                            return;
                        }
                        // Direct rclone transfer for any mix of cloud sources or cloud
                        // destination; it rejects encryption and proprietary archives itself.
                        RunCloudBackup(config, encryptionPassword, token);
                        return;
                    }
                    _log("FASE 2 - Verifica accesso e preparazione della destinazione", true);
                    _progress.Report(new BackupProgress { Percent = 0, CurrentItem = "Verifica accesso alle sorgenti...", FilesProcessed = 0, TotalFiles = 0 });
                    // Validate skipped UNC sources because they may only be reachable after the
                    // connections above; this second check covers them now that the connections
                    // exist.
                    foreach (var source in config.Sources)
                    {
                        if (!CloudSupport.IsCloudPath(source) && !LongPathSupport.FileExists(source) && !LongPathSupport.DirectoryExists(source))
                        {
                            throw new DirectoryNotFoundException(Localization.L("Sorgente non accessibile dopo la connessione: ") + source);
                        }
                    }

                    _progress.Report(new BackupProgress { Percent = 0, CurrentItem = "Preparazione destinazione: " + config.Destination, FilesProcessed = 0, TotalFiles = 0 });
                    _log("OPERAZIONE: Directory.CreateDirectory(\"" + config.Destination + "\")", true);
                    // CreateDirectory succeeds silently when the folder already exists, so the
                    // explicit existence check after it is what catches a destination that is
                    // still unreachable.
                    LongPathSupport.CreateDirectory(config.Destination);
                    if (!LongPathSupport.DirectoryExists(config.Destination))
                    {
                        throw new DirectoryNotFoundException(Localization.L("Destinazione non accessibile dopo la connessione: ") + config.Destination);
                    }
                    _log("Destinazione pronta: " + config.Destination, true);

                    _log("FASE 3 - Analisi preliminare di cartelle e file", true);
                    _progress.Report(new BackupProgress { Percent = 0, CurrentItem = "Analisi delle sorgenti in corso...", FilesProcessed = 0, TotalFiles = 0 });
                    // The file list is built once, and every mode below filters this snapshot by
                    // source prefix. Files created after this point are not backed up, and total
                    // reflects only this snapshot.
                    var files = EnumerateFiles(config.Sources, token);
                    long total = files.Count;
                    long processed = 0;
                    long byteTotal = 0;
                    // The byte total is only for the log: files that disappear or cannot be sized
                    // are skipped silently and simply count as zero bytes.
                    foreach (var file in files)
                    {
                        try { byteTotal += LongPathSupport.GetFileLength(file); } catch { }
                    }
                    _log("Analisi completata. File rilevati: " + total + " (" + FormatSize(byteTotal) + ")", false);

                    _log("FASE 4 - Esecuzione del trasferimento", true);
                    _progress.Report(new BackupProgress { Percent = 0, CurrentItem = "Avvio copia dei file...", FilesProcessed = 0, TotalFiles = total });

                    // Set only by the archive branches, so the shared summary can report the size
                    // of the file that was produced.
                    string createdArchivePath = null;

                    if (config.ProprietaryArchive)
                    {
                        // The archive is named from local time through BackupNaming and placed
                        // directly in the destination folder.
                        string archivePath = Path.Combine(config.Destination, BackupNaming.CreateProprietaryFileName(DateTime.Now));
                        createdArchivePath = archivePath;
                        _log("Creazione archivio proprietario ZalnoNia: " + archivePath, false);
                        if (!config.EncryptionEnabled)
                        {
                            // The rename map is worked out before CreateDirect so it can be stored
                            // with the archive. WriteArchiveContent later recomputes the same
                            // names with its own sanitizer over the same sources and files in the
                            // same order, which keeps the map and the entry names in step.
                            var directRenames = PrepareArchiveRenameMap(config.Sources, files, token);
                            if (directRenames.Count > 0) _log("AVVISO: " + directRenames.Count + " nome/i o percorso/i sono stati adattati per garantire la compatibilita del backup. I dati originali restano tracciati per il ripristino.", false);
                            // A ref argument cannot capture a local inside a lambda, so the
                            // counter is copied into a local that the callback updates and is
                            // copied back once CreateDirect returns.
                            long directProcessed = processed;
                            ProprietaryBackupService.CreateDirect(archivePath, config, encryptionPassword, directRenames, archive =>
                                WriteArchiveContent(archive, config.Sources, files, config.CompressionMode, token, ref directProcessed, total));
                            processed = directProcessed;
                        }
                        else
                        {
                            // Same steps as the unencrypted branch; only the
                            // ProprietaryBackupService factory differs, and it is also given the
                            // encryption password.
                            var encryptedRenames = PrepareArchiveRenameMap(config.Sources, files, token);
                            if (encryptedRenames.Count > 0) _log("AVVISO: " + encryptedRenames.Count + " nome/i o percorso/i sono stati adattati per garantire la compatibilita del backup. I dati originali restano tracciati per il ripristino.", false);
                            long directProcessed = processed;
                            ProprietaryBackupService.CreateDirectEncrypted(archivePath, config, encryptionPassword, encryptedRenames, archive =>
                                WriteArchiveContent(archive, config.Sources, files, config.CompressionMode, token, ref directProcessed, total));
                            processed = directProcessed;
                        }
                        // The family marker is written only after the archive call returns; if it
                        // throws, the marker is never written.
                        BackupNaming.WriteFamilyMarker(archivePath, config);
                        _progress.Report(new BackupProgress { Percent = 100, CurrentItem = "Archivio .emmebackup completato", FilesProcessed = processed, TotalFiles = total });
                        _log("Archivio ZalnoNia creato: " + archivePath, false);
                    }
                    else if (config.EncryptionEnabled && config.EncryptIndividualFiles)
                    {
                        foreach (var source in config.Sources)
                        {
                            token.ThrowIfCancellationRequested();
                            EncryptSourceFiles(source, config.Destination, encryptionPassword, token, ref processed, total);
                        }
                    }
                    else if (config.EncryptionEnabled)
                    {
                        // Streaming compression-then-encryption: the ZIP is written through
                        // EncryptionService's archive writer, so no plaintext copy of the
                        // archive is written to disk.
                        string encryptedArchivePath = Path.Combine(config.Destination, BackupNaming.CreateProprietaryFileName(DateTime.Now));
                        createdArchivePath = encryptedArchivePath;
                        // Everything is written to a .tmp sibling first, so a cancelled or failed
                        // run never leaves a partial file under the final name; the finally block
                        // removes the .tmp.
                        string encryptedTempPath = encryptedArchivePath + ".tmp";
                        try
                        {
                            var encryptedRenames = PrepareArchiveRenameMap(config.Sources, files, token);
                            if (encryptedRenames.Count > 0) _log("AVVISO: " + encryptedRenames.Count + " nome/i o percorso/i sono stati adattati per garantire la compatibilita del backup. I dati originali restano tracciati per il ripristino.", false);
                            using (var fileStream = LongPathSupport.OpenFile(encryptedTempPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1024 * 1024, FileOptions.SequentialScan))
                            using (var encrypting = EncryptionService.CreateArchiveWriter(fileStream, encryptionPassword))
                            {
                                // leaveOpen is true so that disposing the ZipArchive writes its
                                // central directory into the encrypting stream without closing it.
                                // The ZIP therefore has to be fully closed before Finish is called
                                // on the writer.
                                using (var archive = new ZipArchive(encrypting.PlaintextStream, ZipArchiveMode.Create, true))
                                {
                                    WriteArchiveContent(archive, config.Sources, files, config.CompressionMode, token, ref processed, total);
                                }
                                // A cancel requested during the last entry stops here before
                                // Finish, so an unfinished ciphertext is never promoted to the
                                // final name.
                                token.ThrowIfCancellationRequested();
                                encrypting.Finish();
                            }
                            // An existing file with the same name is deleted before the move,
                            // because the move is not asked to overwrite.
                            if (LongPathSupport.FileExists(encryptedArchivePath))
                                LongPathSupport.DeleteFile(encryptedArchivePath);
                            LongPathSupport.MoveFile(encryptedTempPath, encryptedArchivePath);
                            BackupNaming.WriteFamilyMarker(encryptedArchivePath, config);
                            _log("Archivio cifrato creato: " + encryptedArchivePath, false);
                        }
                        finally
                        {
                            if (LongPathSupport.FileExists(encryptedTempPath)) LongPathSupport.DeleteFile(encryptedTempPath);
                        }
                    }
                    else
                    {
                        // Plain copy mode. Files go under the destination, or under a new dated
                        // folder when retention is on, with one folder per folder source and
                        // single files placed at the top.
                        string runTargetRoot = config.Destination;
                        // Mirror mode always copies into the destination itself, because deleting
                        // extra files only makes sense against one persistent copy; retention
                        // without mirror gets a fresh folder per run.
                        if (config.RetentionEnabled && !config.Mirror)
                        {
                            runTargetRoot = CreateHistoricalBackupFolder(config);
                            _log("CONSERVAZIONE ATTIVA: nuova copia storica: " + runTargetRoot, false);
                            LongPathSupport.CreateDirectory(runTargetRoot);
                            BackupNaming.WriteFamilyMarker(runTargetRoot, config);
                        }

                        foreach (var source in config.Sources)
                        {
                            token.ThrowIfCancellationRequested();
                            CopySource(source, runTargetRoot, config.Mirror, config.DiskCopyConcurrency, files, token, ref processed, total);
                        }
                        // Verification checks the same root the files were copied to, which is the
                        // retention folder when one was created, not config.Destination.
                        long verifiedExpectedCopy = VerifyExpectedFiles(config, files, token, runTargetRoot);
                        _progress.Report(new BackupProgress { Percent = 100, CurrentItem = "Completato", FilesProcessed = processed, TotalFiles = total });
                        _log("RIEPILOGO BACKUP:", false);
                        _log("  File rilevati nelle sorgenti: " + total, false);
                        _log("  Dimensione totale dati: " + FormatSize(byteTotal), false);
                        _log("  File copiati/aggiornati: " + _filesCopied, false);
                        _log("  File gia' invariati: " + _filesUnchanged, false);
                        _log("  File saltati per errore: " + _filesSkipped, false);
                        _log("  Cartelle non leggibili: " + _directoriesSkipped, false);
                        _log("  File mancanti dopo la verifica finale: " + _filesMissingAtDestination, false);
                        if (config.Mirror) _log("  File eliminati dalla destinazione (specchio): " + _mirrorDeleted, false);
                        _log("  File previsti presenti in destinazione: " + verifiedExpectedCopy + " / " + total, false);
                        if (verifiedExpectedCopy != total) _log("ERRORE VERIFICA: alcuni file rilevati nella sorgente non risultano presenti nella destinazione. Vedere le righe MANCANTE IN DESTINAZIONE.", false);
                        // Every listed file normally increments exactly one of copied, unchanged
                        // or skipped. For example, 100 files found with 95 copied, 4 unchanged and
                        // 1 skipped sum to 100 and no warning is logged; any other sum logs the
                        // count warning.
                        if (_filesCopied + _filesUnchanged + _filesSkipped != total)
                            _log("AVVISO CONTEGGIO: il contenuto delle sorgenti e' cambiato durante il backup oppure una cartella non e' stata riletta nello stesso modo tra analisi e copia.", false);
                        _log("Backup completato. Controllare eventuali segnalazioni nel log.", false);
                        // The copy mode returns with its own summary, so the shared summary below
                        // serves only the archive and encrypted-output branches.
                        return;
                    }

                    // For these branches VerifyExpectedFiles returns files.Count at once without
                    // touching the disk, so the present count always equals total here.
                    long verifiedExpected = VerifyExpectedFiles(config, files, token, config.Destination);
                    _progress.Report(new BackupProgress { Percent = 100, CurrentItem = "Completato", FilesProcessed = processed, TotalFiles = total });
                    _log("RIEPILOGO BACKUP:", false);
                    _log("  File rilevati nelle sorgenti: " + total, false);
                    _log("  Dimensione totale dati: " + FormatSize(byteTotal), false);
                    if (!string.IsNullOrWhiteSpace(createdArchivePath))
                    {
                        // -1 marks that the archive could not be sized, and the size line is then
                        // left out of the summary.
                        long archiveLength = -1;
                        try { archiveLength = LongPathSupport.GetFileLength(createdArchivePath); } catch { }
                        if (archiveLength >= 0) _log("  Dimensione file di backup creato: " + FormatSize(archiveLength), false);
                    }
                    _log("  File copiati/aggiornati: " + _filesCopied, false);
                    _log("  File gia' invariati: " + _filesUnchanged, false);
                    _log("  File saltati per errore: " + _filesSkipped, false);
                    _log("  Cartelle non leggibili: " + _directoriesSkipped, false);
                    _log("  File mancanti dopo la verifica finale: " + _filesMissingAtDestination, false);
                    if (config.Mirror) _log("  File eliminati dalla destinazione (specchio): " + _mirrorDeleted, false);
                    _log("  File previsti presenti in destinazione: " + verifiedExpected + " / " + total, false);
                    if (verifiedExpected != total) _log("ERRORE VERIFICA: alcuni file rilevati nella sorgente non risultano presenti nella destinazione. Vedere le righe MANCANTE IN DESTINAZIONE.", false);
                    if (_filesCopied + _filesUnchanged + _filesSkipped != total)
                        _log("AVVISO CONTEGGIO: il contenuto delle sorgenti e' cambiato durante il backup oppure una cartella non e' stata riletta nello stesso modo tra analisi e copia.", false);
                    _log("Backup completato. Controllare eventuali segnalazioni nel log.", false);
                }
            }
            finally
            {
                // Runs on every exit, including the cloud early returns and exceptions, releasing
                // each source connection in the order it was opened.
                foreach (var connection in createdConnections) connection.Dispose();
            }
        }

        /// <summary>
        /// Returns SourceItems when the config has any. Otherwise it builds items from the plain
        /// Sources list, giving every UNC path the one shared SourceUsername and protected password
        /// and giving other paths empty credentials. For example, Sources of a UNC path and a local
        /// drive path yield one item with the shared account and one with none; a null Sources list
        /// yields an empty list.
        /// </summary>
        private static List<BackupSource> EffectiveSourceItems(AppConfig config)
        {
            if (config.SourceItems != null && config.SourceItems.Count > 0) return config.SourceItems;
            return (config.Sources ?? new List<string>()).Select(path => new BackupSource { Path = path, Username = path != null && path.StartsWith(@"\\") ? (config.SourceUsername ?? string.Empty) : string.Empty, PasswordProtected = path != null && path.StartsWith(@"\\") ? (config.SourcePasswordProtected ?? string.Empty) : string.Empty }).ToList();
        }


        /// <summary>
        /// Direct copy between cloud and disk, or between cloud remotes, done entirely by rclone
        /// for each source. Encryption and proprietary archives are refused here, and progress is
        /// reported per source instead of per file.
        /// </summary>
        private void RunCloudBackup(AppConfig config, string encryptionPassword, CancellationToken token)
        {
            if (config.ProprietaryArchive)
            {
                throw new InvalidOperationException(Localization.L("Errore interno di instradamento: il backup cloud .emmebackup non può essere eseguito come copia cloud diretta."));
            }

            string rclone = CloudSupport.ResolveRclonePath(config);
            if (string.IsNullOrWhiteSpace(rclone))
            {
                throw new FileNotFoundException(Localization.L("rclone non è installato o selezionato. Aprire la scheda Cloud."));
            }

            if (config.EncryptionEnabled)
            {
                throw new InvalidOperationException(Localization.L("La crittografia dei trasferimenti cloud diretti non è disponibile. Usa Archivio ZalnoNia (.emmebackup) per ottenere un file unico anche dalle sorgenti cloud."));
            }

            _log("Backup cloud avviato.", false);
            string runTargetRoot = config.Destination;
            // A dated retention folder is only possible on a local or NAS destination. Mirror mode
            // and cloud destinations write straight into the configured destination.
            if (config.RetentionEnabled && !config.Mirror && !CloudSupport.IsCloudPath(config.Destination))
            {
                runTargetRoot = CreateHistoricalBackupFolder(config);
                LongPathSupport.CreateDirectory(runTargetRoot);
                BackupNaming.WriteFamilyMarker(runTargetRoot, config);
                _log("CONSERVAZIONE ATTIVA: nuova copia storica cloud: " + runTargetRoot, false);
            }
            else if (config.RetentionEnabled && CloudSupport.IsCloudPath(config.Destination))
            {
                _log("CONSERVAZIONE: destinazione cloud, nessun set storico locale Backup_* creato.", false);
            }

            int completed = 0;
            foreach (var source in config.Sources)
            {
                token.ThrowIfCancellationRequested();
                completed++;

                string targetBase = runTargetRoot;
                // Cloud source into a local or NAS target: the data goes under the provider name
                // and then each subpath segment. For example, a cloud source with subpath
                // "Docs/Work" lands in <target>\<provider>\Docs\Work.
                if (CloudSupport.IsCloudPath(source) && !CloudSupport.IsCloudPath(targetBase))
                {
                    string provider = CloudSupport.ProviderNameFromCloudPath(source);
                    string sub = CloudSupport.CloudSubPath(source);
                    targetBase = Path.Combine(targetBase, provider);
                    if (!string.IsNullOrWhiteSpace(sub))
                    {
                        foreach (string part in sub.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            targetBase = Path.Combine(targetBase, part);
                        }
                    }
                }
                else if (config.Sources.Count > 1 || !CloudSupport.IsCloudPath(source))
                {
                    string leaf = CloudSupport.IsCloudPath(source)
                        ? CloudSupport.DisplayName(source)
                        : (LongPathSupport.FileExists(source) ? Path.GetFileName(source) : LongPathSupport.GetLeafName(source));
                    targetBase = CloudSupport.IsCloudPath(targetBase)
                        ? CloudSupport.CombineCloudPath(targetBase, leaf)
                        : Path.Combine(targetBase, leaf);
                }

                // The mirror flag is passed through, so in mirror mode the target side is made to
                // match the source side.
                CloudSupport.Transfer(rclone, source, targetBase, config.Mirror, config.CloudTransferConcurrency, config.CloudCheckConcurrency, _log, _progress, token);
            }

            // Counts here are sources, not files, because the per-file totals stay inside the
            // rclone transfer.
            _progress.Report(new BackupProgress { Percent = 100, CurrentItem = "Completato", FilesProcessed = config.Sources.Count, TotalFiles = config.Sources.Count });
            _log("Backup cloud completato correttamente.", false);
        }

        /// <summary>
        /// Builds a .emmebackup from cloud and local sources without copying the whole cloud
        /// dataset first. It lists every cloud file, gives each an archive entry name and handles
        /// duplicate paths. It then writes local files as one chunk and cloud files as streamed or
        /// batch-staged chunks through ProprietaryBackupService.CreateChunked. Encrypted configs
        /// are passed to the staging method instead.
        /// </summary>
        private void RunCloudProprietaryBackup(AppConfig config, string rclone, string encryptionPassword, CancellationToken token)
        {
            if (config.EncryptionEnabled)
            {
                // Per l'archivio cifrato le sorgenti cloud vengono prima copiate
                // in una cartella di lavoro temporanea locale.
                RunCloudProprietaryBackupWithStaging(config, rclone, encryptionPassword, token);
                return;
            }

            _log("Backup cloud in archivio proprietario ZalnoNia avviato.", false);
            // Only top-level folders of the destination whose names start with the staging prefix
            // are touched.
            CleanupStaleStagingFolders(config.Destination);
            // Aborted previous cloud archive runs could leave buffered temporary
            // copies in the hidden working folder; remove them so a new run starts
            // with free space and does not waste local storage.
            CleanupCloudInternalBuffer();
            string outArchive = Path.Combine(config.Destination, BackupNaming.CreateProprietaryFileName(DateTime.Now));

            var localSources = new List<string>();
            var cloudItems = new List<CloudArchiveItem>();

            foreach (var source in config.Sources)
            {
                token.ThrowIfCancellationRequested();
                if (!CloudSupport.IsCloudPath(source))
                {
                    localSources.Add(source);
                    continue;
                }

                string provider = CloudSupport.ProviderNameFromCloudPath(source);
                // Normalized to forward slashes with no leading or trailing slash, so it joins
                // cleanly into "provider/subPath/rel".
                string subPath = CloudSupport.CloudSubPath(source).Replace('\\', '/').Trim('/');
                var discovered = CloudSupport.ListFilesRecursiveWithSize(rclone, source);
                // Groups by normalized relative path, ignoring case, so that several remote
                // objects listed under one path, or paths differing only in case, end up in one
                // group and get told apart.
                var grouped = discovered
                    .GroupBy(it => (it.RelativePath ?? string.Empty).Replace('\\', '/').Trim('/'), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

                foreach (var kv in grouped)
                {
                    token.ThrowIfCancellationRequested();
                    string rel = kv.Key;
                    // An item whose relative path normalizes to empty is left out, since it would
                    // have no usable archive name.
                    if (rel.Length == 0) continue;
                    var entries = kv.Value;
                    bool duplicate = entries.Count > 1;
                    if (duplicate)
                    {
                        bool allHaveIds = entries.All(f => !string.IsNullOrWhiteSpace(f.ObjectId));
                        if (allHaveIds)
                            _log("AVVISO CLOUD: trovati " + entries.Count + " oggetti con lo stesso nome/percorso: " + rel + ". Verranno conservati separatamente nel backup.", false);
                        else
                            _log("AVVISO CLOUD: rilevati oggetti duplicati per " + rel + ", ma il provider non ha fornito un identificativo univoco per tutti gli elementi. Verificare il contenuto del backup.", true);
                    }

                    for (int ci = 0; ci < entries.Count; ci++)
                    {
                        var entry = entries[ci];
                        // The original entry ignores duplicates and is what restore should see;
                        // when subPath is empty the entry is just "provider/rel".
                        string original = provider + "/" + (subPath.Length == 0 ? string.Empty : subPath + "/") + rel;
                        // The first object in a group keeps the original name; later ones get a
                        // numbered suffix, so the third object named "Docs/a.pdf" becomes
                        // "Docs/a__duplicato_3.pdf".
                        string archiveEntry = ci == 0 ? original : BuildDuplicateArchiveEntry(original, ci + 1);
                        // Objects in a duplicate group are downloaded by object ID when they have
                        // one, the first included, because reading by path could return the wrong
                        // one of several same-named objects.
                        bool rawRead = duplicate && !string.IsNullOrWhiteSpace(entry.ObjectId);
                        cloudItems.Add(new CloudArchiveItem
                        {
                            CloudPath = CloudSupport.CombineCloudPath(source, rel),
                            RemoteRoot = source,
                            RelativePath = rel,
                            OriginalEntry = original,
                            ArchiveEntry = archiveEntry,
                            ObjectId = entry.ObjectId ?? string.Empty,
                            ReadByObjectId = rawRead,
                            Size = entry.Size
                        });
                    }
                }
            }

            // Local sources are enumerated only after all cloud listings finish, so the total
            // combines both counts.
            var localFiles = EnumerateFiles(localSources, token);
            long total = localFiles.Count + cloudItems.Count;
            long processed = 0;

            // Total work across all cloud items can be far larger than the file
            // count (e.g. several GB of data). Track bytes as a second, more
            // honest progress signal so the percentage reflects how much of the
            // dataset has been processed instead of only how many paths.
            long totalCloudBytes = cloudItems.Where(x => x.Size > 0).Sum(x => x.Size);
            long processedCloudBytes = 0;
            // Byte-based percentages are used only for runs with cloud items alone, since local
            // files add to the file count but not to totalCloudBytes.
            bool cloudByteProgress = localFiles.Count == 0 && totalCloudBytes > 0;

            // Calculate the exact rename map before entering CreateChunked(),
            // so that it can be stored together with the archive.
            var sanitizer = new ArchiveNameSanitizer();
            // Local entries must be run through the sanitizer before cloud entries, matching the
            // write order inside CreateChunked (local chunk first, then cloud). A different order
            // could give different suffixes and break the rename map.
            PrepareLocalEntries(localSources, localFiles, sanitizer, token);
            foreach (var item in cloudItems)
            {
                token.ThrowIfCancellationRequested();
                sanitizer.SanitizePath(item.ArchiveEntry);
            }

            // Starts from the renames the sanitizer made and then adds every duplicate-suffixed
            // cloud entry, so restore can map "x__duplicato_2" back to "x".
            var renamePreview = new Dictionary<string, string>(sanitizer.RenamedPaths, StringComparer.OrdinalIgnoreCase);
            foreach (var item in cloudItems)
            {
                if (!string.Equals(item.ArchiveEntry, item.OriginalEntry, StringComparison.Ordinal))
                {
                    // Calling SanitizePath again on a path it has seen returns the cached segment
                    // mappings and adds no new suffix, so this gives the same final name as the
                    // pass above.
                    string finalName = sanitizer.SanitizePath(item.ArchiveEntry);
                    renamePreview[finalName] = item.OriginalEntry;
                }
            }

            if (renamePreview.Count > 0)
                _log("AVVISO: " + renamePreview.Count + " nome/i o percorso/i sono stati adattati per garantire la compatibilita del backup. I dati originali restano tracciati per il ripristino.", false);

            long directProcessed = processed;
            ProprietaryBackupService.CreateChunked(outArchive, config, encryptionPassword, renamePreview, chunkWriter =>
            {
                // A fresh sanitizer fed the same paths in the same order reproduces the names in
                // renamePreview.
                var chunkSanitizer = new ArchiveNameSanitizer();
                if (localFiles.Count > 0)
                {
                    chunkWriter.AddChunk(localArchive =>
                        WriteLocalEntries(localArchive, localSources, localFiles, chunkSanitizer, config.CompressionMode, token, ref directProcessed, total));
                }
                // Zero or negative means the default; any other value is clamped to 1 through 32,
                // so 50 becomes 32.
                int downloadParallel = config.CloudTransferConcurrency <= 0
                    ? PerformanceDefaults.CloudTransferConcurrency
                    : Math.Max(1, Math.Min(config.CloudTransferConcurrency, CloudStreamingSafetyMaxParallel));
                WriteCloudEntriesChunked(chunkWriter, rclone, cloudItems, chunkSanitizer, config.CompressionMode, downloadParallel, token, ref directProcessed, total, ref processedCloudBytes, totalCloudBytes, cloudByteProgress);
            });
            processed = directProcessed;
            BackupNaming.WriteFamilyMarker(outArchive, config);
            _progress.Report(new BackupProgress { Percent = 100, CurrentItem = "Archivio .emmebackup completato", FilesProcessed = processed, TotalFiles = total });
            _log("Archivio ZalnoNia creato: " + outArchive, false);
        }

        /// <summary>
        /// Dry run of WriteLocalEntries: it feeds the same entry names to the sanitizer in the same
        /// order but writes nothing, so that its RenamedPaths match what the writing pass will
        /// produce.
        /// </summary>
        private void PrepareLocalEntries(IEnumerable<string> sources, List<string> files, ArchiveNameSanitizer sanitizer, CancellationToken token)
        {
            foreach (var source in sources)
            {
                token.ThrowIfCancellationRequested();
                if (LongPathSupport.FileExists(source))
                {
                    sanitizer.SanitizePath(LongPathSupport.GetLeafName(source));
                }
                else
                {
                    string sourceLeaf = LongPathSupport.GetLeafName(source);
                    // Adding the separator stops a source "C:\Data" from claiming files under
                    // "C:\Database"; only paths starting with "C:\Data\" match.
                    string prefix = source.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                    foreach (var file in files.Where(f => f.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                    {
                        // For "C:\Data\" and file "C:\Data\a\b.txt" this yields "\a\b.txt",
                        // trimmed below to "a\b.txt" and turned into the entry "Data/a/b.txt".
                        string relative = file.Substring(source.TrimEnd('\\', '/').Length);
                        string safeRelative = relative.TrimStart('\\', '/');
                        sanitizer.SanitizePath(sourceLeaf + "/" + safeRelative.Replace('\\', '/'));
                    }
                }
            }
        }

        /// <summary>
        /// Writes local files into one archive, reading each directly on the calling thread without
        /// the prefetch pipeline. A single-file source becomes an entry with its own name at the
        /// root; folder sources keep their leaf folder as the entry root.
        /// </summary>
        private void WriteLocalEntries(ZipArchive archive, IEnumerable<string> sources, List<string> files, ArchiveNameSanitizer sanitizer, string compressionMode, CancellationToken token, ref long processed, long total)
        {
            foreach (var source in sources)
            {
                token.ThrowIfCancellationRequested();
                if (LongPathSupport.FileExists(source))
                {
                    string entry = sanitizer.SanitizePath(LongPathSupport.GetLeafName(source));
                    AddToArchive(archive, source, entry, compressionMode, token, ref processed, total);
                }
                else
                {
                    string sourceLeaf = LongPathSupport.GetLeafName(source);
                    string prefix = source.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                    foreach (var file in files.Where(f => f.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                    {
                        string relative = file.Substring(source.TrimEnd('\\', '/').Length);
                        string safeRelative = relative.TrimStart('\\', '/');
                        string entry = sanitizer.SanitizePath(sourceLeaf + "/" + safeRelative.Replace('\\', '/'));
                        AddToArchive(archive, file, entry, compressionMode, token, ref processed, total);
                    }
                }
            }
        }

        /// <summary>
        /// Inserts "__duplicato_N" before the last extension of the final path segment. For example
        /// "p/Docs/report.pdf" with 2 gives "p/Docs/report__duplicato_2.pdf". A name whose only dot
        /// is leading, such as ".env", gets the suffix at the end: ".env__duplicato_2".
        /// </summary>
        private static string BuildDuplicateArchiveEntry(string originalEntry, int duplicateNumber)
        {
            string normalized = (originalEntry ?? string.Empty).Replace('\\', '/');
            int slash = normalized.LastIndexOf('/');
            string folder = slash >= 0 ? normalized.Substring(0, slash + 1) : string.Empty;
            string name = slash >= 0 ? normalized.Substring(slash + 1) : normalized;
            int dot = name.LastIndexOf('.');
            string suffix = "__duplicato_" + duplicateNumber.ToString();
            if (dot > 0)
                return folder + name.Substring(0, dot) + suffix + name.Substring(dot);
            return folder + name + suffix;
        }

        /// <summary>
        /// Walks the cloud items in list order. Items that cannot be batched are each streamed into
        /// their own chunk by AddCloudToArchive. Runs of consecutive small items from the same
        /// remote root are copied together by one rclone call into a local staging folder and
        /// written as one chunk. If that group copy fails, each item in it is streamed on its own
        /// instead.
        /// </summary>
        private void WriteCloudEntriesChunked(ProprietaryBackupService.TalrovelBackupChunkWriter chunkWriter, string rclone, List<CloudArchiveItem> cloudItems, ArchiveNameSanitizer sanitizer, string compressionMode, int maxParallel, CancellationToken token, ref long processed, long total, ref long processedCloudBytes, long totalCloudBytes, bool cloudByteProgress)
        {
            int i = 0;
            while (i < cloudItems.Count)
            {
                var item = cloudItems[i];
                token.ThrowIfCancellationRequested();
                // Streamed individually: items read by object ID, items with unknown, zero or
                // over-100 MiB size, items without a root or relative path, and paths containing
                // CR or LF, which could not be passed safely in the list of names handed to the
                // batch copy.
                if (item.ReadByObjectId || item.Size <= 0 || item.Size > CloudStreamingBufferBytes ||
                    string.IsNullOrWhiteSpace(item.RemoteRoot) || string.IsNullOrWhiteSpace(item.RelativePath) ||
                    item.RelativePath.IndexOf('\r') >= 0 || item.RelativePath.IndexOf('\n') >= 0)
                {
                    var directEntry = sanitizer.SanitizePath(item.ArchiveEntry);
                    // The progress values are copied into locals so the lambda can pass them by
                    // ref, then copied back after AddChunk returns.
                    long chunkProcessed = processed;
                    long chunkProcessedBytes = processedCloudBytes;
                    chunkWriter.AddChunk(archive =>
                        AddCloudToArchive(archive, rclone, item, directEntry, compressionMode, token, ref chunkProcessed, total, ref chunkProcessedBytes, totalCloudBytes, cloudByteProgress));
                    processed = chunkProcessed;
                    processedCloudBytes = chunkProcessedBytes;
                    i++;
                    continue;
                }

                var batch = new List<CloudArchiveItem>();
                long batchSize = 0;
                string remoteRoot = item.RemoteRoot;
                // Small files of the same remote root are grouped so that one rclone
                // call copies the whole batch; limiting each staging batch to 100 MiB
                // keeps local disk usage bounded.
                while (i < cloudItems.Count && batch.Count < CloudBatchMaxFiles)
                {
                    var next = cloudItems[i];
                    if (next.ReadByObjectId || next.Size <= 0 || next.Size > CloudStreamingBufferBytes ||
                        !string.Equals(next.RemoteRoot, remoteRoot, StringComparison.OrdinalIgnoreCase) ||
                        string.IsNullOrWhiteSpace(next.RelativePath) ||
                        next.RelativePath.IndexOf('\r') >= 0 || next.RelativePath.IndexOf('\n') >= 0 ||
                        (batch.Count > 0 && batchSize + next.Size > CloudStreamingBufferBytes))
                    {
                        break;
                    }
                    batch.Add(next);
                    batchSize += next.Size;
                    i++;
                }

                // Each batch gets its own folder, and the finally block deletes it even on the
                // retry path, because the continue below still runs the finally.
                string staging = CreateCloudBatchWorkFolder();
                try
                {
                    var relativePaths = batch
                        .Select(x => x.RelativePath)
                        .ToList();
                    bool stagedOk = false;
                    try
                    {
                        // Cancellation propagates immediately; any other failure only switches the
                        // whole batch to per-item streaming.
                        CloudSupport.CopyCloudBatchToDirectory(rclone, remoteRoot, relativePaths, staging, maxParallel, token);
                        stagedOk = true;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        _log("AVVISO CLOUD: trasferimento di un gruppo non riuscito; gli elementi verranno riprovati singolarmente. " + ex.Message, false);
                    }

                    // A failed group copy may have staged nothing at all, so every item is
                    // downloaded again one by one instead of trusting partial files.
                    if (!stagedOk)
                    {
                        foreach (var itemToRetry in batch)
                        {
                            token.ThrowIfCancellationRequested();
                            var safeEntry = sanitizer.SanitizePath(itemToRetry.ArchiveEntry);
                            long retryProcessed = processed;
                            long retryProcessedBytes = processedCloudBytes;
                            chunkWriter.AddChunk(archive =>
                                AddCloudToArchive(archive, rclone, itemToRetry, safeEntry, compressionMode, token, ref retryProcessed, total, ref retryProcessedBytes, totalCloudBytes, cloudByteProgress));
                            processed = retryProcessed;
                            processedCloudBytes = retryProcessedBytes;
                        }
                        continue;
                    }

                    long batchProcessed = processed;
                    long batchProcessedBytes = processedCloudBytes;
                    chunkWriter.AddChunk(archive =>
                    {
                        foreach (var currentItem in batch)
                        {
                            token.ThrowIfCancellationRequested();
                            string staged = Path.Combine(staging, currentItem.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                            try
                            {
                                // A file missing after a reported-successful batch counts as
                                // skipped and is logged, not treated as fatal.
                                if (!LongPathSupport.FileExists(staged))
                                {
                                    _filesSkipped++;
                                    _log("FILE CLOUD NON SALVATO: " + currentItem.CloudPath + " - file non disponibile dopo il trasferimento cloud.", true);
                                    continue;
                                }
                                string safeEntry = sanitizer.SanitizePath(currentItem.ArchiveEntry);
                                AddStagedCloudToArchive(archive, staged, currentItem.CloudPath, safeEntry, compressionMode, token);
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception ex)
                            {
                                _filesSkipped++;
                                _log("FILE CLOUD NON SALVATO NELL'ARCHIVIO: " + currentItem.CloudPath + " - " + ex.Message, true);
                            }
                            finally
                            {
                                // The finally block moves progress forward for every item, whether
                                // it was written, missing or failed.
                                batchProcessed++;
                                if (currentItem.Size > 0) batchProcessedBytes += currentItem.Size;
                                ReportCloudProgress(batchProcessed, total, batchProcessedBytes, totalCloudBytes, cloudByteProgress, currentItem.CloudPath);
                            }
                        }
                    });
                    processed = batchProcessed;
                    processedCloudBytes = batchProcessedBytes;
                }
                finally
                {
                    try { LongPathSupport.DeleteDirectoryRecursive(staging); }
                    catch (Exception ex) { _log("AVVISO PULIZIA AREA TEMPORANEA: " + ex.Message, false); }
                }
            }
        }

        /// <summary>
        /// Deletes leftover batch folders ("b_*") and ".eef_files_*" files from the hidden
        /// InternalBuffer folder. Every error, whether per item or for the whole scan, is
        /// swallowed, so a busy or locked leftover never stops a new run.
        /// </summary>
        private static void CleanupCloudInternalBuffer()
        {
            string parent = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(parent)) parent = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrWhiteSpace(parent)) return;
            string buffer = Path.Combine(parent, "WelleVik", "InternalBuffer");
            if (!Directory.Exists(buffer)) return;
            try
            {
                foreach (var dir in Directory.GetDirectories(buffer, "b_*", SearchOption.TopDirectoryOnly))
                {
                    try { LongPathSupport.DeleteDirectoryRecursive(dir); } catch { }
                }
                // Also remove leftover ".eef_files_*" work files.
                foreach (var file in Directory.GetFiles(buffer, ".eef_files_*", SearchOption.TopDirectoryOnly))
                {
                    try { File.Delete(file); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Creates a uniquely named batch folder under LocalApplicationData, or ApplicationData
        /// when the former is blank. Setting the hidden and system attributes is best effort and
        /// any failure there is ignored.
        /// </summary>
        private static string CreateCloudBatchWorkFolder()
        {
            string parent = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(parent)) parent = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrWhiteSpace(parent)) throw new IOException(Localization.L("Impossibile individuare l'area locale di lavoro per il backup cloud."));
            var buffer = Path.Combine(parent, "WelleVik", "InternalBuffer");
            Directory.CreateDirectory(buffer);
            try { File.SetAttributes(buffer, File.GetAttributes(buffer) | FileAttributes.Hidden | FileAttributes.System); } catch { }
            var folder = Path.Combine(buffer, "b_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try { File.SetAttributes(folder, File.GetAttributes(folder) | FileAttributes.Hidden | FileAttributes.System | FileAttributes.Temporary); } catch { }
            return folder;
        }

        /// <summary>
        /// Copies one staged file into a new archive entry through a 4 MiB buffer. The source is
        /// opened before the entry is created, so a file that cannot be opened leaves no entry, and
        /// errors propagate to the caller, which counts the skip.
        /// </summary>
        private void AddStagedCloudToArchive(ZipArchive archive, string stagedFile, string displayCloudPath, string entryName, string compressionMode, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            using (var input = LongPathSupport.OpenFile(stagedFile, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
            {
                var zipEntry = archive.CreateEntry(entryName, ResolveArchiveCompressionLevel(compressionMode));
                using (var output = zipEntry.Open())
                {
                    byte[] buffer = new byte[4 * 1024 * 1024];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        output.Write(buffer, 0, read);
                    }
                }
            }
            _filesCopied++;
        }

        /// <summary>
        /// Streams one remote file from rclone straight into a new entry. Read by object ID or by
        /// path depending on the item. Failures other than cancellation count as skipped and are
        /// logged; progress moves forward in every case.
        /// </summary>
        private void AddCloudToArchive(ZipArchive archive, string rclone, CloudArchiveItem item, string entryName, string compressionMode, CancellationToken token, ref long processed, long total, ref long processedCloudBytes, long totalCloudBytes, bool cloudByteProgress)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                var zipEntry = archive.CreateEntry(entryName, ResolveArchiveCompressionLevel(compressionMode));
                using (var output = zipEntry.Open())
                {
                    if (item.ReadByObjectId)
                        CloudSupport.CopyCloudFileByIdToStream(rclone, item.CloudPath, item.ObjectId, output, token);
                    else
                        CloudSupport.CopyCloudFileToStream(rclone, item.CloudPath, output, token);
                }
                _filesCopied++;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _filesSkipped++;
                _log("FILE CLOUD NON SALVATO: " + item.CloudPath + " - " + ex.Message, true);
            }
            finally
            {
                processed++;
                if (item.Size > 0) processedCloudBytes += item.Size;
                ReportCloudProgress(processed, total, processedCloudBytes, totalCloudBytes, cloudByteProgress, item.CloudPath);
            }
        }

        /// <summary>
        /// Byte mode with 30 of 120 MB done gives 25%. File mode with 3 of 4 files gives 75%. Both
        /// are capped at 99, and a zero total in file mode gives 0.
        /// </summary>
        private void ReportCloudProgress(long processedFiles, long totalFiles, long processedBytes, long totalBytes, bool useBytes, string item)
        {
            int percent;
            // Scale to 99 while running so 100 is reserved for the real
            // "Completato" moment; this also prevents a misleading "100%
            // 0 di ..." state whenever the file count ends up smaller than
            // the byte-derived estimate.
            if (useBytes && totalBytes > 0)
                percent = (int)Math.Min(99, processedBytes * 100 / totalBytes);
            else
                percent = totalFiles <= 0 ? 0 : (int)Math.Min(99, processedFiles * 100 / totalFiles);
            _progress.Report(new BackupProgress { Percent = percent, CurrentItem = item, FilesProcessed = processedFiles, TotalFiles = totalFiles });
        }

        /// <summary>
        /// Creates a fresh "job_*" folder under the app's Work folder and first deletes every older
        /// job folder there, ignoring any that cannot be removed.
        /// </summary>
        private static string CreatePrivateCloudStagingFolder()
        {
            string parent = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(parent))
            {
                parent = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }
            if (string.IsNullOrWhiteSpace(parent))
            {
                throw new IOException("Impossibile individuare l'area locale di lavoro per il backup cloud.");
            }

            var appFolder = Path.Combine(parent, "WelleVik", "Work");
            Directory.CreateDirectory(appFolder);
            // Cartelle di lavoro rimaste da esecuzioni interrotte: i backup non girano in parallelo.
            foreach (var stale in Directory.GetDirectories(appFolder, "job_*")) { try { LongPathSupport.DeleteDirectoryRecursive(stale); } catch { } }
            try { File.SetAttributes(appFolder, File.GetAttributes(appFolder) | FileAttributes.Hidden); } catch { }

            var folder = Path.Combine(appFolder, "job_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try { File.SetAttributes(folder, File.GetAttributes(folder) | FileAttributes.Hidden); } catch { }
            return folder;
        }

        /// <summary>
        /// Encrypted cloud archive. It downloads every cloud source in full into a local staging
        /// folder, then archives the staging folders together with the local sources as ordinary
        /// files, so local disk must hold the whole cloud dataset for the duration. The staging
        /// folder is deleted in the finally block whatever happens.
        /// </summary>
        private void RunCloudProprietaryBackupWithStaging(AppConfig config, string rclone, string encryptionPassword, CancellationToken token)
        {
            _log("Backup cloud in archivio proprietario ZalnoNia avviato.", false);
            // La cartella di lavoro viene normalmente rimossa al termine; eventuali cartelle
            // temporanee rimaste nella destinazione da esecuzioni interrotte vengono ripulite.
            CleanupStaleStagingFolders(config.Destination);
            string staging = CreatePrivateCloudStagingFolder();
            string finalArchive = Path.Combine(config.Destination, BackupNaming.CreateProprietaryFileName(DateTime.Now));
            var archiveSources = new List<string>();
            // One staging folder per provider is added to the archive sources once, so several
            // sources from the same provider share one root inside the archive, each under its own
            // subpath.
            var providerFolders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                LongPathSupport.CreateDirectory(staging);
                foreach (var source in config.Sources)
                {
                    token.ThrowIfCancellationRequested();
                    if (!CloudSupport.IsCloudPath(source))
                    {
                        archiveSources.Add(source);
                        continue;
                    }

                    string provider = CloudSupport.ProviderNameFromCloudPath(source);
                    string providerFolder;
                    if (!providerFolders.TryGetValue(provider, out providerFolder))
                    {
                        providerFolder = Path.Combine(staging, provider);
                        LongPathSupport.CreateDirectory(providerFolder);
                        providerFolders[provider] = providerFolder;
                        archiveSources.Add(providerFolder);
                    }

                    string subPath = CloudSupport.CloudSubPath(source);
                    string targetForSource = providerFolder;
                    if (!string.IsNullOrWhiteSpace(subPath))
                    {
                        foreach (string part in subPath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            targetForSource = Path.Combine(targetForSource, part);
                        }
                    }
                    // Mirror is forced off because the staging folder is new for this run and
                    // there is nothing to clean up.
                    CloudSupport.Transfer(rclone, source, targetForSource, false, config.CloudTransferConcurrency, config.CloudCheckConcurrency, _log, _progress, token);
                }

                _progress.Report(new BackupProgress { Percent = 0, CurrentItem = "Indicizzazione contenuto per .emmebackup...", FilesProcessed = 0, TotalFiles = 0 });
                // Enumerates the staging folders and local sources together, so staged cloud files
                // go through the same rename map and archive writer as local ones.
                var files = EnumerateFiles(archiveSources, token);
                long processed = 0;
                long total = files.Count;

                if (!config.EncryptionEnabled)
                {
                    var directRenames = PrepareArchiveRenameMap(archiveSources, files, token);
                    if (directRenames.Count > 0) _log("AVVISO: " + directRenames.Count + " nome/i o percorso/i sono stati adattati per garantire la compatibilita del backup. I dati originali restano tracciati per il ripristino.", false);
                    long directProcessed = processed;
                    ProprietaryBackupService.CreateDirect(finalArchive, config, encryptionPassword, directRenames, archive =>
                        WriteArchiveContent(archive, archiveSources, files, config.CompressionMode, token, ref directProcessed, total));
                    processed = directProcessed;
                }
                else
                {
                    var encryptedRenames = PrepareArchiveRenameMap(archiveSources, files, token);
                    if (encryptedRenames.Count > 0) _log("AVVISO: " + encryptedRenames.Count + " nome/i o percorso/i sono stati adattati per garantire la compatibilita del backup. I dati originali restano tracciati per il ripristino.", false);
                    long directProcessed = processed;
                    ProprietaryBackupService.CreateDirectEncrypted(finalArchive, config, encryptionPassword, encryptedRenames, archive =>
                        WriteArchiveContent(archive, archiveSources, files, config.CompressionMode, token, ref directProcessed, total));
                    processed = directProcessed;
                }
                BackupNaming.WriteFamilyMarker(finalArchive, config);
                _progress.Report(new BackupProgress { Percent = 100, CurrentItem = "Archivio .emmebackup completato", FilesProcessed = processed, TotalFiles = total });
                _log("Archivio ZalnoNia creato: " + finalArchive, false);
            }
            finally
            {
                // Cleanup runs on success, failure and cancellation; a folder that cannot be
                // removed after the retries is logged, not thrown.
                DeleteStagingFolderWithRetry(staging);
            }
        }

        /// <summary>
        /// Removes top-level destination folders whose names start with ".zalnonia_stage_". Any
        /// error in the scan is logged as a warning and never stops the backup.
        /// </summary>
        private void CleanupStaleStagingFolders(string destination)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(destination) || !LongPathSupport.DirectoryExists(destination)) return;
                foreach (var directory in LongPathSupport.GetDirectories(destination))
                {
                    string name = LongPathSupport.GetLeafName(directory);
                    if (name.StartsWith(".zalnonia_stage_", StringComparison.OrdinalIgnoreCase))
                    {
                        DeleteStagingFolderWithRetry(directory);
                    }
                }
            }
            catch (Exception ex)
            {
                _log("AVVISO PULIZIA: controllo cartelle temporanee non completato - " + ex.Message, false);
            }
        }

        /// <summary>
        /// Tries up to five deletions and sleeps 200, 400, 600, 800 and 1000 ms after each failed
        /// attempt, about 3 seconds in all, before logging the last error. It returns as soon as
        /// the folder no longer exists.
        /// </summary>
        private void DeleteStagingFolderWithRetry(string staging)
        {
            if (string.IsNullOrWhiteSpace(staging)) return;
            Exception lastError = null;
            for (int attempt = 1; attempt <= 5; attempt++)
            {
                try
                {
                    if (!LongPathSupport.DirectoryExists(staging)) return;
                    LongPathSupport.DeleteDirectoryRecursive(staging);
                    if (!LongPathSupport.DirectoryExists(staging)) return;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                }
                Thread.Sleep(200 * attempt);
            }
            if (LongPathSupport.DirectoryExists(staging))
            {
                _log("ERRORE PULIZIA: impossibile eliminare la cartella temporanea " + staging + (lastError == null ? string.Empty : " - " + lastError.Message), false);
            }
        }

        /// <summary>
        /// Returns the first path starting with two backslashes, or an empty string when none does;
        /// a null entry in paths would throw.
        /// </summary>
        private static string FirstUnc(IEnumerable<string> paths)
        {
            return paths.FirstOrDefault(p => p.StartsWith(@"\\")) ?? string.Empty;
        }

        /// <summary>
        /// Rejects configs that cannot work. It requires at least one source and a destination,
        /// refuses mirror with archive or encryption, refuses per-file encryption inside a
        /// .emmebackup, and requires a password when encrypting. It checks archive root names for
        /// the single-container modes and that every local source exists. UNC sources are skipped
        /// in the existence check because they may need a connection first.
        /// </summary>
        private void Validate(AppConfig config, string encryptionPassword)
        {
            if (config.Sources == null || config.Sources.Count == 0) throw new InvalidOperationException(Localization.L("Aggiungere almeno una sorgente."));
            if (string.IsNullOrWhiteSpace(config.Destination)) throw new InvalidOperationException(Localization.L("Selezionare la destinazione."));
            if (config.ProprietaryArchive && config.Mirror) throw new InvalidOperationException(Localization.L("La modalità specchio non è compatibile con l'archivio proprietario .emmebackup."));
            if (config.ProprietaryArchive && config.EncryptionEnabled && config.EncryptIndividualFiles) throw new InvalidOperationException(Localization.L("L'archivio proprietario .emmebackup può essere cifrato come contenitore unico, non come file singoli."));
            if (config.EncryptionEnabled && config.Mirror) throw new InvalidOperationException(Localization.L("La modalità specchio non è compatibile con la crittografia."));
            if (config.EncryptionEnabled && string.IsNullOrEmpty(encryptionPassword)) throw new InvalidOperationException(Localization.L("Inserire la password di crittografia."));

            // Dentro l'archivio, ogni sorgente locale deve avere una radice diversa.
            // Questo vale anche per l'archivio cifrato, che memorizza l'intera
            // struttura Zip prima di cifrarla.
            if (config.ProprietaryArchive || (config.EncryptionEnabled && !config.EncryptIndividualFiles))
                ValidateArchiveRootNames(config);

            foreach (var source in config.Sources)
            {
                if (!CloudSupport.IsCloudPath(source) && !source.StartsWith(@"\\", StringComparison.Ordinal)
                    && !LongPathSupport.FileExists(source) && !LongPathSupport.DirectoryExists(source))
                {
                    throw new DirectoryNotFoundException(Localization.L("Sorgente non accessibile: ") + source);
                }
            }
        }


        /// <summary>
        /// Works out the root folder name each local source would get inside an archive and throws
        /// when two different sources share one. For example "C:\A\Docs" and "D:\B\Docs" both map
        /// to "Docs" and are rejected, while the same source listed twice passes. A blank leaf on a
        /// drive path becomes "X_Drive" for drive X, and any other blank becomes "Sorgente".
        /// </summary>
        private static void ValidateArchiveRootNames(AppConfig config)
        {
            var roots = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var source in config.Sources ?? new List<string>())
            {
                if (CloudSupport.IsCloudPath(source)) continue;
                string root = LongPathSupport.FileExists(source) ? Path.GetFileName(source) : LongPathSupport.GetLeafName(source);
                if (string.IsNullOrWhiteSpace(root) && source != null && source.Length >= 2 && source[1] == ':') root = source.Substring(0, 1) + "_Drive";
                if (string.IsNullOrWhiteSpace(root)) root = "Sorgente";

                string previous;
                if (roots.TryGetValue(root, out previous) && !string.Equals(previous, source, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(Localization.L("Le sorgenti '") + previous + Localization.L("' e '") + source + Localization.L("' avrebbero lo stesso nome radice '") + root + Localization.L("' dentro l'archivio. Rinominare una delle cartelle o creare due backup distinti."));
                roots[root] = source;
            }
        }

        /// <summary>
        /// Builds the full file list, in source order, for the given sources. A source that exists
        /// as a file is added as itself, and anything else is walked as a folder. Unreadable
        /// folders are counted and left out instead of failing.
        /// </summary>
        private List<string> EnumerateFiles(IEnumerable<string> sources, CancellationToken token)
        {
            var found = new List<string>();
            foreach (var source in sources)
            {
                token.ThrowIfCancellationRequested();
                _log("ANALISI SORGENTE: " + source, true);
                _progress.Report(new BackupProgress { Percent = 0, CurrentItem = "Analisi: " + source, FilesProcessed = found.Count, TotalFiles = 0 });
                int before = found.Count;

                if (LongPathSupport.FileExists(source))
                {
                    found.Add(source);
                }
                else
                {
                    found.AddRange(EnumerateDirectorySafe(source, token));
                }

                _log("ANALISI SORGENTE COMPLETATA: " + source + " - file trovati: " + (found.Count - before), true);
            }
            return found;
        }

        /// <summary>
        /// Lazy depth-first walk using an explicit stack. The counters and logs update only as the
        /// caller pulls results. A folder's files are yielded before its subfolders, and because
        /// subfolders are pushed in listed order, the last one listed is visited first.
        /// </summary>
        private IEnumerable<string> EnumerateDirectorySafe(string root, CancellationToken token)
        {
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                string current = stack.Pop();
                string[] files = null;
                string[] dirs = null;
                try
                {
                    // Both listings share one try, so when the subfolder listing fails the files
                    // already listed for that folder are dropped too and the folder counts as
                    // skipped.
                    files = LongPathSupport.GetFiles(current);
                    dirs = LongPathSupport.GetDirectories(current);
                }
                catch (Exception ex)
                {
                    _directoriesSkipped++;
                    _log("ERRORE LETTURA CARTELLA - CARTELLA SALTATA: " + current + " - " + ex.Message, true);
                    continue;
                }

                foreach (var f in files)
                {
                    yield return f;
                }
                foreach (var d in dirs) stack.Push(d);
            }
        }

        /// <summary>
        /// Encrypts each source file into its own ".emmecrypt" file under the destination, keeping
        /// the source's folder layout. A single-file source lands directly in the destination.
        /// Errors from EncryptionService are not caught here, so one failing file ends the run.
        /// </summary>
        private void EncryptSourceFiles(string source, string destination, string password, CancellationToken token, ref long processed, long total)
        {
            if (LongPathSupport.FileExists(source))
            {
                token.ThrowIfCancellationRequested();
                // For source "C:\in\a.txt" the target is "<destination>\a.txt.emmecrypt".
                string target = Path.Combine(destination, Path.GetFileName(source) + ".emmecrypt");
                EncryptionService.EncryptFile(source, target, password, token);
                processed++;
                _filesCopied++;
                Report(processed, total, source);
                return;
            }

            string folderLeaf = LongPathSupport.GetLeafName(source);
            if (string.IsNullOrWhiteSpace(folderLeaf)) folderLeaf = "Sorgente";
            string baseTarget = Path.Combine(destination, folderLeaf);
            foreach (var file in EnumerateDirectorySafe(source, token))
            {
                token.ThrowIfCancellationRequested();
                // Substring of the trimmed source, so "C:\in\sub\a.txt" under "C:\in" yields
                // "sub\a.txt" and the target "<destination>\in\sub\a.txt.emmecrypt".
                string relative = file.Substring(source.TrimEnd('\\', '/').Length);
                string safeRelative = relative.TrimStart('\\', '/');
                string target = Path.Combine(baseTarget, safeRelative + ".emmecrypt");
                EncryptionService.EncryptFile(file, target, password, token);
                processed++;
                _filesCopied++;
                Report(processed, total, file);
            }
        }

        private void CopySource(string source, string destination, bool mirror, int requestedConcurrency, List<string> allFiles, CancellationToken token, ref long processed, long total)
        {
            int effectiveConcurrency = ResolveDiskCopyConcurrency(destination, requestedConcurrency);
            // The requested figure in this log line is clamped exactly as
            // ResolveDiskCopyConcurrency clamps it.
            _log("COPIE DISCO/NAS: richieste " + Math.Max(1, Math.Min(requestedConcurrency <= 0 ? PerformanceDefaults.DiskCopyConcurrency : requestedConcurrency, CloudStreamingSafetyMaxParallel)) + ", effettive " + effectiveConcurrency + " - destinazione " + DescribeDestinationKind(destination), false);

            if (LongPathSupport.FileExists(source))
            {
                // A single-file source returns here, so mirror cleanup never runs for it.
                string directTarget = Path.Combine(destination, Path.GetFileName(source));
                CopyFile(source, directTarget, token, ref processed, total);
                return;
            }

            string sourceLeaf = LongPathSupport.GetLeafName(source);
            if (string.IsNullOrWhiteSpace(sourceLeaf)) sourceLeaf = "Sorgente";
            string targetRoot = Path.Combine(destination, sourceLeaf);
            LongPathSupport.CreateDirectory(targetRoot);
            string sourcePrefix = source.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            // The relative paths, compared without regard to case, become the keep-list for
            // MirrorCleanup, for example "sub\a.txt" for "C:\in\sub\a.txt".
            var relativeFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var copyJobs = new List<KeyValuePair<string, string>>();
            foreach (var file in allFiles)
            {
                token.ThrowIfCancellationRequested();
                if (!file.StartsWith(sourcePrefix, StringComparison.OrdinalIgnoreCase)) continue;
                string rel = file.Substring(sourcePrefix.Length);
                relativeFiles.Add(rel);
                copyJobs.Add(new KeyValuePair<string, string>(file, Path.Combine(targetRoot, rel)));
            }

            // One worker or at most one job takes the sequential path, which alone has the
            // unlock-and-retry for read-only targets.
            if (effectiveConcurrency <= 1 || copyJobs.Count <= 1)
            {
                foreach (var job in copyJobs)
                    CopyFile(job.Key, job.Value, token, ref processed, total);
            }
            else
            {
                // Parallel workers increase their own counter with Interlocked and add it to the
                // starting value for progress, because a ref argument cannot be shared across the
                // lambda's threads.
                long baseProcessed = processed;
                long parallelProcessed = 0;
                var parallelOptions = new ParallelOptions
                {
                    CancellationToken = token,
                    MaxDegreeOfParallelism = effectiveConcurrency
                };

                // With the token in ParallelOptions, cancellation stops new jobs and throws
                // OperationCanceledException after the running ones finish; exceptions not caught
                // inside CopyFileParallel also end the loop.
                Parallel.ForEach(copyJobs, parallelOptions, job =>
                {
                    CopyFileParallel(job.Key, job.Value, token, baseProcessed, ref parallelProcessed, total);
                });

                // Skipped when the loop throws, which is fine because the exception ends the run
                // anyway.
                processed = baseProcessed + parallelProcessed;
            }

            if (mirror)
            {
                MirrorCleanup(targetRoot, relativeFiles, token);
            }
        }

        /// <summary>
        /// Zero or negative picks the default. The result is then forced into 1 through 32, so a
        /// default below 1 still gives 1 and a request of 100 gives 32.
        /// </summary>
        private static int ResolveDiskCopyConcurrency(string destination, int requestedConcurrency)
        {
            int requested = requestedConcurrency <= 0
                ? PerformanceDefaults.DiskCopyConcurrency
                : requestedConcurrency;
            if (requested < 1) requested = 1;
            return Math.Max(1, Math.Min(requested, CloudStreamingSafetyMaxParallel));
        }

        /// <summary>
        /// True for UNC paths and for drive letters reported as network drives; any error while
        /// resolving the root or the drive counts as not network.
        /// </summary>
        private static bool IsNetworkDestination(string destination)
        {
            if (string.IsNullOrWhiteSpace(destination)) return false;
            if (destination.StartsWith(@"\\")) return true;
            try
            {
                string root = Path.GetPathRoot(destination);
                if (!string.IsNullOrWhiteSpace(root))
                {
                    var drive = new DriveInfo(root);
                    return drive.DriveType == DriveType.Network;
                }
            }
            catch { }
            return false;
        }

        private static string DescribeDestinationKind(string destination)
        {
            if (!IsNetworkDestination(destination)) return "disco locale";
            return "NAS/rete";
        }

        /// <summary>
        /// Parallel version of CopyFile. It updates every shared counter with Interlocked and has
        /// no unlock-and-retry for access-denied targets, so such files are simply counted as
        /// skipped.
        /// </summary>
        private void CopyFileParallel(string source, string target, CancellationToken token, long baseProcessed, ref long parallelProcessed, long total)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                string parent = LongPathSupport.GetParentPath(target);
                // Each job creates its own parent folder, since jobs for the same folder may run
                // at once and CreateDirectory succeeds when the folder already exists.
                if (!string.IsNullOrWhiteSpace(parent)) LongPathSupport.CreateDirectory(parent);

                bool mustCopy = true;
                if (LongPathSupport.FileExists(target))
                {
                    // A target is reused only when both length and UTC last-write time match the
                    // source; either difference forces a copy.
                    mustCopy = LongPathSupport.GetFileLength(source) != LongPathSupport.GetFileLength(target)
                               || LongPathSupport.GetLastWriteTimeUtc(source) != LongPathSupport.GetLastWriteTimeUtc(target);
                }

                if (mustCopy)
                {
                    CopyFileCancelableWithRetry(source, target, token);
                    token.ThrowIfCancellationRequested();
                    // Copying the source timestamp onto the target is what lets the next run's
                    // length and time check treat the file as unchanged.
                    LongPathSupport.SetLastWriteTimeUtc(target, LongPathSupport.GetLastWriteTimeUtc(source));
                    Interlocked.Increment(ref _filesCopied);
                }
                else
                {
                    Interlocked.Increment(ref _filesUnchanged);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                Interlocked.Increment(ref _filesSkipped);
                _log("ERRORE ACCESSO NEGATO - FILE SALTATO: " + source + " -> " + target + " - " + ex.Message, true);
            }
            catch (IOException ex)
            {
                Interlocked.Increment(ref _filesSkipped);
                _log("ERRORE DI COPIA - FILE SALTATO: " + source + " -> " + target + " - " + ex.Message, true);
            }
            catch (SecurityException ex)
            {
                Interlocked.Increment(ref _filesSkipped);
                _log("ERRORE PERMESSI INSUFFICIENTI - FILE SALTATO: " + source + " -> " + target + " - " + ex.Message, true);
            }

            // Progress moves forward for copied, unchanged and skipped files, but not when an
            // uncaught exception escapes above.
            long currentParallel = Interlocked.Increment(ref parallelProcessed);
            Report(baseProcessed + currentParallel, total, source);
        }

        /// <summary>
        /// Sequential single-file copy with incremental skip. A target that matches by length and
        /// UTC write time is left alone; otherwise it is copied through a temporary part file with
        /// retries. When an existing target denies access, it is unlocked once and copied again.
        /// Access, I/O and security errors count as skipped; any other exception propagates and
        /// ends the run.
        /// </summary>
        private void CopyFile(string source, string target, CancellationToken token, ref long processed, long total)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                string parent = LongPathSupport.GetParentPath(target);
                if (!string.IsNullOrWhiteSpace(parent)) LongPathSupport.CreateDirectory(parent);
                bool mustCopy = true;
                if (LongPathSupport.FileExists(target))
                {
                    mustCopy = LongPathSupport.GetFileLength(source) != LongPathSupport.GetFileLength(target)
                               || LongPathSupport.GetLastWriteTimeUtc(source) != LongPathSupport.GetLastWriteTimeUtc(target);
                }

                if (mustCopy)
                {
                    try
                    {
                        CopyFileCancelableWithRetry(source, target, token);
                    }
                    catch (Exception ex)
                    {
                        // The unlock retry applies only to an access-denied error on a target that
                        // already exists; every other failure, including denial on a new file,
                        // goes straight to the outer handlers.
                        if (!IsAccessDenied(ex) || !LongPathSupport.FileExists(target)) throw;

                        _log("PERMESSI RISTRETTI SU FILE ESISTENTE - tentativo di sblocco automatico: " + target, true);
                        LongPathSupport.TryUnlockForOverwrite(target);
                        CopyFileCancelableWithRetry(source, target, token);
                    }
                    token.ThrowIfCancellationRequested();
                    LongPathSupport.SetLastWriteTimeUtc(target, LongPathSupport.GetLastWriteTimeUtc(source));
                    _filesCopied++;
                }
                else
                {
                    _filesUnchanged++;
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                _filesSkipped++;
                _log("ERRORE ACCESSO NEGATO - FILE SALTATO: " + source + " -> " + target + " - " + ex.Message, true);
            }
            catch (IOException ex)
            {
                _filesSkipped++;
                _log("ERRORE DI COPIA - FILE SALTATO: " + source + " -> " + target + " - " + ex.Message, true);
            }
            catch (SecurityException ex)
            {
                _filesSkipped++;
                _log("ERRORE PERMESSI INSUFFICIENTI - FILE SALTATO: " + source + " -> " + target + " - " + ex.Message, true);
            }
            // Progress moves forward for copied, unchanged and skipped files alike.
            processed++;
            Report(processed, total, source);
        }

        /// <summary>
        /// True for UnauthorizedAccessException, or for an IOException whose inner Win32Exception
        /// carries native error 5.
        /// </summary>
        private static bool IsAccessDenied(Exception ex)
        {
            if (ex is UnauthorizedAccessException) return true;
            var io = ex as IOException;
            if (io == null) return false;
            var win = io.InnerException as Win32Exception;
            return win != null && win.NativeErrorCode == 5; // ERROR_ACCESS_DENIED
        }

        /// <summary>
        /// Only IOException is retried, so access and security errors fail on the first try.
        /// Cancellation is checked before each attempt and again before each wait.
        /// </summary>
        private void CopyFileCancelableWithRetry(string source, string target, CancellationToken token)
        {
            for (int attempt = 1; attempt <= TransientIoRetryAttempts; attempt++)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    CopyFileCancelable(source, target, token);
                    return;
                }
                catch (IOException ex)
                {
                    if (attempt >= TransientIoRetryAttempts)
                    {
                        throw;
                    }
                    _log("AVVISO: errore di I/O temporaneo su " + source + " (tentativo " + attempt + " di " + TransientIoRetryAttempts + "): " + ex.Message + " - nuovo tentativo a breve.", true);
                    token.ThrowIfCancellationRequested();
                    Thread.Sleep(TimeSpan.FromMilliseconds(500 * attempt));
                }
            }
        }

        /// <summary>
        /// Streams the source into "&lt;target&gt;.zalnonia.part" and only replaces the target
        /// after the copy has finished, so a failure or cancel during the copy leaves the old
        /// target in place. The finally block removes any leftover part file. The source is opened
        /// with read-write sharing so files other processes have open can still be read.
        /// </summary>
        private static void CopyFileCancelable(string source, string target, CancellationToken token)
        {
            string temporaryTarget = target + ".zalnonia.part";
            try
            {
                using (var input = LongPathSupport.OpenFile(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024, FileOptions.SequentialScan))
                using (var output = LongPathSupport.OpenFile(temporaryTarget, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan))
                {
                    byte[] buffer = new byte[1024 * 1024];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        output.Write(buffer, 0, read);
                    }
                    output.Flush();
                }
                token.ThrowIfCancellationRequested();
                if (LongPathSupport.FileExists(target)) LongPathSupport.DeleteFile(target);
                LongPathSupport.MoveFile(temporaryTarget, target);
            }
            finally
            {
                if (LongPathSupport.FileExists(temporaryTarget))
                {
                    try { LongPathSupport.DeleteFile(temporaryTarget); } catch { }
                }
            }
        }

        /// <summary>
        /// Deletes every file under targetRoot whose relative path is not in the keep-set,
        /// comparing without regard to case. An access-denied file gets one unlock and a second
        /// delete, and other failures are only logged. It then removes empty folders, sorted by
        /// descending path length so children are removed before their parents.
        /// </summary>
        private void MirrorCleanup(string targetRoot, HashSet<string> expectedFiles, CancellationToken token)
        {
            if (!LongPathSupport.DirectoryExists(targetRoot)) return;
            foreach (var targetFile in LongPathSupport.GetFilesRecursive(targetRoot))
            {
                token.ThrowIfCancellationRequested();
                string relative = targetFile.Substring(targetRoot.TrimEnd('\\', '/').Length);
                string normalized = relative.TrimStart('\\', '/');
                if (!expectedFiles.Contains(normalized))
                {
                    try
                    {
                        LongPathSupport.DeleteFile(targetFile);
                        _mirrorDeleted++;
                        _log("ELIMINATO (specchio): " + targetFile, true);
                    }
                    catch (Exception deleteEx)
                    {
                        if (!IsAccessDenied(deleteEx))
                        {
                            _log("PULIZIA SPECCHIO - impossibile eliminare " + targetFile + ": " + deleteEx.Message, true);
                        }
                        else
                        {
                            // File protetto da attributi/ACL: applica lo sblocco mirato solo a questo file
                            // e riprova una volta. Se fallisce di nuovo, registra come "non eliminabile".
                            try
                            {
                                LongPathSupport.TryUnlockForOverwrite(targetFile);
                                LongPathSupport.DeleteFile(targetFile);
                                _mirrorDeleted++;
                                _log("ELIMINATO (specchio): " + targetFile, true);
                            }
                            catch (Exception retryEx)
                            {
                                _log("PULIZIA SPECCHIO - impossibile eliminare " + targetFile + ": " + retryEx.Message, true);
                            }
                        }
                    }
                }
            }

            // For example "T\a\b" is visited before "T\a", so once "b" is removed "a" can be seen
            // as empty in the same pass.
            foreach (var dir in LongPathSupport.GetDirectoriesRecursive(targetRoot).OrderByDescending(x => x.Length))
            {
                token.ThrowIfCancellationRequested();
                if (LongPathSupport.IsDirectoryEmpty(dir)) LongPathSupport.DeleteDirectory(dir);
            }
        }

        /// <summary>
        /// Dry run of WriteArchiveContent's naming. It returns a copy of the map from sanitized
        /// full path to original path for every segment the sanitizer changed, leaving out paths
        /// that needed no change.
        /// </summary>
        private Dictionary<string, string> PrepareArchiveRenameMap(IEnumerable<string> sources, List<string> files, CancellationToken token)
        {
            var sanitizer = new ArchiveNameSanitizer();
            foreach (var source in sources)
            {
                token.ThrowIfCancellationRequested();
                if (LongPathSupport.FileExists(source))
                {
                    sanitizer.SanitizePath(LongPathSupport.GetLeafName(source));
                }
                else
                {
                    string sourceLeaf = LongPathSupport.GetLeafName(source);
                    foreach (var file in files.Where(f => f.StartsWith(source.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                    {
                        string relative = file.Substring(source.TrimEnd('\\', '/').Length);
                        string safeRelative = relative.TrimStart('\\', '/');
                        sanitizer.SanitizePath(sourceLeaf + "/" + safeRelative.Replace('\\', '/'));
                    }
                }
            }
            return new Dictionary<string, string>(sanitizer.RenamedPaths, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the ordered list of (source file, entry name) pairs exactly as
        /// PrepareArchiveRenameMap names them, then hands the list to the pipelined writer.
        /// </summary>
        private void WriteArchiveContent(ZipArchive archive, IEnumerable<string> sources, List<string> files, string compressionMode, CancellationToken token, ref long processed, long total)
        {
            var sanitizer = new ArchiveNameSanitizer();
            var entries = new List<KeyValuePair<string, string>>();
            foreach (var source in sources)
            {
                token.ThrowIfCancellationRequested();
                if (LongPathSupport.FileExists(source))
                {
                    string originalEntry = LongPathSupport.GetLeafName(source);
                    entries.Add(new KeyValuePair<string, string>(source, sanitizer.SanitizePath(originalEntry)));
                }
                else
                {
                    string sourceLeaf = LongPathSupport.GetLeafName(source);
                    string prefix = source.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                    foreach (var file in files.Where(f => f.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                    {
                        string relative = file.Substring(source.TrimEnd('\\', '/').Length);
                        string safeRelative = relative.TrimStart('\\', '/');
                        string originalEntry = sourceLeaf + "/" + safeRelative.Replace('\\', '/');
                        entries.Add(new KeyValuePair<string, string>(file, sanitizer.SanitizePath(originalEntry)));
                    }
                }
            }

            WriteArchiveContentPipelined(archive, entries, compressionMode, token, ref processed, total);
        }

        // The ZIP container must remain one contiguous, valid file.  This helper provides a
        // bounded asynchronous prefetch queue for the producer side (file descriptor/read-ahead),
        // while the ZipArchive object below is still advanced by a single writer thread.
        private void WriteArchiveContentPipelined(ZipArchive archive, List<KeyValuePair<string, string>> entries, string compressionMode, CancellationToken token, ref long processed, long total)
        {
            // An empty list returns before any thread or queue is created. Otherwise a background
            // thread reads files ahead into the bounded queue while this thread alone creates ZIP
            // entries, since ZipArchive cannot take writes from several threads.
            if (entries.Count == 0) return;

            // This source is linked with the caller's token, so the consumer can stop the producer
            // on exit even when the caller did not cancel.
            var cancelAllWork = new CancellationTokenSource();
            try
            {
                using (var linkedToken = CancellationTokenSource.CreateLinkedTokenSource(token, cancelAllWork.Token))
                using (var queue = new BlockingCollection<PrefetchedArchiveFile>(ArchivePrefetchQueueDepth))
                {
                    var prefetchToken = linkedToken.Token;
                    // Set only for an unexpected producer failure. Per-file read errors travel
                    // inside each queued item and do not stop the pipeline.
                    Exception producerError = null;

                    var producer = new Thread(() =>
                    {
                        try
                        {
                            foreach (var pair in entries)
                            {
                                prefetchToken.ThrowIfCancellationRequested();
                                var prefetched = ReadForArchivePrefetch(pair.Key, pair.Value, prefetchToken);
                                // Blocks while the queue is full, and unblocks with cancellation
                                // when the consumer cancels the linked token.
                                queue.Add(prefetched, prefetchToken);
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Consumer rethrows cancellation after stopping the queue.
                        }
                        catch (Exception ex)
                        {
                            producerError = ex;
                        }
                        finally
                        {
                            // Always called, so the consumer's enumeration ends after the last
                            // item or after any producer failure or cancellation.
                            queue.CompleteAdding();
                        }
                    });
                    producer.IsBackground = true;
                    producer.Name = "ArchivePrefetchReader";
                    producer.Start();

                    try
                    {
                        foreach (var item in queue.GetConsumingEnumerable())
                        {
                            token.ThrowIfCancellationRequested();
                            WritePrefetchedArchiveEntry(archive, item, compressionMode, token, ref processed, total);
                        }
                    }
                    finally
                    {
                        // Cancel first so a producer blocked on a full queue wakes up, then wait
                        // up to 5 seconds; as a background thread it cannot keep the process alive
                        // if it is still running.
                        cancelAllWork.Cancel();
                        producer.Join(5000);
                    }

                    // Caller cancellation wins over a producer error; the producer error is
                    // wrapped in an IOException so the archive method fails as a whole.
                    token.ThrowIfCancellationRequested();
                    if (producerError != null)
                        throw new IOException(Localization.L("Errore imprevisto durante la lettura dei file sorgente per l'archivio."), producerError);
                }
            }
            finally
            {
                cancelAllWork.Dispose();
            }
        }

        /// <summary>
        /// Runs on the producer thread. Files of 0 to 64 MiB are read fully into memory, while
        /// larger files keep Data null for streaming later. Any error other than cancellation is
        /// stored on the item instead of thrown, so the writer reports it in order as a skipped
        /// file.
        /// </summary>
        private PrefetchedArchiveFile ReadForArchivePrefetch(string sourcePath, string entryName, CancellationToken token)
        {
            var item = new PrefetchedArchiveFile { SourcePath = sourcePath, EntryName = entryName };
            try
            {
                long length = LongPathSupport.GetFileLength(sourcePath);
                if (length >= 0 && length <= ArchivePrefetchMaxFileBytes)
                {
                    using (var input = LongPathSupport.OpenFile(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024, FileOptions.SequentialScan))
                    using (var memory = new MemoryStream(length > 0 ? (int)length : 0))
                    {
                        byte[] buffer = new byte[1024 * 1024];
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            token.ThrowIfCancellationRequested();
                            memory.Write(buffer, 0, read);
                        }
                        item.Data = memory.ToArray();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                item.ReadFailed = true;
                item.ReadErrorMessage = ex.Message;
            }
            return item;
        }

        /// <summary>
        /// Runs on the single writer thread. A stored read failure is rethrown as an IOException
        /// and counted as skipped like any other. Prefetched data is written in one call, and large
        /// files are opened and streamed here, before their entry is created, so an unopenable file
        /// leaves no entry.
        /// </summary>
        private void WritePrefetchedArchiveEntry(ZipArchive archive, PrefetchedArchiveFile item, string compressionMode, CancellationToken token, ref long processed, long total)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                if (item.ReadFailed) throw new IOException(item.ReadErrorMessage);
                if (item.Data != null)
                {
                    var zipEntry = archive.CreateEntry(item.EntryName, ResolveArchiveCompressionLevel(compressionMode));
                    using (var output = zipEntry.Open())
                    {
                        output.Write(item.Data, 0, item.Data.Length);
                    }
                }
                else
                {
                    using (var input = LongPathSupport.OpenFile(item.SourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024, FileOptions.SequentialScan))
                    {
                        var zipEntry = archive.CreateEntry(item.EntryName, ResolveArchiveCompressionLevel(compressionMode));
                        using (var output = zipEntry.Open())
                        {
                            byte[] buffer = new byte[1024 * 1024];
                            int read;
                            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                token.ThrowIfCancellationRequested();
                                output.Write(buffer, 0, read);
                            }
                        }
                    }
                }

                _filesCopied++;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _filesSkipped++;
                _log("FILE NON SALVATO DOPO I TENTATIVI DI ACCESSO: " + item.SourcePath + " - " + ex.Message, true);
                string suspiciousChars = DescribeSuspiciousPathCharacters(item.SourcePath);
                if (!string.IsNullOrWhiteSpace(suspiciousChars))
                    _log("DETTAGLIO CARATTERI PERCORSO: " + suspiciousChars, true);
            }
            finally
            {
                processed++;
                Report(processed, total, item.SourcePath);
            }
        }

        /// <summary>
        /// "Rapida" maps to no compression and "Massima" to Optimal, compared without regard to
        /// case; any other value, null included, maps to Fastest.
        /// </summary>
        private static CompressionLevel ResolveArchiveCompressionLevel(string compressionMode)
        {
            if (string.Equals(compressionMode, "Rapida", StringComparison.OrdinalIgnoreCase))
                return CompressionLevel.NoCompression;
            if (string.Equals(compressionMode, "Massima", StringComparison.OrdinalIgnoreCase))
                return CompressionLevel.Optimal;
            return CompressionLevel.Fastest;
        }

        /// <summary>
        /// The input is opened before the entry is created, so a file that cannot be opened leaves
        /// no entry in the archive. Errors other than cancellation count as skipped and are logged
        /// with a list of unusual characters in the path; progress always moves forward.
        /// </summary>
        private void AddToArchive(ZipArchive archive, string file, string entryName, string compressionMode, CancellationToken token, ref long processed, long total)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                using (var input = LongPathSupport.OpenFile(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024, FileOptions.SequentialScan))
                {
                    var zipEntry = archive.CreateEntry(entryName, ResolveArchiveCompressionLevel(compressionMode));
                    using (var output = zipEntry.Open())
                    {
                        byte[] buffer = new byte[1024 * 1024];
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            token.ThrowIfCancellationRequested();
                            output.Write(buffer, 0, read);
                        }
                    }
                }
                _filesCopied++;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _filesSkipped++;
                _log("FILE NON SALVATO DOPO I TENTATIVI DI ACCESSO: " + file + " - " + ex.Message, true);
                string suspiciousChars = DescribeSuspiciousPathCharacters(file);
                if (!string.IsNullOrWhiteSpace(suspiciousChars))
                    _log("DETTAGLIO CARATTERI PERCORSO: " + suspiciousChars, true);
            }
            finally
            {
                processed++;
                Report(processed, total, file);
            }
        }

        /// <summary>
        /// Uses 1024-based units and two decimals formatted with the current culture, so 1536 gives
        /// "1.50 KB", 1048576 gives "1.00 MB" and 1023 stays "1023 B".
        /// </summary>
        private static string FormatSize(long value)
        {
            if (value >= 1024L * 1024L * 1024L)
            {
                double gb = value / 1024.0 / 1024.0 / 1024.0;
                return gb.ToString("0.00") + " GB";
            }
            if (value >= 1024L * 1024L)
            {
                double mb = value / 1024.0 / 1024.0;
                return mb.ToString("0.00") + " MB";
            }
            if (value >= 1024L)
            {
                double kb = value / 1024.0;
                return kb.ToString("0.00") + " KB";
            }
            return value + " B";
        }

        /// <summary>
        /// Lists the position, the character and its code for control characters, anything outside
        /// printable ASCII, and the characters Windows forbids in names, stopping at 20 matches.
        /// The drive colon is included too, so "C:\a" yields "pos 1=':' U+003A". Control characters
        /// are shown as "?".
        /// </summary>
        private static string DescribeSuspiciousPathCharacters(string path)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            var found = new List<string>();
            for (int i = 0; i < path.Length; i++)
            {
                char c = path[i];
                bool suspicious = c < 32 || c > 126 || c == '<' || c == '>' || c == ':' || c == '"' || c == '|' || c == '?' || c == '*';
                if (suspicious)
                {
                    found.Add("pos " + i + "='" + (char.IsControl(c) ? "?" : c.ToString()) + "' U+" + ((int)c).ToString("X4"));
                    if (found.Count >= 20) break;
                }
            }
            return string.Join(", ", found.ToArray());
        }


        private void ValidateDestinationMappings(AppConfig config)
        {
            // For the single-output archive modes source roots live inside one .zip/.emmebackup
            // container, so we skip the raw-filesystem destination-collision check for them.
            if ((config.EncryptionEnabled && !config.EncryptIndividualFiles) || config.ProprietaryArchive || config.Sources == null || config.Sources.Count < 2) return;

            var occupied = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var source in config.Sources)
            {
                if (CloudSupport.IsCloudPath(source)) continue;
                string destination;
                string leaf;
                if (LongPathSupport.FileExists(source))
                {
                    destination = Path.Combine(config.Destination, Path.GetFileName(source));
                }
                else
                {
                    leaf = LongPathSupport.GetLeafName(source);
                    if (string.IsNullOrWhiteSpace(leaf)) leaf = "Sorgente";
                    destination = Path.Combine(config.Destination, leaf);
                }

                string previousSource;
                if (occupied.TryGetValue(destination, out previousSource) && !string.Equals(previousSource, source, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(Localization.L("CONFLITTO DESTINAZIONE: le sorgenti '") + previousSource + Localization.L("' e '") + source + Localization.L("' verrebbero salvate entrambe in '") + destination + Localization.L("'. Rinominare una cartella sorgente o usare una destinazione separata per evitare sovrascritture silenziose."));
                }
                occupied[destination] = source;
            }
        }




        /// <summary>
        /// For plain copy runs, rebuilds the same source-to-target mapping CopySource uses and
        /// checks each target's existence in parallel. It returns how many exist, increases the
        /// missing counter and logs up to 200 missing pairs.
        /// </summary>
        private long VerifyExpectedFiles(AppConfig config, List<string> files, CancellationToken token, string destinationRoot)
        {
            // Encrypted output can be a single archive/folder, so a 1:1 raw destination
            // comparison would be misleading. Proprietary archives store each source
            // file under its own source root inside a container, so the raw
            // destination does not contain one file per source path.
            if (config.EncryptionEnabled || config.ProprietaryArchive || files == null) return files == null ? 0 : files.Count;

            var mappings = new List<KeyValuePair<string, string>>();
            foreach (var source in config.Sources)
            {
                token.ThrowIfCancellationRequested();
                if (CloudSupport.IsCloudPath(source)) continue;
                if (LongPathSupport.FileExists(source))
                {
                    mappings.Add(new KeyValuePair<string, string>(source, Path.Combine(destinationRoot, Path.GetFileName(source))));
                    continue;
                }

                string sourceRoot = source.TrimEnd('\\', '/');
                string folderLeaf = LongPathSupport.GetLeafName(sourceRoot);
                if (string.IsNullOrWhiteSpace(folderLeaf)) folderLeaf = "Sorgente";
                string targetRoot = Path.Combine(destinationRoot, folderLeaf);
                string prefix = sourceRoot + Path.DirectorySeparatorChar;
                foreach (var file in files.Where(f => f.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                {
                    token.ThrowIfCancellationRequested();
                    // Strips the source root and separators, so "C:\in\sub\a.txt" under "C:\in"
                    // maps to targetRoot\sub\a.txt, matching CopySource.
                    string relative = file.Substring(sourceRoot.Length).TrimStart('\\', '/');
                    mappings.Add(new KeyValuePair<string, string>(file, Path.Combine(targetRoot, relative)));
                }
            }

            long present = 0;
            int loggedMissing = 0;
            int verificationConcurrency = ResolveDiskCopyConcurrency(destinationRoot, config.DiskCopyConcurrency);
            var parallelOptions = new ParallelOptions
            {
                CancellationToken = token,
                MaxDegreeOfParallelism = Math.Max(1, verificationConcurrency)
            };

            Parallel.ForEach(mappings, parallelOptions, pair =>
            {
                if (LongPathSupport.FileExists(pair.Value))
                {
                    Interlocked.Increment(ref present);
                    return;
                }

                Interlocked.Increment(ref _filesMissingAtDestination);
                int currentLogged = Interlocked.Increment(ref loggedMissing);
                // The Interlocked counter gives each missing file a unique number, so exactly the
                // first 200 are logged even when threads race.
                if (currentLogged <= 200)
                {
                    _log("ERRORE MANCANTE IN DESTINAZIONE: " + pair.Key + " -> " + pair.Value, true);
                }
            });

            // Read after Parallel.ForEach returns, when all increments are done; for 250 missing
            // files this reports 50 more not listed.
            if (loggedMissing > 200)
            {
                _log("ERRORE VERIFICA: altri " + (loggedMissing - 200) + " file mancanti non sono elencati per non rendere il log eccessivamente grande.", true);
            }

            return present;
        }

        /// <summary>
        /// Returns the first free path among the base name, then base_2, base_3 and so on, where a
        /// file or folder with that name counts as taken. It only picks the name; the caller
        /// creates the folder.
        /// </summary>
        private static string CreateHistoricalBackupFolder(AppConfig config)
        {
            string parent = config.Destination;
            string baseName = BackupNaming.CreateBaseName(config, DateTime.Now);
            string candidate = Path.Combine(parent, baseName);
            int suffix = 2;
            while (LongPathSupport.DirectoryExists(candidate) || LongPathSupport.FileExists(candidate))
            {
                candidate = Path.Combine(parent, baseName + "_" + suffix);
                suffix++;
            }
            return candidate;
        }

        /// <summary>
        /// File-count progress capped at 100, so 5 of 4 gives 100% and a zero total gives 0%.
        /// </summary>
        private void Report(long processed, long total, string item)
        {
            int percent = total <= 0 ? 0 : (int)Math.Min(100, processed * 100 / total);
            _progress.Report(new BackupProgress { Percent = percent, CurrentItem = item, FilesProcessed = processed, TotalFiles = total });
        }

        /// <summary>
        /// One remote file in the cloud archive plan. CloudPath is what rclone reads, RemoteRoot
        /// and RelativePath drive batching and staging paths, OriginalEntry is the name restore
        /// should show, and ArchiveEntry is the possibly suffixed name written. Size feeds the
        /// batching limits and byte progress.
        /// </summary>
        private sealed class CloudArchiveItem
        {
            public string CloudPath;
            public string RemoteRoot;
            public string RelativePath;
            public string OriginalEntry;
            public string ArchiveEntry;
            public string ObjectId;
            public bool ReadByObjectId;
            public long Size;
        }

        /// <summary>
        /// Maps archive paths to names that Windows can store. Each segment is cleaned on its own
        /// and its result is cached per original parent, and names are kept unique within each
        /// sanitized parent. Every change is recorded in RenamedPaths. Feeding a new instance the
        /// same paths in the same order reproduces the same results.
        /// </summary>
        private sealed class ArchiveNameSanitizer
        {
            /// <summary>
            /// The key is the original parent path, a NUL separator and the segment, compared
            /// ordinally, so the same segment under the same parent always maps to the same cleaned
            /// name, while "A" and "a" are cached separately.
            /// </summary>
            private readonly Dictionary<string, string> _segmentMappings = new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>
            /// Names already taken in each sanitized folder, compared without regard to case, so
            /// two siblings differing only in case, or two that clean to the same text, cannot
            /// collide.
            /// </summary>
            private readonly Dictionary<string, HashSet<string>> _usedNames = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

            public ArchiveNameSanitizer()
            {
                RenamedPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Maps sanitized full path to original full path, recorded at the level where a
            /// segment changed; children of a renamed folder are recorded only if their own segment
            /// changes.
            /// </summary>
            public Dictionary<string, string> RenamedPaths { get; private set; }

            public string SanitizePath(string originalPath)
            {
                string normalized = (originalPath ?? string.Empty).Replace('\\', '/').Trim('/');
                // An empty or all-slash path returns "_" without touching the caches or the rename
                // map.
                if (normalized.Length == 0) return "_";

                string[] segments = normalized.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                var result = new List<string>();
                string originalParent = string.Empty;
                string sanitizedParent = string.Empty;
                foreach (var segment in segments)
                {
                    // The original parent goes in the key, so sibling folders with identically
                    // named children keep separate mappings.
                    string key = originalParent + "\0" + segment;
                    string mapped;
                    if (!_segmentMappings.TryGetValue(key, out mapped))
                    {
                        mapped = SanitizeSegment(segment);
                        HashSet<string> used;
                        if (!_usedNames.TryGetValue(sanitizedParent, out used))
                        {
                            used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            _usedNames[sanitizedParent] = used;
                        }
                        string candidate = mapped;
                        int suffix = 2;
                        // For a cleaned name "a_b.txt" already in use, this tries "a_b_2.txt",
                        // then "a_b_3.txt", until one is free. So "a_b.txt" followed by "a:b.txt"
                        // gives "a_b.txt" and "a_b_2.txt", and only the second is recorded as
                        // renamed.
                        while (used.Contains(candidate))
                        {
                            candidate = AppendSuffix(mapped, suffix);
                            suffix++;
                        }
                        mapped = candidate;
                        used.Add(mapped);
                        _segmentMappings[key] = mapped;
                        if (!string.Equals(mapped, segment, StringComparison.Ordinal))
                        {
                            string originalFull = originalParent.Length == 0 ? segment : originalParent + "/" + segment;
                            string sanitizedFull = sanitizedParent.Length == 0 ? mapped : sanitizedParent + "/" + mapped;
                            RenamedPaths[sanitizedFull] = originalFull;
                        }
                    }
                    result.Add(mapped);
                    originalParent = originalParent.Length == 0 ? segment : originalParent + "/" + segment;
                    sanitizedParent = sanitizedParent.Length == 0 ? mapped : sanitizedParent + "/" + mapped;
                }
                return string.Join("/", result.ToArray());
            }

            /// <summary>
            /// Replaces control characters and characters Windows forbids with "_", trims trailing
            /// spaces and dots, and prefixes "_" to reserved device names judged by the part before
            /// the first dot. For example "a?b" gives "a_b", "name. " gives "name", "..." gives "_"
            /// and "CON.txt" gives "_CON.txt".
            /// </summary>
            private static string SanitizeSegment(string value)
            {
                if (string.IsNullOrEmpty(value)) return "_";
                char[] chars = value.ToCharArray();
                for (int i = 0; i < chars.Length; i++)
                {
                    char c = chars[i];
                    if (c < 32 || c == '<' || c == '>' || c == ':' || c == '"' || c == '/' || c == '\\' || c == '|' || c == '?' || c == '*')
                        chars[i] = '_';
                }
                string cleaned = new string(chars).TrimEnd(' ', '.');
                if (cleaned.Length == 0) cleaned = "_";

                string stem = cleaned;
                int dot = cleaned.IndexOf('.');
                if (dot >= 0) stem = cleaned.Substring(0, dot);
                string upper = stem.ToUpperInvariant();
                bool reserved = upper == "CON" || upper == "PRN" || upper == "AUX" || upper == "NUL"
                    || (upper.Length == 4 && upper.StartsWith("COM") && upper[3] >= '1' && upper[3] <= '9')
                    || (upper.Length == 4 && upper.StartsWith("LPT") && upper[3] >= '1' && upper[3] <= '9');
                if (reserved) cleaned = "_" + cleaned;
                return cleaned;
            }

            /// <summary>
            /// The suffix goes before the last extension: "file.tar.gz" with 2 gives
            /// "file.tar_2.gz". A name whose only dot is leading, such as ".hidden", gets it at the
            /// end: ".hidden_2".
            /// </summary>
            private static string AppendSuffix(string name, int suffix)
            {
                int dot = name.LastIndexOf('.');
                if (dot > 0)
                    return name.Substring(0, dot) + "_" + suffix + name.Substring(dot);
                return name + "_" + suffix;
            }
        }

        /// <summary>
        /// Work item passed from the prefetch thread to the writer. Data holds the bytes when the
        /// file was small enough. With Data null and ReadFailed false the writer streams from
        /// SourcePath; with ReadFailed true it reports ReadErrorMessage as a skipped file.
        /// </summary>
        private sealed class PrefetchedArchiveFile
        {
            public string SourcePath;
            public string EntryName;
            public byte[] Data;
            public bool ReadFailed;
            public string ReadErrorMessage;
        }
    }
}
