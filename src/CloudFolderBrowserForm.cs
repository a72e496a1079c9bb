/*
 * Shows a dialog for browsing a cloud remote and choosing one or more of its folders as backup
 * sources. On Shown, the constructor's handler calls ReloadAsync, which lists `currentPath` by
 * calling CloudSupport.ListEntries on a background thread and fills the ListView, storing each
 * entry in its item's Tag. Opening a folder or pressing Up changes `currentPath` and reloads, with
 * the controls disabled while the listing runs. ConfirmSelection turns the selection, or the
 * current folder if nothing is selected, into remote-relative paths in SelectedFolders and closes
 * with DialogResult.OK; Cancel closes without filling it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WelleVik
{
    internal sealed class CloudFolderBrowserForm : Form
    {
        private readonly string rclonePath;
        private readonly string remote;
        private readonly string provider;
        /// <summary>
        /// Drives the ListView's MultiSelect, the hint and status texts, the select button's
        /// caption and which branch ConfirmSelection takes.
        /// </summary>
        private readonly bool multiSelect;
        private readonly ListView folders;
        private readonly Label currentPathLabel;
        private readonly Label statusLabel;
        private readonly Button upButton;
        private readonly Button openButton;
        private readonly Button selectButton;
        /// <summary>
        /// Slash-separated path relative to `remote`, with empty meaning the root; FullChild,
        /// GoUpAsync, ReloadAsync, SetBusy and ConfirmSelection all read it.
        /// </summary>
        private string currentPath = string.Empty;

        /// <summary>
        /// Cleared and rebuilt on every confirm; holds paths relative to the remote, which may be
        /// the empty root path when nothing was selected at the top level.
        /// </summary>
        public List<string> SelectedFolders { get; private set; }

        public CloudFolderBrowserForm(string rclonePath, string remote, string provider, bool multiSelect)
        {
            this.rclonePath = rclonePath;
            this.remote = remote;
            this.provider = provider;
            this.multiSelect = multiSelect;
            this.SelectedFolders = new List<string>();
            this.Text = Localization.L("Sfoglia ") + provider;
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.MinimizeBox = false;
            this.MaximizeBox = true;
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.ClientSize = new Size(760, 520);
            this.MinimumSize = new Size(600, 400);
            this.Font = new Font("Segoe UI", 9F);
            // A theme failure is only logged through Program.WriteStartupDiagnostic, so the dialog
            // still opens with the colours set below.
            this.Shown += delegate { try { UiTheme.Apply(this); } catch (Exception ex) { Program.WriteStartupDiagnostic("Tema cloud", ex); } };
            this.BackColor = Color.FromArgb(245, 247, 250);

            var mainLayout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 1, RowCount = 5, BackColor = Color.FromArgb(245, 247, 250) };
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));   // title panel
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));   // toolbar
            // The list row takes all height left after the four fixed rows (60+48+34+50 plus
            // padding).
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // list
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));   // status
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));   // buttons

            var titlePanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(14, 8, 14, 8) };
            var title = new Label { Text = Localization.L("Cartelle - ") + provider, Dock = DockStyle.Top, Height = 26, Font = new Font("Segoe UI", 13F, FontStyle.Bold), ForeColor = Color.FromArgb(31, 91, 139) };
            var hint = new Label { Text = multiSelect ? Localization.L("Seleziona una o piu cartelle da usare come sorgente.") : Localization.L("Scegli la cartella cloud da utilizzare."), Dock = DockStyle.Bottom, Height = 20, ForeColor = Color.DimGray };
            titlePanel.Controls.Add(hint);
            titlePanel.Controls.Add(title);
            mainLayout.Controls.Add(titlePanel, 0, 0);

            var toolbar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Color.White, Padding = new Padding(8, 6, 8, 6) };
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Uses the 72-pixel default width, matching the toolbar's fixed first column.
            upButton = MakeActionButton(Localization.L("SU"));
            upButton.Click += async (s, e) => await GoUpAsync();
            toolbar.Controls.Add(upButton, 0, 0);
            currentPathLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Padding = new Padding(10, 0, 0, 0), Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), ForeColor = Color.FromArgb(55, 65, 81), BackColor = Color.FromArgb(248, 250, 252), BorderStyle = BorderStyle.FixedSingle };
            toolbar.Controls.Add(currentPathLabel, 1, 0);
            mainLayout.Controls.Add(toolbar, 0, 1);

            folders = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                MultiSelect = multiSelect,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                Font = new Font("Segoe UI", 10F),
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
            };
            folders.Columns.Add(Localization.L("Nome"), 500, HorizontalAlignment.Left);
            folders.Columns.Add(Localization.L("Tipo"), 100, HorizontalAlignment.Left);
            folders.Columns.Add(Localization.L("Dimensione"), 130, HorizontalAlignment.Right);
            folders.SmallImageList = BuildFolderImages();
            folders.DoubleClick += async (s, e) => await OpenSelectedAsync();
            folders.SelectedIndexChanged += (s, e) => UpdateSelectionStatus();
            // Keeps the name column filling the spare width, never below 260: a 900-pixel client
            // area gives 900-100-130-10 = 660. The count check keeps this from indexing columns
            // that are not there.
            folders.Resize += delegate
            {
                if (folders.Columns.Count >= 3)
                    folders.Columns[0].Width = Math.Max(260, folders.ClientSize.Width - folders.Columns[1].Width - folders.Columns[2].Width - 10);
            };
            mainLayout.Controls.Add(folders, 0, 2);

            statusLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.DimGray, Text = multiSelect ? Localization.L("Cartelle e file sono visibili. Ctrl/Shift seleziona piu cartelle; doppio clic entra nelle cartelle.") : Localization.L("Cartelle e file sono visibili. Doppio clic entra nelle cartelle.") };
            mainLayout.Controls.Add(statusLabel, 0, 3);

            var buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 6, 0, 0) };
            selectButton = MakePrimaryButton(multiSelect ? Localization.L("SELEZIONA") : Localization.L("USA QUESTA CARTELLA"), 160);
            selectButton.Click += (s, e) => ConfirmSelection();
            openButton = MakeActionButton(Localization.L("APRI"), 110);
            openButton.Click += async (s, e) => await OpenSelectedAsync();
            var cancel = MakeNeutralButton(Localization.L("ANNULLA"), 120);
            // Together with CancelButton below, this lets Esc or the button close the dialog as
            // Cancel without touching SelectedFolders.
            cancel.DialogResult = DialogResult.Cancel;
            buttonPanel.Controls.Add(selectButton);
            buttonPanel.Controls.Add(openButton);
            buttonPanel.Controls.Add(cancel);
            mainLayout.Controls.Add(buttonPanel, 0, 4);

            this.Controls.Add(mainLayout);
            // The first listing starts only once the window is on screen, so the form appears
            // before the background call completes.
            Shown += async delegate { await ReloadAsync(); };
            this.CancelButton = cancel;
        }

        private static Button MakeActionButton(string text) => MakeActionButton(text, 72);

        private static Button MakeActionButton(string text, int width)
        {
            return new RoundedButton { Text = text, Width = width, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(226, 232, 240), ForeColor = Color.FromArgb(31, 41, 55), Font = new Font("Segoe UI", 9F, FontStyle.Bold), Margin = new Padding(4) };
        }

        private static Button MakePrimaryButton(string text, int width)
        {
            return new RoundedButton { Text = text, Width = width, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(31, 91, 139), ForeColor = Color.White, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Margin = new Padding(4) };
        }

        private static Button MakeNeutralButton(string text, int width)
        {
            return new RoundedButton { Text = text, Width = width, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Color.FromArgb(55, 65, 81), Font = new Font("Segoe UI", 9F), Margin = new Padding(4) };
        }

        /// <summary>
        /// Draws the two 24x24 icons in code and stores them under the keys "folder" and "file",
        /// which ReloadAsync passes as each item's image key.
        /// </summary>
        private static ImageList BuildFolderImages()
        {
            var images = new ImageList { ImageSize = new Size(24, 24), ColorDepth = ColorDepth.Depth32Bit };
            var folderBmp = new Bitmap(24, 24);
            using (var g = Graphics.FromImage(folderBmp))
            {
                g.Clear(Color.Transparent);
                using (var tabBrush = new SolidBrush(Color.FromArgb(246, 181, 66)))
                    g.FillRectangle(tabBrush, 3, 5, 9, 5);
                using (var bodyBrush = new SolidBrush(Color.FromArgb(250, 196, 78)))
                    g.FillRectangle(bodyBrush, 2, 8, 20, 13);
                using (var outline = new Pen(Color.FromArgb(206, 139, 31)))
                    g.DrawRectangle(outline, 2, 8, 19, 12);
            }
            images.Images.Add("folder", folderBmp);
            var fileBmp = new Bitmap(24, 24);
            using (var g = Graphics.FromImage(fileBmp))
            {
                g.Clear(Color.Transparent);
                using (var pageBrush = new SolidBrush(Color.FromArgb(235, 242, 250)))
                    g.FillRectangle(pageBrush, 5, 2, 14, 20);
                using (var outline = new Pen(Color.FromArgb(76, 112, 145)))
                    g.DrawRectangle(outline, 5, 2, 13, 19);
                using (var linePen = new Pen(Color.FromArgb(120, 145, 168)))
                {
                    g.DrawLine(linePen, 8, 9, 16, 9);
                    g.DrawLine(linePen, 8, 13, 16, 13);
                    g.DrawLine(linePen, 8, 17, 14, 17);
                }
            }
            images.Images.Add("file", fileBmp);
            return images;
        }

        /// <summary>
        /// Uses binary thresholds and the current culture's number format: 1536 gives "1.5 KB",
        /// 5368709120 gives "5.00 GB", and anything under 1024, including negatives, is printed as
        /// whole bytes.
        /// </summary>
        private static string FormatCloudSize(long bytes)
        {
            if (bytes >= 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024.0 * 1024.0)).ToString("0.00") + " GB";
            if (bytes >= 1024L * 1024) return (bytes / (1024.0 * 1024.0)).ToString("0.00") + " MB";
            if (bytes >= 1024L) return (bytes / 1024.0).ToString("0.0") + " KB";
            return bytes + " B";
        }

        /// <summary>
        /// Joins with exactly one slash: currentPath "Docs/" and child "A" give "Docs/A", while an
        /// empty or blank currentPath yields just "A".
        /// </summary>
        private string FullChild(string child)
        {
            return string.IsNullOrWhiteSpace(currentPath) ? child : currentPath.TrimEnd('/') + "/" + child;
        }

        /// <summary>
        /// Refreshes the list for currentPath, which callers set before calling; on failure the
        /// status turns red and a message box shows the exception text, while currentPath keeps the
        /// new value.
        /// </summary>
        private async Task ReloadAsync()
        {
            SetBusy(true, Localization.L("Lettura cartelle cloud..."));
            try
            {
                // Shows the path with spaced separators, e.g. "Docs/Work" becomes provider + "  /
                // Docs  /  Work".
                currentPathLabel.Text = string.IsNullOrWhiteSpace(currentPath) ? provider + "  /" : provider + "  /  " + currentPath.Replace("/", "  /  ");
                var cloudPath = CloudSupport.BuildCloudPath(remote, currentPath);
                // The listing runs on a thread-pool thread so the window stays responsive; the
                // code after the await updates controls, so it relies on resuming on the UI
                // thread.
                List<CloudSupport.CloudBrowseEntry> entries = await Task.Run(() => CloudSupport.ListEntries(rclonePath, cloudPath));
                folders.BeginUpdate();
                folders.Items.Clear();
                foreach (var entry in entries)
                {
                    var item = new ListViewItem(entry.Name, entry.IsDirectory ? "folder" : "file");
                    item.SubItems.Add(entry.IsDirectory ? Localization.L("Cartella") : Localization.L("File"));
                    item.SubItems.Add(entry.IsDirectory ? string.Empty : FormatCloudSize(entry.Size));
                    // The entry in Tag is what UpdateSelectionStatus, OpenSelectedAsync and
                    // ConfirmSelection read back, so display text is never parsed.
                    item.Tag = entry;
                    if (!entry.IsDirectory) item.ForeColor = Color.FromArgb(70, 78, 88);
                    folders.Items.Add(item);
                }
                folders.EndUpdate();
                // SetBusy(false) in the finally block sets this same rule again: Up is off only at
                // the root.
                upButton.Enabled = !string.IsNullOrWhiteSpace(currentPath);
                int dirCount = entries.Count(x => x.IsDirectory);
                int fileCount = entries.Count - dirCount;
                statusLabel.Text = dirCount + Localization.L(" cartelle, ") + fileCount + Localization.L(" file.") + (multiSelect ? Localization.L(" Seleziona solo le cartelle da usare nel backup.") : string.Empty);
                statusLabel.ForeColor = Color.DimGray;
            }
            catch (Exception ex)
            {
                statusLabel.Text = Localization.L("Impossibile leggere le cartelle cloud.");
                statusLabel.ForeColor = Color.Firebrick;
                MessageBox.Show(this, ex.Message, Localization.L("Sfoglia cloud"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on success and failure alike, so the list and buttons are never left
                // disabled after a load.
                SetBusy(false, null);
            }
        }

        /// <summary>
        /// Disables the list and all three action buttons during a load so no second navigation can
        /// start mid-listing; passing null text on release keeps whatever status ReloadAsync wrote.
        /// </summary>
        private void SetBusy(bool busy, string text)
        {
            folders.Enabled = !busy;
            openButton.Enabled = !busy;
            selectButton.Enabled = !busy;
            // Up stays disabled at the root even when not busy, since there is no parent to go to.
            upButton.Enabled = !busy && !string.IsNullOrWhiteSpace(currentPath);
            UseWaitCursor = busy;
            if (busy && !string.IsNullOrWhiteSpace(text))
            {
                statusLabel.Text = text;
                statusLabel.ForeColor = Color.DarkOrange;
            }
        }

        /// <summary>
        /// Counts selected folders and files; an item without a CloudBrowseEntry Tag is counted as
        /// a file.
        /// </summary>
        private void UpdateSelectionStatus()
        {
            int dirCount = 0;
            int fileCount = 0;
            foreach (ListViewItem item in folders.SelectedItems)
            {
                var entry = item.Tag as CloudSupport.CloudBrowseEntry;
                if (entry != null && entry.IsDirectory) dirCount++; else fileCount++;
            }
            // Open is enabled only for exactly one selected folder and nothing else, e.g. two
            // folders or one folder plus a file leave it disabled.
            openButton.Enabled = dirCount == 1 && fileCount == 0;
            // With an empty selection the previous status text is left as it was.
            if (folders.SelectedItems.Count > 0)
            {
                statusLabel.Text = dirCount + Localization.L(" cartelle selezionate, ") + fileCount + Localization.L(" file selezionati. I file sono visibili ma il backup da questa finestra seleziona cartelle.");
                statusLabel.ForeColor = Color.FromArgb(31, 91, 139);
            }
        }

        /// <summary>
        /// Descends into the first selected item only when it is a folder; files and an empty
        /// selection do nothing.
        /// </summary>
        private async Task OpenSelectedAsync()
        {
            if (folders.SelectedItems.Count == 0) return;
            var entry = folders.SelectedItems[0].Tag as CloudSupport.CloudBrowseEntry;
            if (entry == null || !entry.IsDirectory) return;
            currentPath = FullChild(entry.Name);
            await ReloadAsync();
        }

        /// <summary>
        /// Drops the last path segment: "Docs/Work" becomes "Docs" and "Docs" becomes the empty
        /// root; at the root it returns without reloading.
        /// </summary>
        private async Task GoUpAsync()
        {
            if (string.IsNullOrWhiteSpace(currentPath)) return;
            int slash = currentPath.LastIndexOf('/');
            currentPath = slash < 0 ? string.Empty : currentPath.Substring(0, slash);
            await ReloadAsync();
        }

        /// <summary>
        /// Fills SelectedFolders and closes as OK, or shows a message and stays open with
        /// SelectedFolders empty when the selection holds only files.
        /// </summary>
        private void ConfirmSelection()
        {
            SelectedFolders.Clear();
            // In multi-select mode every selected folder is kept and selected files are silently
            // skipped.
            if (multiSelect && folders.SelectedItems.Count > 0)
            {
                foreach (ListViewItem item in folders.SelectedItems)
                {
                    var entry = item.Tag as CloudSupport.CloudBrowseEntry;
                    if (entry != null && entry.IsDirectory) SelectedFolders.Add(FullChild(entry.Name));
                }
                if (SelectedFolders.Count == 0)
                {
                    MessageBox.Show(this, Localization.L("I file sono mostrati per consultazione. Seleziona almeno una cartella per usarla nel backup."), Localization.L("Sfoglia cloud"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }
            else if (!multiSelect && folders.SelectedItems.Count > 0)
            {
                var item = folders.SelectedItems[0];
                var entry = item.Tag as CloudSupport.CloudBrowseEntry;
                if (entry != null && entry.IsDirectory) SelectedFolders.Add(FullChild(entry.Name));
                else
                {
                    MessageBox.Show(this, Localization.L("Il file e visibile ma non puo essere usato come cartella di backup. Seleziona una cartella oppure usa la cartella corrente."), Localization.L("Sfoglia cloud"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }
            else
            {
                // With nothing selected the current folder itself is chosen, which is the empty
                // string at the root.
                SelectedFolders.Add(currentPath);
            }
            // Removes duplicates ignoring case and keeps first-seen order, so "Docs" and "docs"
            // collapse to "Docs" when that came first.
            SelectedFolders = SelectedFolders.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Setting DialogResult on a modal form already ends it; Close is called as well.
            this.DialogResult = DialogResult.OK;
            Close();
        }
    }
}
