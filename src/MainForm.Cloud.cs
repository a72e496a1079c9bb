/*
 * Builds the Cloud tab and connects, verifies and removes the rclone remotes behind four provider
 * rows. Each row stores its status label, connect button and disconnect button in three
 * dictionaries keyed by the row's remote name, and SetRemoteState, SetCloudBusy and
 * RestoreCloudButtonStates reach the controls only through those maps. ConnectCloudAsync and
 * DisconnectCloudAsync change the rclone configuration through CloudSupport and record success in
 * _config.VerifiedCloudRemotes. Each then calls RefreshCloudStatusAsync, which matches every row
 * against the remotes rclone lists. While a new account is being configured, the
 * activeCloudConnection fields mark its remote so that row's disconnect button becomes a cancel
 * button. LoadCloudConfiguration does nothing until CreateCloudPanel has created the path box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WelleVik
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Read-only box showing the rclone executable in use. CurrentRclonePath prefers this text
        /// over the configured path whenever the file it names exists.
        /// </summary>
        private TextBox cloudRclonePath;
        private Label cloudGlobalStatus;
        /// <summary>
        /// Status label for each provider row, keyed by the exact remote string passed to
        /// CreateCloudProviderRow. Its key set drives every per-row loop in this file.
        /// </summary>
        private readonly Dictionary<string, Label> cloudStatusLabels = new Dictionary<string, Label>();
        /// <summary>
        /// Connect buttons under the same keys as cloudStatusLabels. SetCloudBusy disables all of
        /// them while any cloud operation runs.
        /// </summary>
        private readonly Dictionary<string, Button> cloudConnectButtons = new Dictionary<string, Button>();
        /// <summary>
        /// Disconnect buttons under the same keys. Their text switches between disconnect and
        /// cancel depending on activeCloudConnectionRemote.
        /// </summary>
        private readonly Dictionary<string, Button> cloudDisconnectButtons = new Dictionary<string, Button>();
        /// <summary>
        /// Remote currently being created by the new-account branch of ConnectCloudAsync. It is
        /// null at all other times, and both its finally blocks clear it.
        /// </summary>
        private string activeCloudConnectionRemote;
        /// <summary>
        /// Provider of the remote being created. DisconnectCloudAsync uses it to decide whether
        /// Synology credentials must also be deleted on cancel.
        /// </summary>
        private string activeCloudConnectionProvider;
        private bool activeCloudConnectionWasConfigured;
        /// <summary>
        /// Set by DisconnectCloudAsync when the user cancels a connection in progress. It is
        /// volatile so a read on another thread sees the latest write.
        /// </summary>
        private volatile bool activeCloudConnectionCancelRequested;
        private readonly Color Blue = Color.FromArgb(32, 96, 220);
        private readonly Color Orange = Color.FromArgb(255, 153, 0);
        /// <summary>
        /// Persistent settings: rclone path, Synology connection fields and the verified-remote
        /// list. Every change made in this file is followed by Save.
        /// </summary>
        private AppConfig _config;
        private CancellationTokenSource _cts;
        private Task _backupTask;
        private string _currentLogPath;
        private BackupActivityForm _activityForm;
        private readonly object _logSync = new object();
        private StreamWriter _diagnosticLogWriter;
        private StreamWriter _summaryLogWriter;
        private int _pendingLogFlushLines;
        private DateTime _lastLogFlushUtc;
        private DataGridView sourcesGrid;
        private TextBox sourcePath;
        private TextBox destination;
        private TextBox destinationUser;
        private TextBox destinationPassword;
        private CheckBox mirror;
        private CheckBox vss;
        private CheckBox compressed;
        private CheckBox proprietaryArchive;
        private RadioButton simpleLog;
        private RadioButton fullLog;
        private CheckBox disconnectNetworkOnExit;
        private CheckBox encryptionEnabled;
        private TextBox encryptionPassword;
        private TextBox encryptionConfirm;
        private RadioButton encryptIndividual;
        private RadioButton encryptArchive;
        private Button startButton;
        private Button stopButton;
        private ProgressBar progress;
        private Label status;
        private Label currentItem;
        private Label trialLabel;
        private Label activeConfigLabel;
        private Label updateStatusLabel;
        private Button updateDownloadButton;
        private string updateDownloadUrl;
        private bool updateLinkActive;
        private CheckBox mailEnabled;
        private RadioButton mailAlways;
        private RadioButton mailErrors;
        private RadioButton mailFailure;
        private RadioButton mailSummary;
        private RadioButton mailFull;
        private RadioButton mailInBody;
        private RadioButton mailAttachment;
        private TextBox mailSubject;
        private TextBox mailRecipient1;
        private TextBox mailRecipient2;
        private TextBox mailRecipient3;
        private TextBox mailSenderName;
        private TextBox mailSenderAddress;
        private TextBox mailSmtpServer;
        private NumericUpDown mailSmtpPort;
        private CheckBox mailUseSsl;
        private TextBox mailUsername;
        private TextBox mailPassword;
        private CheckBox mailUseGmailOAuth;
        private Button mailConnectGmail;
        private Button mailDisconnectGmail;
        private Label mailGmailStatus;
        private string _currentDiagnosticLogPath;
        private DateTime _backupStartedAt;
        private int _backupErrorCount;
        private readonly bool _autoStartScheduled;
        private readonly EventWaitHandle _scheduledSignal;
        private readonly EventWaitHandle _activateSignal;
        private readonly string _startupScheduledOwnerProfile;
        private readonly string _startupScheduledProfile;
        private string _scheduledLoadError;
        private System.Windows.Forms.Timer _instanceSignalTimer;
        private CheckBox scheduleEnabled;
        private ComboBox scheduleFrequency;
        private ComboBox scheduleProfile;
        private TextBox scheduleTimes;
        private CheckedListBox scheduleDays;
        private DateTimePicker scheduleOnceDate;
        private DateTimePicker scheduleOnceTime;
        private CheckBox retentionEnabled;
        private RadioButton retentionDays;
        private RadioButton retentionCount;
        private RadioButton retentionFreeSpace;
        private NumericUpDown retentionValue;
        private Label retentionUnit;
        private TextBox activationMachineCode;
        private TextBox activationCode;
        private Label activationStatus;
        private NotifyIcon scheduleTrayIcon;
        private ContextMenuStrip scheduleTrayMenu;
        private ToolStripMenuItem activityTrayItem;
        private System.Windows.Forms.Timer backupBlinkTimer;
        private System.Windows.Forms.Timer updateBlinkTimer;
        private bool updateBlinkOn;
        private bool backupBlinkOn;
        private Icon _trayIconNormal;
        private Icon _trayIconBlink;
        private bool backupUiRunning;
        private RadioButton perfSafe;
        private RadioButton perfBalanced;
        private RadioButton perfFast;
        private RadioButton perfCustom;
        private NumericUpDown perfDiskCopies;
        private NumericUpDown perfCloudTransfers;
        private NumericUpDown perfCloudChecks;
        private CheckBox perfSkipUnchanged;
        private CheckBox perfCatalog;
        private ComboBox perfVerification;
        private ComboBox perfCompression;
        private Label perfSummary;

        /// <summary>
        /// Native user32 call that releases an icon handle. It returns false when the handle cannot
        /// be destroyed.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "DestroyIcon")]
        private static extern bool DestroyIcon(IntPtr handle);

        /// <summary>
        /// Lays out the tab as a single column of nine fixed-height rows, in order: title, notice,
        /// four provider rows, rclone tools, hint and global status. AutoScroll lets the rows
        /// scroll when the window is shorter than their total height.
        /// </summary>
        private Control CreateCloudPanel()
        {
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                ColumnCount = 1,
                RowCount = 9,
                Padding = new Padding(8)
            };
            // Heights are in pixels and match the row order below. Adding or removing a row means
            // updating RowCount and this list together.
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 95F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 86F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 86F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 86F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 86F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));

            var title = new Label { Text = Localization.L("Collega account cloud"), Dock = DockStyle.Fill, Font = new Font("Segoe UI", 15F, FontStyle.Bold), ForeColor = Blue, TextAlign = ContentAlignment.MiddleLeft };
            panel.Controls.Add(title, 0, 0);
            panel.Controls.Add(CreateCloudNotice(), 0, 1);
            // The third argument is the rclone remote name and the dictionary key. Renaming it
            // stops any entries already stored under the old name in VerifiedCloudRemotes from
            // matching.
            panel.Controls.Add(CreateCloudProviderRow("Google Drive", "cloud_google_drive.png", "talrovel_google"), 0, 2);
            panel.Controls.Add(CreateCloudProviderRow("Dropbox", "cloud_dropbox.png", "talrovel_dropbox"), 0, 3);
            panel.Controls.Add(CreateCloudProviderRow("OneDrive", "cloud_onedrive.png", "talrovel_onedrive"), 0, 4);
            panel.Controls.Add(CreateCloudProviderRow("Synology Drive", "cloud_synology_drive.png", "talrovel_synology"), 0, 5);
            panel.Controls.Add(CreateRcloneControls(), 0, 6);

            var hint = new Label
            {
                Text = Localization.L("Per scegliere un cloud come sorgente o destinazione usa i pulsanti AGGIUNGI CLOUD e SELEZIONA CLOUD nella scheda Backup."),
                Dock = DockStyle.Fill,
                ForeColor = Color.DimGray,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(4, 8, 4, 4)
            };
            panel.Controls.Add(hint, 0, 7);

            // Written by SetCloudBusy and RefreshCloudStatusAsync, which test it for null before
            // each write.
            cloudGlobalStatus = new Label
            {
                Dock = DockStyle.Fill,
                Text = Localization.L("Verifica dello stato cloud in corso..."),
                ForeColor = Color.DarkGreen,
                TextAlign = ContentAlignment.MiddleLeft
            };
            panel.Controls.Add(cloudGlobalStatus, 0, 8);
            return panel;
        }

        /// <summary>
        /// Pale notice box whose children are placed at fixed coordinates: the bold heading at y 10
        /// and the wrapped body at y 38. The 850-pixel body is anchored left and right so it widens
        /// with the panel.
        /// </summary>
        private Control CreateCloudNotice()
        {
            var panel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(255, 248, 220),
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(16, 10, 16, 10)
            };
            var title = new Label
            {
                Text = Localization.L("CLOUD: GOOGLE DRIVE, DROPBOX, ONEDRIVE E SYNOLOGY DRIVE"),
                AutoSize = true,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = Color.DarkOrange,
                Location = new Point(16, 10)
            };
            var text = new Label
            {
                Text = Localization.L("Google Drive, Dropbox e OneDrive usano rclone OAuth. Synology Drive usa WebDAV in rete locale oppure HTTPS via DDNS/dominio per accesso remoto."),
                AutoSize = false,
                Location = new Point(16, 38),
                Size = new Size(850, 38),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            panel.Controls.Add(title);
            panel.Controls.Add(text);
            return panel;
        }

        /// <summary>
        /// Builds one provider row and registers its three controls under remote, replacing any
        /// earlier entry with the same key. Columns are a 70-pixel logo spanning both rows, a
        /// stretching title and status column, the 190-pixel connect button, the 145-pixel
        /// disconnect button and a 10-pixel gap.
        /// </summary>
        private Control CreateCloudProviderRow(string provider, string imageName, string remote)
        {
            var panel = new Panel { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(8) };
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 2 };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 10F));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 52F));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 48F));

            string imagePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", imageName);
            var picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(6) };
            // A missing or unreadable logo leaves the picture box empty instead of stopping
            // construction of the tab.
            if (File.Exists(imagePath))
            {
                try { picture.Image = Image.FromFile(imagePath); } catch { }
            }
            table.Controls.Add(picture, 0, 0);
            table.SetRowSpan(picture, 2);

            var title = new Label { Text = provider, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 11F, FontStyle.Bold), TextAlign = ContentAlignment.BottomLeft };
            table.Controls.Add(title, 1, 0);

            var status = new Label { Text = Localization.L("● Account non collegato"), Dock = DockStyle.Fill, ForeColor = Color.Firebrick, TextAlign = ContentAlignment.TopLeft };
            cloudStatusLabels[remote] = status;
            table.Controls.Add(status, 1, 1);

            var connect = CloudActionButton(Localization.L("COLLEGA ACCOUNT"));
            // The returned Task is not awaited. ConnectCloudAsync catches its own exceptions and
            // shows them in a message box.
            connect.Click += (s, e) => ConnectCloudAsync(provider, remote);
            cloudConnectButtons[remote] = connect;
            table.Controls.Add(connect, 2, 0);
            table.SetRowSpan(connect, 2);

            var disconnect = CloudActionButton(Localization.L("SCOLLEGA"));
            // Disabled until a status refresh finds this remote configured.
            disconnect.Enabled = false;
            disconnect.Click += (s, e) => DisconnectCloudAsync(remote);
            cloudDisconnectButtons[remote] = disconnect;
            table.Controls.Add(disconnect, 3, 0);
            table.SetRowSpan(disconnect, 2);

            panel.Controls.Add(table);
            return panel;
        }

        /// <summary>
        /// Shared styling for the blue action buttons. Callers override Margin when they need a
        /// tighter fit.
        /// </summary>
        private Button CloudActionButton(string text)
        {
            return new RoundedButton
            {
                Text = text,
                Dock = DockStyle.Fill,
                Margin = new Padding(8, 13, 8, 13),
                BackColor = Blue,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };
        }

        /// <summary>
        /// Second-to-last tab row: install, select and refresh buttons beside the read-only path
        /// box, with a hint spanning all four columns underneath.
        /// </summary>
        private Control CreateRcloneControls()
        {
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2 };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));

            var install = CloudActionButton(Localization.L("INSTALLA / AGGIORNA RCLONE"));
            install.Margin = new Padding(0, 2, 8, 2);
            install.Click += async (s, e) => await InstallRcloneAsync();
            var select = CloudActionButton(Localization.L("SELEZIONA RCLONE.EXE"));
            select.Margin = new Padding(0, 2, 8, 2);
            select.Click += async (s, e) => await SelectRcloneAsync();
            var refresh = CloudActionButton(Localization.L("AGGIORNA STATO"));
            refresh.Margin = new Padding(0, 2, 8, 2);
            refresh.Click += async (s, e) => await RefreshCloudStatusAsync();
            // Read-only, so the path changes only through the install or select buttons or through
            // LoadCloudConfiguration.
            cloudRclonePath = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 5, 0, 4), ReadOnly = true };

            panel.Controls.Add(install, 0, 0);
            panel.Controls.Add(select, 1, 0);
            panel.Controls.Add(refresh, 2, 0);
            panel.Controls.Add(cloudRclonePath, 3, 0);
            var hint = new Label { Text = Localization.L("rclone viene salvato nella cartella dati del programma oppure può essere selezionato manualmente."), Dock = DockStyle.Fill, ForeColor = Color.DimGray };
            panel.Controls.Add(hint, 0, 1);
            panel.SetColumnSpan(hint, 4);
            return panel;
        }

        /// <summary>
        /// Shows the resolved rclone path and schedules the first status check for when the form is
        /// shown. Each call adds another Shown handler, so a second call would refresh twice.
        /// </summary>
        private void LoadCloudConfiguration()
        {
            if (cloudRclonePath == null) return;
            cloudRclonePath.Text = CloudSupport.ResolveRclonePath(_config);
            Shown += async (s, e) => await RefreshCloudStatusAsync();
        }

        /// <summary>
        /// Downloads rclone, then saves the returned path to the config and the path box before
        /// refreshing. If the download throws, the config keeps its previous path. The finally
        /// re-enables the buttons after the refresh has finished.
        /// </summary>
        private async Task InstallRcloneAsync()
        {
            try
            {
                SetCloudBusy(true, Localization.L("Download rclone ufficiale in corso..."));
                string path = await CloudSupport.InstallOrUpdateRcloneAsync();
                _config.RclonePath = path;
                _config.Save();
                cloudRclonePath.Text = path;
                MessageBox.Show(this, Localization.L("rclone installato correttamente."), Localization.L("Cloud"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                await RefreshCloudStatusAsync();
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Localization.L("Errore rclone"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { SetCloudBusy(false, null); }
        }

        /// <summary>
        /// Lets the user pick an rclone executable. A cancelled dialog returns before anything is
        /// marked busy.
        /// </summary>
        private async Task SelectRcloneAsync()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = Localization.L("rclone executable") + "|rclone.exe|" + Localization.L("Tutti i file") + "|*.*";
                dialog.FileName = "rclone.exe";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    SetCloudBusy(true, Localization.L("Verifica rclone selezionato..."));
                    // The chosen file must pass this check before it is saved. On failure the
                    // previous path stays in the config and the box.
                    await CloudSupport.CheckRcloneAsync(dialog.FileName);
                    _config.RclonePath = dialog.FileName;
                    _config.Save();
                    cloudRclonePath.Text = dialog.FileName;
                    await RefreshCloudStatusAsync();
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, Localization.L("Errore rclone"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
                finally { SetCloudBusy(false, null); }
            }
        }

        /// <summary>
        /// Connects a provider along one of three paths: a Synology WebDAV setup, re-verification
        /// of a remote that already exists, or a new OAuth remote tested with a probe file. The
        /// outer finally clears the connection markers, re-enables the buttons and refreshes, so
        /// every exit path ends with a status refresh, including a cancelled dialog.
        /// </summary>
        private async Task ConnectCloudAsync(string provider, string remote)
        {
            try
            {
                // Throws FileNotFoundException when no rclone is available. The catch below shows
                // it as an error message.
                string rclone = CurrentRclonePathRequired();
                if (CloudSupport.IsSynologyProvider(provider))
                {
                    using (var dialog = new SynologyWebDavForm(_config))
                    {
                        if (dialog.ShowDialog(this) != DialogResult.OK) return;
                        // The dialog's settings are saved before the remote is created, so they
                        // persist even if the WebDAV setup fails. The password is passed only to
                        // the configure call and is not stored in _config here.
                        _config.SynologyServerAddress = dialog.ServerAddress;
                        _config.SynologyUsername = dialog.UserName;
                        _config.SynologyConnectionMode = dialog.ConnectionMode;
                        _config.SynologyProtocol = dialog.Protocol;
                        _config.SynologyPort = dialog.Port;
                        _config.SynologyAcceptUntrustedCertificate = dialog.AcceptUntrustedCertificate;
                        _config.Save();
                        SetCloudBusy(true, Localization.L("Creazione connessione via WebDAV in corso..."));
                        await CloudSupport.ConfigureSynologyWebDavAsync(rclone, remote, dialog.ServerUrl, dialog.UserName, dialog.Password, dialog.AcceptUntrustedCertificate);
                        SetRemoteVerified(remote, true);
                        MessageBox.Show(this, string.Format(Localization.L("Connessione Synology Drive \"{0}\" creata correttamente."), remote), Localization.L("Collegamento riuscito"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        await RefreshCloudStatusAsync();
                        return;
                    }
                }

                // Three cases arise here. If the remote is not configured, the user logs in. If it
                // is configured and verified, the action is "VERIFICA COLLEGAMENTO". If it is
                // configured but not verified, the action stays "COLLEGA ACCOUNT", the detail text
                // describes a verification, and the confirm form receives true.
                bool alreadyConfigured = CloudSupport.IsRemoteConfigured(rclone, remote);
                bool verified = alreadyConfigured && IsRemoteVerified(remote);
                string action = alreadyConfigured && verified ? Localization.L("VERIFICA COLLEGAMENTO") : Localization.L("COLLEGA ACCOUNT");
                string detail = alreadyConfigured
                    ? Localization.L("Provvedo a verificare il collegamento con l'account cloud.")
                    : Localization.L("Apro la pagina del provider per fare il LOGIN e autorizzare l'accesso.");

                string account = null;
                // Compares localized strings, so the account email is requested in every case
                // except configured-and-verified.
                if (!string.Equals(action, Localization.L("VERIFICA COLLEGAMENTO"), StringComparison.Ordinal) && !CloudSupport.IsSynologyProvider(provider))
                {
                    account = AccountHistoryForms.AskNewAccountEmail(this, provider);
                    // Null means the user dismissed the email prompt. The method returns before
                    // rclone is touched.
                    if (account == null) return;
                    AccountHistoryStore.RememberEmail(provider, account);
                }
                using (var dialog = new CloudConnectionConfirmForm(provider, action, detail, alreadyConfigured && !verified))
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    if (!string.Equals(action, Localization.L("VERIFICA COLLEGAMENTO"), StringComparison.Ordinal) && !CloudSupport.IsSynologyProvider(provider)) AccountHistoryStore.RememberEmail(provider, account);
                    // Covers both configured cases. The check runs against the remote root; for
                    // remote "talrovel_dropbox" the path passed is "talrovel_dropbox:".
                    if (alreadyConfigured)
                    {
                        SetCloudBusy(true, Localization.L("Verifica collegamento cloud in corso..."));
                        await CloudSupport.VerifyCloudDriveAsync(rclone, remote, remote + ":");
                        SetRemoteVerified(remote, true);
                        MessageBox.Show(this, string.Format(Localization.L("Collegamento \"{0}\" verificato correttamente."), remote), Localization.L("Collegamento riuscito"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        await RefreshCloudStatusAsync();
                        return;
                    }

                    // New remote: a local probe file and a fixed remote file path are prepared.
                    // The remote path is deleted first, so no copy left by an earlier attempt
                    // remains before the configure call.
                    string probePath = CloudSupport.CreateTemporaryProbeFile();
                    string remotePath = remote + ":ZALNONIA_TEST_EQUILIBRIO.txt";
                    await CloudSupport.DeleteCloudPathAsync(rclone, remote, remotePath);
                    // These markers are set before SetCloudBusy because it reads
                    // activeCloudConnectionRemote to turn this row's disconnect button into a
                    // cancel button and to disable the others.
                    activeCloudConnectionRemote = remote;
                    activeCloudConnectionProvider = provider;
                    activeCloudConnectionWasConfigured = false;
                    activeCloudConnectionCancelRequested = false;
                    SetCloudBusy(true, Localization.L("Creazione connessione cloud e verifica finale in corso..."));
                    try
                    {
                        // Receives the remote root together with the local probe and the remote
                        // probe path.
                        await CloudSupport.ConfigureCloudRemoteAsync(rclone, remote, provider, remote + ":", probePath, remotePath);
                    }
                    finally
                    {
                        // This runs on success, failure or cancel: the markers are cleared, and
                        // both the remote test file and the local probe are removed.
                        activeCloudConnectionRemote = null;
                        activeCloudConnectionProvider = null;
                        activeCloudConnectionWasConfigured = false;
                        activeCloudConnectionCancelRequested = false;
                        await CloudSupport.DeleteCloudPathAsync(rclone, remote, remotePath);
                        CloudSupport.ForceDeleteFile(probePath);
                    }
                    // Reached only when the configure call did not throw, so a failed or cancelled
                    // attempt never marks the remote verified.
                    SetRemoteVerified(remote, true);
                    MessageBox.Show(this, string.Format(Localization.L("Account {0} collegato correttamente.\nTest completato: il file temporaneo è stato scritto e cancellato anche dal cloud."), provider), Localization.L("Collegamento riuscito"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    await RefreshCloudStatusAsync();
                }
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Localization.L("Errore cloud"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { activeCloudConnectionRemote = null; activeCloudConnectionProvider = null; activeCloudConnectionWasConfigured = false; activeCloudConnectionCancelRequested = false; SetCloudBusy(false, null); await RefreshCloudStatusAsync(); }
        }

        /// <summary>
        /// Works in two modes. If this remote is the connection in progress, the disconnect button
        /// acts as cancel. Otherwise it removes a configured remote after the user confirms.
        /// </summary>
        private async Task DisconnectCloudAsync(string remote)
        {
            string rclone = CurrentRclonePath();
            // Cancel branch: the flag is raised and the running rclone operation is cancelled. The
            // remote is then deleted, and any failure of that delete is ignored because the remote
            // may not exist yet.
            if (!string.IsNullOrWhiteSpace(activeCloudConnectionRemote) && string.Equals(activeCloudConnectionRemote, remote, StringComparison.OrdinalIgnoreCase))
            {
                activeCloudConnectionCancelRequested = true;
                CloudSupport.CancelCurrentRcloneOperation();
                SetCloudBusy(true, Localization.L("Annullamento del collegamento in corso..."));
                if (!string.IsNullOrWhiteSpace(rclone)) try { await CloudSupport.DeleteRemoteAsync(rclone, remote, false); } catch { }
                // The ?? "" keeps the provider check from receiving null.
                if (CloudSupport.IsSynologyProvider(activeCloudConnectionProvider ?? "")) SynologyCredentialStore.Delete(remote);
                SetRemoteVerified(remote, false);
                await RefreshCloudStatusAsync();
                SetCloudBusy(false, null);
                MessageBox.Show(this, string.Format(Localization.L("Collegamento \"{0}\" annullato e account non collegato."), remote), Localization.L("Cloud"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // No rclone, or nothing configured under this name: the verified flag is cleared
            // anyway so the config matches what rclone reports.
            if (string.IsNullOrWhiteSpace(rclone) || !CloudSupport.IsRemoteConfigured(rclone, remote))
            {
                SetRemoteVerified(remote, false);
                if (CloudSupport.IsSynologyProvider(remote)) SynologyCredentialStore.Delete(remote);
                await RefreshCloudStatusAsync();
                MessageBox.Show(this, Localization.L("Questo account non risulta collegato."), Localization.L("Cloud"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(this, string.Format(Localization.L("Vuoi davvero scollegare l'account \"{0}\"?"), remote), Localization.L("Conferma scollegamento cloud"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The verified flag is cleared only after the delete succeeds. A failed delete leaves
            // the flag and the remote in place.
            try
            {
                SetCloudBusy(true, Localization.L("Scollegamento account in corso..."));
                await CloudSupport.DeleteRemoteAsync(rclone, remote, false);
                if (CloudSupport.IsSynologyProvider(remote)) SynologyCredentialStore.Delete(remote);
                SetRemoteVerified(remote, false);
                MessageBox.Show(this, string.Format(Localization.L("Account \"{0}\" scollegato correttamente."), remote), Localization.L("Collegamento riuscito"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Localization.L("Errore cloud"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { await RefreshCloudStatusAsync(); SetCloudBusy(false, null); }
        }

        /// <summary>
        /// Sets each row to one of four states. If there is no rclone, every row is NotConfigured.
        /// A remote missing from rclone's list is NotConfigured. A listed remote without the
        /// verified flag is Configured and shows a hint. A flagged remote is checked live and
        /// becomes Verified, or Unreachable with the error text.
        /// </summary>
        private async Task RefreshCloudStatusAsync()
        {
            string rclone = CurrentRclonePath();
            if (string.IsNullOrWhiteSpace(rclone))
            {
                if (cloudGlobalStatus != null) cloudGlobalStatus.Text = Localization.L("rclone non installato.");
                // Iterates a copy of the keys so the loop never runs over the dictionary's live
                // key collection.
                foreach (string remote in new List<string>(cloudStatusLabels.Keys)) SetRemoteState(remote, CloudRemoteState.NotConfigured, null);
                RestoreCloudButtonStates();
                return;
            }
            try
            {
                if (cloudGlobalStatus != null) cloudGlobalStatus.Text = Localization.L("Verifica dello stato cloud in corso...");
                // If listing the remotes fails, the catch below marks every row Unreachable.
                var remotes = await CloudSupport.GetRemotesAsync(rclone);
                foreach (string remote in new List<string>(cloudStatusLabels.Keys))
                {
                    if (!remotes.Contains(remote)) { SetRemoteState(remote, CloudRemoteState.NotConfigured, null); continue; }
                    if (!IsRemoteVerified(remote)) { SetRemoteState(remote, CloudRemoteState.Configured, Localization.L("premi Verifica collegamento per confermare")); continue; }
                    // Each live check is awaited in turn, so a refresh takes as long as the
                    // verified remotes' checks added together.
                    try { await CloudSupport.VerifyCloudDriveAsync(rclone, remote, remote + ":"); SetRemoteState(remote, CloudRemoteState.Verified, null); }
                    catch (Exception ex) { SetRemoteState(remote, CloudRemoteState.Unreachable, ex.Message); }
                }
                // The count covers every remote rclone lists, including any that belong to none of
                // the four rows.
                if (cloudGlobalStatus != null) cloudGlobalStatus.Text = string.Format(Localization.L("Stato cloud aggiornato. Remote configurati: {0}."), remotes.Count);
            }
            catch (Exception ex)
            {
                if (cloudGlobalStatus != null) cloudGlobalStatus.Text = ex.Message;
                foreach (string remote in new List<string>(cloudStatusLabels.Keys)) SetRemoteState(remote, CloudRemoteState.Unreachable, null);
            }
        }

        /// <summary>
        /// Case-insensitive lookup. A null list counts as not verified.
        /// </summary>
        private bool IsRemoteVerified(string remote)
        {
            return _config.VerifiedCloudRemotes != null && _config.VerifiedCloudRemotes.Exists(item => string.Equals(item, remote, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Removes every case-insensitive match before adding, so the list holds at most one entry
        /// per remote. The config is saved on each call.
        /// </summary>
        private void SetRemoteVerified(string remote, bool verified)
        {
            if (_config.VerifiedCloudRemotes == null) _config.VerifiedCloudRemotes = new List<string>();
            _config.VerifiedCloudRemotes.RemoveAll(item => string.Equals(item, remote, StringComparison.OrdinalIgnoreCase));
            if (verified) _config.VerifiedCloudRemotes.Add(remote);
            _config.Save();
        }

        /// <summary>
        /// Maps a state to the row's label text, colour and button captions. Keys with no status
        /// label are ignored. Configured, Verified and Unreachable all count as configured. For
        /// example, Unreachable with detail "timeout" shows "● Account configurato ma non
        /// raggiungibile - timeout", the connect button reads "RICONNETTI ACCOUNT", and the
        /// disconnect button is enabled.
        /// </summary>
        private void SetRemoteState(string remote, CloudRemoteState state, string detail)
        {
            Label label;
            if (!cloudStatusLabels.TryGetValue(remote, out label)) return;
            Button connect; Button disconnect;
            cloudConnectButtons.TryGetValue(remote, out connect);
            cloudDisconnectButtons.TryGetValue(remote, out disconnect);
            bool configured = state != CloudRemoteState.NotConfigured;
            if (state == CloudRemoteState.Verified) { label.Text = Localization.L("● Account collegato e verificato"); label.ForeColor = Color.Green; }
            else if (state == CloudRemoteState.Configured) { label.Text = Localization.L("● Account configurato ma non verificato"); label.ForeColor = Color.DarkOrange; }
            else if (state == CloudRemoteState.Unreachable) { label.Text = Localization.L("● Account configurato ma non raggiungibile"); label.ForeColor = Color.Firebrick; }
            else { label.Text = Localization.L("● Account non collegato"); label.ForeColor = Color.Firebrick; }
            if (!string.IsNullOrWhiteSpace(detail)) label.Text += " - " + detail;
            if (connect != null) connect.Text = configured ? Localization.L("RICONNETTI ACCOUNT") : Localization.L("COLLEGA ACCOUNT");
            if (disconnect != null)
            {
                // A row whose remote is still being created gets a cancel button that stays
                // enabled even though the state is NotConfigured.
                bool cancelable = !string.IsNullOrWhiteSpace(activeCloudConnectionRemote) && string.Equals(activeCloudConnectionRemote, remote, StringComparison.OrdinalIgnoreCase);
                disconnect.Text = cancelable ? Localization.L("ANNULLA COLLEGAMENTO") : Localization.L("SCOLLEGA");
                disconnect.Enabled = configured || cancelable;
            }
        }

        /// <summary>
        /// Ends the busy state: every connect button is enabled, and each disconnect button is
        /// enabled only when rclone reports its remote configured. Button captions are left
        /// unchanged.
        /// </summary>
        private void RestoreCloudButtonStates()
        {
            string rclone = CurrentRclonePath();
            foreach (string remote in new List<string>(cloudStatusLabels.Keys))
            {
                bool configured = !string.IsNullOrWhiteSpace(rclone) && CloudSupport.IsRemoteConfigured(rclone, remote);
                Button connect; Button disconnect;
                cloudConnectButtons.TryGetValue(remote, out connect);
                cloudDisconnectButtons.TryGetValue(remote, out disconnect);
                if (connect != null) connect.Enabled = true;
                if (disconnect != null) disconnect.Enabled = configured;
            }
        }

        /// <summary>
        /// Opens the cloud picker. In source mode every picked path is added unless a source with
        /// the same path exists, compared without case. In destination mode the single picked path
        /// replaces the destination text.
        /// </summary>
        private void SelectCloudPathForBackup(bool asSource)
        {
            string rclone = CurrentRclonePath();
            if (string.IsNullOrWhiteSpace(rclone))
            {
                MessageBox.Show(Localization.L("Installa o seleziona prima rclone.exe nella scheda Cloud."), Localization.L("Cloud"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            using (var dialog = new CloudPathPickerForm(rclone, asSource))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                if (asSource)
                {
                    foreach (string path in dialog.SelectedCloudPaths)
                    {
                        if (!GetSourceItems().Any(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase))) AddSourceRow(new BackupSource { Path = path });
                    }
                }
                else destination.Text = dialog.SelectedCloudPath;
            }
        }

        /// <summary>
        /// Returns the path box text when it names an existing file, otherwise the path resolved
        /// from the config. That value may be blank, so callers test it with IsNullOrWhiteSpace.
        /// </summary>
        private string CurrentRclonePath()
        {
            if (cloudRclonePath != null && !string.IsNullOrWhiteSpace(cloudRclonePath.Text) && File.Exists(cloudRclonePath.Text)) return cloudRclonePath.Text;
            return CloudSupport.ResolveRclonePath(_config);
        }

        /// <summary>
        /// Same lookup, but a blank result becomes a FileNotFoundException for callers that cannot
        /// continue without rclone.
        /// </summary>
        private string CurrentRclonePathRequired()
        {
            string path = CurrentRclonePath();
            if (string.IsNullOrWhiteSpace(path)) throw new FileNotFoundException(Localization.L("rclone non è installato o selezionato."));
            return path;
        }

        /// <summary>
        /// A null or blank text keeps the current global message. While busy, all connect buttons
        /// are disabled and only the row being connected keeps an enabled cancel button. For
        /// example, while "talrovel_google" connects, its button reads "ANNULLA COLLEGAMENTO" and
        /// the other three are disabled.
        /// </summary>
        private void SetCloudBusy(bool busy, string text = null)
        {
            if (cloudGlobalStatus != null && !string.IsNullOrWhiteSpace(text)) cloudGlobalStatus.Text = text;
            foreach (Button button in cloudConnectButtons.Values) button.Enabled = !busy;
            if (busy)
            {
                foreach (var pair in cloudDisconnectButtons)
                {
                    bool cancelable = !string.IsNullOrWhiteSpace(activeCloudConnectionRemote) && string.Equals(activeCloudConnectionRemote, pair.Key, StringComparison.OrdinalIgnoreCase);
                    pair.Value.Text = cancelable ? Localization.L("ANNULLA COLLEGAMENTO") : Localization.L("SCOLLEGA");
                    pair.Value.Enabled = cancelable;
                }
            }
            else
            {
                // Captions are reset here. RestoreCloudButtonStates then decides which disconnect
                // buttons are enabled.
                foreach (Button button in cloudDisconnectButtons.Values) button.Text = Localization.L("SCOLLEGA");
                RestoreCloudButtonStates();
            }
        }
    }
}
