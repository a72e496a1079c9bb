/*
 * Wraps the rclone command-line tool for cloud backups and provides a dialog for picking cloud
 * folders. CloudPathPickerForm maps the chosen provider to a fixed remote name in ProviderRemotes.
 * It checks that the remote exists and builds "remote:sub/path" strings through CloudSupport.
 * CloudSupport finds or downloads rclone and creates, tests and deletes remotes, using either
 * rclone's non-interactive OAuth config exchange or WebDAV for Synology. It also lists, copies and
 * streams files. Every rclone call goes through Execute, which adds the private config file and
 * quoted arguments, while a shared static CancellationTokenSource lets the UI abort an account
 * connection in progress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WelleVik
{
    /// <summary>
    /// Modal dialog that returns one or more cloud paths. SelectedCloudPaths holds all of them and
    /// SelectedCloudPath the first. Both are replaced only when Confirm succeeds and sets
    /// DialogResult.OK.
    /// </summary>
    internal sealed class CloudPathPickerForm : Form
    {
        /// <summary>
        /// Path of the rclone executable, passed unchanged to every CloudSupport call and to the
        /// folder browser.
        /// </summary>
        private readonly string rclonePath;
        /// <summary>
        /// True allows several source folders. False changes the labels and makes Confirm refuse
        /// more than one destination folder.
        /// </summary>
        private readonly bool asSource;
        private readonly ComboBox providerBox;
        private readonly TextBox pathBox;
        private readonly Label statusLabel;

        public string SelectedCloudPath { get; private set; }
        public List<string> SelectedCloudPaths { get; private set; }
        /// <summary>
        /// Sub-paths returned by the folder browser, without the remote prefix. When non-empty they
        /// take precedence over pathBox, whose text may then be only a count such as "3 cartelle
        /// selezionate".
        /// </summary>
        private readonly List<string> browsedPaths = new List<string>();

        public CloudPathPickerForm(string rclonePath, bool asSource)
        {
            this.rclonePath = rclonePath;
            this.asSource = asSource;
            // Starts as an empty list, so a caller reading it after a cancelled dialog gets no
            // paths rather than null.
            SelectedCloudPaths = new List<string>();
            Text = asSource ? Localization.L("Seleziona cloud come sorgente") : Localization.L("Seleziona cloud come destinazione");
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            // AutoScroll with AutoScrollMinSize 700x260 makes the fixed-size table scroll instead
            // of being clipped when the window shrinks toward its 520x310 minimum.
            AutoScroll = true;
            ClientSize = new Size(710, 270);
            MinimumSize = new Size(520, 310);
            AutoScrollMinSize = new Size(700, 260);
            Font = new Font("Segoe UI", 9.0f);

            // The theme is applied after the form is shown. A theme failure is only written to the
            // startup diagnostics, so the dialog still opens.
            Shown += (s, e) => { try { UiTheme.Apply(this); } catch (Exception ex) { Program.WriteStartupDiagnostic("Tema cloud", ex); } };

            var table = new TableLayoutPanel
            {
                AutoSize = false,
                Size = new Size(700, 260),
                Location = new Point(0, 0),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                ColumnCount = 4,
                RowCount = 5,
                Padding = new Padding(14)
            };
            // Layout: a 155 px label column, a stretching path column and two 125 px button
            // columns. Five rows, with the last taking the remaining height for the status text
            // and the OK/Cancel buttons.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            table.Controls.Add(new Label { Text = Localization.L("Account cloud"), Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.BottomLeft }, 0, 0);
            providerBox = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            // These texts must match the ProviderRemotes keys, because SelectedProviderRemote
            // looks the remote up by the selected item's text.
            providerBox.Items.AddRange(new object[] { "Google Drive", "Dropbox", "OneDrive", "Synology Drive" });
            providerBox.SelectedIndex = 0;
            // Changing provider discards earlier browse results and typed text, since those
            // sub-paths belong to the previous remote.
            providerBox.SelectedIndexChanged += (s, e) => { browsedPaths.Clear(); pathBox.Clear(); statusLabel.Text = Localization.L("Seleziona una cartella oppure usa SFOGLIA CLOUD..."); statusLabel.ForeColor = Color.DimGray; };
            table.Controls.Add(providerBox, 0, 1);
            table.SetColumnSpan(providerBox, 4);

            table.Controls.Add(new Label { Text = asSource ? Localization.L("Cartella/e nel cloud") : Localization.L("Cartella nel cloud (facoltativa)"), Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.BottomLeft }, 0, 2);
            // Editable so a sub-path can be typed. The typed text is used only while browsedPaths
            // is empty.
            pathBox = new TextBox { Dock = DockStyle.Fill, ReadOnly = false };
            table.Controls.Add(pathBox, 0, 3);
            table.SetColumnSpan(pathBox, 2);

            var browse = new RoundedButton { Text = Localization.L("SFOGLIA CLOUD..."), Dock = DockStyle.Fill };
            browse.Click += (s, e) => BrowseCloud();
            table.Controls.Add(browse, 2, 3);

            var test = new RoundedButton { Text = Localization.L("TEST ACCESSO"), Dock = DockStyle.Fill };
            // The async lambda is safe to leave unobserved here because TestAsync catches every
            // exception itself and shows it in statusLabel.
            test.Click += async (s, e) => await TestAsync();
            table.Controls.Add(test, 3, 3);

            statusLabel = new Label { Text = asSource ? Localization.L("Puoi selezionare una o più cartelle cloud.") : Localization.L("Seleziona un account già collegato nella scheda Cloud."), Dock = DockStyle.Fill, ForeColor = Color.DimGray, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, AutoEllipsis = true };
            table.Controls.Add(statusLabel, 0, 4);
            table.SetColumnSpan(statusLabel, 2);

            // RightToLeft flow puts the first added control, CONFERMA, at the far right, with
            // ANNULLA to its left.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, AutoSize = false, Padding = new Padding(0, 4, 0, 0) };
            var ok = new RoundedButton { Text = Localization.L("CONFERMA"), Width = 105, Height = 30, Margin = new Padding(6, 0, 0, 0) };
            // Its DialogResult closes the dialog as Cancel without running Confirm, so the
            // selected paths stay empty.
            var cancel = new RoundedButton { Text = Localization.L("ANNULLA"), Width = 95, Height = 30, DialogResult = DialogResult.Cancel, Margin = new Padding(6, 0, 0, 0) };
            ok.Click += (s, e) => Confirm();
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            table.Controls.Add(buttons, 2, 4);
            table.SetColumnSpan(buttons, 2);

            Controls.Add(table);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Turns the combo text into the rclone remote name and refuses remotes not listed by
        /// rclone listremotes. This spawns rclone on every call. Each failure is an
        /// InvalidOperationException whose message the callers show to the user.
        /// </summary>
        private string SelectedProviderRemote()
        {
            if (providerBox.SelectedItem == null) throw new InvalidOperationException(Localization.L("Seleziona un account cloud."));
            var provider = providerBox.SelectedItem.ToString();
            if (!CloudSupport.ProviderRemotes.TryGetValue(provider, out var remote)) throw new InvalidOperationException(Localization.L("Provider cloud non valido."));
            if (!CloudSupport.IsRemoteConfigured(rclonePath, remote)) throw new InvalidOperationException(Localization.L("L'account ") + provider + Localization.L(" non è collegato. Collegalo prima nella scheda Cloud."));
            return remote;
        }

        private string BuildSelectedPath()
        {
            // Empty path text yields the remote root, for example "talrovel_google:".
            return CloudSupport.BuildCloudPath(SelectedProviderRemote(), pathBox.Text);
        }

        private void BrowseCloud()
        {
            try
            {
                var remote = SelectedProviderRemote();
                statusLabel.Text = Localization.L("Lettura delle cartelle cloud in corso...");
                statusLabel.ForeColor = Color.DarkOrange;
                // The browser dialog performs its own rclone listing. Its SelectedFolders are
                // plain sub-paths that are combined with the remote only in TestAsync and Confirm.
                using (var picker = new CloudFolderBrowserForm(rclonePath, remote, providerBox.SelectedItem.ToString(), asSource))
                {
                    if (picker.ShowDialog(this) != DialogResult.OK)
                    {
                        statusLabel.Text = Localization.L("Selezione annullata.");
                        statusLabel.ForeColor = Color.DimGray;
                        return;
                    }
                    browsedPaths.Clear();
                    browsedPaths.AddRange(picker.SelectedFolders);
                    // One folder shows its path, several show a count text, none clears the box.
                    // The count text is never parsed, because browsedPaths is used whenever it is
                    // non-empty.
                    if (browsedPaths.Count == 1) pathBox.Text = browsedPaths[0];
                    else if (browsedPaths.Count > 1) pathBox.Text = browsedPaths.Count + Localization.L(" cartelle selezionate");
                    else pathBox.Text = string.Empty;
                    statusLabel.Text = browsedPaths.Count > 1 ? browsedPaths.Count + Localization.L(" cartelle selezionate.") : Localization.L("Cartella selezionata.");
                    statusLabel.ForeColor = Color.DarkGreen;
                }
            }
            catch (Exception ex)
            {
                statusLabel.Text = ex.Message;
                statusLabel.ForeColor = Color.Firebrick;
            }
        }

        private async Task TestAsync()
        {
            try
            {
                statusLabel.Text = Localization.L("Verifica accesso in corso...");
                // The Select runs on the UI thread because ToList forces it before Task.Run, so
                // SelectedProviderRemote, and with it rclone listremotes, runs once per browsed
                // path.
                var paths = browsedPaths.Count > 0 ? browsedPaths.Select(x => CloudSupport.BuildCloudPath(SelectedProviderRemote(), x)).ToList() : new List<string> { BuildSelectedPath() };
                // TestPath throws on the first inaccessible path. That stops the loop and brings
                // that path's error to the catch below.
                await Task.Run(() => { foreach (var p in paths) CloudSupport.TestPath(rclonePath, p); });
                statusLabel.Text = paths.Count > 1 ? Localization.L("Tutte le cartelle cloud sono accessibili.") : Localization.L("Percorso cloud accessibile.");
                statusLabel.ForeColor = Color.DarkGreen;
            }
            catch (Exception ex)
            {
                statusLabel.Text = ex.Message;
                statusLabel.ForeColor = Color.Firebrick;
            }
        }

        private void Confirm()
        {
            try
            {
                var remote = SelectedProviderRemote();
                // The remote is resolved once and reused for every browsed sub-path. Any failure
                // here or below keeps the dialog open and shows a warning box.
                SelectedCloudPaths = browsedPaths.Count > 0 ? browsedPaths.Select(x => CloudSupport.BuildCloudPath(remote, x)).ToList() : new List<string> { BuildSelectedPath() };
                if (!asSource && SelectedCloudPaths.Count > 1) throw new InvalidOperationException(Localization.L("Per la destinazione puoi selezionare una sola cartella cloud."));
                // The list always holds at least one path at this point, so SelectedCloudPath is
                // its first entry.
                SelectedCloudPath = SelectedCloudPaths.FirstOrDefault() ?? BuildSelectedPath();
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Localization.L("Cloud"), MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }

    /// <summary>
    /// Every method runs rclone synchronously on the calling thread. The Async variants only wrap
    /// those calls in Task.Run.
    /// </summary>
    internal static class CloudSupport
    {
        /// <summary>
        /// Provider names shown in the UI mapped to fixed remote names in the private config.
        /// Lookup ignores case, so "dropbox" also resolves.
        /// </summary>
        public static readonly Dictionary<string, string> ProviderRemotes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Google Drive", "talrovel_google" },
            { "Dropbox", "talrovel_dropbox" },
            { "OneDrive", "talrovel_onedrive" },
            { "Synology Drive", "talrovel_synology" }
        };

        // Percorso cloud nella forma nativa di rclone: <remote>:<sotto/percorso>. Un nome di un solo carattere è un'unità (C:).
        public static bool IsCloudPath(string path)
        {
            // UNC paths and paths starting with "/" are never cloud paths. Examples:
            // "talrovel_google:Foto" has its colon at 15 and no slash before it, so it is true.
            // "C:\Data" has its colon at 1, below 2, so it is false. "dir/a:b" has a slash before
            // the colon, so it is false.
            if (string.IsNullOrWhiteSpace(path) || path.StartsWith(@"\\") || path.StartsWith("/")) return false;
            int colon = path.IndexOf(':');
            return colon >= 2 && path.IndexOfAny(new[] { '\\', '/' }, 0, colon) < 0;
        }

        public static string BuildCloudPath(string remote, string subPath)
        {
            // Trailing colons are stripped, so both "remote" and "remote:" are accepted. A name
            // shorter than two characters is refused because IsCloudPath would treat it as a drive
            // letter.
            remote = (remote ?? string.Empty).Trim().TrimEnd(':');
            if (remote.Length < 2 || remote.IndexOfAny(new[] { ':', '/', '\\' }) >= 0) throw new InvalidOperationException(Localization.L("Remote cloud non valido."));
            // Example: " \Foto\2020\ " becomes "/Foto/2020/" after replacing and trimming spaces,
            // then "Foto/2020" after trimming slashes, giving "remote:Foto/2020". Any ".." segment
            // is rejected.
            string sub = (subPath ?? string.Empty).Replace('\\', '/').Trim().Trim('/');
            if (sub.Split('/').Any(part => part == ".." )) throw new InvalidOperationException(Localization.L("Percorso cloud non valido."));
            return remote + ":" + sub;
        }

        public static string CloudSubPath(string cloudPath)
        {
            if (string.IsNullOrEmpty(cloudPath)) return string.Empty;
            int colon = cloudPath.IndexOf(':');
            // Returns everything after the first colon with the slashes trimmed. "r:/a/b/" gives
            // "a/b". Null, empty or colon-less input gives an empty string.
            return colon < 0 ? string.Empty : cloudPath.Substring(colon + 1).Trim('/');
        }

        public static string CombineCloudPath(string cloudPath, string relative)
        {
            string rel = (relative ?? string.Empty).Replace('\\', '/').Trim('/');
            if (rel.Length == 0) return cloudPath;
            // A separator is added only when needed: ("r:", "x\y") gives "r:x/y", ("r:a/", "x")
            // gives "r:a/x" and ("r:a", "x") gives "r:a/x". An empty relative path returns
            // cloudPath unchanged.
            return cloudPath.EndsWith(":") || cloudPath.EndsWith("/") ? cloudPath + rel : cloudPath + "/" + rel;
        }

        public static string ProviderNameFromCloudPath(string cloudPath)
        {
            // Reverse lookup of ProviderRemotes by remote name, ignoring case. An unknown remote
            // is returned as its raw name.
            string remote = RemoteName(cloudPath);
            foreach (var pair in ProviderRemotes)
            {
                if (string.Equals(pair.Value, remote, StringComparison.OrdinalIgnoreCase)) return pair.Key;
            }
            return remote;
        }

        public static string DisplayName(string cloudPath)
        {
            string sub = CloudSubPath(cloudPath);
            // Returns the last path segment, or the provider name at the root.
            // "talrovel_dropbox:Docs/Work" gives "Work", and "talrovel_dropbox:" gives "Dropbox".
            return sub.Length == 0 ? ProviderNameFromCloudPath(cloudPath) : sub.Substring(sub.LastIndexOf('/') + 1);
        }

        public static bool IsSynologyProvider(string providerOrRemote)
        {
            // Substring match, so both the provider text "Synology Drive" and the remote name
            // "talrovel_synology" qualify.
            return (providerOrRemote ?? string.Empty).IndexOf("synology", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string RemoteName(string cloudPath)
        {
            int colon = (cloudPath ?? string.Empty).IndexOf(':');
            // Returns the text before the first colon. Without a colon, the whole string is taken
            // as the remote name.
            return colon < 0 ? (cloudPath ?? string.Empty) : cloudPath.Substring(0, colon);
        }

        /// <summary>
        /// One item of a single-level listing, as shown by the folder browser.
        /// </summary>
        internal sealed class CloudBrowseEntry
        {
            public string Name { get; set; }
            public bool IsDirectory { get; set; }
            public long Size { get; set; }
        }

        /// <summary>
        /// One file from a recursive listing. RelativePath is relative to the listed root. ObjectId
        /// is the backend's identifier, needed by CopyCloudFileByIdToStream when names collide.
        /// </summary>
        internal sealed class CloudFileEntry
        {
            public string RelativePath { get; set; }
            public long Size { get; set; }
            public string ObjectId { get; set; }
        }

        /// <summary>
        /// One object in rclone lsjson output. DataContractJsonSerializer matches the property
        /// names to the JSON keys case-sensitively, so Path, Name, Size, IsDir and ID must keep
        /// this spelling.
        /// </summary>
        [DataContract]
        private sealed class ListItem
        {
            [DataMember] public string Path { get; set; }
            [DataMember] public string Name { get; set; }
            [DataMember] public long Size { get; set; }
            [DataMember] public bool IsDir { get; set; }
            [DataMember] public string ID { get; set; }
        }

        /// <summary>
        /// One reply from rclone's non-interactive config. An empty State means configuration is
        /// finished. Otherwise Option names the next question and State must be sent back with
        /// --continue.
        /// </summary>
        [DataContract]
        private sealed class ConfigStep
        {
            [DataMember] public string State { get; set; }
            [DataMember] public ConfigOption Option { get; set; }
            [DataMember] public string Error { get; set; }
        }

        [DataContract]
        private sealed class ConfigOption
        {
            [DataMember] public string Name { get; set; }
            /// <summary>
            /// Candidate values offered by rclone. AutoAnswer uses only the first one, and only for
            /// config_driveid.
            /// </summary>
            [DataMember] public List<ConfigExample> Examples { get; set; }
        }

        [DataContract]
        private sealed class ConfigExample
        {
            [DataMember] public string Value { get; set; }
        }

        /// <summary>
        /// Local port where rclone waits for the OAuth browser redirect. CheckOAuthPort probes it
        /// before any OAuth configuration starts.
        /// </summary>
        private const int OAuthPort = 53682;
        /// <summary>
        /// Shared between the UI thread and the worker running RunConnection.
        /// BeginCloudConnectionAttempt sets it, or RunConnection creates it lazily.
        /// CancelCurrentRcloneOperation cancels it. RunConnection's finally and
        /// EndCloudConnectionAttempt clear it. Backup transfers never read it.
        /// </summary>
        private static CancellationTokenSource connectionCancel;

        // Configurazione privata di rclone nella cartella dati: la leggono anche le esecuzioni pianificate.
        public static string RcloneConfigPath
        {
            get { return Path.Combine(AppConfig.DataFolder, "rclone.conf"); }
        }

        // ---- rclone: ricerca, installazione, verifica ----

        public static string ResolveRclonePath(AppConfig config)
        {
            // Search order: the configured path if that file exists, then the copy installed by
            // InstallOrUpdateRclone under the data folder, then each PATH entry trying
            // "rclone.exe" before "rclone". An empty string means not found.
            if (config != null && !string.IsNullOrWhiteSpace(config.RclonePath) && File.Exists(config.RclonePath)) return config.RclonePath;
            string installed = Path.Combine(AppConfig.DataFolder, "rclone", "rclone.exe");
            if (File.Exists(installed)) return installed;
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator))
            {
                foreach (string name in new[] { "rclone.exe", "rclone" })
                {
                    try
                    {
                        // Quotes around a PATH entry are stripped and blank entries skipped. An
                        // entry with invalid characters makes Path.Combine throw ArgumentException
                        // and is ignored.
                        string candidate = Path.Combine(dir.Trim().Trim('"'), name);
                        if (dir.Trim().Length > 0 && File.Exists(candidate)) return candidate;
                    }
                    catch (ArgumentException) { }
                }
            }
            return string.Empty;
        }

        public static Task<string> InstallOrUpdateRcloneAsync()
        {
            return Task.Run(() => InstallOrUpdateRclone(null));
        }

        public static string InstallOrUpdateRclone(Action<string> status)
        {
            const string url = "https://downloads.rclone.org/rclone-current-windows-amd64.zip";
            string folder = Path.Combine(AppConfig.DataFolder, "rclone");
            // A GUID in the temp file name keeps repeated or parallel downloads from clashing. The
            // finally below deletes the file whether installation succeeds or fails.
            string zip = Path.Combine(Path.GetTempPath(), "rclone_" + Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                status?.Invoke(Localization.L("Download di rclone in corso..."));
                try
                {
                    // Adds TLS 1.2 to the protocols already enabled without removing any. The
                    // setting is process-wide.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    using (var web = new WebClient()) web.DownloadFile(url, zip);
                }
                catch (Exception)
                {
                    status?.Invoke(Localization.L("Primo tentativo non riuscito. Nuovo download tramite curl..."));
                    // Fallback through curl: -L follows redirects, -f makes HTTP errors end with a
                    // non-zero exit code and -s silences progress output. A non-zero code becomes
                    // a WebException.
                    using (var curl = Process.Start(new ProcessStartInfo("curl", "-L -f -s -o " + Quote(zip) + " " + Quote(url)) { UseShellExecute = false, CreateNoWindow = true }))
                    {
                        curl.WaitForExit();
                        if (curl.ExitCode != 0) throw new WebException(Localization.L("rclone ha terminato con codice ") + curl.ExitCode + " (curl).");
                    }
                }
                using (var archive = ZipFile.OpenRead(zip))
                {
                    // Takes the first entry named rclone.exe, whatever folder it sits in inside
                    // the archive.
                    var entry = archive.Entries.FirstOrDefault(e => string.Equals(e.Name, "rclone.exe", StringComparison.OrdinalIgnoreCase));
                    if (entry == null) throw new FileNotFoundException(Localization.L("rclone.exe non trovato nel pacchetto scaricato."));
                    Directory.CreateDirectory(folder);
                    string target = Path.Combine(folder, "rclone.exe");
                    // Overwrite is true, so an existing copy is replaced. Running this again
                    // therefore updates rclone.
                    entry.ExtractToFile(target, true);
                    status?.Invoke(Localization.L("rclone installato correttamente."));
                    return target;
                }
            }
            finally { ForceDeleteFile(zip); }
        }

        public static Task CheckRcloneAsync(string rclonePath)
        {
            return Task.Run(() =>
            {
                // The data folder must exist because every call passes the config file inside it.
                // Exit code 0 from "rclone version" shows the executable starts.
                Directory.CreateDirectory(AppConfig.DataFolder);
                var result = Run(rclonePath, CancellationToken.None, "version");
                if (result.Code != 0) throw Failure(result);
            });
        }

        // ---- account: elenco, verifica, collegamento, scollegamento ----

        public static bool IsRemoteConfigured(string rclone, string remote)
        {
            // Any failure, including a missing or broken executable, counts as not configured
            // instead of propagating.
            try { return GetRemotes(rclone).Contains(remote, StringComparer.OrdinalIgnoreCase); }
            catch (Exception) { return false; }
        }

        public static Task<List<string>> GetRemotesAsync(string rclone)
        {
            return Task.Run(() => GetRemotes(rclone));
        }

        private static List<string> GetRemotes(string rclone)
        {
            var result = Run(rclone, CancellationToken.None, "listremotes");
            if (result.Code != 0) throw Failure(result);
            // listremotes prints one "name:" per line. "talrovel_google:\r\ntalrovel_dropbox:\r\n"
            // gives [talrovel_google, talrovel_dropbox].
            return result.Output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim().TrimEnd(':')).Where(x => x.Length > 0).ToList();
        }

        public static Task VerifyCloudDriveAsync(string rclone, string remote, string rootPath)
        {
            return Task.Run(() => Verify(rclone, rootPath));
        }

        public static void TestRemoteConnection(string rclone, string remote)
        {
            Verify(rclone, remote + ":");
        }

        private static void Verify(string rclone, string rootPath)
        {
            // Lists only the top level (--max-depth 1), which is enough to prove credentials and
            // connectivity. stderr is turned into a readable message by FormatConnectionError.
            var result = Run(rclone, CancellationToken.None, "lsf", rootPath, "--max-depth", "1");
            if (result.Code != 0) throw new InvalidOperationException(FormatConnectionError(result.Error));
        }

        public static void TestPath(string rclone, string cloudPath)
        {
            // Unlike Verify, the raw rclone error is appended under the technical details instead
            // of being classified.
            var result = Run(rclone, CancellationToken.None, "lsjson", cloudPath, "--max-depth", "1", "--no-mimetype");
            if (result.Code != 0) throw new InvalidOperationException(Localization.L("Percorso cloud non accessibile.") + Localization.L("\r\n\r\nDettagli tecnici:\r\n") + result.Error);
        }

        // Synology Drive via WebDAV: host o indirizzo completo; il bool accetta il certificato HTTPS non attendibile del NAS.
        public static Task ConfigureSynologyWebDavAsync(string rclone, string remote, string host, string userName, string password, bool acceptUntrustedCertificate)
        {
            // Credentials are stored and the remote created first. The remote root is then listed
            // to confirm the server accepts them.
            return Task.Run(() =>
            {
                CreateWebDavRemote(rclone, remote, WebDavUrl(host), userName, password, acceptUntrustedCertificate);
                Verify(rclone, remote + ":");
            });
        }

        public static void ConfigureWebDavRemote(string rclone, string remote, string serverUrl, string userName, string password, bool alreadyExists)
        {
            // The certificate choice comes from the saved AppConfig rather than from a parameter.
            CreateWebDavRemote(rclone, remote, WebDavUrl(serverUrl), userName, password, AppConfig.Load().SynologyAcceptUntrustedCertificate);
        }

        private static string WebDavUrl(string host)
        {
            string text = (host ?? string.Empty).Trim();
            if (text.Length == 0) throw new InvalidOperationException(Localization.L("Inserire l'indirizzo WebDAV del Synology."));
            if (text.IndexOf("://", StringComparison.Ordinal) < 0) text = "https://" + text + (text.Contains(":") ? string.Empty : ":5006");
            Uri uri;
            if (!Uri.TryCreate(text, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) || uri.Host.Length == 0)
                throw new InvalidOperationException(Localization.L("L'indirizzo WebDAV non è valido."));
            return uri.AbsoluteUri;
        }

        private static void CreateWebDavRemote(string rclone, string remote, string url, string userName, string password, bool acceptUntrustedCertificate)
        {
            // Saved before rclone creates the remote, so the Verify call that follows already
            // finds the certificate setting when Execute looks it up.
            SynologyCredentialStore.Save(remote, url, userName, password, acceptUntrustedCertificate);
            // --obscure has rclone obscure the plain password before writing the config.
            // --non-interactive prevents any prompt that would block the hidden process.
            var result = Run(rclone, CancellationToken.None, "config", "create", remote, "webdav", "url=" + url, "vendor=other", "user=" + (userName ?? string.Empty), "pass=" + (password ?? string.Empty), "--obscure", "--non-interactive");
            if (result.Code != 0) throw Failure(result);
        }

        public static Task ConfigureCloudRemoteAsync(string rclone, string remote, string provider, string rootPath, string localProbeFile, string remoteProbePath)
        {
            // The whole OAuth exchange and the probe run under RunConnection's token, so user
            // cancellation and the 10-minute timeout cover every step.
            return Task.Run(() => RunConnection(token =>
            {
                ConfigureOAuth(rclone, provider, remote, token);
                // Verifica finale reale: il file di prova viene scritto e cancellato dal cloud.
                var copy = Run(rclone, token, "copyto", localProbeFile, remoteProbePath);
                if (copy.Code != 0) throw new InvalidOperationException(FormatConnectionError(copy.Error));
                // The probe file is removed again, so a successful check leaves nothing in the
                // cloud. Either failure is reported through FormatConnectionError.
                var delete = Run(rclone, token, "deletefile", remoteProbePath);
                if (delete.Code != 0) throw new InvalidOperationException(FormatConnectionError(delete.Error));
            }));
        }

        public static void ConfigureOAuthRemote(string rclone, string provider, string remote, bool alreadyExists)
        {
            RunConnection(token => ConfigureOAuth(rclone, provider, remote, token));
        }

        private static void RunConnection(Action<CancellationToken> work)
        {
            // Il token di BeginCloudConnectionAttempt resta valido: un annullamento gia chiesto non si perde.
            var cancel = connectionCancel ?? (connectionCancel = new CancellationTokenSource());
            // The linked token fires when the user cancels or after 10 minutes, whichever comes
            // first.
            using (var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(10)))
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token, timeout.Token))
            {
                // The first filter picks the timeout message only when the timer fired and the
                // user did not cancel. Every other cancellation becomes the user-cancelled
                // message. The finally clears the shared source only if no newer attempt has
                // replaced it meanwhile.
                try { work(linked.Token); }
                catch (OperationCanceledException) when (timeout.IsCancellationRequested && !cancel.IsCancellationRequested)
                {
                    throw new TimeoutException(Localization.L("Autorizzazione cloud scaduta. Ripetere il collegamento e completare l'accesso nel browser entro 10 minuti."));
                }
                catch (OperationCanceledException)
                {
                    throw new OperationCanceledException(Localization.L("Collegamento cloud annullato dall'utente."));
                }
                finally { if (connectionCancel == cancel) connectionCancel = null; }
            }
        }

        // OAuth con la macchina a stati non interattiva di rclone: rclone apre il browser e attende il login su 127.0.0.1:53682.
        private static void ConfigureOAuth(string rclone, string provider, string remote, CancellationToken token)
        {
            // Only Google Drive, Dropbox and OneDrive map to rclone backend types. Any other
            // provider text is rejected. Google Drive also receives scope=drive.
            string type = provider == "Google Drive" ? "drive" : provider == "Dropbox" ? "dropbox" : provider == "OneDrive" ? "onedrive" : null;
            if (type == null) throw new InvalidOperationException(Localization.L("Provider OAuth non supportato."));
            // The port is checked first, so a busy port fails with a clear message before rclone
            // tries to open the browser.
            CheckOAuthPort();
            var args = new List<string> { "config", "create", remote, type };
            if (type == "drive") args.Add("scope=drive");
            args.Add("--non-interactive");
            var step = RunConfigStep(rclone, args, token);
            // Each reply with a non-empty State is answered by AutoAnswer and sent back through
            // config update --continue, and an empty State ends the loop. Rounds 0 to 19 are
            // allowed, so a twenty-first follow-up reply throws instead of looping forever.
            for (int round = 0; !string.IsNullOrEmpty(step.State); round++)
            {
                if (round >= 20) throw new InvalidOperationException(Localization.L("Configurazione OneDrive non completata: troppe richieste consecutive da rclone."));
                if (step.Option == null || string.IsNullOrEmpty(step.Option.Name)) throw new InvalidOperationException(Localization.L("OneDrive: rclone ha richiesto una configurazione senza fornire le opzioni necessarie."));
                // Cancellation is checked between rounds. Execute also kills rclone if
                // cancellation arrives while a step is running.
                token.ThrowIfCancellationRequested();
                step = RunConfigStep(rclone, new List<string> { "config", "update", remote, "--continue", "--state", step.State, "--result", AutoAnswer(step.Option), "--non-interactive" }, token);
            }
        }

        private static ConfigStep RunConfigStep(string rclone, List<string> args, CancellationToken token)
        {
            // The step JSON comes from stdout. A parse failure is raised here only when the exit
            // code is 0. With a non-zero code the check below reports it using stderr.
            var result = Execute(rclone, args, token, null, null, null);
            ConfigStep step = null;
            try { step = ParseJson<ConfigStep>(result.Output); }
            catch (Exception) { if (result.Code == 0) throw new InvalidOperationException(Localization.L("OneDrive: risposta di configurazione rclone non riconosciuta.")); }
            if (result.Code != 0 || step == null || !string.IsNullOrEmpty(step.Error))
                throw new InvalidOperationException(FormatConnectionError(step != null && !string.IsNullOrEmpty(step.Error) ? step.Error : result.Error));
            return step;
        }

        private static string AutoAnswer(ConfigOption option)
        {
            // Fixed answers chosen by question name. config_driveid takes the first offered
            // example. Any other question, or config_driveid without examples, throws.
            switch (option.Name)
            {
                case "config_is_local": return "true";
                case "config_change_team_drive": return "false";
                case "config_type": return "onedrive";
                case "config_drive_ok": return "true";
                case "config_driveid":
                    if (option.Examples != null && option.Examples.Count > 0) return option.Examples[0].Value;
                    break;
            }
            throw new InvalidOperationException(Localization.L("OneDrive: impossibile determinare automaticamente la risposta per '") + option.Name + "'.");
        }

        /// <summary>
        /// Probes by binding a loopback listener on the port and releasing it at once. Success
        /// means nothing else holds the port. Failures are sorted into access denied, in use by an
        /// identifiable process, or a generic message.
        /// </summary>
        private static void CheckOAuthPort()
        {
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, OAuthPort);
                listener.Start();
                listener.Stop();
            }
            catch (SocketException ex)
            {
                string port = OAuthPort.ToString();
                if (ex.SocketErrorCode == SocketError.AccessDenied)
                    throw new InvalidOperationException(Localization.L("Impossibile avviare il collegamento cloud perché Windows ha riservato la porta OAuth 127.0.0.1:") + port + ". "
                        + Localization.L("Questo può accadere con Hyper-V, Host Network Service (HNS), WSL o componenti di rete Windows. ")
                        + Localization.L("Riavviare il PC e riprovare. Se il problema rimane, un amministratore può verificare le porte escluse di Windows con:\r\n")
                        + "netsh interface ipv4 show excludedportrange protocol=tcp" + Localization.L("\r\n\r\nDettaglio socket: ") + ex.Message);
                // Only AddressAlreadyInUse triggers the netstat lookup. A PID of 0 falls through
                // to the generic message.
                int pid = ex.SocketErrorCode == SocketError.AddressAlreadyInUse ? ListeningProcessId(OAuthPort) : 0;
                if (pid > 0)
                {
                    string name = null;
                    // The process may have exited or be inaccessible. In that case the name stays
                    // null and the message shows only the PID.
                    try { name = Process.GetProcessById(pid).ProcessName; } catch (Exception) { }
                    throw new InvalidOperationException(name != null
                        ? Localization.L("Impossibile avviare il collegamento cloud: la porta OAuth locale 127.0.0.1:") + port + Localization.L(" è già utilizzata dal processo ") + name + " (PID " + pid + ")" + Localization.L(".\r\n\r\nChiudere quel programma oppure riavviare Windows e riprovare.")
                        : Localization.L("Impossibile avviare il collegamento cloud: la porta OAuth locale 127.0.0.1:") + port + Localization.L(" è già occupata (PID ") + pid + Localization.L("). Chiudere il processo che la utilizza e riprovare."));
                }
                throw new InvalidOperationException(Localization.L("Impossibile avviare il collegamento cloud: rclone deve usare il callback locale 127.0.0.1:") + port + Localization.L(" ma la porta non è disponibile.") + Localization.L("\r\n\r\nDettaglio socket: ") + ex.Message);
            }
        }

        // Solo Windows: il processo in ascolto sulla porta, da "netstat -ano".
        private static int ListeningProcessId(int port)
        {
            if (Path.DirectorySeparatorChar != '\\') return 0;
            try
            {
                using (var netstat = Process.Start(new ProcessStartInfo("netstat", "-ano -p tcp") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true }))
                {
                    foreach (string line in netstat.StandardOutput.ReadToEnd().Split('\n'))
                    {
                        string[] parts = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                        int pid;
                        if (parts.Length >= 5 && parts[1].EndsWith(":" + port) && parts[3] == "LISTENING" && int.TryParse(parts[4], out pid)) return pid;
                    }
                }
            }
            catch (Exception) { }
            return 0;
        }

        public static void BeginCloudConnectionAttempt()
        {
            // Called by the UI before a connection starts. RunConnection then reuses this source,
            // and any previous source is simply replaced.
            connectionCancel = new CancellationTokenSource();
        }

        public static void EndCloudConnectionAttempt()
        {
            // After clearing, CancelCurrentRcloneOperation does nothing until a new attempt
            // begins.
            connectionCancel = null;
        }

        public static void CancelActiveCloudConnection(string rclone)
        {
            CancelCurrentRcloneOperation();
        }

        // Interrompe solo il collegamento in corso: i processi rclone dei backup hanno il proprio token.
        public static void CancelCurrentRcloneOperation()
        {
            // Read into a local once, so a concurrent clear between the null check and Cancel
            // cannot lead to a null call.
            var cancel = connectionCancel;
            if (cancel != null) cancel.Cancel();
        }

        public static void DeleteRemote(string rclone, string remote)
        {
            // config delete removes the remote from the private config file only.
            var result = Run(rclone, CancellationToken.None, "config", "delete", remote);
            if (result.Code != 0) throw Failure(result);
        }

        // Il chiamante passa sempre false; le credenziali Synology sono cancellate a parte.
        public static Task DeleteRemoteAsync(string rclone, string remote, bool deleteSynologyCredentials)
        {
            return Task.Run(() => DeleteRemote(rclone, remote));
        }

        public static string CreateTemporaryProbeFile()
        {
            // The GUID makes each probe name unique. The content holds the UTC time in round-trip
            // "o" format.
            string path = Path.Combine(Path.GetTempPath(), "ZALNONIA_TEST_EQUILIBRIO_" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(path, "ZalnoNia " + DateTime.UtcNow.ToString("o"));
            return path;
        }

        // Pulizia del file di prova: anche prima che il remote esista, quindi nessun errore viene propagato.
        public static Task DeleteCloudPathAsync(string rclone, string remote, string remotePath)
        {
            return Task.Run(() =>
            {
                // Exceptions from starting rclone are swallowed as well, and the exit code is
                // ignored.
                try { Run(rclone, CancellationToken.None, "deletefile", remotePath); } catch (Exception) { }
            });
        }

        public static void ForceDeleteFile(string path)
        {
            // Up to three attempts, 200 ms apart, each first resetting the attributes to Normal so
            // read-only files can be deleted. A blank path or a missing file returns quietly, and
            // after the third failure it gives up without an error.
            for (int attempt = 0; attempt < 3 && !string.IsNullOrWhiteSpace(path); attempt++)
            {
                try
                {
                    if (!File.Exists(path)) return;
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                    return;
                }
                catch (Exception) { Thread.Sleep(200); }
            }
        }

        public static string FormatConnectionError(string raw)
        {
            string text = (raw ?? string.Empty).Trim();
            // Case-insensitive substring tests in a fixed order, where the first match wins. "401
            // Unauthorized" gives the credentials message. Text containing both "timeout" and
            // "401" gets the timeout message because that test comes earlier. Unmatched text is
            // returned in full under the technical details.
            Func<string[], bool> has = keys => keys.Any(k => text.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);
            if (text.Length == 0) return Localization.L("Errore sconosciuto durante il test della connessione.");
            if (has(new[] { "no such host" })) return Localization.L("Impossibile risolvere il nome del server. Controllare nome host, indirizzo IP e DNS.");
            if (has(new[] { "connection refused" })) return Localization.L("Connessione rifiutata. Controllare che il servizio sia attivo e che la porta sia corretta.");
            if (has(new[] { "timeout", "deadline" })) return Localization.L("Tempo di connessione scaduto. Controllare rete, firewall, indirizzo e porta.");
            if (has(new[] { "401", "Unauthorized" })) return Localization.L("Credenziali non accettate. Controllare nome utente, password e autorizzazioni.");
            if (has(new[] { "53682", "bind" })) return Localization.L("La porta OAuth locale 53682 non è disponibile. Chiudere eventuali collegamenti cloud rimasti aperti e riprovare.");
            if (has(new[] { "403", "Forbidden" })) return Localization.L("Accesso negato. L'account non dispone delle autorizzazioni necessarie.");
            if (has(new[] { "x509", "certificate", "tls", "HTTP response to HTTPS client" })) return Localization.L("Errore del certificato o della connessione TLS. Controllare HTTPS e il certificato del server.");
            return Localization.L("La connessione non è riuscita.") + Localization.L("\r\n\r\nDettagli tecnici:\r\n") + text;
        }

        // ---- sfoglia e dati del backup ----

        public static List<CloudBrowseEntry> ListEntries(string rclone, string cloudPath)
        {
            // One level only, since -R is absent. Folders come first, then names sorted ignoring
            // case.
            var result = Run(rclone, CancellationToken.None, "lsjson", cloudPath, "--no-mimetype");
            if (result.Code != 0) throw new InvalidOperationException(FormatConnectionError(result.Error));
            return ParseList(result.Output, Localization.L("Impossibile interpretare il contenuto cloud restituito da rclone."))
                .Select(item => new CloudBrowseEntry { Name = item.Name, IsDirectory = item.IsDir, Size = item.Size })
                .OrderBy(entry => entry.IsDirectory ? 0 : 1).ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static List<CloudFileEntry> ListFilesRecursiveWithSize(string rclone, string cloudPath)
        {
            // -R recurses and --files-only drops directories. Each item's Path is relative to
            // cloudPath.
            var result = Run(rclone, CancellationToken.None, "lsjson", "-R", "--files-only", "--no-mimetype", cloudPath);
            if (result.Code != 0) throw new InvalidOperationException(Localization.L("Impossibile leggere i file del cloud.") + Localization.L("\r\n\r\nDettagli tecnici:\r\n") + result.Error);
            return ParseList(result.Output, Localization.L("Impossibile interpretare l'elenco dei file cloud restituito da rclone."))
                .Select(item => new CloudFileEntry { RelativePath = item.Path, Size = item.Size, ObjectId = item.ID }).ToList();
        }

        public static void Transfer(string rclone, string source, string destination, bool mirror, int transfers, int checkers, Action<string, bool> log, IProgress<BackupProgress> progress, CancellationToken token)
        {
            // Un singolo file va copiato con copyto: la destinazione indica già il nome del file.
            string command = !IsCloudPath(source) && LongPathSupport.FileExists(source) ? "copyto" : mirror ? "sync" : "copy";
            // transfers and checkers are raised to at least 1. --stats 1s, --stats-one-line and -v
            // make rclone print a one-line status every second plus a line per file, which the
            // parser below relies on.
            var args = new List<string> { command, source, destination, "--transfers", Math.Max(1, transfers).ToString(), "--checkers", Math.Max(1, checkers).ToString(), "--stats", "1s", "--stats-one-line", "-v" };
            int percent = 0;
            long files = 0;
            // This callback runs on Execute's stderr reader task, not on the caller's thread.
            // percent and files persist across lines.
            var result = Execute(rclone, args, token, line =>
            {
                // The second log argument is true for ordinary lines and false for ERROR,
                // CRITICAL, FATAL or NOTICE lines.
                bool important = Regex.IsMatch(line, @" (ERROR|CRITICAL|FATAL|NOTICE) ?:");
                if (log != null) log("RCLONE: " + line, !important);
                // A stats line containing "42%," sets percent to 42, capped at 100. A line like
                // "INFO  : docs/a.txt: Copied" counts one file and becomes CurrentItem. TotalFiles
                // is always reported as 0.
                var stats = Regex.Match(line, @"(\d+)%,");
                var copied = Regex.Match(line, @"INFO\s+:\s+(.+?): (Copied|Updated|Deleted)");
                if (stats.Success) percent = Math.Min(100, int.Parse(stats.Groups[1].Value));
                if (copied.Success) files++;
                if ((stats.Success || copied.Success) && progress != null)
                    progress.Report(new BackupProgress { Percent = percent, CurrentItem = copied.Success ? copied.Groups[1].Value : source, FilesProcessed = files, TotalFiles = 0 });
            }, null, null);
            if (result.Code != 0) throw new InvalidOperationException(Localization.L("rclone ha terminato con codice ") + result.Code + Localization.L(". Controllare il log completo."));
        }

        public static void CopyCloudBatchToDirectory(string rclone, string remoteRoot, List<string> relativePaths, string localDirectory, int maxParallel, CancellationToken token)
        {
            if (string.IsNullOrWhiteSpace(localDirectory)) throw new ArgumentException(Localization.L("Destinazione temporanea non valida."));
            // Paths are written one per line, so a line break inside a name would split it into
            // two entries. Null entries are refused as well.
            if (relativePaths.Any(p => p == null || p.IndexOf('\r') >= 0 || p.IndexOf('\n') >= 0)) throw new InvalidOperationException(Localization.L("Un nome cloud contiene un ritorno a capo e non puo essere inserito nella lista batch."));
            // The list file lives in a working folder under local application data, not in the
            // destination.
            string buffer = Path.Combine(WorkParent(Localization.L("Destinazione temporanea non valida.")), "WelleVik", "InternalBuffer");
            Directory.CreateDirectory(buffer);
            string list = Path.Combine(buffer, ".eef_files_" + Guid.NewGuid().ToString("N"));
            try
            {
                // UTF-8 without BOM, each path followed by CRLF. --files-from-raw reads the lines
                // verbatim, and --no-traverse avoids listing the whole destination.
                File.WriteAllText(list, string.Join("\r\n", relativePaths) + "\r\n", new UTF8Encoding(false));
                var args = new List<string> { "copy", remoteRoot, localDirectory, "--files-from-raw", list, "--no-traverse", "--transfers", Math.Max(1, maxParallel).ToString() };
                var result = Execute(rclone, args, token, null, null, Localization.L("Impossibile avviare rclone per il gruppo di file cloud."));
                if (result.Code != 0) throw new InvalidOperationException(Localization.L("rclone non ha completato il gruppo di file cloud (codice ") + result.Code + ")." + Localization.L("\r\n\r\nDettagli tecnici:\r\n") + result.Error);
            }
            finally { ForceDeleteFile(list); }
        }

        public static void CopyCloudFileToStream(string rclone, string cloudPath, Stream output, CancellationToken token)
        {
            // rclone cat writes the file bytes to stdout, and Execute copies them straight into
            // output without decoding. output is not closed here.
            var result = Execute(rclone, new List<string> { "cat", cloudPath }, token, null, output, Localization.L("Impossibile avviare rclone per la lettura del file cloud."));
            if (result.Code != 0) throw new InvalidOperationException(Localization.L("rclone non ha potuto leggere il file cloud (codice ") + result.Code + ")." + Localization.L("\r\n\r\nDettagli tecnici:\r\n") + result.Error);
        }

        // Duplicati con lo stesso nome (Google Drive): l'oggetto è letto per ID in una cartella di lavoro.
        public static void CopyCloudFileByIdToStream(string rclone, string cloudPath, string objectId, Stream output, CancellationToken token)
        {
            if (string.IsNullOrWhiteSpace(objectId)) throw new InvalidOperationException(Localization.L("Identificativo cloud mancante."));
            // Each call gets its own "b_" folder, so the single file rclone writes can be found
            // with GetFiles. The folder is deleted afterwards, and errors during deletion are
            // ignored.
            string work = Path.Combine(WorkParent(Localization.L("Impossibile individuare l'area locale di lavoro per il cloud.")), "WelleVik", "InternalBuffer", "b_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try
            {
                // Arguments are the remote root, the object ID and a destination ending in a
                // separator, so the object is copied into work as a file.
                var args = new List<string> { "backend", "copyid", RemoteName(cloudPath) + ":", objectId, work + Path.DirectorySeparatorChar };
                var result = Execute(rclone, args, token, null, null, Localization.L("Impossibile avviare rclone per la lettura del duplicato cloud."));
                // Success requires both exit code 0 and a file actually present in work.
                string file = result.Code == 0 ? Directory.GetFiles(work).FirstOrDefault() : null;
                if (file == null) throw new InvalidOperationException(Localization.L("rclone non ha potuto leggere l'oggetto cloud tramite ID") + " (" + result.Code + ")." + Localization.L("\r\n\r\nDettagli tecnici:\r\n") + result.Error);
                using (var input = File.OpenRead(file)) input.CopyTo(output);
            }
            finally
            {
                try { Directory.Delete(work, true); } catch (Exception) { }
            }
        }

        private static string WorkParent(string error)
        {
            // Uses local application data, falling back to roaming application data. If both are
            // blank, the given message becomes an IOException.
            string parent = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(parent)) parent = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrWhiteSpace(parent)) throw new IOException(error);
            return parent;
        }

        // ---- esecuzione di rclone ----

        private sealed class RcloneResult
        {
            /// <summary>
            /// Exit code, stdout text (empty when stdout was streamed to a Stream) and trimmed
            /// stderr.
            /// </summary>
            public int Code;
            public string Output;
            public string Error;
        }

        private static RcloneResult Run(string rclone, CancellationToken token, params string[] args)
        {
            return Execute(rclone, args, token, null, null, null);
        }

        private static Exception Failure(RcloneResult result)
        {
            // Only builds the exception, and callers throw it themselves. The message contains the
            // exit code and the full stderr.
            return new InvalidOperationException(Localization.L("rclone ha terminato con codice ") + result.Code + "." + Localization.L("\r\n\r\nDettagli tecnici:\r\n") + result.Error);
        }

        // Ogni chiamata usa la configurazione privata; i remote con certificato non attendibile ricevono --no-check-certificate.
        private static RcloneResult Execute(string rclone, IList<string> args, CancellationToken token, Action<string> onErrorLine, Stream output, string startError)
        {
            var all = new List<string> { "--config", RcloneConfigPath };
            // If any argument looks like a cloud path whose remote was saved with the
            // untrusted-certificate option, --no-check-certificate is added once.
            if (args.Any(a => IsCloudPath(a) && SynologyCredentialStore.AcceptsUntrustedCertificate(RemoteName(a)))) all.Add("--no-check-certificate");
            all.AddRange(args);
            // All arguments are joined into a single command line through Quote, because this
            // ProcessStartInfo takes one argument string.
            var info = new ProcessStartInfo(rclone, string.Join(" ", all.Select(Quote)))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardErrorEncoding = Encoding.UTF8
            };
            // stdout is decoded as UTF-8 only when it is read as text. When it is streamed to
            // output, raw bytes are copied.
            if (output == null) info.StandardOutputEncoding = Encoding.UTF8;
            Process process;
            try
            {
                // Failure to start, such as a missing executable, becomes an
                // InvalidOperationException carrying startError or a generic message.
                Directory.CreateDirectory(AppConfig.DataFolder);
                process = Process.Start(info);
            }
            catch (Exception ex) { throw new InvalidOperationException((startError ?? Localization.L("Impossibile avviare rclone.")) + " " + ex.Message, ex); }
            using (process)
            {
                var errors = new StringBuilder();
                // stderr and stdout are drained at the same time, because reading them one after
                // the other could block rclone once a pipe buffer fills.
                Task errorTask = Task.Run(() =>
                {
                    string line;
                    while ((line = process.StandardError.ReadLine()) != null)
                    {
                        errors.AppendLine(line);
                        if (onErrorLine != null) onErrorLine(line);
                    }
                });
                Task<string> textTask = output == null ? process.StandardOutput.ReadToEndAsync() : null;
                Task copyTask = output != null ? process.StandardOutput.BaseStream.CopyToAsync(output) : null;
                // Waits in 200 ms slices to poll the token. On cancellation rclone is killed and
                // waited for, then OperationCanceledException is thrown.
                while (!process.WaitForExit(200))
                {
                    if (!token.IsCancellationRequested) continue;
                    try { process.Kill(); } catch (Exception) { }
                    process.WaitForExit();
                    token.ThrowIfCancellationRequested();
                }
                process.WaitForExit();
                // The reader tasks are awaited after exit, so Output and Error contain everything
                // rclone wrote and any read error surfaces here.
                errorTask.GetAwaiter().GetResult();
                if (copyTask != null) copyTask.GetAwaiter().GetResult();
                return new RcloneResult { Code = process.ExitCode, Output = textTask != null ? textTask.GetAwaiter().GetResult() : string.Empty, Error = errors.ToString().Trim() };
            }
        }

        // Windows divide gli argomenti con le regole di CommandLineToArgvW; Mono su Linux con quelle della shell.
        private static string Quote(string arg)
        {
            string text = arg ?? string.Empty;
            // Outside Windows, backslashes and double quotes are each escaped with a backslash and
            // the whole argument is wrapped in quotes.
            if (Path.DirectorySeparatorChar != '\\') return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            // Backslashes before a quote are doubled and the quote escaped, and trailing
            // backslashes are doubled so they cannot escape the closing quote. C:\dir\ becomes
            // "C:\dir\\", and a"b becomes "a\"b".
            text = Regex.Replace(text, @"(\\*)""", m => m.Groups[1].Value + m.Groups[1].Value + "\\\"");
            return "\"" + Regex.Replace(text, @"(\\+)$", "$1$1") + "\"";
        }

        private static List<ListItem> ParseList(string json, string error)
        {
            // A JSON null becomes an empty list. Any parse failure is replaced by the supplied
            // message, and the serializer details are dropped.
            try { return ParseJson<List<ListItem>>(json) ?? new List<ListItem>(); }
            catch (Exception) { throw new InvalidOperationException(error); }
        }

        private static T ParseJson<T>(string json)
        {
            // The serializer reads from a stream, so the text is first turned into UTF-8 bytes.
            // Null input is treated as empty text.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json ?? string.Empty)))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }
    }
}
