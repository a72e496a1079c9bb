/*
 * Builds the form's bottom button row and its notification-area icon, and moves settings between
 * the AppConfig held in _config and the form's controls. InitializeScheduleTrayIcon creates the
 * tray menu, a normal and a marked icon, and a blink timer. UpdateScheduleTrayIcon shows the icon
 * and sets its tooltip from backupUiRunning and the schedule controls, and DisposeScheduleTrayIcon
 * releases all of these. LoadConfigToUi copies _config into the controls, filling defaults and
 * clamping numbers. ReadUi goes the other way and builds a new AppConfig; both save paths use it,
 * store the result under a profile name, and only then replace _config.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace WelleVik
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Lays out the seven action buttons in one row of equal-width columns and wires each to
        /// its handler. startButton and stopButton are stored in fields because other code changes
        /// them later; the blink timer recolors startButton, for example.
        /// </summary>
        private Control CreateBottomBar()
        {
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 7, Padding = new Padding(8) };
            // 14.285 percent is 100 divided by the 7 columns, so every button gets the same share
            // of the width.
            for (int i = 0; i < 7; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 14.285f));
            var save = BottomButton(Localization.L("SALVA CONFIGURAZIONE"));
            var profiles = BottomButton(Localization.L("PROFILI BACKUP"));
            startButton = BottomButton(Localization.L("AVVIA BACKUP"));
            var reportButton = BottomButton(Localization.L("REGISTRO"));
            var logButton = BottomButton(Localization.L("LOG TECNICO"));
            stopButton = BottomButton(Localization.L("TERMINA OPERAZIONE"));
            var logoutButton = BottomButton(Localization.L("ESCI"));
            // The stop button starts disabled; nothing in this method enables it.
            stopButton.Enabled = false;
            save.Click += (s, e) => SaveNamedConfiguration();
            profiles.Click += (s, e) => OpenBackupProfiles();
            startButton.Click += (s, e) => StartBackupOrShowActivity();
            reportButton.Click += (s, e) => ShowActivityRegister();
            logButton.Click += (s, e) => ShowCurrentLog();
            stopButton.Click += (s, e) => StopBackup();
            logoutButton.Click += (s, e) => Close();
            grid.Controls.Add(save, 0, 0);
            grid.Controls.Add(profiles, 1, 0);
            grid.Controls.Add(startButton, 2, 0);
            grid.Controls.Add(reportButton, 3, 0);
            grid.Controls.Add(logButton, 4, 0);
            grid.Controls.Add(stopButton, 5, 0);
            grid.Controls.Add(logoutButton, 6, 0);
            return grid;
        }

        /// <summary>
        /// Creates a white rounded button that fills its layout cell with tight margins, for use
        /// inside table layouts.
        /// </summary>
        private Button MakeLayoutButton(string text)
        {
            return new RoundedButton { Text = text, Dock = DockStyle.Fill, BackColor = Color.White, FlatStyle = FlatStyle.Flat, Margin = new Padding(4, 2, 4, 2), Padding = Padding.Empty, TextAlign = ContentAlignment.MiddleCenter, AutoSize = false };
        }

        /// <summary>
        /// Creates a white rounded button at a fixed position and size, for absolutely positioned
        /// layouts.
        /// </summary>
        private Button MakeButton(string text, int x, int y, int width, int height)
        {
            return new RoundedButton { Text = text, Location = new Point(x, y), Size = new Size(width, height), BackColor = Color.White, FlatStyle = FlatStyle.Flat };
        }

        /// <summary>
        /// The bottom buttons share one blue style, a bold 8.5 pt font and multiline text, so long
        /// labels can wrap inside a seventh of the bar's width instead of being clipped.
        /// </summary>
        private Button BottomButton(string text)
        {
            return new RoundedButton { Text = text, Dock = DockStyle.Fill, BackColor = Blue, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Margin = new Padding(5), Padding = Padding.Empty, TextAlign = ContentAlignment.MiddleCenter, AutoSize = false, AllowMultilineText = true, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) };
        }

        /// <summary>
        /// Loads the icon from the Assets folder next to the executable. The stock application icon
        /// is used if the file is missing or cannot be read as an icon, so the tray setup always
        /// gets an icon.
        /// </summary>
        private Icon LoadIcon()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "backup_zalnonia.ico");
            try { return File.Exists(path) ? new Icon(path) : SystemIcons.Application; }
            catch { return SystemIcons.Application; }
        }

        /// <summary>
        /// Returns a copy of baseIcon with a white-ringed orange-red dot in the bottom-right
        /// corner; the blink timer swaps it with the normal icon. If any drawing step throws,
        /// baseIcon itself is returned and the blink shows no visible change.
        /// </summary>
        private static Icon BuildBlinkTrayIcon(Icon baseIcon)
        {
            try
            {
                using (Bitmap bitmap = baseIcon.ToBitmap())
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    // The dot is a third of the width but at least 6 px. For a 32 px bitmap:
                    // diameter 10, rect (21,21,10,10), and the white ring drawn from Inflate is
                    // (20,20,12,12). For a 16 px bitmap, 16/3 = 5 is raised to 6, giving rect
                    // (9,9,6,6).
                    int diameter = Math.Max(6, bitmap.Width / 3);
                    Rectangle rect = new Rectangle(bitmap.Width - diameter - 1,
                                                   bitmap.Height - diameter - 1,
                                                   diameter,
                                                   diameter);
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    // The white ellipse is drawn first and one pixel larger, so the red dot
                    // painted over it gets a light outline.
                    graphics.FillEllipse(Brushes.White, Rectangle.Inflate(rect, 1, 1));
                    graphics.FillEllipse(Brushes.OrangeRed, rect);
                    // GetHicon creates an unmanaged icon handle that Icon.FromHandle does not take
                    // ownership of. Cloning makes an Icon that owns its own copy, so the raw
                    // handle can be destroyed right away in the finally block.
                    IntPtr handle = bitmap.GetHicon();
                    try { return (Icon)Icon.FromHandle(handle).Clone(); }
                    finally { DestroyIcon(handle); }
                }
            }
            catch { return baseIcon; }
        }

        /// <summary>
        /// Must run before UpdateScheduleTrayIcon or the blink timer is used, because those read
        /// the fields set here. The icon starts hidden; UpdateScheduleTrayIcon decides whether it
        /// is shown.
        /// </summary>
        private void InitializeScheduleTrayIcon()
        {
            scheduleTrayMenu = new ContextMenuStrip();
            var openItem = new ToolStripMenuItem(Localization.L("Apri WelleVik"));
            // This menu item is kept in a field so UpdateScheduleTrayIcon can show it only while a
            // backup is running.
            activityTrayItem = new ToolStripMenuItem(Localization.L("Mostra attività backup"));
            var runNow = new ToolStripMenuItem(Localization.L("Avvia backup ora"));
            var exitItem = new ToolStripMenuItem(Localization.L("Esci completamente"));
            openItem.Click += delegate { ShowMainWindowFromTray(); };
            activityTrayItem.Click += delegate { ShowBackupActivityFromTray(); };
            runNow.Click += delegate { StartBackupOrShowActivity(); };
            exitItem.Click += delegate { Close(); };
            scheduleTrayMenu.Items.Add(openItem);
            scheduleTrayMenu.Items.Add(activityTrayItem);
            scheduleTrayMenu.Items.Add(runNow);
            scheduleTrayMenu.Items.Add(new ToolStripSeparator());
            scheduleTrayMenu.Items.Add(exitItem);
            // The normal icon is loaded first because the blink icon is drawn from it.
            _trayIconNormal = LoadIcon();
            _trayIconBlink = BuildBlinkTrayIcon(_trayIconNormal);
            scheduleTrayIcon = new NotifyIcon
            {
                Icon = _trayIconNormal,
                Text = Localization.L("WelleVik - pianificazione non attiva"),
                Visible = false,
                ContextMenuStrip = scheduleTrayMenu
            };
            // A double-click opens the activity window while a backup is running, and the main
            // window otherwise.
            scheduleTrayIcon.DoubleClick += delegate
            {
                if (backupUiRunning)
                    ShowBackupActivityFromTray();
                else
                    ShowMainWindowFromTray();
            };
            // Every 650 ms the start button and the tray icon switch between two states. The timer
            // stops itself on the first tick after backupUiRunning turns false; it does not
            // restore the colors it set.
            backupBlinkTimer = new System.Windows.Forms.Timer { Interval = 650 };
            backupBlinkTimer.Tick += delegate
            {
                if (!backupUiRunning)
                {
                    backupBlinkTimer.Stop();
                    return;
                }
                backupBlinkOn = !backupBlinkOn;
                // The start button alternates between the Orange color and a lighter orange
                // (255,186,92), with black text, so it stays readable in both states.
                startButton.BackColor = backupBlinkOn ? Orange : Color.FromArgb(255, 186, 92);
                startButton.ForeColor = Color.Black;
                if (scheduleTrayIcon != null)
                    scheduleTrayIcon.Icon = backupBlinkOn ? _trayIconBlink : _trayIconNormal;
            };
        }

        /// <summary>
        /// Brings the main window back from the tray. It is shown if hidden and restored if
        /// minimized, and taskbar display is turned back on before it is activated and raised.
        /// </summary>
        private void ShowMainWindowFromTray()
        {
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            ShowInTaskbar = true;
            Activate();
            BringToFront();
        }

        /// <summary>
        /// EnsureActivityForm is called first so that _activityForm exists before it is shown.
        /// Passing this as owner ties the activity window to the main form, and a minimized window
        /// is restored before it is activated.
        /// </summary>
        private void ShowBackupActivityFromTray()
        {
            EnsureActivityForm();
            if (!_activityForm.Visible)
                _activityForm.Show(this);
            if (_activityForm.WindowState == FormWindowState.Minimized)
                _activityForm.WindowState = FormWindowState.Normal;
            _activityForm.Activate();
            _activityForm.BringToFront();
        }

        /// <summary>
        /// The icon is visible while a backup runs or while the schedule checkbox is checked, and
        /// hidden otherwise. It returns early until both the icon and the schedule controls exist,
        /// so it can be called during startup.
        /// </summary>
        private void UpdateScheduleTrayIcon()
        {
            if (scheduleTrayIcon == null || scheduleEnabled == null) return;
            bool shouldShow = backupUiRunning || scheduleEnabled.Checked;
            scheduleTrayIcon.Visible = shouldShow;
            if (activityTrayItem != null) activityTrayItem.Visible = backupUiRunning;
            if (!shouldShow) return;
            // While a backup runs the tooltip is a fixed localized text with no time. Otherwise it
            // is the selected frequency, or a localized fallback, after a fixed prefix.
            string mode = backupUiRunning
                ? Localization.L("WelleVik - backup in corso")
                : "WelleVik - " + (scheduleFrequency != null && scheduleFrequency.SelectedItem != null ? scheduleFrequency.SelectedItem.ToString() : Localization.L("Pianificazione attiva"));
            string time = scheduleTimes == null ? string.Empty : scheduleTimes.Text.Trim();
            // The trimmed schedule times are appended after " - " only when not blank. For
            // example, the prefix and frequency followed by " - 08:00" when the times box holds
            // "08:00".
            string text = backupUiRunning ? mode : mode + (string.IsNullOrWhiteSpace(time) ? "" : " - " + time);
            // The tooltip is cut to at most 63 characters to stay within NotifyIcon's text length
            // limit.
            scheduleTrayIcon.Text = text.Length > 63 ? text.Substring(0, 63) : text;
        }

        /// <summary>
        /// The timer is stopped first so no tick can touch the icon after it is disposed. The tray
        /// icon is hidden before it is disposed so it leaves the notification area, and then the
        /// two icon images and the menu are released. Each field is set to null, so calling this
        /// again does nothing.
        /// </summary>
        private void DisposeScheduleTrayIcon()
        {
            if (backupBlinkTimer != null) { backupBlinkTimer.Stop(); backupBlinkTimer.Dispose(); backupBlinkTimer = null; }
            if (scheduleTrayIcon != null) { scheduleTrayIcon.Visible = false; scheduleTrayIcon.Dispose(); scheduleTrayIcon = null; }
            if (_trayIconBlink != null) { _trayIconBlink.Dispose(); _trayIconBlink = null; }
            if (_trayIconNormal != null) { _trayIconNormal.Dispose(); _trayIconNormal = null; }
            if (scheduleTrayMenu != null) { scheduleTrayMenu.Dispose(); scheduleTrayMenu = null; }
        }


        /// <summary>
        /// Fills every control from _config. Missing strings become empty or a default.
        /// Out-of-range numbers are clamped to each control's Minimum..Maximum. For each group of
        /// options, exactly one is selected, with a default when the stored value matches none of
        /// them. The Update* calls near the end run after all values are set, so the enabled states
        /// they derive see the loaded values.
        /// </summary>
        private void LoadConfigToUi()
        {
            // The cloud/local archive settings are normalized before any control reads them.
            NormalizeCloudLocalArchive(_config);
            foreach (var source in _config.SourceItems ?? new List<BackupSource>()) AddSourceRow(source);
            destination.Text = _config.Destination ?? string.Empty;
            destinationUser.Text = _config.DestinationUsername ?? string.Empty;
            // Stored passwords are protected strings; they are unprotected here for the text
            // boxes, and ReadUi protects them again.
            destinationPassword.Text = CredentialProtector.Unprotect(_config.DestinationPasswordProtected);
            mirror.Checked = _config.Mirror;
            vss.Checked = _config.VssFallback;
            // The compressed box is always cleared here, matching ReadUi, which always writes
            // Compressed as false.
            compressed.Checked = false;
            proprietaryArchive.Checked = _config.ProprietaryArchive;
            fullLog.Checked = _config.FullLog;
            simpleLog.Checked = !_config.FullLog;
            disconnectNetworkOnExit.Checked = _config.DisconnectNetworkOnExit;
            encryptionEnabled.Checked = _config.EncryptionEnabled;
            encryptionPassword.Text = CredentialProtector.Unprotect(_config.EncryptionPasswordProtected);
            encryptionConfirm.Text = encryptionPassword.Text;
            encryptIndividual.Checked = _config.EncryptIndividualFiles;
            encryptArchive.Checked = !_config.EncryptIndividualFiles;
            UpdateEncryptionControls();
            // A missing profile name counts as Balanced, and so does any value other than Safe,
            // Fast or Custom, because Balanced is checked only when none of the other three are.
            string profile = string.IsNullOrWhiteSpace(_config.PerformanceProfile) ? "Balanced" : _config.PerformanceProfile;
            perfSafe.Checked = profile == "Safe"; perfFast.Checked = profile == "Fast"; perfCustom.Checked = profile == "Custom";
            perfBalanced.Checked = !perfSafe.Checked && !perfFast.Checked && !perfCustom.Checked;
            // A stored value of 0 or less uses the PerformanceDefaults value, which is then
            // clamped. For example, 0 becomes the default and 999 becomes perfDiskCopies.Maximum.
            perfDiskCopies.Value = Math.Max(perfDiskCopies.Minimum, Math.Min(perfDiskCopies.Maximum, _config.DiskCopyConcurrency <= 0 ? PerformanceDefaults.DiskCopyConcurrency : _config.DiskCopyConcurrency));
            perfCloudTransfers.Value = Math.Max(perfCloudTransfers.Minimum, Math.Min(perfCloudTransfers.Maximum, _config.CloudTransferConcurrency <= 0 ? PerformanceDefaults.CloudTransferConcurrency : _config.CloudTransferConcurrency));
            perfCloudChecks.Value = Math.Max(perfCloudChecks.Minimum, Math.Min(perfCloudChecks.Maximum, _config.CloudCheckConcurrency <= 0 ? PerformanceDefaults.CloudCheckConcurrency : _config.CloudCheckConcurrency));
            perfSkipUnchanged.Checked = _config.SkipUnchangedFiles; perfCatalog.Checked = _config.MaintainCatalog;
            perfVerification.SelectedItem = ComboOption.Find(perfVerification, string.IsNullOrWhiteSpace(_config.VerificationMode) ? "Rapida" : _config.VerificationMode);
            perfCompression.SelectedItem = ComboOption.Find(perfCompression, string.IsNullOrWhiteSpace(_config.CompressionMode) ? "Bilanciata" : _config.CompressionMode);
            UpdatePerformanceControls();
            LoadCloudConfiguration();
            mailEnabled.Checked = _config.MailEnabled;
            // The send condition is compared case-insensitively. If it matches none of the three
            // options, Always is selected.
            mailAlways.Checked = string.Equals(_config.MailSendCondition, "Always", StringComparison.OrdinalIgnoreCase);
            mailErrors.Checked = string.Equals(_config.MailSendCondition, "ErrorsOrFailure", StringComparison.OrdinalIgnoreCase);
            mailFailure.Checked = string.Equals(_config.MailSendCondition, "FailureOnly", StringComparison.OrdinalIgnoreCase);
            if (!mailAlways.Checked && !mailErrors.Checked && !mailFailure.Checked) mailAlways.Checked = true;
            mailFull.Checked = _config.MailUseFullLog; mailSummary.Checked = !_config.MailUseFullLog;
            mailAttachment.Checked = _config.MailLogAsAttachment; mailInBody.Checked = !_config.MailLogAsAttachment;
            mailSubject.Text = _config.MailSubject ?? "Esito backup ZalnoNia";
            // MailRecipient1 falls back to the single MailRecipient value, which ReadUi also keeps
            // equal to recipient 1.
            mailRecipient1.Text = _config.MailRecipient1 ?? _config.MailRecipient ?? string.Empty;
            mailRecipient2.Text = _config.MailRecipient2 ?? string.Empty; mailRecipient3.Text = _config.MailRecipient3 ?? string.Empty;
            mailSenderName.Text = _config.MailSenderName ?? "WelleVik"; mailSenderAddress.Text = _config.MailSenderAddress ?? string.Empty;
            mailUseGmailOAuth.Checked = _config.MailUseGmailOAuth;
            bool hasGoogle = !string.IsNullOrWhiteSpace(_config.MailGoogleRefreshTokenProtected);
            // The Gmail link status is derived only from whether a protected refresh token is
            // stored; the token is not checked here.
            mailGmailStatus.Text = hasGoogle ? "Account collegato" : "Non collegato";
            mailGmailStatus.ForeColor = hasGoogle ? Color.Green : Color.DimGray;
            // A port of 0 or less becomes 587 before clamping to the control's range.
            mailSmtpServer.Text = _config.MailSmtpServer ?? string.Empty; mailSmtpPort.Value = Math.Max(mailSmtpPort.Minimum, Math.Min(mailSmtpPort.Maximum, _config.MailSmtpPort <= 0 ? 587 : _config.MailSmtpPort));
            mailUseSsl.Checked = _config.MailUseSsl; mailUsername.Text = _config.MailUsername ?? string.Empty; mailPassword.Text = CredentialProtector.Unprotect(_config.MailPasswordProtected);
            RefreshScheduleProfiles();
            // The schedule profile is ScheduleProfileName, or ProfileName when that is blank. It
            // is selected only when an exact list entry exists; otherwise the list keeps its
            // current selection.
            string selectedScheduleProfile = string.IsNullOrWhiteSpace(_config.ScheduleProfileName) ? _config.ProfileName : _config.ScheduleProfileName;
            if (scheduleProfile != null && !string.IsNullOrWhiteSpace(selectedScheduleProfile)) { int idx = scheduleProfile.FindStringExact(selectedScheduleProfile); if (idx >= 0) scheduleProfile.SelectedIndex = idx; }
            scheduleEnabled.Checked = _config.ScheduleEnabled;
            // Frequency maps to list index 2 for Once, 1 for Weekly and 0 for Daily or any unknown
            // value. ReadUi maps the same indexes back.
            scheduleFrequency.SelectedIndex = string.Equals(_config.ScheduleFrequency, "Once", StringComparison.OrdinalIgnoreCase) ? 2 : (string.Equals(_config.ScheduleFrequency, "Weekly", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
            scheduleTimes.Text = string.IsNullOrWhiteSpace(_config.ScheduleTimes) ? "08:00" : _config.ScheduleTimes;
            string days = string.IsNullOrWhiteSpace(_config.ScheduleDays) ? "MON,TUE,WED,THU,FRI,SAT,SUN" : _config.ScheduleDays;
            // A Daily schedule stored with only "MON" is widened to all seven days.
            if (string.Equals(_config.ScheduleFrequency, "Daily", StringComparison.OrdinalIgnoreCase) && string.Equals(days.Trim(), "MON", StringComparison.OrdinalIgnoreCase)) days = "MON,TUE,WED,THU,FRI,SAT,SUN";
            var selectedDays = days.Split(',');
            string[] dayCodes = new string[]{"MON","TUE","WED","THU","FRI","SAT","SUN"};
            // List item i must be the day at dayCodes[i]. For example, "mon, WED" checks items 0
            // and 2, since each code is trimmed and compared case-insensitively.
            for (int i=0;i<dayCodes.Length;i++) scheduleDays.SetItemChecked(i, selectedDays.Any(x=>x.Trim().Equals(dayCodes[i],StringComparison.OrdinalIgnoreCase)));
            DateTime once;
            // The one-off time is parsed with RoundtripKind to match the "o" format ReadUi writes.
            // If it is missing or invalid, it becomes this moment tomorrow.
            if (!DateTime.TryParse(_config.ScheduleOnceDateTime, null, System.Globalization.DateTimeStyles.RoundtripKind, out once)) once = DateTime.Now.AddDays(1);
            // A date earlier than the picker's MinDate would be rejected, so today is used
            // instead.
            scheduleOnceDate.Value = once.Date < scheduleOnceDate.MinDate ? DateTime.Today : once.Date;
            // The time picker holds today's date plus the stored time of day; only its TimeOfDay
            // is read back.
            scheduleOnceTime.Value = DateTime.Today.Add(once.TimeOfDay);
            retentionEnabled.Checked = _config.RetentionEnabled;
            retentionDays.Checked = string.Equals(_config.RetentionCriterion, "Days", StringComparison.OrdinalIgnoreCase);
            retentionCount.Checked = string.Equals(_config.RetentionCriterion, "Count", StringComparison.OrdinalIgnoreCase);
            retentionFreeSpace.Checked = string.Equals(_config.RetentionCriterion, "FreeSpace", StringComparison.OrdinalIgnoreCase);
            // Retention defaults to Days when the stored criterion matches none of the options,
            // and a value of 0 or less becomes 1 before clamping.
            if (!retentionDays.Checked && !retentionCount.Checked && !retentionFreeSpace.Checked) retentionDays.Checked = true;
            retentionValue.Value = Math.Max(retentionValue.Minimum, Math.Min(retentionValue.Maximum, _config.RetentionValue <= 0 ? 1 : _config.RetentionValue));
            UpdateScheduleControls();
            UpdateRetentionControls();
            UpdateMailControls();
            if (activationMachineCode != null) activationMachineCode.Text = LicenseService.GetMachineCode();
            UpdateTrialHeader();
        }

        /// <summary>
        /// Builds a new AppConfig from the controls. Settings that have no control here are copied
        /// from _config: Synology, verified remotes, the Google token and the trial start. The
        /// last-run fields are left unset, and both save paths fill them in afterwards.
        /// </summary>
        private AppConfig ReadUi()
        {
            var cfg = new AppConfig();
            cfg.ProfileName = string.IsNullOrWhiteSpace(_config.ProfileName) ? "Predefinita" : _config.ProfileName;
            cfg.ProfileId = _config.ProfileId;
            // Sources holds only the paths, with duplicates removed case-insensitively, while
            // SourceItems keeps the full list from GetSourceItems.
            cfg.Sources = GetSourceItems().Select(x => x.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            cfg.SourceItems = GetSourceItems();
            cfg.Destination = destination.Text.Trim();
            // The source credentials are always written empty.
            cfg.SourceUsername = string.Empty;
            cfg.SourcePasswordProtected = string.Empty;
            cfg.DestinationUsername = destinationUser.Text.Trim();
            cfg.DestinationPasswordProtected = CredentialProtector.Protect(destinationPassword.Text);
            cfg.Mirror = mirror.Checked; cfg.VssFallback = vss.Checked; cfg.Compressed = false; cfg.ProprietaryArchive = proprietaryArchive.Checked; cfg.FullLog = fullLog.Checked; cfg.DisconnectNetworkOnExit = disconnectNetworkOnExit.Checked;
            cfg.PerformanceProfile = perfSafe.Checked ? "Safe" : (perfFast.Checked ? "Fast" : (perfCustom.Checked ? "Custom" : "Balanced"));
            cfg.DiskCopyConcurrency = (int)perfDiskCopies.Value; cfg.CloudTransferConcurrency = (int)perfCloudTransfers.Value; cfg.CloudCheckConcurrency = (int)perfCloudChecks.Value;
            cfg.SkipUnchangedFiles = perfSkipUnchanged.Checked; cfg.MaintainCatalog = perfCatalog.Checked;
            cfg.VerificationMode = ComboOption.ValueOf(perfVerification) ?? "Rapida"; cfg.CompressionMode = ComboOption.ValueOf(perfCompression) ?? "Bilanciata";
            cfg.EncryptionEnabled = encryptionEnabled.Checked;
            cfg.EncryptIndividualFiles = encryptIndividual.Checked;
            cfg.EncryptionPasswordProtected = CredentialProtector.Protect(encryptionPassword.Text);
            // The rclone path comes from its text box when that control exists, and from _config
            // otherwise.
            cfg.RclonePath = cloudRclonePath == null ? (_config.RclonePath ?? string.Empty) : cloudRclonePath.Text.Trim();
            cfg.SynologyAcceptUntrustedCertificate = _config.SynologyAcceptUntrustedCertificate;
            cfg.SynologyServerAddress = _config.SynologyServerAddress ?? string.Empty;
            cfg.SynologyConnectionMode = _config.SynologyConnectionMode ?? "Local";
            cfg.SynologyProtocol = _config.SynologyProtocol ?? "HTTPS";
            // A port of 0 or less is saved as 5006.
            cfg.SynologyPort = _config.SynologyPort > 0 ? _config.SynologyPort : 5006;
            cfg.SynologyUsername = _config.SynologyUsername ?? string.Empty;
            cfg.SynologyPasswordProtected = _config.SynologyPasswordProtected ?? string.Empty;
            // The verified remotes are copied into a new list, so the new config and _config do
            // not share one list instance.
            cfg.VerifiedCloudRemotes = _config.VerifiedCloudRemotes == null ? new List<string>() : new List<string>(_config.VerifiedCloudRemotes);
            // The first save without a trial start records the current UTC time in round-trip "o"
            // format; later saves keep the stored value.
            cfg.TrialStartedUtc = string.IsNullOrWhiteSpace(_config.TrialStartedUtc) ? DateTime.UtcNow.ToString("o") : _config.TrialStartedUtc;
            cfg.MailEnabled = mailEnabled.Checked;
            // The checks run in priority order FailureOnly, then ErrorsOrFailure, then Always, so
            // Always is the fallback.
            cfg.MailSendCondition = mailFailure.Checked ? "FailureOnly" : (mailErrors.Checked ? "ErrorsOrFailure" : "Always");
            cfg.MailUseFullLog = mailFull.Checked; cfg.MailLogAsAttachment = mailAttachment.Checked; cfg.MailSubject = mailSubject.Text.Trim();
            // MailRecipient is written with the same value as MailRecipient1, which keeps
            // LoadConfigToUi's fallback consistent.
            cfg.MailRecipient = mailRecipient1.Text.Trim(); cfg.MailRecipient1 = mailRecipient1.Text.Trim(); cfg.MailRecipient2 = mailRecipient2.Text.Trim(); cfg.MailRecipient3 = mailRecipient3.Text.Trim();
            cfg.MailSenderName = mailSenderName.Text.Trim(); cfg.MailSenderAddress = mailSenderAddress.Text.Trim(); cfg.MailUseGmailOAuth = mailUseGmailOAuth.Checked; cfg.MailGoogleRefreshTokenProtected = _config.MailGoogleRefreshTokenProtected ?? string.Empty;
            cfg.MailSmtpServer = mailSmtpServer.Text.Trim(); cfg.MailSmtpPort = (int)mailSmtpPort.Value; cfg.MailUseSsl = mailUseSsl.Checked;
            cfg.MailUsername = mailUsername.Text.Trim(); cfg.MailPasswordProtected = CredentialProtector.Protect(mailPassword.Text);
            cfg.ScheduleEnabled = scheduleEnabled.Checked;
            // This is set from the current profile name, and both save paths then overwrite it
            // with the name being saved.
            cfg.ScheduleProfileName = _config.ProfileName ?? "Predefinita";
            cfg.ScheduleFrequency = scheduleFrequency.SelectedIndex == 2 ? "Once" : (scheduleFrequency.SelectedIndex == 1 ? "Weekly" : "Daily");
            // Day codes are kept in list order for each checked index. For example, items 0 and 4
            // checked gives "MON,FRI", and no items checked gives an empty string.
            cfg.ScheduleTimes = scheduleTimes.Text.Trim(); cfg.ScheduleDays = string.Join(",", new[]{"MON","TUE","WED","THU","FRI","SAT","SUN"}.Where((x,i)=>scheduleDays.GetItemChecked(i)));
            // The date from one picker and the time of day from the other are combined and written
            // in "o" format, which LoadConfigToUi parses with RoundtripKind.
            cfg.ScheduleOnceDateTime = scheduleOnceDate.Value.Date.Add(scheduleOnceTime.Value.TimeOfDay).ToString("o");
            // The retention checks run in priority order FreeSpace, then Count, then Days, so Days
            // is the fallback.
            cfg.RetentionEnabled = retentionEnabled.Checked; cfg.RetentionCriterion = retentionFreeSpace.Checked ? "FreeSpace" : (retentionCount.Checked ? "Count" : "Days"); cfg.RetentionValue = (int)retentionValue.Value;
            return cfg;
        }

        private void UpdateActiveConfigurationLabel()
        {
            // The profile name is also passed through Localization.L, so the default name appears
            // localized.
            if (activeConfigLabel != null)
                activeConfigLabel.Text = Localization.L("CONFIGURAZIONE IN USO: ") + Localization.L(string.IsNullOrWhiteSpace(_config.ProfileName) ? "Predefinita" : _config.ProfileName);
        }

        /// <summary>
        /// Asks for a name, offering the existing profiles and the current name as the default. A
        /// blank name is refused, and overwriting an existing profile needs confirmation. The
        /// settings are then read and validated and saved under that name. _config, the label and
        /// the schedule are updated only after SaveNamed returns.
        /// </summary>
        private void SaveNamedConfiguration()
        {
            List<string> profiles = AppConfig.ListProfiles();
            string oldName = string.IsNullOrWhiteSpace(_config.ProfileName) ? "Predefinita" : _config.ProfileName;
            using (ConfigurationNameDialog dialog = new ConfigurationNameDialog(Localization.L("Salva configurazione"), Localization.L("Assegna un nome alla configurazione. Puoi anche scegliere un nome gia esistente per aggiornarlo."), profiles, oldName, true))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string name = dialog.SelectedName;
                if (string.IsNullOrWhiteSpace(name))
                {
                    MessageBox.Show(Localization.L("Assegnare un nome alla configurazione."), Localization.L("Configurazioni"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Name matches are case-insensitive; answering anything but Yes cancels without
                // saving.
                if (profiles.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)) &&
                    MessageBox.Show(Localization.L("La configurazione '") + name + Localization.L("' esiste gia. Vuoi sovrascriverla?"), Localization.L("Configurazioni"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                AppConfig cfg = ReadUi();
                NormalizeCloudLocalArchive(cfg);
                cfg.ProfileName = name.Trim();
                cfg.ScheduleProfileName = cfg.ProfileName;
                // A different name counts as a new profile: it gets a new ProfileId and cleared
                // last-run fields. For example, going from "Predefinita" to "Ufficio" resets them,
                // while "predefinita" keeps the existing id and last run.
                if (!string.Equals(name, oldName, StringComparison.OrdinalIgnoreCase)) cfg.ProfileId = Guid.NewGuid().ToString("N");
                cfg.LastRunUtc = string.Equals(name, oldName, StringComparison.OrdinalIgnoreCase) ? _config.LastRunUtc : string.Empty;
                cfg.LastRunResult = string.Equals(name, oldName, StringComparison.OrdinalIgnoreCase) ? _config.LastRunResult : string.Empty;
                // If validation fails, nothing is written and _config is left unchanged.
                if (!ValidateConfigurationBeforeSave(cfg)) return;
                cfg.SaveNamed(cfg.ProfileName);
                _config = cfg;
                UpdateActiveConfigurationLabel();
                ApplyScheduleAfterSave(cfg, true);
            }
        }

        /// <summary>
        /// Saves the UI under the current profile name with no dialog or validation. It keeps the
        /// current ProfileId (through ReadUi) and the last-run fields. Any exception is swallowed;
        /// because _config is assigned only after SaveNamed returns, a failed save leaves _config
        /// as it was.
        /// </summary>
        private void SaveCurrentProfileSilently()
        {
            try
            {
                AppConfig cfg = ReadUi();
                NormalizeCloudLocalArchive(cfg);
                cfg.ProfileName = string.IsNullOrWhiteSpace(_config.ProfileName) ? "Predefinita" : _config.ProfileName;
                cfg.ScheduleProfileName = cfg.ProfileName;
                cfg.LastRunUtc = _config.LastRunUtc; cfg.LastRunResult = _config.LastRunResult;
                cfg.SaveNamed(cfg.ProfileName); _config = cfg;
            }
            catch {}
        }
    }
}
