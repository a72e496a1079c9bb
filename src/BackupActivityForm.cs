/*
 * Shows a live view of one backup run: a title, a status line, the current item, a progress bar, a
 * counter and a read-only log. BeginBackup resets the display and sets the running flag.
 * UpdateProgress and RequestStop change the labels, and Finish clears the flag and picks a
 * completed, cancelled or error look. AppendLog only enqueues sanitized text, and a 100 ms timer
 * drains that queue into the RichTextBox on the UI thread, trimming the oldest text past a fixed
 * cap. While a run is active, closing the window only hides it and calls the hidden callback.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace WelleVik
{
    public sealed class BackupActivityForm : Form
    {
        // RichTextBox si appesantisce molto col crescere del testo: si mantiene
        // una finestra di log a lunghezza fissa per non rallentare nulla.
        private const int MaxVisibleLogCharacters = 2000000;

        readonly Label _title, _status, _current, _counter;
        readonly ProgressBar _progress;
        readonly RichTextBox _log;
        readonly Button _hide, _stopClose;
        readonly Action _stopAction;
        readonly Action _hiddenAction;
        /// <summary>
        /// True from BeginBackup until Finish. It decides whether the right-hand button stops the
        /// run or closes the window, and whether a close request is turned into a hide.
        /// </summary>
        bool _running;

        // I blocchi di log provenienti dai thread di backup arrivano attraverso
        // questa coda e vengono svuotati nell'interfaccia solo dal timer qui sotto.
        readonly ConcurrentQueue<string> _pendingLog = new ConcurrentQueue<string>();
        /// <summary>
        /// This is a WinForms timer, so Tick fires on the UI thread that owns _log. FlushPendingLog
        /// can therefore touch the control without Invoke. Dispose stops the timer.
        /// </summary>
        readonly Timer _logFlushTimer;

        /// <summary>
        /// stopAction runs when the stop button is pressed during a run. hiddenAction runs when the
        /// window is hidden during a run and may be null. BeginBackup, UpdateProgress, RequestStop
        /// and Finish set control properties directly, so callers have to reach them on the UI
        /// thread.
        /// </summary>
        public BackupActivityForm(Icon icon, Action stopAction, Action hiddenAction)
        {
            _stopAction = stopAction;
            _hiddenAction = hiddenAction;
            Text = Localization.L("Attività backup - v") + VersionInfo.ProductVersion;
            Icon = icon;
            StartPosition = FormStartPosition.CenterParent;
            // Finestra ridimensionabile con contenuto scorrevole.
            Size = new Size(760, 600);
            MinimumSize = new Size(460, 360);
            Font = new Font("Segoe UI", 9F);
            // The theme is applied once the window is first shown. A failure is only written to
            // the startup diagnostics, so the window still opens without the theme.
            Shown += delegate
            {
                try { UiTheme.Apply(this); }
                catch (Exception ex) { Program.WriteStartupDiagnostic("Tema attivita", ex); }
            };
            AutoScaleMode = AutoScaleMode.Dpi;
            // With AutoScroll and a 640x480 minimum, a window smaller than that gets scrollbars
            // instead of squeezing the seven rows.
            AutoScroll = true;
            AutoScrollMinSize = new Size(640, 480);
            _logFlushTimer = new Timer();
            _logFlushTimer.Interval = 100;
            _logFlushTimer.Tick += delegate { FlushPendingLog(); };
            _logFlushTimer.Start();

            // Rows 0-4 and 6 have fixed heights, and row 5, the log, takes all remaining height.
            // The panel is anchored on all four sides, so it grows and shrinks with the form from
            // its 720x540 starting size.
            TableLayoutPanel root = new TableLayoutPanel
            {
                AutoSize = false,
                Size = new Size(720, 540),
                Location = new Point(0, 0),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                ColumnCount = 1,
                RowCount = 7,
                Padding = new Padding(18)
            };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            Controls.Add(root);

            _title = new Label
            {
                Text = Localization.L("BACKUP IN CORSO..."),
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 15F, FontStyle.Bold),
                ForeColor = UiTheme.Orange,
                TextAlign = ContentAlignment.MiddleLeft
            };
            _status = new Label
            {
                Text = Localization.L("Stato: avvio del backup"),
                Dock = DockStyle.Fill,
                ForeColor = Color.DarkGreen,
                TextAlign = ContentAlignment.MiddleLeft
            };
            _current = new Label
            {
                Text = Localization.L("Elemento in elaborazione:"),
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft
            };
            _progress = new ProgressBar
            {
                Dock = DockStyle.Fill,
                Minimum = 0,
                Maximum = 100,
                Style = ProgressBarStyle.Continuous
            };
            _counter = new Label
            {
                Text = Localization.L("Avanzamento: 0%"),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft
            };
            _log = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                Font = new Font("Consolas", 9F),
                WordWrap = false,
                BackColor = Color.White
            };

            TableLayoutPanel buttons = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(0, 8, 0, 0)
            };
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            _hide = new RoundedButton
            {
                Text = Localization.L("NASCONDI"),
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 8, 0)
            };
            _stopClose = new RoundedButton
            {
                Text = Localization.L("FERMA BACKUP"),
                Dock = DockStyle.Fill,
                Margin = new Padding(8, 0, 0, 0),
                BackColor = Color.Firebrick,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            _hide.Click += delegate { HideActivity(); };
            // The button has two roles. During a run it switches the display to stopping and then
            // calls the stop callback. After Finish has relabelled it, the same click closes the
            // form.
            _stopClose.Click += delegate
            {
                if (_running) { RequestStop(); _stopAction(); }
                else Close();
            };
            buttons.Controls.Add(_hide, 0, 0);
            buttons.Controls.Add(_stopClose, 1, 0);

            root.Controls.Add(_title, 0, 0);
            root.Controls.Add(_status, 0, 1);
            root.Controls.Add(_current, 0, 2);
            root.Controls.Add(_progress, 0, 3);
            root.Controls.Add(_counter, 0, 4);
            root.Controls.Add(_log, 0, 5);
            root.Controls.Add(buttons, 0, 6);

            // A close request during a run is cancelled and turned into a hide, so the form and
            // its log stay alive for the rest of the run. Once Finish clears _running, closing
            // goes through normally.
            FormClosing += delegate (object s, FormClosingEventArgs e)
            {
                if (_running)
                {
                    e.Cancel = true;
                    HideActivity();
                }
            };
        }

        /// <summary>
        /// The window is always hidden, but the callback is notified only during a run. Any
        /// exception from the callback is swallowed, so it cannot escape from the button click or
        /// the FormClosing handler.
        /// </summary>
        void HideActivity()
        {
            Hide();
            if (_running && _hiddenAction != null)
            {
                try { _hiddenAction(); }
                catch { }
            }
        }

        /// <summary>
        /// Puts every indicator back in its starting state. It also restores the stop button's
        /// text, colours and enabled state, which RequestStop and Finish may have changed in an
        /// earlier run.
        /// </summary>
        public void BeginBackup()
        {
            _running = true;
            _title.Text = Localization.L("BACKUP IN CORSO...");
            _title.ForeColor = UiTheme.Orange;
            _status.Text = Localization.L("Stato: backup attivo");
            _status.ForeColor = Color.DarkGreen;
            _current.Text = Localization.L("Elemento in elaborazione:");
            _counter.Text = Localization.L("Avanzamento: 0%");
            _progress.Value = 0;
            _log.Clear();
            _stopClose.Text = Localization.L("FERMA BACKUP");
            _stopClose.Enabled = true;
            _stopClose.BackColor = Color.Firebrick;
            _stopClose.ForeColor = Color.White;
        }

        internal void UpdateProgress(BackupProgress value)
        {
            // ProgressBar.Value throws outside Minimum..Maximum, so the percent is clamped first.
            // For example, 130 shows as 100 and -5 shows as 0.
            int pct = Math.Max(0, Math.Min(100, value.Percent));
            _progress.Value = pct;
            // A null CurrentItem shows as the bare prefix.
            _current.Text = Localization.L("Elemento in elaborazione: ") + (value.CurrentItem ?? string.Empty);
            _counter.Text = string.Format(Localization.L("Avanzamento: {0}%   -   File elaborati: {1}/{2}"), pct, value.FilesProcessed, value.TotalFiles);
        }

        /// <summary>
        /// No line break is added here, so callers supply their own line endings. Input that is
        /// null, empty or made only of stripped characters enqueues nothing.
        /// </summary>
        public void AppendLog(string line)
        {
            if (string.IsNullOrEmpty(line)) return;
            // Quanto arriva dai thread di backup passa solo da questa coda;
            // la finestra non viene toccata: il timer di FlushPendingLog
            // svuota la coda nell'interfaccia a blocchi.
            StringBuilder clean = new StringBuilder(line.Length);
            foreach (char ch in line)
            {
                // Keeps CR, LF and tab, and drops every other control character. For example,
                // "a\0b\n" becomes "ab\n".
                if (ch != '\r' && ch != '\n' && ch != '\t' && char.IsControl(ch)) continue;
                clean.Append(ch);
            }
            if (clean.Length == 0) return;
            _pendingLog.Enqueue(clean.ToString());
        }

        /// <summary>
        /// Drains at most 80 queued items per call and stops adding once the batch reaches 65536
        /// characters. The size is checked before each append, so one large item can push the batch
        /// past that size. Whatever is left waits for the next tick. It runs both from the timer
        /// and from Finish.
        /// </summary>
        void FlushPendingLog()
        {
            // The timer or Finish can reach this after the form or its log has been disposed. In
            // that case nothing is appended.
            if (IsDisposed || _log.IsDisposed) return;
            // AppendText e la gestione della lunghezza massima restano tutti
            // nel thread d'interfaccia, dove il RichTextBox è thread-affine.
            StringBuilder batch = new StringBuilder();
            string item;
            for (int i = 0; i < 80 && batch.Length < 65536 && _pendingLog.TryDequeue(out item); i++)
                batch.Append(item);
            if (batch.Length == 0) return;
            _log.AppendText(batch.ToString());
            if (_log.TextLength > MaxVisibleLogCharacters)
            {
                // Removes the overflow, extended to just past the next newline, so the log still
                // starts at the beginning of a line. For example, TextLength 2000050 gives remove
                // 50, and a '\n' at index 70 makes it remove 71 characters. If no newline follows,
                // exactly the overflow is removed.
                int remove = _log.TextLength - MaxVisibleLogCharacters;
                int cut = _log.Text.IndexOf('\n', remove);
                if (cut > 0) remove = cut + 1;
                // The Math.Min keeps the selection inside the text.
                _log.Select(0, Math.Min(remove, _log.TextLength));
                _log.SelectedText = string.Empty;
            }
            // Moves the caret to the end so that the newest lines stay in view after each batch.
            _log.SelectionStart = _log.TextLength;
            _log.ScrollToCaret();
        }

        /// <summary>
        /// Does nothing outside a run. It disables the button so the stop callback cannot be fired
        /// twice from it; Finish enables it again.
        /// </summary>
        public void RequestStop()
        {
            if (!_running) return;
            _status.Text = Localization.L("Stato: arresto in corso...");
            _status.ForeColor = Color.DarkOrange;
            _stopClose.Text = Localization.L("ARRESTO IN CORSO...");
            _stopClose.Enabled = false;
        }

        public void Finish(bool cancelled, string error)
        {
            // The flag is cleared first, so from here on the button and FormClosing close the
            // window.
            _running = false;
            // The bar jumps to 100 only on a clean success. After a cancel or an error it keeps
            // the last value reported.
            _progress.Value = cancelled || !string.IsNullOrWhiteSpace(error) ? _progress.Value : 100;
            // An error takes precedence over cancellation when both are reported.
            if (!string.IsNullOrWhiteSpace(error))
            {
                _title.Text = Localization.L("BACKUP TERMINATO CON ERRORI");
                _status.Text = Localization.L("Stato: terminato con errori");
                _title.ForeColor = Color.Firebrick;
                _status.ForeColor = Color.Firebrick;
            }
            else if (cancelled)
            {
                _title.Text = Localization.L("BACKUP INTERROTTO");
                _status.Text = Localization.L("Stato: operazione annullata");
                _title.ForeColor = Color.DarkOrange;
                _status.ForeColor = Color.DarkOrange;
            }
            else
            {
                _title.Text = Localization.L("BACKUP COMPLETATO");
                _status.Text = Localization.L("Stato: completato correttamente");
                _title.ForeColor = Color.DarkGreen;
                _status.ForeColor = Color.DarkGreen;
            }
            // Shows one more batch before the final state. Items beyond 80 or past the size limit
            // are still drained by the timer afterwards.
            FlushPendingLog();
            _stopClose.Text = Localization.L("CHIUDI");
            _stopClose.Enabled = true;
            // The foreground stays white, as BeginBackup set it.
            _stopClose.BackColor = UiTheme.Blue;
        }

        protected override void Dispose(bool disposing)
        {
            // Stopping the timer first prevents any further Tick during or after disposal of the
            // controls.
            if (disposing && _logFlushTimer != null)
            {
                _logFlushTimer.Stop();
                _logFlushTimer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
