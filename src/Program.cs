/*
 * Picks one of three launch modes from the command line: exploring an archive file, a hidden
 * scheduled backup, or the main window. A named mutex allows one main instance per session. A
 * later launch only hands its request to that instance through named auto-reset events and exits,
 * queuing scheduled profiles before it signals. UI and unhandled errors are appended to a
 * diagnostic log, and a PendingRestart flag relaunches the executable after the main form closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace WelleVik
{
    internal static class Program
    {
        /// <summary>
        /// This flag is read only after Application.Run returns and the named handles are disposed,
        /// so the relaunched process can become the primary instance.
        /// </summary>
        public static bool PendingRestart { get; set; }

        // Senza argomenti: finestra principale. /scheduled "<profilo>" ["<profilo>"]: backup pianificato nascosto.
        // Un file .emmebackup: esplora archivio, solo con licenza attivata e non scaduta.
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += (s, e) => WriteStartupDiagnostic("Errore interfaccia", e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => WriteStartupDiagnostic("Errore non gestito", e.ExceptionObject as Exception);
            args = args ?? new string[0];
            if (args.Length > 0 && args[0].EndsWith(".emmebackup", StringComparison.OrdinalIgnoreCase))
            {
                OpenArchive(args[0]);
                return;
            }

            bool scheduled = args.Length > 0 && string.Equals(args[0], "/scheduled", StringComparison.OrdinalIgnoreCase);
            string ownerProfile = scheduled && args.Length > 1 ? args[1] : null;
            // For example, "/scheduled A" sets both profiles to A, and "/scheduled A B" sets owner
            // A and profile B. Without /scheduled, both are null.
            string profile = scheduled && args.Length > 2 ? args[2] : ownerProfile;
            bool createdNew;
            // Only the process that creates the mutex owns it, and it reports createdNew true. The
            // Local\ prefix limits the name to the current session.
            using (Mutex instance = new Mutex(true, @"Local\ZalnoNia.Backup.Instance", out createdNew))
            using (EventWaitHandle scheduledSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\ZalnoNia.Backup.Scheduled"))
            using (EventWaitHandle activateSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\ZalnoNia.Backup.Activate"))
            {
                if (!createdNew)
                {
                    // Un'istanza è già attiva: le si passa la richiesta e si esce.
                    if (scheduled)
                    {
                        // The request is queued before the event is set, so the woken instance
                        // finds it. An auto-reset event releases one waiter per Set.
                        ScheduledRequestQueue.Enqueue(ownerProfile, profile);
                        scheduledSignal.Set();
                    }
                    else
                    {
                        activateSignal.Set();
                    }
                    return;
                }
                Application.Run(new MainForm(scheduled, scheduledSignal, activateSignal, ownerProfile, profile));
                instance.ReleaseMutex();
            }
            if (PendingRestart)
            {
                // Sotto Mono l'eseguibile si avvia tramite mono.
                bool mono = Type.GetType("Mono.Runtime") != null;
                // Under Mono the runtime is started with the quoted executable path as its
                // argument.
                try { Process.Start(mono ? "mono" : Application.ExecutablePath, mono ? "\"" + Application.ExecutablePath + "\"" : string.Empty); }
                catch (Exception ex) { WriteStartupDiagnostic("Riavvio", ex); }
            }
        }

        private static void OpenArchive(string archivePath)
        {
            try
            {
                if (!LicenseService.GetStatus(AppConfig.Load()).IsActivated)
                {
                    MessageBox.Show(Localization.L("L'apertura richiede una licenza attivata e non scaduta."), "WelleVik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                WindowsArchiveExplorer.Open(archivePath);
            }
            catch (Exception ex)
            {
                // Archive errors are shown to the user but not written to the log.
                MessageBox.Show(ex.Message, "WelleVik", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Appends one line with the timestamp, the stage and the full exception text. Any failure
        /// while logging is swallowed, so exception handlers can call this without raising a new
        /// error.
        /// </summary>
        public static void WriteStartupDiagnostic(string stage, Exception ex)
        {
            try
            {
                Directory.CreateDirectory(AppConfig.LogFolder);
                File.AppendAllText(Path.Combine(AppConfig.LogFolder, "Avvio_diagnostica.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + stage + "] " + ex + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
