/*
 * Runs the form's background checks and mail actions. It probes each cloud remote through rclone,
 * asks UpdateService whether a newer version exists, sends a test mail, and links or unlinks a
 * Gmail account. A timer tick also reacts to cross-process signals, either bringing the window
 * forward or starting a scheduled backup. Blocking work goes through Task.Run, and controls are
 * only touched after the await, which resumes on the UI thread when started from it. The async
 * void wrappers let event handlers start the Task-returning methods, and the methods share
 * _config, updateDownloadUrl, _backupTask and the signal handles.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WelleVik
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Remotes are processed one at a time, each first checked for configuration and then given
        /// a live connection test. The configured and verified counters decide which summary is
        /// shown at the end.
        /// </summary>
        private async Task CheckCloudRemotesAsync()
        {
            string rclone = CurrentRclonePath();
            // Without an rclone path nothing is probed: every remote is marked not configured and
            // the summary turns red.
            if (string.IsNullOrWhiteSpace(rclone))
            {
                cloudGlobalStatus.Text = Localization.L("rclone non installato: le funzioni cloud non sono disponibili.");
                cloudGlobalStatus.ForeColor = Color.Firebrick;
                foreach (string remote in cloudStatusLabels.Keys)
                {
                    SetRemoteState(remote, CloudRemoteState.NotConfigured, null);
                }
                return;
            }
            cloudRclonePath.Text = rclone;
            cloudGlobalStatus.Text = Localization.L("Controllo automatico degli account cloud in corso...");
            cloudGlobalStatus.ForeColor = Color.DarkOrange;
            int configured = 0;
            int verified = 0;
            // Enumerates a copy of the keys so that a change to cloudStatusLabels during the
            // awaits cannot invalidate the loop.
            foreach (string remote in new List<string>(cloudStatusLabels.Keys))
            {
                bool remoteConfigured = await Task.Run<bool>(delegate() { return CloudSupport.IsRemoteConfigured(rclone, remote); });
                if (!remoteConfigured)
                {
                    SetRemoteVerified(remote, false);
                    SetRemoteState(remote, CloudRemoteState.NotConfigured, null);
                    continue;
                }
                configured++;
                // While the test runs, a remote already flagged as verified keeps its Verified
                // state, and the others show Checking.
                SetRemoteState(remote, IsRemoteVerified(remote) ? CloudRemoteState.Verified : CloudRemoteState.Checking, Localization.L("controllo in corso..."));
                try
                {
                    // Any exception from the test marks the remote unreachable and clears its
                    // verified flag.
                    await Task.Run(delegate() { CloudSupport.TestRemoteConnection(rclone, remote); });
                    SetRemoteVerified(remote, true);
                    SetRemoteState(remote, CloudRemoteState.Verified, null);
                    verified++;
                }
                catch
                {
                    SetRemoteVerified(remote, false);
                    SetRemoteState(remote, CloudRemoteState.Unreachable, null);
                }
            }
            // Example: with 3 remotes configured and 2 verified, neither of the first two branches
            // matches, so the last branch shows "2 of 3" in red. With 0 configured the grey
            // message appears whatever the count of labels.
            if (configured == 0)
            {
                cloudGlobalStatus.Text = Localization.L("rclone installato: nessun account cloud configurato.");
                cloudGlobalStatus.ForeColor = Color.DimGray;
            }
            else if (verified == configured)
            {
                cloudGlobalStatus.Text = Localization.L("Tutti gli account configurati sono collegati e verificati.");
                cloudGlobalStatus.ForeColor = Color.DarkGreen;
            }
            else
            {
                cloudGlobalStatus.Text = Localization.L("Verificati ") + verified + Localization.L(" account su ") + configured + Localization.L(". Controllare quelli indicati in rosso.");
                cloudGlobalStatus.ForeColor = Color.Firebrick;
            }
        }

        /// <summary>
        /// An async void entry point so startup code can start the check without awaiting it.
        /// </summary>
        private async void CheckForUpdatesOnStartup()
        {
            await CheckForUpdatesAsync();
        }

        /// <summary>
        /// Does nothing if updateStatusLabel is null. Otherwise it resets the label to the checking
        /// state at y=104, hides the download button and deactivates the link, then runs
        /// UpdateService.Check on a worker thread.
        /// </summary>
        private async Task CheckForUpdatesAsync()
        {
            if (updateStatusLabel != null)
            {
                updateStatusLabel.Text = Localization.L("Aggiornamenti: controllo...");
                updateStatusLabel.ForeColor = Color.DimGray;
                updateStatusLabel.Location = new Point(905, 104);
                SetUpdateLinkActive(false);
                if (updateDownloadButton != null)
                {
                    updateDownloadButton.Visible = false;
                }
            }
            else
            {
                return;
            }

            UpdateCheckResult result = await Task.Run<UpdateCheckResult>(delegate() { return UpdateService.Check(); });
            // The form may have been closed during the check, and once it is disposed no control
            // is written.
            if (IsDisposed || updateStatusLabel == null)
            {
                return;
            }

            // FailureKind is compared ignoring case, and a null or unrecognised value falls
            // through to the generic message. On failure the label stays grey and
            // updateDownloadUrl is left untouched.
            if (!result.Success)
            {
                if (string.Equals(result.FailureKind, "CONNECTION", StringComparison.OrdinalIgnoreCase))
                {
                    updateStatusLabel.Text = Localization.L("Aggiornamenti:" + System.Environment.NewLine + "CONNESSIONE NON DISPONIBILE");
                }
                else if (string.Equals(result.FailureKind, "SERVER", StringComparison.OrdinalIgnoreCase))
                {
                    updateStatusLabel.Text = Localization.L("Aggiornamenti:" + System.Environment.NewLine + "SERVER NON RAGGIUNGIBILE");
                }
                else if (string.Equals(result.FailureKind, "MANIFEST", StringComparison.OrdinalIgnoreCase))
                {
                    updateStatusLabel.Text = Localization.L("Aggiornamenti:" + System.Environment.NewLine + "DATI NON VALIDI");
                }
                else
                {
                    updateStatusLabel.Text = Localization.L("Aggiornamenti:" + System.Environment.NewLine + "VERIFICA NON DISPONIBILE");
                }
                updateStatusLabel.ForeColor = Color.DimGray;
                return;
            }

            // Stored before the availability test, so the page URL is kept even when the installed
            // version is current.
            updateDownloadUrl = result.DownloadPageUrl;
            if (result.UpdateAvailable)
            {
                updateStatusLabel.Text = Localization.L("NUOVA VERSIONE:" + System.Environment.NewLine + "v") + result.LatestVersion;
                updateStatusLabel.ForeColor = Orange;
                // Moves the label from y=104 to y=74 in the same step that makes the download
                // button visible.
                updateStatusLabel.Location = new Point(905, 74);
                SetUpdateLinkActive(true);
                if (updateDownloadButton != null)
                {
                    updateDownloadButton.Visible = true;
                }
                StartUpdateBlink();
            }
            else
            {
                updateStatusLabel.Text = Localization.L("Versione aggiornata:" + System.Environment.NewLine + "v") + VersionInfo.ProductVersion;
                updateStatusLabel.ForeColor = Color.Green;
                if (updateDownloadButton != null)
                {
                    updateDownloadButton.Visible = false;
                }
            }
        }

        private async void SendTestMail(object sender)
        {
            await SendTestMailAsync(sender as Button);
        }

        /// <summary>
        /// A null button (for example when sender was not a Button) only changes the cursor. The
        /// original text, enabled state and cursor are restored in finally, on success or failure.
        /// </summary>
        private async Task SendTestMailAsync(Button button)
        {
            string oldText;
            Cursor oldCursor;

            oldText = button != null ? button.Text : null;
            if (button != null)
            {
                button.Enabled = false;
                button.Text = Localization.L("INVIO IN CORSO...");
            }
            oldCursor = Cursor;
            Cursor = Cursors.AppStarting;

            try
            {
                // Settings and password come from the current UI fields rather than the saved
                // _config, so unsaved edits are what gets tested. They are read here, on the UI
                // thread, before the worker starts.
                AppConfig cfg = ReadUi();
                string password = mailPassword.Text;
                await Task.Run(delegate()
                {
                    // The subject falls back to "WelleVik" when MailSubject is null.
                    MailService.Send(cfg, password, "Test - " + (cfg.MailSubject ?? "WelleVik"),
                        Localization.L("Questa è una mail di prova inviata da WelleVik v") + VersionInfo.ProductVersion + ".", null);
                });
                MessageBox.Show(Localization.L("Mail di prova inviata correttamente."), Localization.L("Mail"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any failure, including ones thrown inside the worker delegate, surfaces here as
                // the exception's message.
                MessageBox.Show(ex.Message, Localization.L("Errore invio mail"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = oldCursor;
                if (button != null)
                {
                    button.Text = oldText;
                    button.Enabled = true;
                }
            }
        }

        /// <summary>
        /// cfg becomes _config and is saved only after Authorize returns. If it throws, _config is
        /// unchanged and the status turns red.
        /// </summary>
        private async Task ConnectGmailAsync()
        {
            try
            {
                AppConfig cfg = ReadUi();
                mailGmailStatus.Text = Localization.L("Attendi il completamento nel browser...");
                string sender = await Task.Run<string>(delegate() { return GmailOAuthService.Authorize(cfg); });
                _config = cfg;
                _config.Save();
                // A blank sender leaves the sender address field as it was and shows the generic
                // linked status.
                if (!string.IsNullOrWhiteSpace(sender))
                {
                    mailSenderAddress.Text = sender;
                }
                mailGmailStatus.Text = string.IsNullOrWhiteSpace(sender) ? Localization.L("Account collegato") : Localization.L("Collegato: ") + sender;
                mailGmailStatus.ForeColor = Color.Green;
                UpdateMailControls();
                MessageBox.Show(Localization.L("Account Gmail collegato correttamente."), "Gmail", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                mailGmailStatus.Text = Localization.L("Collegamento non completato");
                mailGmailStatus.ForeColor = Color.Firebrick;
                MessageBox.Show(ex.Message, Localization.L("Collegamento Gmail"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async Task DisconnectGmailAsync()
        {
            // Anything other than Yes leaves the configuration untouched.
            if (MessageBox.Show(Localization.L("Scollegare l'account Gmail? L'invio dei log tramite Gmail smetterà di funzionare finché non ricollegherai un account."), "Gmail", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            AppConfig cfg = ReadUi();
            // Revocation is attempted only when the unprotected token is non-blank.
            string refreshToken = CredentialProtector.Unprotect(cfg.MailGoogleRefreshTokenProtected);
            try
            {
                if (!string.IsNullOrWhiteSpace(refreshToken))
                {
                    await Task.Run(delegate() { GmailOAuthService.Revoke(refreshToken); });
                }
            }
            catch
            {
                // Local disconnect is still useful even when the network revocation is unavailable.
            }

            // The stored token is cleared and saved whether or not the remote revocation
            // succeeded.
            cfg.MailGoogleRefreshTokenProtected = string.Empty;
            cfg.Save();
            _config = cfg;
            mailGmailStatus.Text = Localization.L("Non collegato");
            mailGmailStatus.ForeColor = Color.DimGray;
            UpdateMailControls();
            MessageBox.Show(Localization.L("Account Gmail scollegato."), "Gmail", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private async void ConnectGmail(object sender)
        {
            await ConnectGmailAsync();
        }

        private async void DisconnectGmail()
        {
            await DisconnectGmailAsync();
        }

        /// <summary>
        /// Polls both wait handles with a zero timeout so the UI thread never blocks. Only one
        /// backup request is handled per tick.
        /// </summary>
        private async void InstanceSignalTimer_Tick(object sender, EventArgs e)
        {
            // Failures while restoring or activating the window are swallowed so the tick can
            // still go on to the backup check.
            if (_activateSignal != null && _activateSignal.WaitOne(0))
            {
                try
                {
                    if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                    Show();
                    BringToFront();
                    Activate();
                }
                catch { }
            }
            // The scheduled signal is read before the busy test below.
            bool signalled = _scheduledSignal != null && _scheduledSignal.WaitOne(0);
            // While a backup is still running the tick returns. Queued requests stay in
            // ScheduledRequestQueue and are picked up on a later tick through HasPending.
            if (_backupTask != null && !_backupTask.IsCompleted) return;
            if (!signalled && !ScheduledRequestQueue.HasPending) return;
            string ownerProfile;
            string profile;
            // A queued request takes precedence. A bare signal with an empty queue runs the backup
            // with null owner and profile.
            if (ScheduledRequestQueue.TryDequeue(out ownerProfile, out profile))
                await RunScheduledBackupAsync(ownerProfile, profile);
            else if (signalled)
                await RunScheduledBackupAsync(null, null);
        }
    }
}
