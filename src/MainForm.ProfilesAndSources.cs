/*
 * Manages backup profiles, the source list and scheduled runs for the main window. A profile is
 * loaded, created or saved through AppConfig. It then becomes _config, and the form is refreshed
 * by clearing the sources grid and calling LoadConfigToUi. The sources grid is the working copy of
 * the source list: each row keeps its BackupSource in Tag, and GetSourceItems rebuilds the list
 * from those tags. A scheduled run swaps _config and _cts for its duration and restores them in
 * finally. The log writers are opened and closed under the _logSync lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WelleVik {
  public sealed partial class MainForm : Form {
    /// <summary>
    /// Creates and switches to a new empty profile. It asks for a name, rejects blanks and
    /// duplicates, and saves the new profile before it becomes current.
    /// </summary>
    private void CreateNewBackupProfile() {
      var existingProfiles = AppConfig.ListProfiles();
      using (var dialog = new ConfigurationNameDialog(Localization.L("Nuovo profilo backup"), Localization.L("Nome del nuovo profilo:"), existingProfiles, string.Empty, true)) {
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        string name = dialog.SelectedName;
        if (string.IsNullOrWhiteSpace(name)) return;
        // The duplicate check ignores case, so "Work" and "work" count as the same profile.
        if (existingProfiles.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase))) {
          MessageBox.Show(Localization.L("Esiste gia un profilo con questo nome."), Localization.L("Profili backup"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
          return;
        }
        // The new profile keeps AppConfig defaults except for the trial start, the rclone path and
        // the verified remotes, which are taken from the current profile.
        var config = new AppConfig();
        config.ProfileName = name;
        config.ScheduleProfileName = name;
        config.TrialStartedUtc = _config.TrialStartedUtc;
        config.RclonePath = _config.RclonePath;
        // The remote list is copied into a new list, so the two profiles never share one list
        // instance; a null list becomes an empty one.
        config.VerifiedCloudRemotes = _config.VerifiedCloudRemotes == null ? new List<string>() : new List<string>(_config.VerifiedCloudRemotes);
        config.SaveNamed(name);
        _config = config;
        // The grid is cleared before LoadConfigToUi, so rows of the previous profile are not left
        // beside the new profile's sources.
        ClearConfigurationUi();
        LoadConfigToUi();
        UpdateActiveConfigurationLabel();
        MessageBox.Show(Localization.L("Profilo creato. Imposta sorgenti, destinazione e pianificazione, poi premi SALVA CONFIGURAZIONE."), Localization.L("Profili backup"), MessageBoxButtons.OK, MessageBoxIcon.Information);
      }
    }

    /// <summary>
    /// Switches to a named profile, applies the cloud/local archive rule, and makes the profile its
    /// own scheduled profile. It writes the result with Save() before refreshing the form and tray
    /// icon. Unlike ManageConfigurations, this method does not catch load errors, so they reach the
    /// caller.
    /// </summary>
    private void LoadBackupProfile(string name) {
      var config = AppConfig.LoadNamed(name);
      NormalizeCloudLocalArchive(config);
      config.ScheduleProfileName = config.ProfileName;
      config.Save();
      _config = config;
      ClearConfigurationUi();
      LoadConfigToUi();
      UpdateActiveConfigurationLabel();
      UpdateScheduleTrayIcon();
    }

    /// <summary>
    /// Lets the user pick a saved profile and makes it current. With no saved profiles, it only
    /// shows a hint and returns.
    /// </summary>
    private void ManageConfigurations() {
      var profiles = AppConfig.ListProfiles();
      if (profiles.Count == 0) {
        MessageBox.Show(Localization.L("Non ci sono configurazioni salvate. Usa SALVA CONFIGURAZIONE per crearne una."), Localization.L("Configurazioni"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
      }
      // The prompt names the current profile, or shows "Predefinita" when the current
      // configuration has no profile name.
      using (var dialog = new ConfigurationNameDialog(Localization.L("Configurazioni salvate"), Localization.L("Seleziona la configurazione da richiamare. Quella attualmente in uso e: ") + (string.IsNullOrWhiteSpace(_config.ProfileName) ? "Predefinita" : _config.ProfileName), profiles, _config.ProfileName, false)) {
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        string selected = dialog.SelectedName;
        if (string.IsNullOrWhiteSpace(selected)) return;
        try {
          var cfg = AppConfig.LoadNamed(selected);
          NormalizeCloudLocalArchive(cfg);
          // The normalized profile is written back under its own name and also through Save(), so
          // both copies carry the archive flags set above.
          cfg.SaveNamed(selected);
          cfg.Save();
          _config = cfg;
          ClearConfigurationUi();
          LoadConfigToUi();
          UpdateActiveConfigurationLabel();
          UpdateScheduleTrayIcon();
          MessageBox.Show(Localization.L("Configurazione caricata: ") + cfg.ProfileName, Localization.L("Configurazioni"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        } catch (Exception ex) {
          // This catch covers loading, saving and the UI refresh. Any failure leaves the error
          // text in the message, and _config is left unchanged only if the failure came before it
          // was assigned.
          MessageBox.Show(Localization.L("Impossibile caricare la configurazione.\r\n\r\n") + ex.Message, Localization.L("Configurazioni"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
      }
    }

    /// <summary>
    /// Only the source rows are cleared; every other control is left for LoadConfigToUi to
    /// overwrite.
    /// </summary>
    private void ClearConfigurationUi() {
      if (sourcesGrid != null) sourcesGrid.Rows.Clear();
    }

    /// <summary>
    /// Applies the rule that a cloud source backed up to a local destination needs the proprietary
    /// archive. Example: one cloud source plus C:\Data, going to D:\Backup, sets ProprietaryArchive
    /// = true and Mirror = false. A cloud destination, or only local sources, leaves both flags as
    /// they were. A null config or null Sources does nothing.
    /// </summary>
    private void NormalizeCloudLocalArchive(AppConfig config) {
      if (config == null) return;
      bool hasCloudSource = config.Sources != null && config.Sources.Any(CloudSupport.IsCloudPath);
      bool destinationIsLocal = !CloudSupport.IsCloudPath(config.Destination);
      if (!hasCloudSource || !destinationIsLocal) return;
      config.ProprietaryArchive = true;
      config.Mirror = false;
    }

    /// <summary>
    /// Rebuilds the schedule profile combo and tries to keep a sensible selection. It tries the
    /// previous selection first, then _config.ScheduleProfileName, then the current profile.
    /// Example: if "Night" was selected and no longer exists, FindStringExact returns -1 and the
    /// current profile is chosen. If nothing matches, the combo is left with no selection after
    /// Items.Clear.
    /// </summary>
    private void RefreshScheduleProfiles() {
      if (scheduleProfile == null) return;
      string oldSelection = scheduleProfile.SelectedItem == null ? null : scheduleProfile.SelectedItem.ToString();
      var current = string.IsNullOrWhiteSpace(_config.ProfileName) ? "Predefinita" : _config.ProfileName;
      var profiles = AppConfig.ListProfiles();
      // The current profile is added when it is not saved under its name, so the fallback
      // "Predefinita" can still be selected.
      if (!profiles.Any(x => string.Equals(x, current, StringComparison.OrdinalIgnoreCase))) profiles.Add(current);
      // Sorting is by current culture and ignores case, matching how names are compared elsewhere.
      profiles.Sort(StringComparer.CurrentCultureIgnoreCase);
      scheduleProfile.Items.Clear();
      foreach (var p in profiles) scheduleProfile.Items.Add(p);
      string target = string.IsNullOrWhiteSpace(oldSelection) ? (string.IsNullOrWhiteSpace(_config.ScheduleProfileName) ? current : _config.ScheduleProfileName) : oldSelection;
      int idx = scheduleProfile.FindStringExact(target);
      if (idx < 0) idx = scheduleProfile.FindStringExact(current);
      if (idx >= 0) scheduleProfile.SelectedIndex = idx;
    }

    /// <summary>
    /// Resolves a scheduled profile in a fixed order. An empty key gives the default config.
    /// Otherwise it tries a profile id, then a saved profile name, then the default config if its
    /// ProfileName matches regardless of case. If none of these match, it throws, and
    /// RunScheduledProfileAsync logs the error.
    /// </summary>
    private static AppConfig LoadScheduledConfiguration(string profileIdOrName) {
      if (string.IsNullOrWhiteSpace(profileIdOrName)) return AppConfig.Load();
      var byId = AppConfig.LoadById(profileIdOrName);
      if (byId != null) return byId;
      if (AppConfig.ProfileExists(profileIdOrName)) return AppConfig.LoadNamed(profileIdOrName);
      var loaded = AppConfig.Load();
      if (string.Equals(loaded.ProfileName, profileIdOrName, StringComparison.OrdinalIgnoreCase)) return loaded;
      throw new InvalidOperationException(Localization.L("Configurazione pianificata non trovata: ") + profileIdOrName);
    }

    /// <summary>
    /// Runs another profile's backup without disturbing the form's state. The scheduled config and
    /// a fresh token source replace _config and _cts while StartBackupAsync(true) is awaited.
    /// ConfigureAwait(true) resumes on the UI thread, where these fields are used. The finally
    /// block restores both fields, whether the run succeeds or fails.
    /// </summary>
    private async Task RunScheduledProfileAsync(string ownerProfileName, string profileName) {
      AppConfig oldConfig = _config;
      CancellationTokenSource oldCts = _cts;
      // The log key joins both names, for example owner "Main" and profile "Night" give
      // "Main|Night".
      string logProfileName = ownerProfileName + "|" + profileName;
      try {
        AppConfig scheduledConfig = LoadScheduledConfiguration(profileName);
        _config = scheduledConfig;
        _cts = new CancellationTokenSource();
        await StartBackupAsync(true).ConfigureAwait(true);
        try {
          // The run outcome is copied into the previous configuration, or into the default config
          // when there was none, and saved. A failure here is ignored, so it cannot turn a
          // finished backup into an error.
          var cfg = oldConfig ?? AppConfig.Load();
          cfg.LastRunUtc = scheduledConfig.LastRunUtc;
          cfg.LastRunResult = scheduledConfig.LastRunResult;
          cfg.Save();
        } catch { }
      } catch (Exception ex) {
        LogScheduledError(logProfileName, ex);
        try {
          // On failure, the owner profile records the time in round-trip "o" format and a message
          // naming the scheduled profile. Errors while saving this are also ignored.
          AppConfig cfg = AppConfig.LoadNamed(ownerProfileName);
          cfg.LastRunUtc = DateTime.UtcNow.ToString("o");
          cfg.LastRunResult = "Pianificazione '" + profileName + "': " + ex.Message;
          cfg.Save();
        } catch { }
      } finally {
        _cts = oldCts;
        _config = oldConfig;
      }
    }

    /// <summary>
    /// Appends one error line to a log file named by the local day, so runs from the same day share
    /// one file. Any I/O failure is ignored, so logging never breaks a scheduled run.
    /// </summary>
    private static void LogScheduledError(string profileName, Exception ex) {
      try {
        Directory.CreateDirectory(AppConfig.LogFolder);
        string file = Path.Combine(AppConfig.LogFolder, "Pianificazione_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
        File.AppendAllText(file, "[" + DateTime.Now.ToString("HH:mm:ss") + "] ERRORE PIANIFICAZIONE" + (string.IsNullOrWhiteSpace(profileName) ? string.Empty : " [" + profileName + "]") + ": " + ex.Message + Environment.NewLine, Encoding.UTF8);
      } catch { }
    }

    /// <summary>
    /// Writes to the same daily file as LogScheduledError; only the marker word differs, with no
    /// error prefix.
    /// </summary>
    private static void LogScheduledMessage(string profileName, string message) {
      try {
        Directory.CreateDirectory(AppConfig.LogFolder);
        string file = Path.Combine(AppConfig.LogFolder, "Pianificazione_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
        File.AppendAllText(file, "[" + DateTime.Now.ToString("HH:mm:ss") + "] PIANIFICAZIONE" + (string.IsNullOrWhiteSpace(profileName) ? string.Empty : " [" + profileName + "]") + ": " + message + Environment.NewLine, Encoding.UTF8);
      } catch { }
    }

    /// <summary>
    /// Checks run in order and stop at the first failure. They are: the proprietary archive
    /// combined with per-file encryption, mismatched passwords, then an empty password. The
    /// passwords are read from the text boxes, not from config. Two empty boxes pass the match
    /// check and are stopped by the third check. ScheduleProfileName is set even when validation
    /// fails.
    /// </summary>
    private bool ValidateConfigurationBeforeSave(AppConfig config) {
      // La configurazione salvata in uso deve coincidere con il profilo corrente.
      config.ScheduleProfileName = string.IsNullOrWhiteSpace(config.ProfileName) ? "Predefinita" : config.ProfileName;
      if (config.ProprietaryArchive && config.EncryptionEnabled && config.EncryptIndividualFiles) {
        MessageBox.Show(Localization.L("L'archivio proprietario .emmebackup usa un unico contenitore. Se abiliti la crittografia seleziona l'archivio unico, non la cifratura per singolo file."), Localization.L("Archivio ZalnoNia"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
      }
      if (config.EncryptionEnabled && encryptionPassword.Text != encryptionConfirm.Text) {
        MessageBox.Show(Localization.L("Le password di crittografia non coincidono."), Localization.L("Crittografia"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
      }
      if (config.EncryptionEnabled && string.IsNullOrEmpty(encryptionPassword.Text)) {
        MessageBox.Show(Localization.L("Inserire una password di crittografia."), Localization.L("Crittografia"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
      }
      return true;
    }

    /// <summary>
    /// A failure to apply the schedule does not undo the save that has already happened; the user
    /// only gets a warning. The success message appears only when notify is true.
    /// </summary>
    private void ApplyScheduleAfterSave(AppConfig config, bool notify) {
      try {
        ScheduleService.Apply(config);
        UpdateScheduleTrayIcon();
        if (notify) MessageBox.Show(Localization.L("Configurazione '") + config.ProfileName + Localization.L("' salvata e impostata come configurazione in uso."), "WelleVik", MessageBoxButtons.OK, MessageBoxIcon.Information);
      } catch (Exception ex) {
        MessageBox.Show(Localization.L("La configurazione e stata salvata, ma la pianificazione non e stata applicata.\r\n\r\n") + ex.Message, Localization.L("Pianificazione"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
    }

    /// <summary>
    /// Saves the form as the current profile. The profile name and last-run fields come from
    /// _config rather than the form. If validation fails, nothing is written and _config stays as
    /// it was. _config is replaced only after SaveNamed succeeds, and the schedule is applied last.
    /// </summary>
    private void SaveConfiguration(bool notify) {
      var cfg = ReadUi();
      NormalizeCloudLocalArchive(cfg);
      cfg.ProfileName = string.IsNullOrWhiteSpace(_config.ProfileName) ? "Predefinita" : _config.ProfileName;
      cfg.ScheduleProfileName = cfg.ProfileName;
      cfg.LastRunUtc = _config.LastRunUtc;
      cfg.LastRunResult = _config.LastRunResult;
      if (!ValidateConfigurationBeforeSave(cfg)) return;
      cfg.SaveNamed(cfg.ProfileName);
      _config = cfg;
      UpdateActiveConfigurationLabel();
      ApplyScheduleAfterSave(cfg, notify);
    }

    /// <summary>
    /// Opens the source editor for a new source; the second argument has no effect inside
    /// AddOrEditSource.
    /// </summary>
    private void BrowseSourceFolder() { AddOrEditSource(null, true); }

    /// <summary>
    /// A null existing source means a new source is being added, and its path is rejected if it
    /// matches an existing path, ignoring case. A non-null existing source means an edit, which
    /// replaces the selected row.
    /// </summary>
    private void AddOrEditSource(BackupSource existing, bool browseImmediately) {
      using (SourceEditorForm dialog = new SourceEditorForm(existing)) {
        if (browseImmediately) { }
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Result == null) return;
        if (existing == null) {
          bool exists = GetSourceItems().Any(x => string.Equals(x.Path, dialog.Result.Path, StringComparison.OrdinalIgnoreCase));
          if (exists) {
            MessageBox.Show(Localization.L("La sorgente è già presente."), Localization.L("Sorgenti"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
          }
          AddSourceRow(dialog.Result);
        } else {
          UpdateSelectedSourceRow(dialog.Result);
        }
      }
    }

    /// <summary>
    /// Adds a grid row for a source with a non-blank path. The row's Tag holds the BackupSource
    /// that GetSourceItems reads back. The untranslated status is kept for styling, while the cell
    /// shows the localized text. An empty status becomes "Da verificare". Any stored password is
    /// shown as a fixed mask.
    /// </summary>
    private void AddSourceRow(BackupSource source) {
      if (source == null || string.IsNullOrWhiteSpace(source.Path)) return;
      string status = string.IsNullOrWhiteSpace(source.LastTestStatus) ? "Da verificare" : source.LastTestStatus;
      int idx = sourcesGrid.Rows.Add(source.Path, source.TypeLabel, source.Username ?? string.Empty, string.IsNullOrWhiteSpace(source.PasswordProtected) ? string.Empty : "••••••••", Localization.L(status));
      DataGridViewRow row = sourcesGrid.Rows[idx];
      row.Tag = source;
      ApplySourceStatusStyle(row, status);
    }

    /// <summary>
    /// Colors the status cell by comparing untranslated status values, which is why callers pass
    /// the raw status and not the cell text. "Accesso riuscito" is green, "Errore" is red, and any
    /// other status is dark orange.
    /// </summary>
    private static void ApplySourceStatusStyle(DataGridViewRow row, string status) {
      if (row == null || row.Cells["Status"] == null) return;
      if (string.Equals(status, "Accesso riuscito", StringComparison.OrdinalIgnoreCase)) {
        row.Cells["Status"].Style.ForeColor = Color.Green;
      } else if (string.Equals(status, "Errore", StringComparison.OrdinalIgnoreCase)) {
        row.Cells["Status"].Style.ForeColor = Color.Red;
      } else {
        row.Cells["Status"].Style.ForeColor = Color.DarkOrange;
      }
    }

    private List<BackupSource> GetSourceItems() {
      // Rows whose Tag is not a BackupSource, or whose path is blank, are skipped; the result
      // keeps grid order.
      return sourcesGrid.Rows.Cast<DataGridViewRow>().Select(r => r.Tag as BackupSource).Where(x => x != null && !string.IsNullOrWhiteSpace(x.Path)).ToList();
    }

    /// <summary>
    /// Editing needs exactly one selected row. Cloud sources are refused and must be removed and
    /// added again.
    /// </summary>
    private void EditSelectedSource() {
      if (sourcesGrid.SelectedRows.Count != 1) { MessageBox.Show(Localization.L("Seleziona una sola sorgente da modificare."), Localization.L("Sorgenti"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
      BackupSource source = sourcesGrid.SelectedRows[0].Tag as BackupSource;
      if (source == null) return;
      if (CloudSupport.IsCloudPath(source.Path)) { MessageBox.Show(Localization.L("Per cambiare una sorgente cloud, rimuovila e aggiungila nuovamente con AGGIUNGI CLOUD."), Localization.L("Cloud"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
      AddOrEditSource(source, false);
    }

    /// <summary>
    /// Updates the selected row and also persists the change. SourceItems is rebuilt from the grid
    /// and Sources from its paths, for example rows A and B give Sources = [A.Path, B.Path], and
    /// then Save() is called.
    /// </summary>
    private void UpdateSelectedSourceRow(BackupSource source) {
      if (sourcesGrid.SelectedRows.Count != 1) return;
      var row = sourcesGrid.SelectedRows[0];
      row.Tag = source;
      row.Cells["Path"].Value = source.Path;
      row.Cells["Type"].Value = source.TypeLabel;
      row.Cells["User"].Value = source.Username ?? string.Empty;
      row.Cells["Password"].Value = string.IsNullOrWhiteSpace(source.PasswordProtected) ? string.Empty : "••••••••";
      if (string.IsNullOrWhiteSpace(source.LastTestStatus)) source.LastTestStatus = "Da verificare";
      row.Cells["Status"].Value = Localization.L(source.LastTestStatus);
      ApplySourceStatusStyle(row, source.LastTestStatus);
      _config.SourceItems = GetSourceItems();
      _config.Sources = _config.SourceItems.Select(item => item.Path).ToList();
      _config.Save();
    }

    private void RemoveSelectedSources() {
      // Rows are removed in descending index order, and the grid's placeholder new row is skipped.
      // Only the grid changes here.
      var rows = sourcesGrid.SelectedRows.Cast<DataGridViewRow>().OrderByDescending(r => r.Index).ToList();
      foreach (var row in rows) {
        if (!row.IsNewRow) sourcesGrid.Rows.RemoveAt(row.Index);
      }
    }

    private void AddTypedSourcePath() {
      // Whitespace is trimmed before the surrounding quotes, so input such as  "C:\Data"  with
      // spaces around it becomes C:\Data.
      string path = (sourcePath.Text ?? string.Empty).Trim().Trim('"');
      if (!string.IsNullOrWhiteSpace(path)) AddSourcePath(path);
    }

    private void AddSourcePath(string path) {
      if (string.IsNullOrWhiteSpace(path)) return;
      // A duplicate path is ignored without a message, and the text box is cleared in either case.
      if (!GetSourceItems().Any(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase))) AddSourceRow(new BackupSource { Path = path });
      sourcePath.Clear();
    }

    private void AddSourceFile() {
      using (var dialog = new OpenFileDialog {
        Title = Localization.L("Seleziona uno o più file sorgente"),
        Multiselect = true,
        CheckFileExists = true
      }) {
        if (dialog.ShowDialog(this) == DialogResult.OK) {
          foreach (string file in dialog.FileNames) {
            // Each file is checked against the grid as it grows, so a file already present, or
            // repeated in the selection, is added only once.
            if (!GetSourceItems().Any(x => string.Equals(x.Path, file, StringComparison.OrdinalIgnoreCase))) AddSourceRow(new BackupSource { Path = file });
          }
        }
      }
    }

    /// <summary>
    /// The folder dialog starts at the current destination only if that folder exists.
    /// </summary>
    private void BrowseDestination() { using (var dialog = new FolderBrowserDialog { Description = Localization.L("Seleziona una cartella locale, un disco USB o una condivisione di rete"), ShowNewFolderButton = true, RootFolder = Environment.SpecialFolder.Desktop, SelectedPath = Directory.Exists(destination.Text) ? destination.Text : string.Empty }) { if (dialog.ShowDialog(this) == DialogResult.OK) destination.Text = dialog.SelectedPath; } }
    /// <summary>
    /// Tests every tagged source row and records the outcome on both the BackupSource and the row.
    /// Cloud paths need the rclone path resolved from the form's current values. Other paths are
    /// opened through NetworkConnection with the decrypted password and must exist as a file or a
    /// directory. A failure marks only that row as "Errore" and the loop moves on. Finally
    /// ReadUi().Save() stores the statuses, and any error while saving is ignored.
    /// </summary>
    private void TestSources() { var sources = GetSourceItems(); if (sources.Count == 0) { MessageBox.Show(Localization.L("Nessuna sorgente configurata.")); return; } string rclone = CloudSupport.ResolveRclonePath(ReadUi()); string successSuffix = Localization.L("accesso riuscito"); var results = new List<string>(); foreach (DataGridViewRow row in sourcesGrid.Rows) { var s = row.Tag as BackupSource; if (s == null) continue; try { if (CloudSupport.IsCloudPath(s.Path)) { if (string.IsNullOrWhiteSpace(rclone)) throw new FileNotFoundException(Localization.L("rclone non installato")); CloudSupport.TestPath(rclone, s.Path); } else { using (new NetworkConnection(s.Path, s.Username, CredentialProtector.Unprotect(s.PasswordProtected))) { if (!LongPathSupport.FileExists(s.Path) && !LongPathSupport.DirectoryExists(s.Path)) throw new DirectoryNotFoundException(Localization.L("Percorso non accessibile")); } } s.LastTestStatus = "Accesso riuscito"; s.LastTestUtc = DateTime.UtcNow.ToString("o"); row.Cells["Status"].Value = Localization.L(s.LastTestStatus); ApplySourceStatusStyle(row, s.LastTestStatus); results.Add(s.Path + " — " + successSuffix); } catch (Exception ex) { s.LastTestStatus = "Errore"; s.LastTestUtc = DateTime.UtcNow.ToString("o"); row.Cells["Status"].Value = Localization.L(s.LastTestStatus); ApplySourceStatusStyle(row, s.LastTestStatus); results.Add(s.Path + " — " + ex.Message); } } try { ReadUi().Save(); } catch { } sourcesGrid.Refresh();
      // The warning icon is used when any result line does not end with the localized success
      // text.
      MessageBox.Show(string.Join("\r\n", results), Localization.L("Test sorgenti"), MessageBoxButtons.OK, results.Any(x => !x.EndsWith(successSuffix)) ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }
    /// <summary>
    /// A cloud destination only needs an rclone path test. Any other destination is connected with
    /// the form's credentials, created if needed, and proven writable by writing and then deleting
    /// a temp file. The file name carries a GUID so it cannot clash with existing files. Any
    /// failure is shown as an error message.
    /// </summary>
    private void TestDestination() {
      try {
        string dest = destination.Text.Trim();
        if (CloudSupport.IsCloudPath(dest)) {
          string rclone = CloudSupport.ResolveRclonePath(ReadUi());
          if (string.IsNullOrWhiteSpace(rclone)) throw new FileNotFoundException(Localization.L("rclone non è installato o selezionato."));
          CloudSupport.TestPath(rclone, dest);
          MessageBox.Show(Localization.L("Destinazione cloud accessibile."), Localization.L("Test destinazione"), MessageBoxButtons.OK, MessageBoxIcon.Information);
          return;
        }
        using (new NetworkConnection(dest, destinationUser.Text.Trim(), destinationPassword.Text)) {
          LongPathSupport.CreateDirectory(dest);
          string test = Path.Combine(dest, ".zalnonia_write_test_" + Guid.NewGuid().ToString("N") + ".tmp");
          using (var stream = LongPathSupport.OpenFile(test, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.None))
          using (var writer = new StreamWriter(stream)) writer.Write("test");
          LongPathSupport.DeleteFile(test); MessageBox.Show(Localization.L("Destinazione accessibile e scrivibile."), Localization.L("Test destinazione"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
      } catch (Exception ex) { MessageBox.Show(ex.Message, Localization.L("Test destinazione"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Does nothing when no backup token exists. It disables the stop button against repeated
    /// requests and asks the activity window to stop before cancelling the token.
    /// </summary>
    private void StopBackup() { if (_cts != null) { stopButton.Enabled = false; stopButton.Text = Localization.L("ARRESTO IN CORSO..."); status.Text = Localization.L("Arresto in corso..."); if (_activityForm != null && !_activityForm.IsDisposed) _activityForm.RequestStop();
        _cts.Cancel(); } }

    /// <summary>
    /// The start button stays enabled in both states: while running it reopens the progress window
    /// instead of starting another backup. The blink timer runs only while a backup is running.
    /// Stopping resets the colors, the current item and the tray icon.
    /// </summary>
    private void SetRunning(bool running) {
      backupUiRunning = running;
      startButton.Enabled = true;
      stopButton.Enabled = running;
      stopButton.Text = Localization.L("TERMINA OPERAZIONE");
      startButton.Text = running ? Localization.L("MOSTRA BACKUP IN CORSO") : Localization.L("AVVIA BACKUP");
      if (running) {
        backupBlinkOn = true;
        startButton.BackColor = Orange;
        startButton.ForeColor = Color.Black;
        if (backupBlinkTimer != null) backupBlinkTimer.Start();
      } else {
        if (backupBlinkTimer != null) backupBlinkTimer.Stop();
        backupBlinkOn = false;
        startButton.BackColor = Blue;
        startButton.ForeColor = Color.White;
        currentItem.Text = string.Empty;
        if (scheduleTrayIcon != null && _trayIconNormal != null) scheduleTrayIcon.Icon = _trayIconNormal;
      }
      UpdateScheduleTrayIcon();
    }

    /// <summary>
    /// Recreates the activity window if it was never made or has been disposed. It passes
    /// StopBackup so the window's stop request uses the same path as the stop button.
    /// </summary>
    private void EnsureActivityForm() { if (_activityForm == null || _activityForm.IsDisposed) _activityForm = new BackupActivityForm(Icon, StopBackup, NotifyBackupActivityHidden); }

    /// <summary>
    /// Acts only while a backup is running. It shows a six-second balloon explaining how to reopen
    /// the window, and ignores any tray error.
    /// </summary>
    private void NotifyBackupActivityHidden() {
      if (!backupUiRunning) return;
      status.Text = Localization.L("Backup in corso - finestra attività nascosta");
      UpdateScheduleTrayIcon();
      if (scheduleTrayIcon != null) {
        try {
          scheduleTrayIcon.BalloonTipTitle = Localization.L("Backup ancora in corso");
          scheduleTrayIcon.BalloonTipText = Localization.L("Per riaprire la finestra premi MOSTRA BACKUP IN CORSO nel programma, oppure fai doppio clic sull'icona ZalnoNia nell'area di notifica di Windows.");
          scheduleTrayIcon.BalloonTipIcon = ToolTipIcon.Info;
          scheduleTrayIcon.ShowBalloonTip(6000);
        } catch { }
      }
    }

    /// <summary>
    /// Reopens both log files in append mode under _logSync after closing any open writers. It
    /// writes UTF-8 without a byte-order mark and uses 64 KB buffers. FileShare.ReadWrite lets
    /// other readers open the files meanwhile. When the summary path equals the diagnostic path,
    /// only one writer is opened. The flush counters are reset for the new writers.
    /// </summary>
    private void OpenLogWriters() {
      lock (_logSync) {
        CloseLogWritersUnsafe();
        var encoding = new UTF8Encoding(false);
        _diagnosticLogWriter = new StreamWriter(new FileStream(_currentDiagnosticLogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 64 * 1024, FileOptions.SequentialScan), encoding, 64 * 1024);
        if (!string.Equals(_currentLogPath, _currentDiagnosticLogPath, StringComparison.OrdinalIgnoreCase))
          _summaryLogWriter = new StreamWriter(new FileStream(_currentLogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 64 * 1024, FileOptions.SequentialScan), encoding, 64 * 1024);
        _pendingLogFlushLines = 0;
        _lastLogFlushUtc = DateTime.UtcNow;
      }
    }

    private void CloseLogWriters() {
      lock (_logSync) { CloseLogWritersUnsafe(); }
    }

    /// <summary>
    /// The caller must hold _logSync. Each writer is flushed and disposed in its own try, so a
    /// failure on one does not skip the other, and both fields are cleared regardless.
    /// </summary>
    private void CloseLogWritersUnsafe() {
      try { if (_diagnosticLogWriter != null) { _diagnosticLogWriter.Flush(); _diagnosticLogWriter.Dispose(); } } catch { }
      try { if (_summaryLogWriter != null) { _summaryLogWriter.Flush(); _summaryLogWriter.Dispose(); } } catch { }
      _diagnosticLogWriter = null;
      _summaryLogWriter = null;
      _pendingLogFlushLines = 0;
    }
  }
}
