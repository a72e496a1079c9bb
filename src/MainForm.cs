/*
 * Builds the main backup window, wires it to the saved configuration and polls signals raised from
 * outside the form. The constructor picks a configuration, either the requested scheduled profile
 * or the default one when that load fails, then normalizes and saves the active profile, applies
 * every schedule, and only then builds the controls and fills them. A 400 ms UI timer checks the
 * two wait handles, bringing the window forward or running a scheduled backup. The help tab also
 * offers a language switch that can close the form for a restart. The header holds an update
 * notice that blinks while its link is active.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace WelleVik
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// AutoScrollMinSize makes scroll bars appear as soon as the client area is smaller than
        /// minWidth x minHeight; for example, the backup tab starts scrolling horizontally once it
        /// is narrower than 980 pixels.
        /// </summary>
        private static TabPage CreateScrollableTab(string text, int minWidth, int minHeight)
        {
            return new TabPage(text)
            {
                Padding = new Padding(12),
                AutoScroll = true,
                AutoScrollMinSize = new Size(minWidth, minHeight)
            };
        }

        /// <summary>
        /// Every argument is optional, so a plain launch passes none of them and gets no signal
        /// polling. The order of the steps below matters: the configuration must exist before the
        /// destination migration, profile saving and UI building read it, and LoadConfigToUi can
        /// only run after InitializeUi has created the controls it fills.
        /// </summary>
        public MainForm(bool autoStartScheduled = false, EventWaitHandle scheduledSignal = null, EventWaitHandle activateSignal = null, string scheduledOwnerProfileName = null, string scheduledProfileName = null)
        {
            // These are stored first because the timer and UI setup further down read them.
            _autoStartScheduled = autoStartScheduled;
            _scheduledSignal = scheduledSignal;
            _activateSignal = activateSignal;
            _startupScheduledOwnerProfile = scheduledOwnerProfileName;
            _startupScheduledProfile = scheduledProfileName;
            try
            {
                // If the named profile cannot be loaded, its message is kept in
                // _scheduledLoadError and AppConfig.Load supplies the configuration, so the window
                // still opens.
                _config = LoadScheduledConfiguration(scheduledProfileName);
            }
            catch (Exception ex)
            {
                _scheduledLoadError = ex.Message;
                _config = AppConfig.Load();
            }
            // This runs against the destination of whichever configuration was chosen above,
            // before any control shows it.
            BackupNaming.MigrateLegacyMarkersInDestination(_config.Destination);

            // The profile name is fixed before ApplyAllProfiles runs, so the active profile exists
            // on disk when schedules are applied.
            EnsureActiveProfileSaved();
            // A failure while applying schedules is ignored so that construction can continue.
            try { ScheduleService.ApplyAllProfiles(); } catch { }
            InitializeUi();
            // A theme failure is written as a startup diagnostic and does not stop construction.
            try { UiTheme.Apply(this); } catch (Exception ex) { Program.WriteStartupDiagnostic("Applicazione tema grafico", ex); }
            InitializeScheduleTrayIcon();
            LoadConfigToUi();
            UpdateScheduleTrayIcon();
            InitializeInstanceSignalTimer();
            // The update check waits for Shown, so it starts only once the window is visible, and
            // the async handler keeps the UI thread free while it awaits.
            Shown += async (s, e) => await CheckForUpdatesAsync();
        }

        private void EnsureActiveProfileSaved()
        {
            try
            {
                // A blank or whitespace name becomes "Predefinita"; any other name is trimmed, so
                // "  Ufficio " becomes "Ufficio". Both name fields get the same value so that they
                // refer to one saved profile.
                string target = string.IsNullOrWhiteSpace(_config.ProfileName) ? "Predefinita" : _config.ProfileName.Trim();
                _config.ProfileName = target;
                _config.ScheduleProfileName = target;
                // The profile is saved only when none exists under that name, so a profile already
                // on disk is not overwritten. Any exception in this method is swallowed.
                if (!AppConfig.ProfileExists(target))
                {
                    _config.SaveNamed(target);
                }
            }
            catch { }
        }

        private void InitializeInstanceSignalTimer()
        {
            // With neither handle there is nothing to poll, so no timer is created and
            // _instanceSignalTimer stays null.
            if (_scheduledSignal == null && _activateSignal == null) return;
            _instanceSignalTimer = new Timer();
            // A Windows Forms timer ticks on the UI thread, so both tick handlers can touch
            // controls directly.
            _instanceSignalTimer.Interval = 400;
            _instanceSignalTimer.Tick += InstanceSignalTimer_Tick;
            _instanceSignalTimer.Tick += async (s, e) =>
            {
                try
                {
                    // WaitOne(0) tests the handle without blocking. Reset clears it after the
                    // window is shown so that the next tick does not show it again.
                    if (_activateSignal != null && _activateSignal.WaitOne(0))
                    {
                        ShowMainWindowFromTray();
                        _activateSignal.Reset();
                    }

                    // A scheduled run happens only in auto-start mode. The handle is reset before
                    // the long await because ticks keep firing every 400 ms during the backup, and
                    // a still-set handle would start a second run.
                    if (_scheduledSignal != null && _autoStartScheduled && _scheduledSignal.WaitOne(0))
                    {
                        if (IsDisposed) return;
                        _scheduledSignal.Reset();
                        // SetRunning(false) is called first and startButton is disabled right
                        // after it, so the button cannot be pressed while StartBackupAsync runs.
                        SetRunning(false);
                        startButton.Enabled = false;
                        // The flag is copied before the await, so the reload below depends on its
                        // value when the run began.
                        bool wasStartupAutoProfile = _autoStartScheduled;
                        await StartBackupAsync(true);
                        // If a restart was requested during the backup, the form closes at once
                        // and skips the reload.
                        if (Program.PendingRestart) { Close(); return; }
                        if (wasStartupAutoProfile)
                        {
                            // After the run, the UI is refilled from the configuration and the
                            // schedules are applied again.
                            LoadConfigToUi();
                            ScheduleService.ApplyAllProfiles();
                        }
                    }
                }
                catch { }
            };
            _instanceSignalTimer.Start();
        }

        // ---- Interfaccia utente ----
        private void InitializeUi()
        {
            Text = "ZalnoNia - Backup v" + VersionInfo.ProductVersion;
            Icon = LoadIcon();
            StartPosition = FormStartPosition.CenterScreen;
            // The window cannot shrink below 820x620. Tab pages smaller than their own minimum
            // sizes scroll instead.
            MinimumSize = new Size(820, 620);
            Size = new Size(1080, 820);
            MaximizeBox = true;
            FormBorderStyle = FormBorderStyle.Sizable;
            Font = new Font("Segoe UI", 9F);
            AutoScaleMode = AutoScaleMode.Dpi;

            // Three rows: a fixed 145 px header, the tabs filling whatever is left, and a fixed 70
            // px bottom bar. At the default height of 820 the tabs therefore get the client height
            // minus 215.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 145));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
            Controls.Add(root);

            root.Controls.Add(CreateHeader(), 0, 0);

            TabControl tabs = new TabControl { Dock = DockStyle.Fill };
            // The pages are built in one order and added in another. The order of TabPages.Add
            // calls below decides the tab order, so Cloud appears second.
            TabPage backupTab = CreateScrollableTab(Localization.L("Backup"), 980, 620);
            backupTab.Controls.Add(CreateBackupPanel());
            TabPage prefsTab = CreateScrollableTab(Localization.L("Preferenze"), 900, 560);
            prefsTab.Controls.Add(CreatePreferencesPanel());
            TabPage performanceTab = CreateScrollableTab(Localization.L("Prestazioni"), 980, 650);
            performanceTab.Controls.Add(CreatePerformancePanel());
            TabPage encryptionTab = CreateScrollableTab(Localization.L("Crittografia"), 900, 560);
            encryptionTab.Controls.Add(CreateEncryptionPanel());
            TabPage cloudTab = CreateScrollableTab(Localization.L("Cloud"), 980, 720);
            cloudTab.Controls.Add(CreateCloudPanel());
            TabPage mailTab = CreateScrollableTab(Localization.L("Mail"), 980, 650);
            mailTab.Controls.Add(CreateMailPanel());
            TabPage scheduleTab = CreateScrollableTab(Localization.L("Pianificazione"), 980, 620);
            scheduleTab.Controls.Add(CreateSchedulePanel());
            TabPage retentionTab = CreateScrollableTab(Localization.L("Conservazione"), 980, 560);
            retentionTab.Controls.Add(CreateRetentionPanel());
            TabPage activationTab = CreateScrollableTab(Localization.L("Attivazione"), 900, 560);
            activationTab.Controls.Add(CreateActivationPanel());
            TabPage helpTab = CreateScrollableTab(Localization.L("Aiuto"), 900, 620);
            helpTab.Controls.Add(CreateHelpPanel());

            tabs.TabPages.Add(backupTab);
            tabs.TabPages.Add(cloudTab);
            tabs.TabPages.Add(prefsTab);
            tabs.TabPages.Add(performanceTab);
            tabs.TabPages.Add(encryptionTab);
            tabs.TabPages.Add(scheduleTab);
            tabs.TabPages.Add(retentionTab);
            tabs.TabPages.Add(mailTab);
            tabs.TabPages.Add(activationTab);
            tabs.TabPages.Add(helpTab);
            root.Controls.Add(tabs, 0, 1);

            root.Controls.Add(CreateBottomBar(), 0, 2);
        }

        private Control CreateHelpPanel()
        {
            // The panel has a fixed height and is docked to the top, and its children use absolute
            // coordinates. Its 620 px height matches the help tab's scroll minimum.
            Panel panel = new Panel { Dock = DockStyle.Top, Height = 620, Padding = new Padding(18) };

            Label title = new Label
            {
                Text = Localization.L("Manuale WelleVik"),
                Font = new Font("Segoe UI", 16F, FontStyle.Bold),
                ForeColor = Blue,
                AutoSize = true,
                Location = new Point(18, 18)
            };

            Label info = new Label
            {
                Text = Localization.L("Il manuale PDF contiene la descrizione completa delle funzioni, procedure operative, ripristino, cloud, conservazione, pianificazione, crittografia e note sulle versioni recenti. L'indice del PDF è cliccabile."),
                AutoSize = false,
                Size = new Size(820, 72),
                Location = new Point(18, 65),
                ForeColor = Color.DimGray
            };

            // Dock is set to None so that the Location and Size assigned next position the button.
            Button manualButton = MakeLayoutButton(Localization.L("APRI MANUALE PDF"));
            manualButton.Dock = DockStyle.None;
            manualButton.Location = new Point(18, 145);
            manualButton.Size = new Size(220, 38);
            manualButton.Click += (s, e) => OpenManual();

            Button logButton = MakeLayoutButton(Localization.L("APRI CARTELLA LOG"));
            logButton.Dock = DockStyle.None;
            logButton.Location = new Point(250, 145);
            logButton.Size = new Size(220, 38);
            logButton.Click += (s, e) => OpenLogFolder();

            // Selezione della lingua
            Label langLabel = new Label
            {
                Text = Localization.L("Lingua:"),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(495, 153)
            };
            ComboBox languageCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(552, 148),
                Width = 150
            };
            // Each language becomes a ComboOption that pairs its code, used as the value, with its
            // native name, used as the visible text.
            foreach (AppLanguage lang in Localization.All())
            {
                languageCombo.Items.Add(new ComboOption(
                    Localization.ToCode(lang), Localization.NativeName(lang)));
            }
            // The current language is selected before the change handler is attached, so this
            // initial selection does not trigger that handler.
            languageCombo.SelectedItem = ComboOption.Find(
                languageCombo, Localization.ToCode(Localization.Current));
            // An empty value or the language already in use is ignored. Otherwise SetLanguage
            // stores the new language immediately, whichever answer the user then gives. Answering
            // No keeps the window open; the message text says a restart is needed to apply the
            // language.
            languageCombo.SelectedIndexChanged += (s, e) =>
            {
                string picked = ComboOption.ValueOf(languageCombo);
                if (string.IsNullOrEmpty(picked)) return;
                AppLanguage chosen = Localization.FromCode(picked);
                if (chosen == Localization.Current) return;
                Localization.SetLanguage(chosen);
                DialogResult answer = MessageBox.Show(this,
                    Localization.L("La lingua è stata cambiata. Vuoi riavviare subito il programma per applicarla?"),
                    Localization.L("Lingua"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (answer == DialogResult.Yes)
                {
                    // PendingRestart is set before Close so that code running during or after
                    // closing can tell this close is a restart.
                    Program.PendingRestart = true;
                    Close();
                }
            };

            Label contacts = new Label
            {
                Text = Localization.L("Riferimenti ZalnoNia"),
                Font = new Font("Segoe UI", 13F, FontStyle.Bold),
                ForeColor = Blue,
                AutoSize = true,
                Location = new Point(18, 225)
            };

            Label owner = new Label
            {
                Text = "STUDIO ESEMPIO SRL",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(18, 265)
            };

            // OpenExternal is passed web, mailto and tel URIs, and the shell opens each one with
            // its registered handler.
            LinkLabel site = CreateHeaderLink("www.backup-vendor.example", 18, 300, (s, e) => OpenExternal("https://www.backup-vendor.example"));
            LinkLabel mail = CreateHeaderLink("info@backup-vendor.example", 18, 330, (s, e) => OpenExternal("mailto:info@backup-vendor.example"));
            LinkLabel phone = CreateHeaderLink("0000 000000", 18, 360, (s, e) => OpenExternal("tel:0000000000"));

            Label social = new Label
            {
                Text = Localization.L("Seguici e contattaci"),
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                ForeColor = Blue,
                AutoSize = true,
                Location = new Point(18, 405)
            };

            // The tiles are 116 px wide and placed at x 18, 150 and 282, which is a 132 px step
            // and leaves a 16 px gap between them.
            Control facebook = CreateSocialButton("social_facebook.png", "Facebook", 18, 445, "https://www.facebook.com/search/top?q=Backup%20Vendor");
            Control linkedin = CreateSocialButton("social_linkedin.png", "LinkedIn", 150, 445, "https://it.linkedin.com/in/backup-vendor");
            Control whatsapp = CreateSocialButton("social_whatsapp.png", "WhatsApp", 282, 445, "https://wa.me/390000000000");

            panel.Controls.Add(title);
            panel.Controls.Add(info);
            panel.Controls.Add(manualButton);
            panel.Controls.Add(logButton);
            panel.Controls.Add(contacts);
            panel.Controls.Add(owner);
            panel.Controls.Add(site);
            panel.Controls.Add(mail);
            panel.Controls.Add(phone);
            panel.Controls.Add(social);
            panel.Controls.Add(facebook);
            panel.Controls.Add(linkedin);
            panel.Controls.Add(whatsapp);

            // The language controls are added last. Since every child has an absolute position,
            // the order they are added does not change where they appear.
            panel.Controls.Add(langLabel);
            panel.Controls.Add(languageCombo);
            return panel;
        }

        /// <summary>
        /// Each tile is a 116x102 container. The 64x64 icon sits at x 26, which centres it because
        /// 26 + 64 + 26 = 116, and the caption sits below it at y 70. If the image is missing or
        /// cannot be loaded, the picture box stays empty but the tile still responds to clicks.
        /// </summary>
        private Control CreateSocialButton(string assetName, string caption, int x, int y, string url)
        {
            Panel container = new Panel { Location = new Point(x, y), Size = new Size(116, 102), Cursor = Cursors.Hand };
            string imagePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", assetName);
            PictureBox pb = new PictureBox
            {
                Location = new Point(26, 0),
                Size = new Size(64, 64),
                SizeMode = PictureBoxSizeMode.Zoom,
                Cursor = Cursors.Hand
            };
            if (File.Exists(imagePath))
            {
                try { pb.Image = Image.FromFile(imagePath); } catch { }
            }
            LinkLabel link = new LinkLabel
            {
                Text = caption,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(0, 70),
                Size = new Size(116, 24),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                LinkColor = Blue,
                Cursor = Cursors.Hand
            };
            // The same handler is attached to the container, the picture and the caption, so a
            // click anywhere on the tile opens the URL.
            EventHandler click = (s, e) => OpenExternal(url);
            container.Click += click; pb.Click += click; link.Click += click;
            container.Controls.Add(pb);
            container.Controls.Add(link);
            return container;
        }

        private void OpenManual()
        {
            // The manual is looked for in a Docs folder under the application base directory. If
            // the file is missing, a warning is shown and no process is started.
            string docsFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Docs");
            string manualPath = Path.Combine(docsFolder, "Manuale_WelleVik.pdf");
            if (!File.Exists(manualPath))
            {
                MessageBox.Show(Localization.L("Manuale PDF non trovato. Reinstallare WelleVik oppure verificare la cartella Docs."), Localization.L("Aiuto"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                // UseShellExecute passes the path to the shell, which opens it with the
                // application associated with PDF files instead of trying to run the file itself.
                Process.Start(new ProcessStartInfo(manualPath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(Localization.L("Impossibile aprire il manuale PDF.\r\n") + ex.Message, Localization.L("Aiuto"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private Control CreateHeader()
        {
            Panel panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            // The logo is added only when its file exists. The title text starts at x 455 either
            // way, which leaves room for the 420 px logo placed at x 15.
            string logoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "logo_zalnonia.png");
            if (File.Exists(logoPath))
            {
                PictureBox logo = new PictureBox { Image = Image.FromFile(logoPath), SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(15, 8), Size = new Size(420, 100) };
                panel.Controls.Add(logo);
            }

            Label title = new Label { Text = Localization.L("GESTIONE AVANZATA SALVATAGGI"), AutoSize = true, Font = new Font("Segoe UI", 19F), ForeColor = Blue, Location = new Point(455, 10) };
            // Both header labels are assigned before the methods that fill them are called.
            // UpdateTrialHeader checks for null, so it also works when called before the labels
            // exist.
            trialLabel = new Label { AutoSize = true, ForeColor = Orange, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Location = new Point(459, 51) };
            UpdateTrialHeader();
            activeConfigLabel = new Label { AutoSize = true, ForeColor = Blue, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Location = new Point(459, 74) };
            UpdateActiveConfigurationLabel();
            LinkLabel site = CreateHeaderLink("www.backup-vendor.example", 459, 104, (s, e) => OpenExternal("https://www.backup-vendor.example"));
            LinkLabel mail = CreateHeaderLink("info@backup-vendor.example", 596, 104, (s, e) => OpenExternal("mailto:info@backup-vendor.example"));
            LinkLabel phone = CreateHeaderLink("0000 000000", 735, 104, (s, e) => OpenExternal("tel:0000000000"));

            // Area aggiornamenti allineata sulla stessa riga dell'email e del telefono
            updateStatusLabel = new Label
            {
                AutoSize = false,
                Text = Localization.L("Aggiornamenti: controllo..."),
                ForeColor = Color.DimGray,
                Font = UpdateLabelFont,
                Location = new Point(905, 104),
                Size = new Size(150, 30),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                TextAlign = ContentAlignment.MiddleCenter
            };
            // A click does something only while updateLinkActive is true. With no download URL,
            // the click opens the site's home page instead.
            updateStatusLabel.Click += (s, e) =>
            {
                if (updateLinkActive) OpenExternal(string.IsNullOrWhiteSpace(updateDownloadUrl) ? "https://www.backup-vendor.example/" : updateDownloadUrl);
            };
            // The button shares the right end of the link row with the status label and starts
            // hidden. Both controls are anchored to the right, so they keep their distance from
            // the right edge when the window is resized.
            updateDownloadButton = new RoundedButton
            {
                Text = Localization.L("SCARICA AGGIORNAMENTO"),
                Location = new Point(855, 104),
                Size = new Size(200, 28),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                BackColor = Orange,
                ForeColor = Color.Black,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                Visible = false
            };
            updateDownloadButton.Click += (s, e) =>
            {
                OpenExternal(string.IsNullOrWhiteSpace(updateDownloadUrl) ? "https://www.backup-vendor.example/" : updateDownloadUrl);
            };
            panel.Controls.Add(title); panel.Controls.Add(trialLabel); panel.Controls.Add(activeConfigLabel); panel.Controls.Add(site); panel.Controls.Add(mail); panel.Controls.Add(phone); panel.Controls.Add(updateStatusLabel); panel.Controls.Add(updateDownloadButton);
            return panel;
        }

        /// <summary>
        /// The caller's handler is wrapped in LinkClicked, so callers can pass a plain
        /// EventHandler; the link event arguments are passed through as EventArgs.
        /// </summary>
        private LinkLabel CreateHeaderLink(string text, int x, int y, EventHandler handler)
        {
            LinkLabel link = new LinkLabel { Text = text, AutoSize = true, Location = new Point(x, y), LinkColor = Blue, ActiveLinkColor = Orange };
            link.LinkClicked += (s, e) => handler(s, e);
            return link;
        }

        /// <summary>
        /// A failure is reported to the user as a warning that includes the exception message, and
        /// it is not rethrown.
        /// </summary>
        private void OpenExternal(string target)
        {
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(Localization.L("Impossibile aprire il collegamento.\r\n") + ex.Message, "WelleVik", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// The timer is created only once and reused after that. It stops itself when the form is
        /// disposed, when the label is missing, or when the link is no longer active. Each call
        /// sets the phase back to off, so the first tick shows red.
        /// </summary>
        private void StartUpdateBlink()
        {
            if (updateBlinkTimer == null)
            {
                updateBlinkTimer = new Timer { Interval = 600 };
                updateBlinkTimer.Tick += (s, e) =>
                {
                    if (IsDisposed || updateStatusLabel == null || !updateLinkActive)
                    {
                        updateBlinkTimer.Stop();
                        return;
                    }
                    updateBlinkOn = !updateBlinkOn;
                    // The label alternates between red and orange, and the button, while visible,
                    // alternates between orange and a lighter orange, changing every 600 ms.
                    updateStatusLabel.ForeColor = updateBlinkOn ? Color.FromArgb(200, 0, 0) : Orange;
                    if (updateDownloadButton != null && updateDownloadButton.Visible)
                    {
                        updateDownloadButton.BackColor = updateBlinkOn ? Orange : Color.FromArgb(255, 186, 92);
                        updateDownloadButton.ForeColor = Color.Black;
                    }
                };
            }
            updateBlinkOn = false;
            updateBlinkTimer.Start();
        }

        /// <summary>
        /// The timer is disposed and set to null, so the next StartUpdateBlink creates a new timer
        /// and attaches its handler again.
        /// </summary>
        private void StopUpdateBlink()
        {
            if (updateBlinkTimer == null) return;
            updateBlinkTimer.Stop();
            updateBlinkTimer.Dispose();
            updateBlinkTimer = null;
        }

        private void SetUpdateLinkActive(bool active)
        {
            // The flag is stored before the null check so that the click handler and the blink
            // timer see it even when the label does not exist yet.
            updateLinkActive = active;
            if (updateStatusLabel == null) return;
            updateStatusLabel.Font = active ? UpdateLabelLinkFont : UpdateLabelFont;
            updateStatusLabel.Cursor = active ? Cursors.Hand : Cursors.Default;
        }

        // ---- Finestra di registro attività ----
        private void ShowActivityRegister()
        {
            // The register window is modal to this form, and the using block disposes it once it
            // closes.
            using (ActivityRegisterForm form = new ActivityRegisterForm())
            {
                form.ShowDialog(this);
            }
        }

        private void UpdateTrialHeader()
        {
            // The status is computed from the configuration on every call. Activation is checked
            // first, then expiry, and only otherwise are the remaining trial days shown, with the
            // expiry formatted as dd/MM/yyyy HH:mm.
            LicenseStatus status = LicenseService.GetStatus(_config);
            if (trialLabel != null)
            {
                trialLabel.Text = status.DisplayText;
            }
            if (activationStatus != null)
            {
                activationStatus.Text = status.IsActivated
                    ? Localization.L("LICENZA ATTIVA SU QUESTO COMPUTER")
                    : status.IsTrialExpired
                        ? Localization.L("VERSIONE DI PROVA SCADUTA - È NECESSARIA L'ATTIVAZIONE")
                        : Localization.L("VERSIONE DI PROVA - Giorni rimanenti: ") + status.TrialDaysRemaining + Localization.L(" - Scadenza: ") + status.TrialExpiresLocal.ToString("dd/MM/yyyy HH:mm");
                activationStatus.ForeColor = status.IsActivated ? Color.Green : Orange;
            }
        }

        private Control CreateBackupPanel()
        {
            // The three fixed rows add up to 280 + 220 + 100 = 600 px, plus 8 px of bottom
            // padding, which makes 608 and fits within the 610 px height.
            TableLayoutPanel container = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 610,
                MinimumSize = new Size(940, 610),
                RowCount = 3,
                ColumnCount = 1,
                AutoScroll = false,
                Margin = new Padding(0),
                Padding = new Padding(0, 0, 8, 8)
            };
            container.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            container.RowStyles.Add(new RowStyle(SizeType.Absolute, 280));
            container.RowStyles.Add(new RowStyle(SizeType.Absolute, 220));
            container.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));

            container.Controls.Add(CreateSourcesGroup(), 0, 0);
            container.Controls.Add(CreateDestinationGroup(), 0, 1);
            container.Controls.Add(CreateStatusGroup(), 0, 2);
            return container;
        }
    }
}
