/*
 * Records finished backup runs as tab-separated lines in a file under the data folder, and shows
 * the most recent ones in a window. ActivityRegisterService.Add appends one cleaned line per run.
 * Load reads the file back newest-first for the form's RefreshRows, which colours each result cell
 * from the stored result text. Both file operations take the same lock object, so appends and
 * reads within this process never interleave. The form can also open a run's technical log in
 * Notepad or the log folder in Explorer, and PerformanceDefaults separately derives worker counts
 * from the processor count.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Text;
using System.Globalization;

namespace WelleVik
{
    /// <summary>
    /// Window listing past backup runs, one grid row per register entry, with buttons to reload,
    /// open the selected run's log, open the log folder or close.
    /// </summary>
    internal sealed class ActivityRegisterForm : Form
    {
        private readonly DataGridView grid;
        private readonly Color Blue = Color.FromArgb(0, 113, 189);
        private readonly Color Orange = Color.FromArgb(244, 135, 29);
        /// <summary>
        /// Bold variant of the grid font, created on the first ApplyResultStyle call and reused for
        /// every result cell after that.
        /// </summary>
        private Font resultFont;
        public ActivityRegisterForm()
        {
            Text = Localization.L("Registro attività backup");
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1080, 620);
            MinimumSize = new Size(860, 480);
            Font = new Font("Segoe UI", 9F);
            // The theme is applied once the window is visible, and any failure goes to the startup
            // diagnostic so it never escapes the event handler.
            Shown += delegate { try { UiTheme.Apply(this); } catch (Exception ex) { Program.WriteStartupDiagnostic("Tema registro", ex); } };
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill; root.RowCount = 4; root.ColumnCount = 1; root.Padding = new Padding(14);
            // Rows are: title (52 px), subtitle (38 px), the grid taking all remaining height, and
            // the button bar (52 px).
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
            Controls.Add(root);
            Label title = new Label(); title.Text = Localization.L("REGISTRO ATTIVITÀ BACKUP"); title.Dock = DockStyle.Fill; title.Font = new Font("Segoe UI", 16F, FontStyle.Bold); title.ForeColor = Blue; title.TextAlign = ContentAlignment.MiddleLeft; root.Controls.Add(title, 0, 0);
            Label sub = new Label(); sub.Text = Localization.L("Riepilogo semplice degli ultimi backup. Verde = riuscito, arancione = completato con segnalazioni o annullato, rosso = errore."); sub.Dock = DockStyle.Fill; sub.ForeColor = Color.DimGray; sub.TextAlign = ContentAlignment.MiddleLeft; root.Controls.Add(sub, 0, 1);
            // Single full-row selection means OpenSelectedLog only ever needs SelectedRows[0].
            // Columns are added by hand, so automatic generation stays off.
            grid = new DataGridView(); grid.Dock = DockStyle.Fill; grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false; grid.MultiSelect = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.AutoGenerateColumns = false; grid.RowHeadersVisible = false; grid.BackgroundColor = Color.White; grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            // ApplyResultStyle looks up cells by these column Names, so renaming "Result" breaks
            // the colouring.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "When", HeaderText = Localization.L("Data / ora"), Width = 135 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Profile", HeaderText = Localization.L("Profilo"), Width = 170 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Destination", HeaderText = Localization.L("Destinazione"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 220 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Result", HeaderText = Localization.L("Esito"), Width = 105 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Duration", HeaderText = Localization.L("Durata"), Width = 90 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Message", HeaderText = Localization.L("Nota"), Width = 260 });
            root.Controls.Add(grid, 0, 2);
            TableLayoutPanel actions = new TableLayoutPanel();
            actions.Dock = DockStyle.Fill; actions.ColumnCount = 4;
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            Button refresh = MakeButton(Localization.L("AGGIORNA")), open = MakeButton(Localization.L("APRI LOG TECNICO")), folder = MakeButton(Localization.L("CARTELLA LOG")), close = MakeButton(Localization.L("CHIUDI"));
            refresh.Click += delegate { RefreshRows(); };
            open.Click += delegate { OpenSelectedLog(); };
            folder.Click += delegate { OpenLogFolder(); };
            close.Click += delegate { Close(); };
            actions.Controls.Add(refresh, 0, 0); actions.Controls.Add(open, 1, 0); actions.Controls.Add(folder, 2, 0); actions.Controls.Add(close, 3, 0);
            root.Controls.Add(actions, 0, 3);
            // The grid is filled once at construction; after that, only the refresh button reloads
            // it.
            RefreshRows();
        }
        private Button MakeButton(string text) { Button b = new RoundedButton(); b.Text = text; b.Dock = DockStyle.Fill; b.Margin = new Padding(4); b.BackColor = Blue; b.ForeColor = Color.White; b.FlatStyle = FlatStyle.Flat; b.Font = new Font("Segoe UI", 9F, FontStyle.Bold); return b; }
        /// <summary>
        /// Clears the grid and reloads up to 500 entries in the newest-first order Load returns. A
        /// blank profile or destination shows placeholder text. The result is translated only for
        /// display; the style is chosen from the raw stored value. Each row's Tag keeps its entry
        /// for OpenSelectedLog.
        /// </summary>
        private void RefreshRows()
        {
            grid.Rows.Clear();
            foreach (ActivityRegisterEntry entry in ActivityRegisterService.Load(500))
            {
                int index = grid.Rows.Add(entry.EndLocal.ToString("dd/MM/yyyy HH:mm"), string.IsNullOrWhiteSpace(entry.ProfileName) ? Localization.L("Predefinita") : entry.ProfileName, string.IsNullOrWhiteSpace(entry.Destination) ? Localization.L("(non impostata)") : entry.Destination, Localization.L(entry.Result), FormatDuration(entry.DurationSeconds), entry.Message);
                DataGridViewRow row = grid.Rows[index]; row.Tag = entry; ApplyResultStyle(row, entry.Result);
            }
        }
        private void ApplyResultStyle(DataGridViewRow row, string result)
        {
            // Matching is case-insensitive: "OK" is green and "ERRORE" is firebrick. Any other
            // value, including null or empty, falls to orange, the colour the subtitle gives to
            // warnings and cancellations.
            string r = (result ?? string.Empty).ToUpperInvariant();
            Font bold = resultFont ?? (resultFont = new Font(grid.Font, FontStyle.Bold));
            if (r == "OK") { row.Cells["Result"].Style.ForeColor = Color.Green; row.Cells["Result"].Style.Font = bold; }
            else if (r == "ERRORE") { row.Cells["Result"].Style.ForeColor = Color.Firebrick; row.Cells["Result"].Style.Font = bold; }
            else { row.Cells["Result"].Style.ForeColor = Orange; row.Cells["Result"].Style.Font = bold; }
        }
        /// <summary>
        /// Examples: 45 gives "45 s", 125 gives "02:05" and 3725 gives "01:02:05". Hours do not
        /// wrap at a day, so 90000 gives "25:00:00".
        /// </summary>
        private static string FormatDuration(int seconds)
        {
            if (seconds < 60) return seconds + Localization.L(" s");
            TimeSpan span = TimeSpan.FromSeconds(seconds);
            return span.TotalHours >= 1 ? ((int)span.TotalHours).ToString("00") + ":" + span.Minutes.ToString("00") + ":" + span.Seconds.ToString("00") : span.Minutes.ToString("00") + ":" + span.Seconds.ToString("00");
        }
        private void OpenSelectedLog()
        {
            // With no row selected the button does nothing.
            if (grid.SelectedRows.Count == 0) return;
            ActivityRegisterEntry entry = grid.SelectedRows[0].Tag as ActivityRegisterEntry;
            // A row without an entry, a blank log path or a file that no longer exists gets an
            // information message instead of launching Notepad.
            if (entry == null || string.IsNullOrWhiteSpace(entry.LogPath) || !File.Exists(entry.LogPath)) { MessageBox.Show(Localization.L("Il log tecnico di questa esecuzione non è disponibile."), Localization.L("Registro"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            Process.Start("notepad.exe", entry.LogPath);
        }
        /// <summary>
        /// The folder is created first, so Explorer is always given a directory that exists.
        /// </summary>
        private void OpenLogFolder() { Directory.CreateDirectory(AppConfig.LogFolder); Process.Start("explorer.exe", AppConfig.LogFolder); }
    }

    /// <summary>
    /// One backup run. The property order matches the column order of a register line.
    /// </summary>
    internal sealed class ActivityRegisterEntry
    {
        public DateTime EndLocal { get; set; }
        public string ProfileName { get; set; }
        public string Destination { get; set; }
        public string Result { get; set; }
        public int DurationSeconds { get; set; }
        public string Message { get; set; }
        public string LogPath { get; set; }
    }

    internal static class ActivityRegisterService
    {
        /// <summary>
        /// Shared by Add and Load. It only orders access between threads of this process.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Recomputed on each access from AppConfig.DataFolder.
        /// </summary>
        public static string RegisterPath { get { return Path.Combine(AppConfig.DataFolder, "registro_attivita.tsv"); } }
        /// <summary>
        /// A null entry is ignored, and every failure (folder, path or write) is swallowed, so
        /// recording a run never interrupts the caller.
        /// </summary>
        public static void Add(ActivityRegisterEntry entry)
        {
            if (entry == null) return;
            try
            {
                Directory.CreateDirectory(AppConfig.DataFolder);
                // Fields are written in round-trip "o" timestamp, profile, destination, result,
                // duration, message and log path order. Clean strips tabs and line breaks so each
                // entry stays one line with exactly seven fields. The duration is clamped to zero
                // or more and written in invariant culture.
                string line = entry.EndLocal.ToString("o") + "\t" + Clean(entry.ProfileName) + "\t" + Clean(entry.Destination) + "\t" + Clean(entry.Result) + "\t" + Math.Max(0, entry.DurationSeconds).ToString(CultureInfo.InvariantCulture) + "\t" + Clean(entry.Message) + "\t" + Clean(entry.LogPath) + Environment.NewLine;
                lock (Sync) File.AppendAllText(RegisterPath, line, new UTF8Encoding(false));
            }
            catch { }
        }
        public static List<ActivityRegisterEntry> Load(int maxEntries)
        {
            List<ActivityRegisterEntry> list = new List<ActivityRegisterEntry>();
            try
            {
                if (!File.Exists(RegisterPath)) return list;
                string[] rows;
                lock (Sync) rows = File.ReadAllLines(RegisterPath, Encoding.UTF8);
                int start = Math.Max(0, rows.Length - Math.Max(1, maxEntries));
                for (int i = rows.Length - 1; i >= start; i--)
                {
                    ActivityRegisterEntry item;
                    if (TryParse(rows[i], out item)) list.Add(item);
                }
            }
            catch { }
            return list;
        }
        /// <summary>
        /// A line needs at least six fields and a parseable timestamp. The seventh field (log path)
        /// is optional and defaults to empty, so six-field lines are still accepted. A UTC
        /// timestamp is converted to local time; other kinds are kept as parsed. An unreadable
        /// duration leaves 0.
        /// </summary>
        private static bool TryParse(string line, out ActivityRegisterEntry item)
        {
            item = null; if (string.IsNullOrWhiteSpace(line)) return false;
            string[] parts = line.Split(new char[] { '\t' });
            if (parts.Length < 6) return false;
            DateTime when;
            if (!DateTime.TryParse(parts[0], null, DateTimeStyles.RoundtripKind, out when)) return false;
            int seconds = 0; int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds);
            item = new ActivityRegisterEntry { EndLocal = when.Kind == DateTimeKind.Utc ? when.ToLocalTime() : when, ProfileName = parts[1], Destination = parts[2], Result = parts[3], DurationSeconds = seconds, Message = parts[5], LogPath = parts.Length > 6 ? parts[6] : string.Empty };
            return true;
        }
        /// <summary>
        /// Null becomes empty, and tabs and CR/LF become spaces, so a field can never split a line
        /// or shift the columns.
        /// </summary>
        private static string Clean(string value) { return (value ?? string.Empty).Replace("\t", " ").Replace("\r", " ").Replace("\n", " ").Trim(); }
    }

    /// <summary>
    /// Worker counts bounded by processor count. Example: 4 processors give 4, 4 and 8; 1 processor
    /// gives 2, 2 and 4; 16 processors give 8, 8 and 16.
    /// </summary>
    internal static class PerformanceDefaults
    {
        public static int DiskCopyConcurrency { get { return Clamp(Environment.ProcessorCount, 2, 8); } }
        public static int CloudTransferConcurrency { get { return Clamp(Environment.ProcessorCount, 2, 8); } }
        public static int CloudCheckConcurrency { get { return Clamp(Environment.ProcessorCount * 2, 4, 16); } }
        private static int Clamp(int value, int min, int max) { return Math.Max(min, Math.Min(max, value)); }
    }

}
