/*
 * Runs once the main window is shown. On a normal start it only refreshes the cloud account
 * status. On a scheduled start it hides the window, runs the scheduled backup and any queued ones
 * in order, then closes. It also declares the cloud account states.
 */
using System;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WelleVik
{
    public sealed partial class MainForm : Form
    {
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (!_autoStartScheduled)
            {
                await RefreshCloudStatusAsync();
                return;
            }
            // The window is hidden and kept off the taskbar before any scheduled work starts.
            Hide();
            ShowInTaskbar = false;
            await Task.Delay(700);
            if (!string.IsNullOrWhiteSpace(_scheduledLoadError))
            {
                LogScheduledError(_startupScheduledProfile, new InvalidOperationException(_scheduledLoadError));
            }
            else
            {
                await RunScheduledBackupAsync(_startupScheduledOwnerProfile, _startupScheduledProfile);
                // Requests queued while earlier backups run are processed one at a time until none
                // are pending.
                while (ScheduledRequestQueue.HasPending && ScheduledRequestQueue.TryDequeue(out var ownerProfile, out var profile))
                {
                    await RunScheduledBackupAsync(ownerProfile, profile);
                }
            }
            Close();
        }

        /// <summary>
        /// Checking shares value 1 with Configured, and Disconnected shares 0 with NotConfigured.
        /// Each pair therefore compares equal, and ToString may return either name.
        /// </summary>
        private enum CloudRemoteState
        {
            NotConfigured = 0,
            Configured = 1,
            Verified = 2,
            Unreachable = 3,
            Checking = Configured,
            Disconnected = NotConfigured
        }
    }
}
