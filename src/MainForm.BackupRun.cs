/*
 * Runs a backup from the main form and records its outcome. Every entry point (tray, profile
 * dialog, scheduled task) leads to StartBackupAsync. It checks the licence and encryption
 * settings, takes a snapshot of the UI as an AppConfig, opens the logs and runs BackupEngine on a
 * worker task at lowered process priority. After the task ends, it restores priority and running
 * state, saves the last-run result, adds an activity-register entry and sends the result mail. The
 * fields _config, _backupTask, _cts, _backupStartedAt, _backupErrorCount and the two log paths are
 * shared between the run and SendBackupMailSafeAsync, which reads them after the run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WelleVik
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Builds and sends the result mail for the run that just ended, using _backupStartedAt and
        /// _backupErrorCount as StartBackupAsync left them. Any failure is caught and logged, so a
        /// bad SMTP reply never changes the backup result or reaches the caller.
        /// </summary>
        private async Task SendBackupMailSafeAsync(AppConfig config, string outcome, string errorMessage)
        {
            if (!ShouldSendBackupMail(config, outcome)) return;
            try
            {
                DateTime finishedAt = DateTime.Now;
                string body = "WELLEVIK" + Environment.NewLine + Environment.NewLine +
                    Localization.L("Esito: ") + Localization.L(outcome) + Environment.NewLine +
                    Localization.L("Inizio: ") + _backupStartedAt.ToString("dd/MM/yyyy HH:mm:ss") + Environment.NewLine +
                    Localization.L("Fine: ") + finishedAt.ToString("dd/MM/yyyy HH:mm:ss") + Environment.NewLine +
                    Localization.L("Sorgenti: ") + config.Sources.Count + Environment.NewLine +
                    Localization.L("Destinazione: ") + config.Destination + Environment.NewLine +
                    Localization.L("Segnalazioni rilevate: ") + _backupErrorCount + Environment.NewLine +
                    (string.IsNullOrWhiteSpace(errorMessage) ? string.Empty : Localization.L("Dettaglio: ") + errorMessage + Environment.NewLine);

                // When FullLog is on, both paths point to the same file, so this choice only
                // matters for separate logs. The attachment path is passed as it is, while inline
                // text is added only when the file exists.
                string logPath = config.MailUseFullLog ? _currentDiagnosticLogPath : _currentLogPath;
                string attachment = null;
                if (config.MailLogAsAttachment)
                    attachment = logPath;
                else if (!string.IsNullOrWhiteSpace(logPath) && File.Exists(logPath))
                    body += Environment.NewLine + "--- LOG ---" + Environment.NewLine + File.ReadAllText(logPath);

                string subject = string.IsNullOrWhiteSpace(config.MailSubject) ? Localization.L("Esito backup ZalnoNia") : config.MailSubject;
                subject += " - " + Localization.L(outcome);
                // The password is read here on the UI thread, because the control must not be
                // touched inside the Task.Run worker.
                string password = mailPassword.Text;
                await Task.Run(() => MailService.Send(config, password, subject, body, attachment));

                WriteLog(Localization.L("Mail di esito inviata a ") + string.Join("; ", MailService.GetRecipients(config).ToArray()), false, config.FullLog);
            }
            catch (Exception ex)
            {
                // L'esito backup deve restare valido anche se l'SMTP risponde male.
                WriteLog(Localization.L("ERRORE INVIO MAIL: ") + ex.Message, false, true);
            }
        }

        /// <summary>
        /// async void so it can be used directly as a tray or menu handler; it brings the window up
        /// before the backup starts.
        /// </summary>
        private async void ShowMainWindowAndStartBackup()
        {
            ShowMainWindowFromTray();
            await StartBackupAsync();
        }

        /// <summary>
        /// The current profile is saved first, so edits are not lost when another profile is
        /// loaded. NewProfile needs no selected name, but Load and RunNow both return early if the
        /// name is blank.
        /// </summary>
        private async void OpenBackupProfiles()
        {
            SaveCurrentProfileSilently();
            using (var frm = new BackupProfilesForm(_config.ProfileName))
            {
                if (frm.ShowDialog(this) != DialogResult.OK) return;
                if (frm.SelectedAction == BackupProfilesAction.NewProfile)
                {
                    CreateNewBackupProfile();
                    return;
                }
                if (string.IsNullOrWhiteSpace(frm.SelectedProfile)) return;

                if (frm.SelectedAction == BackupProfilesAction.Load)
                {
                    LoadBackupProfile(frm.SelectedProfile);
                    return;
                }

                if (frm.SelectedAction == BackupProfilesAction.RunNow)
                {
                    LoadBackupProfile(frm.SelectedProfile);
                    await StartBackupAsync();
                }
            }
        }

        /// <summary>
        /// While a run is in progress, this shows its activity window instead of trying to start a
        /// second backup.
        /// </summary>
        private async void StartBackupOrShowActivity()
        {
            if (backupUiRunning)
            {
                ShowBackupActivityFromTray();
                return;
            }
            await StartBackupAsync();
        }

        /// <summary>
        /// Entry point for a scheduled-task call. Errors are logged rather than thrown, because no
        /// user is present to see them.
        /// </summary>
        private async Task RunScheduledBackupAsync(string ownerProfileName, string profileName)
        {
            try
            {
                // The owner profile falls back to profileName; for example, owner "" and profile
                // "Office" give ownerName "Office".
                string ownerName = string.IsNullOrWhiteSpace(ownerProfileName) ? profileName : ownerProfileName;
                AppConfig config = LoadScheduledConfiguration(ownerName);
                string effectiveProfileName = string.IsNullOrWhiteSpace(config.ProfileName) ? ownerName : config.ProfileName;

                // Invocazione effettuata dalla Utilità di pianificazione.
                // Se il profilo è in pausa, non avviare il backup e lascia
                // allineata anche l'eventuale attività residua dello Scheduler.
                if (!config.ScheduleEnabled)
                {
                    // Applying a config with scheduling turned off clears any leftover Windows
                    // task. If that fails, the error is logged and the request is still refused.
                    try { ScheduleService.Apply(config); } catch (Exception disableEx) { LogScheduledError(effectiveProfileName, disableEx); }
                    LogScheduledMessage(effectiveProfileName, "RICHIESTA IGNORATA: pianificazione automatica disattivata. Eventuale attivita Windows residua rimossa.");
                    return;
                }

                // A task that names a different profile than its owner (owner "A", profile "B") is
                // treated as stale: the schedule is re-applied and nothing runs.
                if (!string.IsNullOrWhiteSpace(profileName) &&
                    !string.Equals(profileName, ownerName, StringComparison.OrdinalIgnoreCase))
                {
                    ScheduleService.Apply(config);
                    LogScheduledMessage(effectiveProfileName, "RICHIESTA IGNORATA: attivita pianificata obsoleta; pianificazione Windows riallineata.");
                    return;
                }

                // A fresh copy is loaded to become _config; the first copy was only used for the
                // checks above.
                AppConfig scheduledConfig = LoadScheduledConfiguration(ownerName);
                NormalizeCloudLocalArchive(scheduledConfig);
                _config = scheduledConfig;

                // The UI must be refilled from the scheduled profile, because StartBackupAsync
                // builds its config from the controls through ReadUi, not from _config.
                ClearConfigurationUi();
                LoadConfigToUi();
                UpdateActiveConfigurationLabel();
                UpdateScheduleTrayIcon();
                // L'invocazione da attività pianificata avvia il backup senza
                // chiedere conferma: non deve mostrare messaggi modali.
                await StartBackupAsync(true);
            }
            catch (Exception ex)
            {
                LogScheduledError(string.IsNullOrWhiteSpace(ownerProfileName) ? profileName : ownerProfileName, ex);
            }
        }

        private async Task StartBackupAsync(bool unattended = false, IEnumerable<string> sourceOverride = null)
        {
            // Returns silently if a run is still active, so two backups never share the log
            // writers, _cts or the counters.
            if (_backupTask != null && !_backupTask.IsCompleted)
                return;

            LicenseStatus activationStatus = LicenseService.GetStatus(_config);
            // Blocks only when the program is both not activated and past its trial. Unattended
            // runs log the reason instead of showing a dialog.
            if (!activationStatus.IsActivated && activationStatus.IsTrialExpired)
            {
                if (unattended) LogScheduledError(_config.ProfileName, new InvalidOperationException(Localization.L("Il periodo di prova è terminato. Attiva il programma dalla scheda Attivazione per avviare nuovi backup.")));
                else MessageBox.Show(Localization.L("Il periodo di prova è terminato. Attiva il programma dalla scheda Attivazione per avviare nuovi backup."), Localization.L("Licenza scaduta"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The run config comes from the UI controls. Profile name and last-run data are taken
            // from _config, so the Save below does not erase the history; a blank name becomes
            // "Predefinita".
            AppConfig config = ReadUi();
            config.ProfileName = string.IsNullOrWhiteSpace(_config.ProfileName) ? "Predefinita" : _config.ProfileName;
            config.ScheduleProfileName = config.ProfileName;
            config.LastRunUtc = _config.LastRunUtc;
            config.LastRunResult = _config.LastRunResult;

            if (sourceOverride != null)
            {
                // Blank paths are dropped and case-insensitive duplicates collapsed, so "C:\A",
                // "c:\a" and "" become just "C:\A".
                List<string> inheritedSources = sourceOverride.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                config.Sources = inheritedSources;
                // Le successioni ereditano solo i percorsi: tutte le fonti restano "Rimuovi dopo la successione",
                // perché questa è la regola automatica del programma.
                config.SourceItems = inheritedSources.Select(p => new BackupSource { Path = p }).ToList();
            }

            NormalizeCloudLocalArchive(config);
            // Mirrors onto the checkboxes only these two changes from normalization: proprietary
            // archive switched on and mirror switched off.
            if (proprietaryArchive != null && config.ProprietaryArchive)
                proprietaryArchive.Checked = true;
            if (mirror != null && !config.Mirror)
                mirror.Checked = false;

            // Settings are checked in this order, and the first failing check stops the run before
            // any log or task is created.
            if (config.ProprietaryArchive && config.EncryptionEnabled && config.EncryptIndividualFiles)
            {
                if (unattended) LogScheduledError(config.ProfileName, new InvalidOperationException(Localization.L("L'archivio proprietario .emmebackup usa un unico contenitore. Se abiliti la crittografia seleziona l'archivio unico, non la cifratura per singolo file.")));
                else MessageBox.Show(Localization.L("L'archivio proprietario .emmebackup usa un unico contenitore. Se abiliti la crittografia seleziona l'archivio unico, non la cifratura per singolo file."), Localization.L("Archivio ZalnoNia"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Mismatch is checked before emptiness: two empty fields pass this check and are then
            // rejected by the next one.
            if (config.EncryptionEnabled && encryptionPassword.Text != encryptionConfirm.Text)
            {
                if (unattended) LogScheduledError(config.ProfileName, new InvalidOperationException(Localization.L("Le password di crittografia non coincidono.")));
                else MessageBox.Show(Localization.L("Le password di crittografia non coincidono."), Localization.L("Crittografia"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (config.EncryptionEnabled && string.IsNullOrEmpty(encryptionPassword.Text))
            {
                if (unattended) LogScheduledError(config.ProfileName, new InvalidOperationException(Localization.L("Inserire una password di crittografia.")));
                else MessageBox.Show(Localization.L("Inserire una password di crittografia."), Localization.L("Crittografia"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // L'auto-scheduler e l'invocazione esterna devono usare il profilo corrente
            // appena acquisito dalla GUI: prima di avviare il backup persistiamo
            // la configurazione.
            if (sourceOverride == null)
                config.Save();

            // The log name is Backup_ plus a yyyyMMdd_HHmmss stamp. With FullLog on, the
            // diagnostic log is the same file; otherwise a separate _completo.log is written.
            Directory.CreateDirectory(AppConfig.LogFolder);
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            _currentLogPath = Path.Combine(AppConfig.LogFolder, "Backup_" + stamp + ".log");
            _currentDiagnosticLogPath = config.FullLog ? _currentLogPath : Path.Combine(AppConfig.LogFolder, "Backup_" + stamp + "_completo.log");

            // Writers must be open before the WriteLog calls below. The counters and a new token
            // source are reset before the worker reads _cts.Token.
            OpenLogWriters();
            _backupStartedAt = DateTime.Now;
            _backupErrorCount = 0;
            _cts = new CancellationTokenSource();
            SetRunning(true);
            EnsureActivityForm();
            _activityForm.BeginBackup();
            _activityForm.Show(this);
            _activityForm.BringToFront();
            WriteLog("=== WELLEVIK - LOG DIAGNOSTICO IN TEMPO REALE ===", false, config.FullLog);
            WriteLog("Versione programma: " + VersionInfo.ProductVersion, false, config.FullLog);
            WriteLog("Avvio: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"), false, config.FullLog);
            WriteLog("Backup avviato.", false, config.FullLog);
            if (unattended) LogScheduledMessage(config.ProfileName, "Backup programmato avviato: " + _backupStartedAt.ToString("G"));

            // Engine progress is reported through a BufferedProgress bound to this form and
            // ApplyBackupProgress. Engine messages go to WriteLog with this run's FullLog setting.
            BufferedProgress<BackupProgress> bufferedProgress = new BufferedProgress<BackupProgress>(this, ApplyBackupProgress);
            BackupEngine engine = new BackupEngine(delegate(string message, bool detail) { WriteLog(message, detail, config.FullLog); }, bufferedProgress);
            // Archive-only mode applies when the proprietary archive is on, at least one source is
            // a cloud path and the destination is not.
            bool cloudArchiveOnly = config.ProprietaryArchive && config.Sources != null && config.Sources.Any(CloudSupport.IsCloudPath) && !CloudSupport.IsCloudPath(config.Destination);
            // Priority is restored in the finally block only if lowering it worked. A failure to
            // change it is ignored and the backup still runs.
            ProcessPriorityClass originalPriority = ProcessPriorityClass.Normal;
            bool priorityChanged = false;
            try
            {
                Process currentProcess = Process.GetCurrentProcess();
                originalPriority = currentProcess.PriorityClass;
                // Le stesse attività restano ugualmente disponibili, ma il sistema
                // operativo continua a servire prioritariamente il lavoro dell'utente.
                currentProcess.PriorityClass = ProcessPriorityClass.BelowNormal;
                priorityChanged = true;
            }
            catch { }

            // Secrets are read on the UI thread before Task.Run, like the mail password.
            string destinationSecret = destinationPassword.Text, encryptionSecret = encryptionPassword.Text;
            _backupTask = Task.Run(delegate
            {
                // Cloud sources going to a local destination without the proprietary archive are
                // refused inside the task, so the error shows up through the generic catch as
                // "Fallito".
                if (config.Sources != null && config.Sources.Any(CloudSupport.IsCloudPath) && !CloudSupport.IsCloudPath(config.Destination) && !config.ProprietaryArchive)
                    throw new InvalidOperationException(Localization.L("Errore interno: modalità archivio cloud non inizializzata."));

                if (cloudArchiveOnly)
                    engine.RunCloudArchiveOnly(config, encryptionSecret, _cts.Token);
                else
                    engine.Run(config, string.Empty, destinationSecret, encryptionSecret, _cts.Token);
            });

            // Each catch branch fills these values. They are used after the finally block for the
            // profile history, the activity register, the mail and the closing dialog.
            string historyOutcome = null;
            string historyErrorMessage = null;
            string finalMessage = null;
            string finalMessageTitle = "WelleVik";
            MessageBoxIcon dialogIcon = MessageBoxIcon.Information;
            try
            {
                try
                {
                    // Awaiting rethrows the worker's exception. Retention runs only after a
                    // successful backup, and a retention error is reported as a failed run.
                    await _backupTask;
                    await Task.Run(() => RetentionService.Apply(config, delegate(string message, bool detail) { WriteLog(message, detail, config.FullLog); }));

                    // These Italian outcome strings are also compared when the register result is
                    // built below, so the two places must match.
                    historyOutcome = _backupErrorCount > 0 ? "Completato con errori" : "Completato";
                    status.Text = Localization.L(historyOutcome);
                    if (_activityForm != null && !_activityForm.IsDisposed)
                        _activityForm.Finish(false, _backupErrorCount > 0 ? Localization.L("Sono presenti segnalazioni nel log.") : null);
                    finalMessage = _backupErrorCount > 0 ? Localization.L("Backup completato con segnalazioni. Controllare il log.") : Localization.L("Backup completato correttamente.");
                    dialogIcon = _backupErrorCount > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information;
                }
                catch (OperationCanceledException)
                {
                    WriteLog("Backup annullato dall'utente.", false, config.FullLog);
                    status.Text = Localization.L("Operazione annullata");
                    if (_activityForm != null && !_activityForm.IsDisposed) _activityForm.Finish(true, null);
                    historyOutcome = "Interrotto";
                    historyErrorMessage = Localization.L("Backup interrotto dall'utente.");
                    finalMessage = Localization.L("Backup interrotto.");
                    dialogIcon = MessageBoxIcon.Warning;
                }
                catch (Exception ex)
                {
                    // The full exception text, including the stack, is always written to the
                    // diagnostic log, whatever FullLog says.
                    WriteLog("ERRORE: " + ex, false, true);
                    status.Text = Localization.L("Terminato con errori");
                    if (_activityForm != null && !_activityForm.IsDisposed) _activityForm.Finish(false, ex.Message);
                    historyOutcome = "Fallito";
                    historyErrorMessage = ex.Message;
                    finalMessage = ex.Message;
                    finalMessageTitle = Localization.L("Errore backup");
                    dialogIcon = MessageBoxIcon.Error;
                }
            }
            finally
            {
                // Runs whatever the result, so the UI leaves running mode and the log files are
                // closed even after a failure.
                if (priorityChanged)
                {
                    try { Process.GetCurrentProcess().PriorityClass = originalPriority; }
                    catch { }
                }
                SetRunning(false);
                CloseLogWriters();
                // Nulled after Dispose so no later code uses a disposed token source.
                if (_cts != null) { _cts.Dispose(); _cts = null; }
            }

            // Last-run data is saved only for normal runs, not source-override ones. _config is
            // updated too, so the next run carries it over through the copy above; save errors are
            // ignored.
            if (sourceOverride == null && !string.IsNullOrEmpty(historyOutcome))
            {
                try
                {
                    config.LastRunUtc = DateTime.UtcNow.ToString("o");
                    config.LastRunResult = historyOutcome;
                    config.SaveNamed(config.ProfileName);
                    _config.LastRunUtc = config.LastRunUtc;
                    _config.LastRunResult = config.LastRunResult;
                }
                catch { }
            }

            if (!string.IsNullOrEmpty(historyOutcome))
            {
                try
                {
                    // Maps the outcome to a register code: Completato to OK, Completato con errori
                    // to ATTENZIONE, Interrotto to ANNULLATO, and anything else, such as Fallito,
                    // to ERRORE.
                    string registerResult = string.Equals(historyOutcome, "Completato", StringComparison.OrdinalIgnoreCase) ? "OK" : string.Equals(historyOutcome, "Completato con errori", StringComparison.OrdinalIgnoreCase) ? "ATTENZIONE" : string.Equals(historyOutcome, "Interrotto", StringComparison.OrdinalIgnoreCase) ? "ANNULLATO" : "ERRORE";
                    // Duration is clamped at 0 in case the clock moved backwards. The message is
                    // the error text if there is one, otherwise the final message, otherwise the
                    // outcome.
                    ActivityRegisterService.Add(new ActivityRegisterEntry
                    {
                        EndLocal = DateTime.Now,
                        ProfileName = config.ProfileName,
                        Destination = config.Destination,
                        Result = registerResult,
                        DurationSeconds = (int)Math.Max(0, (DateTime.Now - _backupStartedAt).TotalSeconds),
                        Message = string.IsNullOrWhiteSpace(historyErrorMessage) ? (finalMessage ?? historyOutcome) : historyErrorMessage,
                        LogPath = _currentLogPath
                    });
                }
                catch { }
            }

            // "n.d." is logged when no outcome was recorded.
            if (unattended) LogScheduledMessage(config.ProfileName, "Backup programmato terminato. Esito tecnico: " + (historyOutcome ?? "n.d."));
            // The mail is sent after CloseLogWriters, so the log it attaches or embeds is this
            // run's closed file.
            if (!string.IsNullOrEmpty(historyOutcome))
                await SendBackupMailSafeAsync(config, historyOutcome, historyErrorMessage);
            // The closing dialog appears only for interactive runs; unattended runs must never
            // block on a modal window.
            if (!unattended && !string.IsNullOrEmpty(finalMessage))
                MessageBox.Show(finalMessage, finalMessageTitle, MessageBoxButtons.OK, dialogIcon);
        }
    }
}
