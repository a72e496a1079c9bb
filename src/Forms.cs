/*
 * Provides two Windows Forms dialogs used to open a backup archive and copy or restore its
 * contents. The explorer form starts loading when it is first shown. It reads the archive header,
 * asks for a password if the archive is encrypted, and hands the opening work to the progress
 * dialog. The progress dialog runs that work on a thread-pool task and updates its status text and
 * bar on the UI thread. Once a session is open, the tree shows folders built from entry names, and
 * selecting a node lists that folder's direct subfolders and files. The buttons extract the
 * selected items either under a chosen folder or back to the source paths recorded in the header,
 * and the session is disposed when the form closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using System.Xml.Linq;




namespace WelleVik
{
    /// <summary>
    /// Modal dialog that runs a caller-supplied, cancellable function off the UI thread and closes
    /// itself by setting DialogResult when the function returns or throws. After ShowDialog
    /// returns, callers read Result and Error.
    /// </summary>
    internal sealed class DecryptProgressForm : Form
    {
        /// <summary>
        /// Minimum time the success message stays visible, counted from the password confirmation.
        /// For example, if the password was confirmed 200 ms before the work finished, the dialog
        /// waits another 500 ms before closing.
        /// </summary>
        private const int MinConfirmationVisibleMs = 700;

        /// <summary>
        /// The work receives the cancellation token and the progress sink, and whatever it returns
        /// becomes Result.
        /// </summary>
        private readonly Func<System.Threading.CancellationToken, IProgress<EncryptionService.DecryptProgress>, object> _work;
        private readonly System.Threading.CancellationTokenSource _cts = new System.Threading.CancellationTokenSource();
        private readonly Label _status;
        private readonly ProgressBar _bar;
        private readonly RoundedButton _cancelButton;
        /// <summary>
        /// Set by the Cancel button. Once true, later progress reports are ignored and Finish skips
        /// the success display, so the dialog closes as soon as the work ends.
        /// </summary>
        private bool _cancelRequested;
        /// <summary>
        /// Stamped at the first progress report whose phase is past VerifyingPassword. If no such
        /// report arrives, it stays null, elapsed counts as 0 and the full 700 ms delay applies.
        /// </summary>
        private DateTime? _passwordConfirmedAt;
        /// <summary>
        /// Created only when the success message has to linger, and released in Dispose.
        /// </summary>
        private Timer _confirmationTimer;
        public object Result { get; private set; }
        public Exception Error { get; private set; }
        public DecryptProgressForm(string title, Func<System.Threading.CancellationToken, IProgress<EncryptionService.DecryptProgress>, object> work)
        {
            _work = work;
            Text = title;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            // With no control box there is no title-bar close button, so the Cancel button is the
            // user's only way to stop the work before it ends.
            ControlBox = false;
            ClientSize = new Size(460, 140);
            Font = new Font("Segoe UI", 9f);
            _status = new Label() { Text = Localization.L("Verifica della password in corso..."), AutoSize = false, Location = new Point(18, 18), Size = new Size(424, 40) };
            // The bar starts as a marquee because no byte total is known while the password is
            // being checked. A Maximum of 1000 lets OnProgress show progress in tenths of a
            // percent.
            _bar = new ProgressBar() { Location = new Point(18, 62), Size = new Size(424, 22), Minimum = 0, Maximum = 1000, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30 };
            _cancelButton = new RoundedButton() { Text = Localization.L("ANNULLA"), Location = new Point(354, 96), Size = new Size(88, 32) };
            // Cancelling only signals the token. The dialog stays open until the work returns or
            // throws and Finish runs. Disabling the button stops repeated requests.
            _cancelButton.Click += delegate { _cancelRequested = true; _cancelButton.Enabled = false; _status.Text = Localization.L("Annullamento in corso..."); _cts.Cancel(); };
            Controls.Add(_status);
            Controls.Add(_bar);
            Controls.Add(_cancelButton);
            // The work starts on Shown so the window handle already exists when the background
            // task calls BeginInvoke.
            Shown += delegate { RunWork(); };
        }
        private void RunWork()
        {
            // Progress<T> built here on the UI thread captures the UI synchronization context, so
            // OnProgress runs on the UI thread even though reports come from the task.
            var uiProgress = new Progress<EncryptionService.DecryptProgress>(OnProgress);
            var token = _cts.Token;
            // The result or exception is always passed back to Finish through BeginInvoke, so no
            // exception escapes the task unobserved.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    var result = _work(token, uiProgress);
                    this.BeginInvoke(new Action(delegate { Finish(result, null); }));
                }
                catch (Exception ex)
                {
                    this.BeginInvoke(new Action(delegate { Finish(null, ex); }));
                }
            });
        }
        /// <summary>
        /// Stores the outcome and then closes the dialog. OperationCanceledException gives
        /// DialogResult.Cancel. Any other error, or a success after a cancel request, gives OK
        /// right away and leaves the caller to inspect Error and Result. Only a clean success shows
        /// the confirmation first.
        /// </summary>
        private void Finish(object result, Exception error)
        {
            Result = result; Error = error;
            bool canceled = error is OperationCanceledException;
            if (!canceled && error == null && !_cancelRequested)
            {
                _cancelButton.Enabled = false;
                _status.Text = Localization.L("Password corretta. Backup pronto.");
                if (_bar.Style != ProgressBarStyle.Continuous) _bar.Style = ProgressBarStyle.Continuous;
                _bar.Value = _bar.Maximum;
                // For example, if the password was confirmed 1000 ms ago, remaining is 0 and the
                // dialog closes immediately.
                double elapsed = _passwordConfirmedAt.HasValue ? (DateTime.UtcNow - _passwordConfirmedAt.Value).TotalMilliseconds : 0d;
                int remaining = (int)Math.Max(0d, MinConfirmationVisibleMs - elapsed);
                if (remaining > 0)
                {
                    // A Windows Forms Timer ticks on the UI thread. Stopping it inside Tick makes
                    // it fire once, and setting DialogResult there closes the modal dialog.
                    _confirmationTimer = new Timer { Interval = remaining };
                    _confirmationTimer.Tick += delegate
                    {
                        _confirmationTimer.Stop();
                        DialogResult = DialogResult.OK;
                    };
                    _confirmationTimer.Start();
                    return;
                }
            }
            DialogResult = canceled ? DialogResult.Cancel : DialogResult.OK;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _confirmationTimer != null)
            {
                _confirmationTimer.Dispose();
                _confirmationTimer = null;
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Runs on the UI thread through Progress&lt;T&gt;, updating the status text for each phase
        /// and the bar when a byte total is known.
        /// </summary>
        private void OnProgress(EncryptionService.DecryptProgress info)
        {
            if (_cancelRequested) return;
            // Any phase other than VerifyingPassword means the password was accepted. Only the
            // first such report sets the timestamp, and later reports do not move it.
            if (info.Phase != EncryptionService.DecryptPhase.VerifyingPassword && !_passwordConfirmedAt.HasValue)
                _passwordConfirmedAt = DateTime.UtcNow;
            switch (info.Phase)
            {
                case EncryptionService.DecryptPhase.VerifyingPassword:
                    _status.Text = Localization.L("Verifica della password in corso...");
                    break;
                case EncryptionService.DecryptPhase.VerifyingIntegrity:
                    _status.Text = Localization.L("Password corretta. Verifica integrità dei dati in corso...");
                    break;
                default:
                    _status.Text = Localization.L("Password corretta. Decifratura in corso...");
                    break;
            }
            // With a zero total the bar keeps its current state, which avoids dividing by zero.
            // Otherwise the value is scaled to per-mille and clamped to 0..1000. For example, 300
            // of 1200 bytes gives 250, a quarter of the bar.
            if (info.TotalBytes > 0)
            {
                if (_bar.Style != ProgressBarStyle.Continuous) _bar.Style = ProgressBarStyle.Continuous;
                _bar.Value = (int)Math.Min(1000L, Math.Max(0L, info.BytesProcessed * 1000L / info.TotalBytes));
            }
        }
    }

    /// <summary>
    /// Window that browses an archive's folders and files and extracts the selected ones.
    /// </summary>
    internal sealed class TalrovelBackupExplorerForm : Form
    {
        private readonly string _archivePath;
        /// <summary>
        /// Null until LoadArchive succeeds. Handlers return early while it is null, and it is
        /// disposed when the form closes.
        /// </summary>
        private TalrovelBackupArchiveSession _session;
        private TreeView _tree;
        private ListView _list;
        private Label _info;
        private Label _status;
        /// <summary>
        /// Normalized path of the folder being listed, without a trailing slash; empty for the
        /// archive root.
        /// </summary>
        private string _currentPrefix = string.Empty;

        public TalrovelBackupExplorerForm(string archivePath)
        {
            _archivePath = archivePath;
            Text = Localization.L("WelleVik - Esplora archivio");
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(760, 500);
            Size = new Size(1040, 680);
            Icon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
            BuildUi();
            // Loading waits for Shown so the password prompt and any error box have a visible
            // owner, and Close can dismiss the form.
            Shown += delegate { LoadArchive(); };
            FormClosed += delegate
            {
                if (_session != null) _session.Dispose();
            };
        }

        private void BuildUi()
        {
            // Four rows from top to bottom: archive info, the tree and list split, the status line
            // and the button bar.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, Padding = new Padding(10) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));

            _info = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 9.0f, FontStyle.Bold) };
            root.Controls.Add(_info, 0, 0);

            var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 300 };
            _tree = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
            // Each tree node's Tag holds its slash-joined folder path. The root's Tag is empty,
            // which lists the top level.
            _tree.AfterSelect += delegate { ShowFolder(_tree.SelectedNode == null ? string.Empty : (_tree.SelectedNode.Tag as string ?? string.Empty)); };
            split.Panel1.Controls.Add(_tree);

            _list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = true, HideSelection = false };
            _list.Columns.Add(Localization.L("Nome"), 410);
            _list.Columns.Add(Localization.L("Tipo"), 100);
            _list.Columns.Add(Localization.L("Dimensione"), 110, HorizontalAlignment.Right);
            _list.Columns.Add(Localization.L("Data"), 145);
            _list.DoubleClick += delegate { OpenSelectedFolder(); };
            split.Panel2.Controls.Add(_list);
            root.Controls.Add(split, 0, 1);

            _status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.DimGray };
            root.Controls.Add(_status, 0, 2);

            // A right-to-left flow puts the first button added at the far right. Reading left to
            // right, the order is extract, restore, close.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            var close = new RoundedButton { Text = Localization.L("CHIUDI"), Width = 115, Height = 30 };
            var restoreOriginal = new RoundedButton { Text = Localization.L("RIPRISTINA ORIGINALE"), Width = 190, Height = 30 };
            var extractTo = new RoundedButton { Text = Localization.L("ESTRAI / COPIA IN..."), Width = 175, Height = 30 };
            close.Click += delegate { Close(); };
            extractTo.Click += delegate { ExtractSelected(false); };
            restoreOriginal.Click += delegate { ExtractSelected(true); };
            buttons.Controls.Add(close);
            buttons.Controls.Add(restoreOriginal);
            buttons.Controls.Add(extractTo);
            root.Controls.Add(buttons, 0, 3);
            Controls.Add(root);
        }

        /// <summary>
        /// Opens the archive into _session and fills the header line and tree. Any failure is shown
        /// in a message box and the form closes.
        /// </summary>
        private void LoadArchive()
        {
            try
            {
                TalrovelBackupHeader header = null;
                bool legacyEncrypted = false;
                try
                {
                    header = ProprietaryBackupService.ReadHeader(_archivePath);
                }
                catch (InvalidDataException)
                {
                    legacyEncrypted = EncryptionService.IsEncryptedBackupFile(_archivePath);
                    if (!legacyEncrypted) throw;
                }
                string password = string.Empty;
                bool encrypted = legacyEncrypted || (header != null && header.Encrypted);
                if (encrypted)
                {
                    password = AskPassword();
                    // Null means the prompt was cancelled. An empty password is still passed on.
                    if (password == null) { Close(); return; }
                }
                if (encrypted)
                {
                    // Both the legacy and the current encrypted formats open inside the progress
                    // dialog, so decryption can be cancelled. The lambda captures the entered
                    // password.
                    using (var wait = new DecryptProgressForm(Localization.L("Apertura backup cifrato"), (token, progress) => legacyEncrypted
                        ? ProprietaryBackupService.OpenLegacyEncrypted(_archivePath, password, token, progress)
                        : ProprietaryBackupService.Open(_archivePath, password, token, progress)))
                    {
                        var decision = wait.ShowDialog(this);
                        // A cancelled open closes the explorer without an error message.
                        if (decision == DialogResult.Cancel || wait.Error is OperationCanceledException) { Close(); return; }
                        // Any other error is rethrown to the outer catch, which reports it and
                        // closes the form.
                        if (wait.Error != null) throw wait.Error;
                        _session = (TalrovelBackupArchiveSession)wait.Result;
                    }
                }
                else _session = ProprietaryBackupService.Open(_archivePath, password);
                _info.Text = Path.GetFileName(_archivePath) + Localization.L("    |    Creato: ") + _session.Header.CreatedUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss") + (_session.Header.Encrypted ? Localization.L("    |    CIFRATO") : string.Empty);
                BuildTree();
                _status.Text = Localization.L("Elementi nell'archivio: ") + _session.EntryCount;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, Localization.L("Apertura backup"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        /// <summary>
        /// Rebuilds the folder tree from the entry names. Only container segments become nodes, so
        /// files never appear in the tree.
        /// </summary>
        private void BuildTree()
        {
            _tree.BeginUpdate();
            _tree.Nodes.Clear();
            var root = new TreeNode(Localization.L("Backup")) { Tag = string.Empty };
            _tree.Nodes.Add(root);
            foreach (var entry in _session.Entries)
            {
                var name = NormalizeEntry(entry.FullName);
                if (string.IsNullOrWhiteSpace(name)) continue;
                var parts = name.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                TreeNode parent = root;
                string prefix = string.Empty;
                // Fallback sicurezza: anche se un'integrazione scrive una voce cartella priva del marker interno,
                // non deve apparire fra i file o nel TreeView dei soli file.
                int containerParts = string.IsNullOrEmpty(entry.Name) ? parts.Length : Math.Max(0, parts.Length - 1);
                // For example, the file entry "docs/a/report.txt" yields the nodes docs and
                // docs/a, while the folder entry "docs/b/" yields docs and docs/b.
                for (int i = 0; i < containerParts; i++)
                {
                    prefix = prefix.Length == 0 ? parts[i] : prefix + "/" + parts[i];
                    // The lookup ignores case, so segments that differ only in case share one
                    // node. This matches the case-insensitive prefix tests in ShowFolder.
                    var child = FindChild(parent, parts[i]);
                    if (child == null) { child = new TreeNode(parts[i]) { Tag = prefix }; parent.Nodes.Add(child); }
                    parent = child;
                }
            }
            root.Expand();
            // Selecting the root raises AfterSelect, which fills the list with the top-level
            // contents.
            _tree.SelectedNode = root;
            _tree.EndUpdate();
        }

        private static TreeNode FindChild(TreeNode parent, string text)
        {
            foreach (TreeNode n in parent.Nodes)
                if (string.Equals(n.Text, text, StringComparison.OrdinalIgnoreCase)) return n;
            return null;
        }

        /// <summary>
        /// Scans every entry on each call and lists only the direct children of the given folder:
        /// folders first, then files, each group sorted by name.
        /// </summary>
        private void ShowFolder(string prefix)
        {
            if (_session == null) return;
            _currentPrefix = NormalizeEntry(prefix).Trim('/');
            // The trailing slash keeps "doc" from matching entries under "docs". For example, with
            // prefix "docs", the entry "docs/a/x.txt" adds folder "a" and "docs/y.txt" is listed
            // as a file.
            string p = _currentPrefix.Length == 0 ? string.Empty : _currentPrefix + "/";
            // A case-insensitive set, so a folder reached by many entries is listed once.
            var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var files = new List<ZipArchiveEntry>();
            foreach (var e in _session.Entries)
            {
                var n = NormalizeEntry(e.FullName);
                if (!n.StartsWith(p, StringComparison.OrdinalIgnoreCase)) continue;
                var rest = n.Substring(p.Length);
                // Skips the entry that names the listed folder itself.
                if (rest.Length == 0) continue;
                int slash = rest.IndexOf('/');
                if (slash >= 0)
                {
                    var folder = rest.Substring(0, slash);
                    if (!string.IsNullOrWhiteSpace(folder)) folders.Add(folder);
                }
                else if (!string.IsNullOrEmpty(e.Name))
                {
                    files.Add(e);
                }
            }
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var folder in folders.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase))
            {
                var item = new ListViewItem(folder);
                item.SubItems.Add(Localization.L("Cartella"));
                item.SubItems.Add(string.Empty);
                item.SubItems.Add(string.Empty);
                // The folder's path takes the same form as a tree node Tag, so OpenSelectedFolder
                // can find the matching node.
                item.Tag = new ExplorerItem { IsFolder = true, ArchivePath = p + folder };
                _list.Items.Add(item);
            }
            foreach (var file in files.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                var item = new ListViewItem(file.Name);
                item.SubItems.Add(Localization.L("File"));
                item.SubItems.Add(FormatSize(file.Length));
                item.SubItems.Add(file.LastWriteTime.LocalDateTime.ToString("dd/MM/yyyy HH:mm:ss"));
                // File items keep their entry so extraction can read it directly.
                item.Tag = new ExplorerItem { IsFolder = false, ArchivePath = NormalizeEntry(file.FullName), Entry = file };
                _list.Items.Add(item);
            }
            _list.EndUpdate();
        }

        /// <summary>
        /// A double-click on exactly one folder item selects its tree node, which lists that folder
        /// through AfterSelect. File items are ignored.
        /// </summary>
        private void OpenSelectedFolder()
        {
            if (_list.SelectedItems.Count != 1) return;
            var explorerItem = _list.SelectedItems[0].Tag as ExplorerItem;
            if (explorerItem == null || !explorerItem.IsFolder) return;
            var node = FindNodeByPath(_tree.Nodes[0], explorerItem.ArchivePath);
            if (node != null) _tree.SelectedNode = node;
        }

        /// <summary>
        /// Depth-first search comparing node Tags without regard to case. A null path matches the
        /// root's empty Tag.
        /// </summary>
        private static TreeNode FindNodeByPath(TreeNode root, string path)
        {
            if (root == null) return null;
            if (string.Equals(root.Tag as string ?? string.Empty, path ?? string.Empty, StringComparison.OrdinalIgnoreCase)) return root;
            foreach (TreeNode child in root.Nodes)
            {
                var found = FindNodeByPath(child, path);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// When original is true, the selected items are restored to the source paths after a Yes
        /// confirmation. Otherwise they are copied under a folder the user picks.
        /// </summary>
        private void ExtractSelected(bool original)
        {
            if (_session == null) return;
            var selected = new List<ExplorerItem>();
            foreach (ListViewItem lv in _list.SelectedItems)
            {
                var explorerItem = lv.Tag as ExplorerItem;
                if (explorerItem != null) selected.Add(explorerItem);
            }
            if (selected.Count == 0) { System.Windows.Forms.MessageBox.Show(Localization.L("Selezionare almeno un file o una cartella."), Localization.L("Esplora backup"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            string destination = null;
            if (!original)
            {
                using (var dlg = new FolderBrowserDialog { Description = Localization.L("Scegli dove copiare gli elementi selezionati") })
                { if (dlg.ShowDialog(this) != DialogResult.OK) return; destination = dlg.SelectedPath; }
            }
            else
            {
                if (System.Windows.Forms.MessageBox.Show(Localization.L("Gli elementi selezionati verranno ripristinati nei percorsi originali. I file esistenti con lo stesso nome verranno sostituiti. Continuare?"), Localization.L("Ripristina"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            }
            // The first exception stops the loop. Files extracted before it stay on disk, and only
            // the error is shown.
            try
            {
                Cursor = Cursors.WaitCursor;
                int count = 0;
                foreach (var item in selected)
                {
                    string target;
                    if (item.IsFolder)
                    {
                        // A folder adds the number of files actually written beneath it.
                        count += ExtractFolder(item.ArchivePath, destination, original);
                    }
                    else
                    {
                        target = original ? GetOriginalTarget(item.ArchivePath) : SafeCombine(destination, item.ArchivePath);
                        ProprietaryBackupService.ExtractEntry(item.Entry, target, true);
                        count++;
                    }
                }
                _status.Text = Localization.L("Estrazione completata: ") + count + Localization.L(" file.");
                System.Windows.Forms.MessageBox.Show(Localization.L("Operazione completata. File estratti: ") + count + ".", "WelleVik", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, Localization.L("Estrazione backup"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// Extracts every file entry at any depth under the folder and skips folder entries. The
        /// target is built from the full entry path, so the archive layout is kept below the
        /// destination root.
        /// </summary>
        private int ExtractFolder(string archiveFolder, string rootDestination, bool original)
        {
            int count = 0;
            string prefix = NormalizeEntry(archiveFolder).Trim('/') + "/";
            foreach (var e in _session.Entries)
            {
                var name = NormalizeEntry(e.FullName);
                if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.IsNullOrEmpty(e.Name)) continue;
                string target = original ? GetOriginalTarget(name) : SafeCombine(rootDestination, name);
                ProprietaryBackupService.ExtractEntry(e, target, true);
                count++;
            }
            return count;
        }

        /// <summary>
        /// Maps the first path segment to a source recorded in the header. Sources are tried in
        /// order, cloud paths are skipped, and the first match wins. If nothing matches, extraction
        /// stops and the user is pointed to the copy-to option.
        /// </summary>
        private string GetOriginalTarget(string archiveEntryPath)
        {
            string rel = NormalizeEntry(archiveEntryPath).Trim('/');
            var parts = rel.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) throw new InvalidDataException(Localization.L("Percorso interno non valido."));
            // Il nome salvato nell'archivio deve appartenere a una delle origini originali già mappate dal backup.
            // Questo evita estrazioni verso percorsi arbitrari o corrotti.
            foreach (var source in _session.Header.Sources ?? new List<string>())
            {
                if (CloudSupport.IsCloudPath(source)) continue;
                // A source for which FileExists is true is matched on its file name and returned
                // as it is.
                if (LongPathSupport.FileExists(source))
                {
                    if (!string.Equals(parts[0], Path.GetFileName(source), StringComparison.OrdinalIgnoreCase)) continue;
                    return source;
                }
                // Other sources match on their leaf name, and the remaining segments are appended.
                // For example, the source C:\Data\Docs and the entry "Docs/a/b.txt" give
                // C:\Data\Docs\a\b.txt.
                var leaf = LongPathSupport.GetLeafName(source);
                if (!string.Equals(parts[0], leaf, StringComparison.OrdinalIgnoreCase)) continue;
                string rest = string.Join(Path.DirectorySeparatorChar.ToString(), parts.Skip(1).ToArray());
                return string.IsNullOrEmpty(rest) ? source : Path.Combine(source, rest);
            }
            throw new InvalidOperationException(Localization.L("Non è possibile ricostruire automaticamente il percorso originale di '") + archiveEntryPath + Localization.L("'. Usare ESTRAI / COPIA IN..."));
        }

        private static string SafeCombine(string root, string archivePath)
        {
            return ProprietaryBackupService.SafeCombineForExtraction(root, archivePath);
        }
        private static string NormalizeEntry(string value)
        {
            return ProprietaryBackupService.NormalizeEntryPath(value);
        }
        /// <summary>
        /// Uses binary units with two decimals in the current culture's format. For example, 1536
        /// bytes gives 1.50 KB and 512 gives "512 B".
        /// </summary>
        private static string FormatSize(long value)
        {
            if (value >= 1024L * 1024 * 1024) return (value / 1024.0 / 1024 / 1024).ToString("0.00") + " GB";
            if (value >= 1024L * 1024) return (value / 1024.0 / 1024).ToString("0.00") + " MB";
            if (value >= 1024L) return (value / 1024.0).ToString("0.00") + " KB";
            return value + " B";
        }
        /// <summary>
        /// Returns the typed text, or null if the dialog was cancelled or closed. Enter and Esc act
        /// through AcceptButton and CancelButton.
        /// </summary>
        private string AskPassword()
        {
            using (var f = new Form { Text = Localization.L("Backup cifrato"), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ClientSize = new Size(430, 145) })
            {
                var label = new Label { Text = Localization.L("Inserire la password usata per cifrare questo archivio:"), Left = 18, Top = 18, Width = 390 };
                var box = new TextBox { Left = 18, Top = 48, Width = 390, UseSystemPasswordChar = true };
                var ok = new RoundedButton { Text = Localization.L("APRI"), Left = 236, Top = 92, Width = 82, DialogResult = DialogResult.OK };
                var cancel = new RoundedButton { Text = Localization.L("ANNULLA"), Left = 326, Top = 92, Width = 82, DialogResult = DialogResult.Cancel };
                f.Controls.Add(label); f.Controls.Add(box); f.Controls.Add(ok); f.Controls.Add(cancel); f.AcceptButton = ok; f.CancelButton = cancel;
                return f.ShowDialog(this) == DialogResult.OK ? box.Text : null;
            }
        }
        /// <summary>
        /// Payload stored in each list item's Tag. Entry is set only for files, and ArchivePath
        /// holds the normalized path inside the archive.
        /// </summary>
        private sealed class ExplorerItem
        {
            public bool IsFolder { get; set; }
            public string ArchivePath { get; set; }
            public ZipArchiveEntry Entry { get; set; }
        }
    }
}
