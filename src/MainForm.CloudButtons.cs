/*
 * Backs the cloud tab's buttons. It installs or selects the rclone executable and saves its path
 * to the configuration. It links a provider account as an rclone remote, using a WebDAV
 * credentials dialog for Synology Drive and browser authorization for every other provider, then
 * tests the connection. It also unlinks remotes or cancels a link in progress. The
 * activeCloudConnection fields tie the connect flow to the toggle handler: while they name a
 * remote, that remote's toggle requests cancellation instead of disconnecting. SetCloudBusy
 * brackets each long operation and is cleared in finally blocks.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO.Compression;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WelleVik
{
    // ============================================================
    //  MAIN FORM
    // ============================================================
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// The install or update runs on a worker thread. The returned path is then shown in the
        /// text box and written to the saved configuration before the status refresh.
        /// </summary>
        private async Task InstallRcloneButton_Click(object sender, EventArgs e)
        {
            try
            {
                SetCloudBusy(true, Localization.L("Installazione di rclone in corso..."));
                string path = await Task.Run(() => InstallOrUpdateRcloneWithStatus());
                cloudRclonePath.Text = path;
                _config.RclonePath = path;
                _config.Save();
                await RefreshCloudStatusAsync();
                MessageBox.Show(Localization.L("rclone è stato installato o aggiornato correttamente."), Localization.L("Cloud"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any failure from installing, saving or refreshing is shown with the raw
                // exception message, and the finally block still clears the busy state.
                MessageBox.Show(ex.Message, Localization.L("Installazione rclone"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { SetCloudBusy(false); }
        }

        /// <summary>
        /// Only a confirmed selection changes anything. Cancelling the dialog leaves the
        /// configuration unchanged and skips the refresh.
        /// </summary>
        private async Task BrowseRcloneButton_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = Localization.L("Seleziona rclone.exe");
                // The first filter pair matches only a file named rclone.exe, and the second
                // matches any executable.
                dlg.Filter = Localization.L("rclone.exe|rclone.exe|Programmi (*.exe)|*.exe");
                dlg.CheckFileExists = true;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                cloudRclonePath.Text = dlg.FileName;
                _config.RclonePath = dlg.FileName;
                _config.Save();
                await RefreshCloudStatusAsync();
            }
        }

        private async Task ConnectCloudProviderAsync(string provider, string remote)
        {
            string rclone = CurrentRclonePath();
            // This guard returns before the try block, so no busy state is set and none needs
            // clearing.
            if (string.IsNullOrWhiteSpace(rclone))
            {
                MessageBox.Show(Localization.L("Installa o seleziona prima rclone.exe."), Localization.L("Cloud"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                SetCloudBusy(true, Localization.L("Configurazione di ") + provider + "...");
                // Whether the remote existed before this attempt is recorded first. The cancel
                // path uses it to decide whether this attempt created a remote that must be
                // removed.
                bool exists = await Task.Run(() => CloudSupport.IsRemoteConfigured(rclone, remote));
                // These fields switch the remote's toggle button into cancel mode. The cancel flag
                // is reset so an old request cannot abort this attempt.
                activeCloudConnectionRemote = remote;
                activeCloudConnectionProvider = provider;
                activeCloudConnectionWasConfigured = exists;
                activeCloudConnectionCancelRequested = false;
                CloudSupport.BeginCloudConnectionAttempt();
                SetCloudBusy(true, Localization.L("Configurazione di ") + provider + "...");

                // The provider comparison ignores case. Synology Drive takes credentials from a
                // dialog and becomes a WebDAV remote, and every other provider goes through OAuth
                // in the browser.
                if (string.Equals(provider, "Synology Drive", StringComparison.OrdinalIgnoreCase))
                {
                    using (SynologyWebDavForm dialog = new SynologyWebDavForm(_config))
                    {
                        // Returning here is inside the try block, so the finally block still ends
                        // the attempt and clears the shared fields.
                        if (dialog.ShowDialog(this) != DialogResult.OK) return;

                        cloudGlobalStatus.Text = Localization.L("Configurazione Synology WebDAV in corso...");
                        _config.SynologyServerAddress = dialog.ServerAddress;
                        _config.SynologyConnectionMode = dialog.ConnectionMode;
                        _config.SynologyProtocol = dialog.Protocol;
                        _config.SynologyPort = dialog.Port;
                        _config.SynologyUsername = dialog.UserName;
                        // The configuration keeps only the value returned by
                        // CredentialProtector.Protect. The plain password from the dialog goes
                        // straight to ConfigureWebDavRemote.
                        _config.SynologyPasswordProtected = CredentialProtector.Protect(dialog.Password);
                        _config.SynologyAcceptUntrustedCertificate = dialog.AcceptUntrustedCertificate;
                        _config.Save();

                        await Task.Run(() => CloudSupport.ConfigureWebDavRemote(
                            rclone,
                            remote,
                            dialog.ServerUrl,
                            dialog.UserName,
                            dialog.Password,
                            exists));
                    }
                }
                else
                {
                    cloudGlobalStatus.Text = string.Equals(provider, "OneDrive", StringComparison.OrdinalIgnoreCase)
                        ? Localization.L("OneDrive: completa l'accesso nel browser; il drive principale verra selezionato automaticamente...")
                        : Localization.L("In attesa dell'autorizzazione nel browser per ") + provider + "...";
                    // The message box blocks until dismissed, so browser authorization starts only
                    // after the user clicks OK.
                    MessageBox.Show(
                        Localization.L("Si aprirà il browser predefinito. Accedi al tuo account e autorizza WelleVik.\r\n\r\n") +
                        (string.Equals(provider, "OneDrive", StringComparison.OrdinalIgnoreCase)
                            ? Localization.L("Per OneDrive, dopo il consenso Microsoft ZalnoNia completa automaticamente anche la selezione del drive principale.\r\n\r\n")
                            : string.Empty) +
                        Localization.L("Durante il collegamento il pulsante SCOLLEGA diventa ANNULLA COLLEGAMENTO: usalo se vuoi interrompere subito il tentativo.\r\n\r\n") +
                        Localization.L("Non chiudere il programma finché il collegamento non è terminato."),
                        Localization.L("Collegamento ") + provider,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    await Task.Run(() => CloudSupport.ConfigureOAuthRemote(rclone, provider, remote, exists));
                }

                // The toggle handler sets the cancel flag on the UI thread while the background
                // step runs. It is checked once that step returns, and a set flag is turned into
                // OperationCanceledException to reach the cancel handler.
                if (activeCloudConnectionCancelRequested) throw new OperationCanceledException();

                // A configure call that returns without error is not enough on its own. The remote
                // must also be present in rclone's configuration.
                if (!CloudSupport.IsRemoteConfigured(rclone, remote))
                    throw new InvalidOperationException(Localization.L("La configurazione dell'account non è stata salvata da rclone."));

                cloudGlobalStatus.Text = Localization.L("Verifica della connessione a ") + provider + Localization.L(" in corso...");
                // During the test the remote shows as Configured with a pending note. If
                // TestRemoteConnection throws, the general handler marks it Unreachable.
                SetRemoteState(remote, CloudRemoteState.Configured, Localization.L("Verifica in corso..."));
                await Task.Run(() => CloudSupport.TestRemoteConnection(rclone, remote));

                if (activeCloudConnectionCancelRequested) throw new OperationCanceledException();

                SetRemoteVerified(remote, true);
                SetRemoteState(remote, CloudRemoteState.Verified, null);
                cloudGlobalStatus.Text = provider + Localization.L(": account collegato e connessione verificata.");
                cloudGlobalStatus.ForeColor = Color.DarkGreen;
                MessageBox.Show(Localization.L("Account collegato e connessione verificata correttamente."), Localization.L("Cloud"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (OperationCanceledException)
            {
                // On cancel, a remote is deleted only if it did not exist before this attempt, so
                // a pre-existing account survives. Deletion errors are swallowed so the status
                // still updates.
                if (!activeCloudConnectionWasConfigured && CloudSupport.IsRemoteConfigured(rclone, remote))
                {
                    try { CloudSupport.DeleteRemote(rclone, remote); } catch { }
                }
                SetRemoteVerified(remote, false);
                bool remoteStillExists = CloudSupport.IsRemoteConfigured(rclone, remote);
                // The final state follows whether the remote is still present: Configured if it
                // is, Disconnected if not.
                SetRemoteState(remote, remoteStillExists ? CloudRemoteState.Configured : CloudRemoteState.Disconnected, null);
                cloudGlobalStatus.Text = (activeCloudConnectionProvider ?? provider) + Localization.L(": collegamento annullato dall'utente.");
                cloudGlobalStatus.ForeColor = Color.DarkOrange;
            }
            catch (Exception ex)
            {
                // For example, OAuth may save a token and then the test fails. The remote then
                // exists, so it is marked Unreachable with the "configured but not reachable"
                // text, not Disconnected.
                bool remoteExists = CloudSupport.IsRemoteConfigured(rclone, remote);
                SetRemoteVerified(remote, false);
                SetRemoteState(remote, remoteExists ? CloudRemoteState.Unreachable : CloudRemoteState.Disconnected, null);
                cloudGlobalStatus.Text = remoteExists
                    ? provider + Localization.L(": account configurato ma non raggiungibile.")
                    : provider + Localization.L(": collegamento non completato.");
                cloudGlobalStatus.ForeColor = Color.Firebrick;
                MessageBox.Show(CloudSupport.FormatConnectionError(ex.Message), Localization.L("Collegamento cloud"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Clearing these fields returns the remote's toggle button to its disconnect
                // behaviour for later clicks.
                CloudSupport.EndCloudConnectionAttempt();
                activeCloudConnectionRemote = null;
                activeCloudConnectionProvider = null;
                activeCloudConnectionWasConfigured = false;
                activeCloudConnectionCancelRequested = false;
                SetCloudBusy(false);
            }
        }

        /// <summary>
        /// If the remote matches the connection in progress, a confirmed click requests
        /// cancellation. Otherwise a confirmed click deletes the remote.
        /// </summary>
        private async Task ToggleCloudProviderConnectionAsync(string remote)
        {
            // The remote names are compared ignoring case, and an empty or whitespace active
            // remote never matches.
            if (!string.IsNullOrWhiteSpace(activeCloudConnectionRemote) &&
                string.Equals(activeCloudConnectionRemote, remote, StringComparison.OrdinalIgnoreCase))
            {
                if (MessageBox.Show(
                    Localization.L("Vuoi interrompere il collegamento cloud in corso?"),
                    Localization.L("Cloud"),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes) return;

                // This branch only raises the flag and asks CloudSupport to stop the attempt, then
                // returns. Cleanup and status updates happen in the cancel handler of
                // ConnectCloudProviderAsync.
                activeCloudConnectionCancelRequested = true;
                cloudGlobalStatus.Text = Localization.L("Interruzione del collegamento ") + (activeCloudConnectionProvider ?? string.Empty) + Localization.L(" in corso...");
                cloudGlobalStatus.ForeColor = Color.DarkOrange;
                CloudSupport.CancelActiveCloudConnection(CurrentRclonePath());
                return;
            }

            if (MessageBox.Show(
                Localization.L("Vuoi scollegare questo account cloud?"),
                Localization.L("Cloud"),
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes) return;

            try
            {
                SetCloudBusy(true, Localization.L("Scollegamento account..."));
                // Deletion runs on a worker thread. The verified flag is cleared and the status is
                // then reread, so the UI reflects what rclone reports.
                await Task.Run(() => CloudSupport.DeleteRemote(CurrentRclonePath(), remote));
                SetRemoteVerified(remote, false);
                await RefreshCloudStatusAsync();
            }
            catch (Exception ex)
            {
                // Errors from deleting or refreshing are shown with their raw message, and the
                // finally block clears the busy state either way.
                MessageBox.Show(ex.Message, Localization.L("Scollegamento cloud"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { SetCloudBusy(false); }
        }
    }
}
