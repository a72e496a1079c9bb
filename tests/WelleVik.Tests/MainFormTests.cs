/*
 * Drives the main window on the shared UI thread from UiThread, and reaches its private fields and
 * methods by reflection. The tests cover the tab layout, the performance presets, which mail
 * controls are enabled, a full backup started from the start button, and two command-line entry
 * points. The constructor routes scheduling calls into a per-test folder through
 * UseSchtasksStandIn, and Dispose deletes that folder. WithMainForm shows the form, waits for
 * Shown, runs the body and then closes the form in a finally block. Modal boxes are closed by the
 * UiThread timer and recorded as "Type:Title".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace WelleVik.Tests
{
    // La finestra principale come la crea Program, sotto Xvfb; i messaggi modali vengono chiusi come farebbe l'utente.
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// A new GUID makes the folder name unique, and xUnit builds a new instance for each test,
        /// so every test writes to its own folder.
        /// </summary>
        private readonly string _temp = Path.Combine(Path.GetTempPath(), "wv_form_" + Guid.NewGuid().ToString("N"));

        public MainFormTests()
        {
            // Puts the stubs folder first on PATH and points SCHTASKS_FILE at this test's folder,
            // so any scheduling done by the form lands there and not in the real scheduler.
            ScheduleLicenseTests.UseSchtasksStandIn(_temp);
        }

        public void Dispose()
        {
            // Recursive delete removes the folder from the constructor together with everything
            // the test wrote into it.
            Directory.Delete(_temp, true);
        }

        /// <summary>
        /// Reads a private instance field by name. If the name is wrong, GetField returns null and
        /// the call throws NullReferenceException, so renaming a MainForm field breaks the test
        /// here.
        /// </summary>
        private static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        /// <summary>
        /// Invokes a private instance method by name. Any exception the method throws arrives
        /// wrapped in TargetInvocationException.
        /// </summary>
        private static void Call(object target, string name, params object[] args)
        {
            target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        /// <summary>
        /// Returns the list of modal windows that UiThread.Run closed while the body was running.
        /// </summary>
        private static List<string> WithMainForm(Func<MainForm, List<string>, Task> body)
        {
            return UiThread.Run(async seen =>
            {
                using (MainForm form = new MainForm())
                {
                    // The body starts only once Shown has been raised, so it sees the window as
                    // first displayed.
                    TaskCompletionSource<bool> shown = new TaskCompletionSource<bool>();
                    form.Shown += (s, e) => shown.TrySetResult(true);
                    form.Show();
                    await shown.Task;
                    // The finally closes the form even when an assertion fails, so no window stays
                    // open on the shared UI thread for the next test.
                    try { await body(form, seen); }
                    finally { form.Close(); }
                }
            });
        }

        [Fact]
        public void WindowBuildsAllTenTabs()
        {
            // Impostazioni illeggibili all'avvio: la finestra parte con i valori predefiniti e il file resta in config.xml.bak.
            string saved = File.Exists(AppConfig.ConfigPath) ? File.ReadAllText(AppConfig.ConfigPath) : null;
            // The data folder may not exist yet on a fresh machine, and WriteAllText needs it.
            Directory.CreateDirectory(AppConfig.DataFolder);
            // This overwrites the real configuration file. Its earlier text is held in saved and
            // written back in the finally block.
            File.WriteAllText(AppConfig.ConfigPath, "<AppConfig><Destination>rotto");
            try
            {
                WithMainForm((form, seen) =>
                {
                    // The TabControl is looked up among the children of the form's first control.
                    // That control must be a TableLayoutPanel, or the cast throws.
                    TabControl tabs = (TabControl)((TableLayoutPanel)form.Controls[0]).Controls.Cast<Control>().First(c => c is TabControl);
                    Assert.Equal(new[] { "Backup", "Cloud", "Preferenze", "Prestazioni", "Crittografia", "Pianificazione", "Conservazione", "Mail", "Attivazione", "Aiuto" },
                        tabs.TabPages.Cast<TabPage>().Select(p => p.Text).ToArray());
                    // Each page must have at least one child control, which proves every tab was
                    // actually built and not left empty.
                    Assert.All(tabs.TabPages.Cast<TabPage>(), p => Assert.NotEmpty(p.Controls));
                    return Task.FromResult(0);
                });
                Assert.Equal("<AppConfig><Destination>rotto", File.ReadAllText(AppConfig.ConfigPath + ".bak"));
            }
            finally
            {
                File.Delete(AppConfig.ConfigPath + ".bak");
                // The original configuration is written back only if one existed before the test.
                if (saved != null) File.WriteAllText(AppConfig.ConfigPath, saved);
            }
        }

        [Fact]
        public void PerformancePresetsFillTheParametersAndOnlyCustomLetsThemChange()
        {
            WithMainForm((form, seen) =>
            {
                NumericUpDown disk = Field<NumericUpDown>(form, "perfDiskCopies");
                ComboBox verification = Field<ComboBox>(form, "perfVerification");
                // Checking the safe preset fills the parameters (one disk copy, full verification)
                // and locks the numeric box.
                Field<RadioButton>(form, "perfSafe").Checked = true;
                Assert.Equal(1, disk.Value);
                Assert.Equal("Completa", ComboOption.ValueOf(verification));
                Assert.False(disk.Enabled);
                Field<RadioButton>(form, "perfFast").Checked = true;
                // The fast preset doubles the default disk concurrency, capped at 32. For example,
                // a default of 4 gives 8 and a default of 20 gives 32.
                Assert.Equal(Math.Min(32, PerformanceDefaults.DiskCopyConcurrency * 2), disk.Value);
                Assert.Equal("Nessuna", ComboOption.ValueOf(verification));
                // The summary label must already show the new copy count when the preset changes.
                Assert.Contains("copie NAS " + disk.Value, Field<Label>(form, "perfSummary").Text);
                Field<RadioButton>(form, "perfCustom").Checked = true;
                Assert.True(disk.Enabled);
                // Only in custom mode is the box enabled, and the value typed in is kept.
                disk.Value = 7;
                Assert.Equal(7, disk.Value);
                return Task.FromResult(0);
            });
        }

        [Fact]
        public void MailPanelEnablesItsControlsAsTheSettingsSay()
        {
            WithMainForm((form, seen) =>
            {
                CheckBox enabled = Field<CheckBox>(form, "mailEnabled");
                CheckBox gmail = Field<CheckBox>(form, "mailUseGmailOAuth");
                TextBox server = Field<TextBox>(form, "mailSmtpServer");
                // With mail off, every field is disabled, including the subject and the server.
                enabled.Checked = false;
                Assert.False(Field<TextBox>(form, "mailSubject").Enabled);
                Assert.False(server.Enabled);
                enabled.Checked = true;
                // Mail on in plain SMTP mode enables the server and recipient fields and leaves
                // the Gmail connect button off.
                gmail.Checked = false;
                Assert.True(server.Enabled && Field<TextBox>(form, "mailRecipient3").Enabled);
                Assert.False(Field<Button>(form, "mailConnectGmail").Enabled);
                gmail.Checked = true;
                // Gmail OAuth mode swaps the roles: server and password are disabled and the
                // connect button is enabled.
                Assert.False(server.Enabled || Field<TextBox>(form, "mailPassword").Enabled);
                Assert.True(Field<Button>(form, "mailConnectGmail").Enabled);
                // Disconnect is enabled exactly when the form's _config holds a non-blank
                // protected refresh token.
                Assert.Equal(!string.IsNullOrWhiteSpace(Field<AppConfig>(form, "_config").MailGoogleRefreshTokenProtected), Field<Button>(form, "mailDisconnectGmail").Enabled);
                return Task.FromResult(0);
            });
        }

        [Fact]
        public void BackupFromTheStartButtonCopiesBothFoldersAndWritesTheRegister()
        {
            string first = Path.Combine(_temp, "Documenti"), second = Path.Combine(_temp, "Foto"), destination = Path.Combine(_temp, "Destinazione");
            // The second source has a subfolder, so the copy must recurse to find mare.jpg.
            Directory.CreateDirectory(Path.Combine(second, "Estate"));
            Directory.CreateDirectory(first);
            Directory.CreateDirectory(destination);
            File.WriteAllText(Path.Combine(first, "lettera.txt"), "uno");
            File.WriteAllText(Path.Combine(second, "Estate", "mare.jpg"), "due");
            List<string> seen = WithMainForm(async (form, messages) =>
            {
                // Clearing the UI first leaves only the two rows added below as sources.
                Call(form, "ClearConfigurationUi");
                Call(form, "AddSourceRow", new BackupSource { Path = first });
                Call(form, "AddSourceRow", new BackupSource { Path = second });
                Field<TextBox>(form, "destination").Text = destination;
                // Mirror, proprietary archive, encryption, retention and mail are switched off, so
                // the run is a plain copy.
                foreach (string name in new[] { "mirror", "proprietaryArchive", "encryptionEnabled", "retentionEnabled", "mailEnabled" }) Field<CheckBox>(form, name).Checked = false;
                Field<Button>(form, "startButton").PerformClick();
                BackupActivityForm activity = Field<BackupActivityForm>(form, "_activityForm");
                // Hiding the activity window and clicking start again checks that, while a run is
                // going, the same button shows the window again.
                Field<Button>(activity, "_hide").PerformClick();
                Assert.False(activity.Visible);
                Field<Button>(form, "startButton").PerformClick();
                Assert.True(activity.Visible, "MOSTRA BACKUP IN CORSO non riapre la finestra attività.");
                // Polls up to 300 times at 200 ms (about 60 s) until a closed modal titled
                // WelleVik has been recorded.
                for (int i = 0; i < 300 && !messages.Any(m => m.EndsWith(":WelleVik")); i++) await Task.Delay(200);
                RichTextBox log = Field<RichTextBox>(activity, "_log");
                // After that, waits up to 5 s more for the log to report the skipped-files line.
                for (int i = 0; i < 50 && !log.Text.Contains("File saltati per errore"); i++) await Task.Delay(100);
                Assert.Contains("File saltati per errore", log.Text);
            });
            Assert.Contains("MessageBoxForm:WelleVik", seen);
            // Only file names are compared, so the folder layout inside the destination doesn't
            // matter.
            string[] copied = Directory.GetFiles(destination, "*", SearchOption.AllDirectories).Select(Path.GetFileName).ToArray();
            Assert.Contains("lettera.txt", copied);
            Assert.Contains("mare.jpg", copied);
            // Last throws if the register holds no entry for this destination.
            ActivityRegisterEntry entry = ActivityRegisterService.Load(1000).Last(e => e.Destination == destination);
            Assert.Equal("OK", entry.Result);
        }

        [Fact]
        public void ScheduledArgumentRunsTheProfileHiddenAndExits()
        {
            string source = Path.Combine(_temp, "Archivio"), destination = Path.Combine(_temp, "Copia");
            Directory.CreateDirectory(source);
            Directory.CreateDirectory(destination);
            File.WriteAllText(Path.Combine(source, "fattura.txt"), "tre");
            // Eight hex characters from a GUID keep the profile name from clashing with existing
            // profiles.
            string profile = "Pianificato " + Guid.NewGuid().ToString("N").Substring(0, 8);
            AppConfig config = new AppConfig { ProfileName = profile, ScheduleProfileName = profile, Destination = destination, ScheduleEnabled = true, ScheduleFrequency = "Daily", ScheduleTimes = "08:00" };
            config.Sources = new List<string> { source };
            config.SourceItems = new List<BackupSource> { new BackupSource { Path = source } };
            config.SaveNamed(profile);

            // Starts the program assembly under mono as a separate process. The profile name is
            // passed twice after /scheduled, the same command shape that ScheduleLicenseTests
            // expects in created tasks.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(MainForm).Assembly.Location + "\" /scheduled \"" + profile + "\" \"" + profile + "\"") { UseShellExecute = false };
            using (Process process = Process.Start(start))
            {
                // Waits up to two minutes and kills the process on timeout, so no process is left
                // behind.
                bool exited = process.WaitForExit(120000);
                if (!exited) process.Kill();
                Assert.True(exited, "Il processo pianificato non è terminato.");
            }
            // Single fails on zero or several copies of fattura.txt anywhere under the
            // destination.
            Assert.True(File.Exists(Directory.GetFiles(destination, "fattura.txt", SearchOption.AllDirectories).Single()));
            Assert.Equal("OK", ActivityRegisterService.Load(1000).Last(e => e.ProfileName == profile).Result);
            // The saved profile is removed only when all assertions passed.
            AppConfig.DeleteNamed(profile);
        }

        [Fact]
        public void ArchiveArgumentWithoutAnActivatedLicenceDoesNotOpenTheExplorer()
        {
            // Precondition: the machine running the tests has no activated licence.
            Assert.False(LicenseService.GetStatus(AppConfig.Load()).IsActivated);
            string archive = Path.Combine(_temp, "Backup_20260101_1200.emmebackup");
            // Builds a real archive at that path with one entry, nota.txt, holding "quattro".
            ProprietaryBackupService.CreateDirect(archive, new AppConfig(), string.Empty, new Dictionary<string, string>(),
                zip => { using (StreamWriter writer = new StreamWriter(zip.CreateEntry("nota.txt").Open())) writer.Write("quattro"); });
            List<string> seen = UiThread.Run(messages =>
            {
                // Program.Main runs on the UI thread, as when the archive is opened from the
                // command line.
                Program.Main(new[] { archive });
                return Task.FromResult(0);
            });
            // Exactly one kind of modal window appears, the message box, and no explorer window is
            // opened.
            Assert.Equal(new[] { "MessageBoxForm:WelleVik" }, seen.Distinct().ToArray());
        }
    }
}
