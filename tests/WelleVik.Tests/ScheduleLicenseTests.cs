/*
 * Tests scheduling, the request queue shared between processes, the trial and counter-code licence
 * rules, and the update check. Each test runs against programs and files under the repository's
 * stubs folder, found from Root. Scheduling calls run the schtasks that comes first on PATH, which
 * writes each task as a tab-separated line to the file named by SCHTASKS_FILE. Tasks() reads that
 * file back. A fresh temp folder and a unique _name per instance keep tasks and queue entries
 * apart between tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WelleVik.Tests
{
    public class ScheduleLicenseTests : IDisposable
    {
        /// <summary>
        /// Root is five parent levels above the test assembly's folder, taken from CodeBase as a
        /// file URI.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(new Uri(typeof(ScheduleLicenseTests).Assembly.CodeBase).LocalPath), "../../../../.."));
        private readonly string _temp = Path.Combine(Path.GetTempPath(), "wv_sched_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// An eight-hex-character suffix keeps task names and queue owners unique to each test.
        /// </summary>
        private readonly string _name = "wv_sched_" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public ScheduleLicenseTests()
        {
            UseSchtasksStandIn(_temp);
        }

        // Il sostituto di schtasks (stubs/) sul PATH, con il suo file nella cartella del test.
        internal static void UseSchtasksStandIn(string folder)
        {
            Directory.CreateDirectory(folder);
            string path = Environment.GetEnvironmentVariable("PATH");
            // The stubs folder is prepended only when PATH doesn't already start with it, so
            // calling this from every test constructor doesn't keep growing PATH. Child processes
            // inherit the change.
            if (!path.StartsWith(Path.Combine(Root, "stubs"))) Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs") + Path.PathSeparator + path);
            // Each call sends the task file to the folder passed in, so the latest call decides
            // where tasks are written.
            Environment.SetEnvironmentVariable("SCHTASKS_FILE", Path.Combine(folder, "tasks.tsv"));
        }

        public void Dispose()
        {
            Directory.Delete(_temp, true);
        }

        private string[][] Tasks()
        {
            string file = Path.Combine(_temp, "tasks.tsv");
            // Returns an empty array before any task exists. Otherwise each line is split on tabs
            // into its fields.
            return File.Exists(file) ? File.ReadAllLines(file).Select(x => x.Split('\t')).ToArray() : new string[0][];
        }

        [Fact]
        public void WeeklyScheduleMakesOneTaskPerTimeAndDisablingRemovesThem()
        {
            // A second profile whose name starts with _name: changing the schedule of _name must
            // leave its task alone.
            AppConfig other = new AppConfig { ProfileName = _name + "_0800", ScheduleEnabled = true, ScheduleFrequency = "Daily", ScheduleTimes = "08:00" };
            ScheduleService.Apply(other);
            // The times include a space after the comma and a single-digit hour, both of which
            // must be normalised.
            AppConfig config = new AppConfig { ProfileName = _name, ScheduleEnabled = true, ScheduleFrequency = "Weekly", ScheduleTimes = "21:30, 2:00", ScheduleDays = "MON,WED" };
            ScheduleService.Apply(config);

            string command = "\"" + Application.ExecutablePath + "\" /scheduled \"" + _name + "\" \"" + _name + "\"";
            // Each time gets its own task named profile + "_" + HHmm, so "2:00" becomes 02:00 with
            // suffix 0200. Tasks keep the order given and are not sorted. The other profile's name
            // already ends in _0800, which gives _0800_0800.
            Assert.Equal(new[]
            {
                @"\ZalnoNia Backup\" + _name + "_0800_0800|DAILY||08:00||\"" + Application.ExecutablePath + "\" /scheduled \"" + other.ProfileName + "\" \"" + other.ProfileName + "\"",
                @"\ZalnoNia Backup\" + _name + "_2130|WEEKLY|MON,WED|21:30||" + command,
                @"\ZalnoNia Backup\" + _name + "_0200|WEEKLY|MON,WED|02:00||" + command
            }, Tasks().Select(x => string.Join("|", x)));

            // Disabling the schedule removes only this profile's tasks.
            config.ScheduleEnabled = false;
            ScheduleService.Apply(config);
            Assert.Equal(new[] { @"\ZalnoNia Backup\" + _name + "_0800_0800" }, Tasks().Select(x => x[0]));
            // RemoveProfileTasks clears the remaining task by profile name, leaving the file
            // empty.
            ScheduleService.RemoveProfileTasks(other.ProfileName);
            Assert.Empty(Tasks());
        }

        [Fact]
        public void BadSchedulesGiveTheTranslatedMessages()
        {
            // A single run set one hour in the past, written in round-trip "o" format.
            AppConfig config = new AppConfig { ProfileName = _name, ScheduleEnabled = true, ScheduleFrequency = "Once", ScheduleOnceDateTime = DateTime.Now.AddHours(-1).ToString("o") };
            Assert.Equal(Localization.L("L'esecuzione singola deve essere programmata nel futuro."), Assert.Throws<InvalidOperationException>(() => ScheduleService.Apply(config)).Message);
            config.ScheduleFrequency = "Daily";
            // The valid 08:00 doesn't save the list: the message names the bad entry 25:61.
            config.ScheduleTimes = "08:00, 25:61";
            Assert.Equal(Localization.L("Orario non valido: ") + "25:61" + Localization.L(". Usare il formato HH:mm e separare gli orari con una virgola."), Assert.Throws<InvalidOperationException>(() => ScheduleService.Apply(config)).Message);
            config.ScheduleFrequency = "Weekly";
            config.ScheduleTimes = "08:00";
            config.ScheduleDays = string.Empty;
            Assert.Equal(Localization.L("Selezionare almeno un giorno della settimana."), Assert.Throws<InvalidOperationException>(() => ScheduleService.Apply(config)).Message);
            // None of the rejected Apply calls left a task behind.
            Assert.Empty(Tasks());
        }

        [Fact]
        public void QueueHandsRequestsAcrossProcessesInOrder()
        {
            string owner, profile;
            // Empties the queue first, since it outlives any single process and may still hold
            // entries from earlier runs.
            while (ScheduledRequestQueue.TryDequeue(out owner, out profile)) { }
            // This process queues "1" before the child queues its requests.
            ScheduledRequestQueue.Enqueue(_name, "1");
            // Un secondo processo consegna due richieste (una ripetuta) con l'Enqueue del programma.
            string script = Path.Combine(_temp, "enqueue.cs");
            // The script loads the program assembly from its file path and calls the public static
            // Enqueue by reflection, for profiles 2, 3 and 2.
            File.WriteAllText(script, "var queue = System.Reflection.Assembly.LoadFrom(@\"" + new Uri(typeof(AppConfig).Assembly.CodeBase).LocalPath + "\").GetType(\"WelleVik.ScheduledRequestQueue\");\n"
                + "foreach (var p in new[] { \"2\", \"3\", \"2\" }) queue.GetMethod(\"Enqueue\").Invoke(null, new object[] { \"" + _name + "\", p });\n");
            // Runs the script with the csharp interpreter. It must finish within 60 s with exit
            // code 0.
            using (Process child = Process.Start(new ProcessStartInfo("csharp", "\"" + script + "\"") { UseShellExecute = false }))
            {
                Assert.True(child.WaitForExit(60000));
                Assert.Equal(0, child.ExitCode);
            }
            Assert.True(ScheduledRequestQueue.HasPending);
            // Requests come out in queue order 1, 2, 3. The repeated "2" is not delivered a second
            // time.
            foreach (string expected in new[] { "1", "2", "3" })
            {
                Assert.True(ScheduledRequestQueue.TryDequeue(out owner, out profile));
                Assert.Equal(_name + "|" + expected, owner + "|" + profile);
            }
            // After three dequeues the queue is empty and HasPending agrees.
            Assert.False(ScheduledRequestQueue.TryDequeue(out owner, out profile));
            Assert.False(ScheduledRequestQueue.HasPending);
        }

        [Fact]
        public void TrialCountsTenDaysAndEveryCounterCodeIsRefused()
        {
            LicenseStatus today = LicenseService.GetStatus(new AppConfig());
            Assert.False(today.IsActivated);
            Assert.False(today.IsTrialExpired);
            // A new configuration counts as a running trial with between 1 and 10 days left.
            Assert.InRange(today.TrialDaysRemaining, 1, 10);
            Assert.True(today.TrialExpiresLocal <= DateTime.Now.AddDays(10));
            Assert.Equal(Localization.L("Licenza: TRIAL LIMITATA - max 1 GB per backup - giorni rimanenti: ") + today.TrialDaysRemaining, today.DisplayText);

            // Starting the trial 11 days ago puts the end of the 10-day trial one day in the past.
            DateTime started = DateTime.UtcNow.AddDays(-11);
            LicenseStatus expired = LicenseService.GetStatus(new AppConfig { TrialStartedUtc = started.ToString("o") });
            Assert.True(expired.IsTrialExpired && !expired.IsActivated);
            Assert.Equal(0, expired.TrialDaysRemaining);
            // The expiry is the start plus 10 days, converted to local time.
            Assert.Equal(started.AddDays(10).ToLocalTime(), expired.TrialExpiresLocal);
            Assert.Equal(Localization.L("Licenza: TRIAL SCADUTA - attivazione necessaria"), expired.DisplayText);

            string machine = LicenseService.GetMachineCode();
            // The machine code is four groups of five uppercase hex digits joined by hyphens, and
            // two calls return the same value.
            Assert.Matches("^[0-9A-F]{5}(-[0-9A-F]{5}){3}$", machine);
            Assert.Equal(machine, LicenseService.GetMachineCode());
            string message;
            // Each pair is a rejected counter code and its message: blank, an invalid character,
            // too few groups, another computer's code, and this machine's code with a bad
            // signature.
            foreach (var attempt in new[]
            {
                Tuple.Create(" ", "Controcodice non valido."),
                Tuple.Create("ABCDE-12$45", "Formato del controcodice non riconosciuto."),
                Tuple.Create("ABCDE-12345", "Controcodice incompleto."),
                Tuple.Create("GGGGG-00000-00000-00000-ABCDE", "Il controcodice appartiene a un altro computer."),
                Tuple.Create(machine + "-ABCDE-20250101", "Firma del controcodice non valida.")
            })
            {
                Assert.False(LicenseService.TryActivate(attempt.Item1, out message));
                Assert.Equal(Localization.L(attempt.Item2), message);
            }
            // After Deactivate, a fresh status reports no activation.
            LicenseService.Deactivate();
            Assert.False(LicenseService.GetStatus(new AppConfig()).IsActivated);
        }

        [Fact]
        public void UpdateCheckReadsTheManifestFromTheSetting()
        {
            // Binding to port 0 lets the system pick a free port. The listener is stopped right
            // away so the HTTP server can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The manifest used by the first check is copied from stubs/update into the folder the
            // server publishes.
            File.Copy(Path.Combine(Root, "stubs", "update", "latest-version.txt"), Path.Combine(_temp, "latest-version.txt"));
            // python3 serves the temp folder on loopback only. Standard error is redirected so its
            // output doesn't mix with the test output.
            using (Process server = Process.Start(new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory \"" + _temp + "\"") { UseShellExecute = false, RedirectStandardError = true }))
            {
                try
                {
                    // Tries to connect up to 100 times, 100 ms apart, until the server accepts
                    // connections.
                    for (int i = 0; i < 100; i++)
                    {
                        try { new TcpClient("127.0.0.1", port).Close(); break; } catch (SocketException) { Thread.Sleep(100); }
                    }
                    // The environment variable points UpdateService at the local manifest in place
                    // of its default address.
                    Environment.SetEnvironmentVariable("WELLEVIK_UPDATE_MANIFEST_URL", "http://127.0.0.1:" + port + "/latest-version.txt");
                    UpdateCheckResult newer = UpdateService.Check();
                    Assert.True(newer.Success && newer.UpdateAvailable, newer.Error);
                    Assert.Equal("2.92", newer.LatestVersion);

                    // Rewrites the manifest with a comment line and the current version prefixed
                    // by v. The check must skip the # line and read the version as equal.
                    File.WriteAllText(Path.Combine(_temp, "latest-version.txt"), "# stessa versione\nVERSION=v" + VersionInfo.ProductVersion + "\n");
                    UpdateCheckResult equal = UpdateService.Check();
                    Assert.True(equal.Success && !equal.UpdateAvailable, equal.Error);
                    // When no newer version exists, the download page falls back to
                    // FallbackDownloadPageUrl.
                    Assert.Equal(UpdateService.FallbackDownloadPageUrl, equal.DownloadPageUrl);
                }
                finally
                {
                    // The variable is cleared and the server killed even when an assertion fails.
                    Environment.SetEnvironmentVariable("WELLEVIK_UPDATE_MANIFEST_URL", null);
                    server.Kill();
                }
            }
        }
    }
}
