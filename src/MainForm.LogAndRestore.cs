using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace WelleVik
{
    public sealed partial class MainForm : Form
    {
        private static readonly Font UpdateLabelFont = new Font("Segoe UI", 8.5F, FontStyle.Bold);
        private static readonly Font UpdateLabelLinkFont = new Font("Segoe UI", 8.5F, FontStyle.Bold | FontStyle.Underline);

        /// <summary>
        /// Ties one provider/remote pair to button events. The async void handlers catch everything
        /// themselves, because an exception leaving an async void method reaches no caller.
        /// </summary>
        private sealed class AuthController
        {
            public MainForm Owner;
            public string Provider;
            public string Remote;

            public async void ConnectAsyncHandler(object sender, EventArgs e)
            {
                try { await Owner.ConnectCloudAsync(Provider, Remote); }
                catch (Exception ex) { MessageBox.Show(ex.Message, Localization.L("Errore"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
            public async void DisconnectAsyncHandler(object sender, EventArgs e)
            {
                try { await Owner.DisconnectCloudAsync(Remote); }
                catch (Exception ex) { MessageBox.Show(ex.Message, Localization.L("Errore"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }

        /// <summary>
        /// Riconosce se un messaggio passato a WriteLog deve essere conteggiato come errore
        /// del backup. Include sia gli errori scritti esplicitamente dall'app (prefisso
        /// "ERRORE ...", "FILE BLOCCATO ...") sia quelli restituiti da rclone (prefisso
        /// "RCLONE: ...ERROR/CRITICAL/FATAL...").
        /// </summary>
        private static bool IsRealBackupErrorMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return false;
            // Leading spaces are ignored, so indented lines match the same prefixes.
            string trimmed = message.TrimStart();

            if (trimmed.StartsWith("ERRORE", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("IMPOSSIBILE", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("FILE BLOCCATO", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("ACCESSO NEGATO", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("PERMESSI INSUFFICIENTI", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("FILE SALTATO", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // An rclone line counts only if it carries a level marker written with spaces and a
            // colon. For example, "RCLONE: x ERROR : y" counts and "RCLONE: x NOTICE : y" does
            // not.
            if (trimmed.StartsWith("RCLONE:", StringComparison.OrdinalIgnoreCase))
            {
                // Solo i livelli "vero errore" di rclone contano come errore reale del backup.
                if (trimmed.IndexOf(" ERROR :", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    trimmed.IndexOf(" CRITICAL :", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    trimmed.IndexOf(" FATAL :", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Decide se un messaggio di log deve essere mostrato nella finestra
        /// «Backup in corso» (BackupActivityForm).
        /// 
        /// Sono mostrati gli errori reali, gli avvisi, le righe di rclone, i messaggi
        /// di inizio/fine backup e creazione archivio e il riepilogo finale.
        /// Tutte le altre righe finiscono solo nei file di log.
        /// </summary>
        private static bool ShouldShowInActivityLog(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return false;
            string trimmed = message.TrimStart();

            // 1) Errori reali del backup → SEMPRE visibili nella finestra
            if (IsRealBackupErrorMessage(trimmed)) return true;

            // 2) Avvisi espliciti "AVVISO..." (file che non si possono rimuovere, ecc.)
            if (trimmed.StartsWith("AVVISO", StringComparison.OrdinalIgnoreCase)) 
                return true;

            // 3) Tutte le righe di rclone (prefisso "RCLONE: ...")
            if (trimmed.StartsWith("RCLONE:", StringComparison.OrdinalIgnoreCase)) 
                return true;

            // 4) Inizio/fine del backup e creazione degli archivi
            if (trimmed.StartsWith("Backup avviato", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("Backup completato", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("Backup annullato", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("Archivio ZalnoNia creato", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("Archivio cifrato creato", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // 5) Riepilogo finale (righe che iniziano con RIEPILOGO BACKUP
            //    oppure con "  File saltati per errore" oppure "  Cartelle non leggibili")
            if (trimmed.StartsWith("RIEPILOGO BACKUP", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("File saltati per errore", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("Cartelle non leggibili", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("File mancanti", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Tutto il resto resta SOLO in diagnostica/log file
            return false;
        }

        /// <summary>
        /// Every line goes to the diagnostic log. The summary log gets non-detail lines, or every
        /// line when fullLog is set, but never when both paths name the same file, which would
        /// write the line twice.
        /// </summary>
        private void WriteLog(string message, bool detail, bool fullLog)
        {
            bool isRealError = IsRealBackupErrorMessage(message);
            string line = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message + Environment.NewLine;

            lock (_logSync)
            {
                // The error counter is updated under the same lock as the writes, so the count
                // matches the lines written.
                if (isRealError) _backupErrorCount++;

                // An open writer is preferred. Without one, the line is appended by path, which
                // opens and closes the file for each line.
                if (_diagnosticLogWriter != null)
                    _diagnosticLogWriter.Write(line);
                else if (!string.IsNullOrWhiteSpace(_currentDiagnosticLogPath))
                    File.AppendAllText(_currentDiagnosticLogPath, line);

                // Example: with detail true and fullLog false, the line reaches only the
                // diagnostic log.
                if ((!detail || fullLog) && !string.Equals(_currentLogPath, _currentDiagnosticLogPath, StringComparison.OrdinalIgnoreCase))
                {
                    if (_summaryLogWriter != null)
                        _summaryLogWriter.Write(line);
                    else if (!string.IsNullOrWhiteSpace(_currentLogPath))
                        File.AppendAllText(_currentLogPath, line);
                }

                // Writers flush after 100 lines or after one second, whichever comes first. The
                // check runs only when a new line arrives, so the last lines can stay buffered
                // longer if logging stops.
                _pendingLogFlushLines++;
                if (_pendingLogFlushLines >= 100 || (DateTime.UtcNow - _lastLogFlushUtc).TotalSeconds >= 1)
                {
                    if (_diagnosticLogWriter != null) _diagnosticLogWriter.Flush();
                    if (_summaryLogWriter != null) _summaryLogWriter.Flush();
                    _pendingLogFlushLines = 0;
                    _lastLogFlushUtc = DateTime.UtcNow;
                }
            }

            // La finestra «Backup in corso» mostra solo i messaggi selezionati da ShouldShowInActivityLog.
            if (ShouldShowInActivityLog(message) && _activityForm != null && !_activityForm.IsDisposed)
            {
                _activityForm.AppendLog(line);
            }
        }

        private void OpenLogFolder()
        {
            // Creating the folder first means explorer never opens a missing path.
            Directory.CreateDirectory(AppConfig.LogFolder);
            Process.Start("explorer.exe", AppConfig.LogFolder);
        }

        private void ShowCurrentLog()
        {
            if (!string.IsNullOrWhiteSpace(_currentLogPath) && File.Exists(_currentLogPath))
            {
                Process.Start("notepad.exe", _currentLogPath);
                return;
            }
            Directory.CreateDirectory(AppConfig.LogFolder);
            // With no current log, the most recently written .log file in the folder is opened.
            var latest = Directory.GetFiles(AppConfig.LogFolder, "*.log").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
            if (latest != null) Process.Start("notepad.exe", latest);
            else MessageBox.Show(Localization.L("Non sono ancora presenti log."));
        }

        /// <summary>
        /// Restores each selected file into one folder with one password. A cancel stops the whole
        /// batch without the completion message. The first error skips the remaining files.
        /// </summary>
        private void RestoreEncryptedBackup()
        {
            using (var open = new OpenFileDialog { Title = Localization.L("Seleziona il backup crittografato da ripristinare"), Filter = "Backup ZalnoNia (*.emmebackup;*.emmecrypt)|*.emmebackup;*.emmecrypt|" + Localization.L("Tutti i file (*.*)") + "|*.*", Multiselect = true })
            {
                if (open.ShowDialog(this) != DialogResult.OK) return;
                using (var folder = new FolderBrowserDialog { Description = Localization.L("Seleziona la cartella in cui ripristinare i dati"), ShowNewFolderButton = true })
                {
                    if (folder.ShowDialog(this) != DialogResult.OK) return;
                    string password = PromptForPassword(Localization.L("Inserisci la password del backup crittografato"));
                    if (password == null) return;

                    try
                    {
                        int i = 0, files = open.FileNames.Length;
                        foreach (string file in open.FileNames)
                        {
                            i++;
                            // With five files, the third shows as "(3/5)". A single file gets no
                            // counter.
                            string title = Localization.L("Ripristino in corso") + (files > 1 ? " (" + i + "/" + files + ")" : string.Empty);

                            // Capture per-iteration variables for the closure.
                            string captureFile = file;
                            string capturePassword = password;
                            string captureRestoreFolder = folder.SelectedPath;

                            // Only .emmebackup files are probed. Any other file is handled as a
                            // legacy .emmecrypt.
                            bool isEmmebackupExt = captureFile.EndsWith(".emmebackup", StringComparison.OrdinalIgnoreCase);

                            // Legge l'intestazione per distinguere il formato proprietario
                            // cifrato dal formato legacy.
                            TalrovelBackupHeader header = null;
                            bool legacyMagic = false;
                            if (isEmmebackupExt)
                            {
                                try
                                {
                                    header = ProprietaryBackupService.ReadHeader(captureFile);
                                }
                                catch (InvalidDataException)
                                {
                                    // Se il magic indica il formato legacy (EECR1) → anch'esso legittimo.
                                    // Altrimenti propaga l'eccezione (non è un backup ZalnoNia).
                                    legacyMagic = EncryptionService.IsEncryptedBackupFile(captureFile);
                                    // If the header is rejected, the file is accepted only when it
                                    // carries the legacy magic. Otherwise the error reaches the
                                    // outer catch.
                                    if (!legacyMagic) throw;
                                }
                            }
                            // The encrypted proprietary path is taken only when a header was read
                            // and it says Encrypted.
                            bool isProprietaryEncrypted = isEmmebackupExt && !legacyMagic && header != null && header.Encrypted;

                            // The progress form runs the work, passing its cancellation token and progress sink.
                            Func<CancellationToken, IProgress<EncryptionService.DecryptProgress>, object> restoreWork =
                                (token, progress) =>
                                {
                                    if (isProprietaryEncrypted)
                                    {
                                        using (var session = ProprietaryBackupService.Open(captureFile, capturePassword, token, progress))
                                        {
                                            // Entries are listed once so the total is known before
                                            // extraction. Progress is cumulative: entries of 10
                                            // and 30 bytes report 10/40, then 40/40.
                                            var entries = session.Entries.ToList();
                                            long total = 0;
                                            foreach (var e in entries)
                                                total += e.Length;
                                            long done = 0;
                                            foreach (var entry in entries)
                                            {
                                                // Cancellation is checked between entries, not
                                                // inside one.
                                                token.ThrowIfCancellationRequested();
                                                string target = ProprietaryBackupService.SafeCombineForExtraction(captureRestoreFolder, entry.FullName);
                                                ProprietaryBackupService.ExtractEntry(entry, target, true);
                                                done += entry.Length;
                                                if (progress != null)
                                                    progress.Report(new EncryptionService.DecryptProgress
                                                    {
                                                        Phase = EncryptionService.DecryptPhase.Decrypting,
                                                        BytesProcessed = done,
                                                        TotalBytes = total
                                                    });
                                            }
                                        }
                                        return null;
                                    }
                                    else if (isEmmebackupExt)
                                    {
                                        // Formato custom non crittografato oppure legacy con magic EECR1.
                                        using (var session = legacyMagic
                                                ? ProprietaryBackupService.OpenLegacyEncrypted(captureFile, capturePassword, token, progress)
                                                : ProprietaryBackupService.Open(captureFile, capturePassword, token, progress))
                                        {
                                            var entries = session.Entries.ToList();
                                            long total = 0;
                                            foreach (var e in entries)
                                                total += e.Length;
                                            long done = 0;
                                            foreach (var entry in entries)
                                            {
                                                token.ThrowIfCancellationRequested();
                                                string target = ProprietaryBackupService.SafeCombineForExtraction(captureRestoreFolder, entry.FullName);
                                                ProprietaryBackupService.ExtractEntry(entry, target, true);
                                                done += entry.Length;
                                                if (progress != null)
                                                    progress.Report(new EncryptionService.DecryptProgress
                                                    {
                                                        Phase = EncryptionService.DecryptPhase.Decrypting,
                                                        BytesProcessed = done,
                                                        TotalBytes = total
                                                    });
                                            }
                                        }
                                        return null;
                                    }
                                    else
                                    {
                                        // Legacy .emmecrypt: rimuovi eventuale suffisso e ripristina nella cartella da utente.
                                        string outputName = Path.GetFileNameWithoutExtension(captureFile);
                                        EncryptionService.DecryptFile(
                                            captureFile,
                                            Path.Combine(captureRestoreFolder, outputName),
                                            capturePassword,
                                            token,
                                            progress);
                                        return null;
                                    }
                                };

                            using (var progressForm = new DecryptProgressForm(title, restoreWork))
                            {
                                var rc = progressForm.ShowDialog(this);
                                // This return leaves the whole method, so the remaining files and
                                // the completion message are skipped.
                                if (rc == DialogResult.Cancel || progressForm.Error is OperationCanceledException)
                                    return;
                                // Rethrown to the outer catch, which shows the message and stops
                                // the batch.
                                if (progressForm.Error != null)
                                    throw progressForm.Error;
                            }
                        }
                        MessageBox.Show(Localization.L("Ripristino completato."), "WelleVik", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, Localization.L("Errore ripristino"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null only on cancel. Confirming an empty box returns an empty string, which the
        /// caller does not treat as cancel.
        /// </summary>
        private string PromptForPassword(string caption)
        {
            using (var form = new Form { Text = caption, StartPosition = FormStartPosition.CenterParent, Width = 440, Height = 155, FormBorderStyle = FormBorderStyle.Sizable, MaximizeBox = true, MinimizeBox = false, AutoScroll = true, AutoScrollMinSize = new System.Drawing.Size(420, 135) })
            using (var input = new TextBox { Left = 18, Top = 22, Width = 390, UseSystemPasswordChar = true })
            using (var ok = new RoundedButton { Text = Localization.L("OK"), Left = 238, Top = 62, Width = 80, DialogResult = DialogResult.OK })
            using (var cancel = new RoundedButton { Text = Localization.L("ANNULLA"), Left = 328, Top = 62, Width = 80, DialogResult = DialogResult.Cancel })
            {
                form.Controls.AddRange(new Control[] { input, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                return form.ShowDialog(this) == DialogResult.OK ? input.Text : null;
            }
        }

        /// <summary>
        /// Se l'opzione è attiva, disconnette le sessioni di rete verso le origini
        /// e la destinazione configurate.
        /// </summary>
        private void DisconnectConfiguredNetworkSessions()
        {
            if (disconnectNetworkOnExit == null || !disconnectNetworkOnExit.Checked) return;
            // Sources and destination, with blanks dropped and duplicates merged
            // case-insensitively, so each path is disconnected once. A failure on one path does
            // not stop the others.
            var paths = GetSourceItems().Select(x => x.Path).Concat(new[] { destination.Text })
                .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (string path in paths)
            {
                try { NetworkConnection.Disconnect(path, true); } catch { }
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_backupTask != null && !_backupTask.IsCompleted)
            {
                // When the form is hidden, a running backup is cancelled without asking.
                if (Visible)
                {
                    var answer = MessageBox.Show(Localization.L("È in corso un backup. Vuoi interromperlo e uscire?"), "WelleVik", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (answer != DialogResult.Yes)
                    {
                        e.Cancel = true;
                        // Refusing keeps the form open and also clears the pending restart.
                        Program.PendingRestart = false;
                        return;
                    }
                }
                // This only signals the token. Closing continues without waiting for the backup
                // task.
                if (_cts != null) _cts.Cancel();
            }
            DisconnectConfiguredNetworkSessions();
            if (_instanceSignalTimer != null) { _instanceSignalTimer.Stop(); _instanceSignalTimer.Dispose(); _instanceSignalTimer = null; }
            StopUpdateBlink();
            DisposeScheduleTrayIcon();
            base.OnFormClosing(e);
        }

        private string InstallOrUpdateRcloneWithStatus()
        {
            // The status callback is called from the worker thread. BeginInvoke posts the label
            // update to the UI thread without waiting.
            return CloudSupport.InstallOrUpdateRclone(text => BeginInvoke(new Action(() => { cloudGlobalStatus.Text = text; })));
        }

        private async void SelectRcloneAsyncHandler(object sender, EventArgs e)
        {
            try { await SelectRcloneAsync(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, Localization.L("Errore"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private static UpdateCheckResult CheckForUpdates() { return UpdateService.Check(); }

        private static bool IsNotBlank(string value) { return !string.IsNullOrWhiteSpace(value); }

        private static BackupSource CreateSourceFromPath(string path) { return new BackupSource { Path = path }; }

        private void ApplyBackupProgress(BackupProgress p)
        {
            // The bar value is clamped to 0–100, so 120 shows as 100 and -5 as 0. The status text
            // still reads the raw percent.
            progress.Value = Math.Max(0, Math.Min(100, p.Percent));
            status.Text = p.Percent >= 100 ? Localization.L("Completato") : Localization.L("Backup in corso");
            currentItem.Text = p.CurrentItem ?? string.Empty;
            if (_activityForm != null && !_activityForm.IsDisposed)
                _activityForm.UpdateProgress(p);
        }
    }
}
