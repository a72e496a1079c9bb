/*
 * Modal dialog that edits one backup source's path, user name and password and can test access to
 * it before saving. TestAccess stores the outcome together with a fingerprint of the inputs it
 * tested. Build keeps that outcome only while the current inputs still match the fingerprint, and
 * otherwise resets it to "Da verificare". Confirm rejects an empty path; otherwise it puts the
 * built source in Result and closes with DialogResult.OK. A caller reads Result only after that
 * OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelleVik
{
    internal sealed class SourceEditorForm : Form
    {
        private readonly TextBox pathBox;
        private readonly TextBox userBox;
        private readonly TextBox passwordBox;
        /// <summary>
        /// These three fields travel together: the inputs fingerprint that was last tested, the
        /// status that test produced, and its UTC time in round-trip format. Build copies the
        /// status and time only while the fingerprint still matches.
        /// </summary>
        private string testedFingerprint;
        private string testedStatus;
        private string testedUtc;
        /// <summary>
        /// Only Confirm assigns this, so it stays null after ANNULLA or after closing the window.
        /// </summary>
        public BackupSource Result { get; private set; }

        public SourceEditorForm(BackupSource existing)
        {
            testedFingerprint = string.Empty;
            testedStatus = "Da verificare";
            testedUtc = string.Empty;
            this.Text = existing == null ? Localization.L("Aggiungi sorgente") : Localization.L("Modifica sorgente");
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScroll = true;
            ClientSize = new Size(650, 245);
            MinimumSize = new Size(430, 260);
            AutoScrollMinSize = new Size(650, 245);
            Font = new Font("Segoe UI", 9F);
            // Runs on Shown, after all controls exist, so the recursive theme reaches every one of
            // them. Any theme exception goes to the startup diagnostic instead of breaking the
            // dialog.
            Shown += (s, e) => { try { UiTheme.Apply(this); } catch (Exception ex) { Program.WriteStartupDiagnostic("Tema sorgente", ex); } };

            // The panel is fixed at the same 650x245 as ClientSize and AutoScrollMinSize, so a
            // window shrunk toward MinimumSize scrolls instead of squeezing the grid.
            TableLayoutPanel layout = new TableLayoutPanel { AutoSize = false, Size = new Size(650, 245), Location = new Point(0, 0), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, ColumnCount = 3, RowCount = 6, Padding = new Padding(14) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            // Rows in order: path, user, password, test button, a note row that takes the leftover
            // height, and the action buttons.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));

            layout.Controls.Add(new Label { Text = Localization.L("Percorso sorgente"), AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
            pathBox = new TextBox { Dock = DockStyle.Fill, Text = existing == null ? string.Empty : existing.Path };
            layout.Controls.Add(pathBox, 1, 0);
            RoundedButton browse = new RoundedButton { Text = Localization.L("SFOGLIA..."), Dock = DockStyle.Fill };
            browse.Click += (s, e) => Browse();
            layout.Controls.Add(browse, 2, 0);

            layout.Controls.Add(new Label { Text = Localization.L("Nome utente"), AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
            userBox = new TextBox { Dock = DockStyle.Fill, Text = existing == null ? string.Empty : existing.Username };
            // The user and password boxes span columns 1–2 because no button sits beside them.
            layout.SetColumnSpan(userBox, 2);
            layout.Controls.Add(userBox, 1, 1);

            layout.Controls.Add(new Label { Text = Localization.L("Password"), AutoSize = true, Anchor = AnchorStyles.Left }, 0, 2);
            // The stored protected password is unprotected here so it can be edited in a masked
            // box. Build protects it again on every call.
            passwordBox = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true, Text = existing == null ? string.Empty : CredentialProtector.Unprotect(existing.PasswordProtected) };
            layout.SetColumnSpan(passwordBox, 2);
            layout.Controls.Add(passwordBox, 1, 2);

            RoundedButton test = new RoundedButton { Text = Localization.L("TEST ACCESSO"), Dock = DockStyle.Fill };
            test.Click += (s, e) => TestAccess();
            layout.Controls.Add(test, 2, 3);

            Label note = new Label { Text = Localization.L("Per cartelle locali lascia vuoti utente e password. Per una sorgente di rete inserisci le credenziali specifiche di quella condivisione."), ForeColor = Color.DimGray, AutoSize = true, Dock = DockStyle.Fill };
            layout.SetColumnSpan(note, 3);
            layout.Controls.Add(note, 0, 4);

            // Cancel closes through its DialogResult alone. Confirm has none, so Confirm() can
            // keep the dialog open when the path is empty.
            RoundedButton cancel = new RoundedButton { Text = Localization.L("ANNULLA"), DialogResult = DialogResult.Cancel, Dock = DockStyle.Fill };
            RoundedButton confirm = new RoundedButton { Text = Localization.L("CONFERMA"), Dock = DockStyle.Fill };
            confirm.Click += (s, e) => Confirm();
            layout.Controls.Add(cancel, 1, 5);
            layout.Controls.Add(confirm, 2, 5);

            AcceptButton = confirm;
            CancelButton = cancel;
            this.Controls.Add(layout);

            if (existing != null)
            {
                testedStatus = string.IsNullOrWhiteSpace(existing.LastTestStatus) ? "Da verificare" : existing.LastTestStatus;
                testedUtc = existing.LastTestUtc ?? string.Empty;
                // This must run after the three boxes are filled, because BuildFingerprint reads
                // them. An edited source whose saved status is not pending keeps that status on an
                // unchanged CONFERMA.
                if (!string.Equals(testedStatus, "Da verificare", StringComparison.OrdinalIgnoreCase)) testedFingerprint = BuildFingerprint();
            }
        }

        private void Browse()
        {
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            dialog.Description = Localization.L("Seleziona una cartella locale, un disco o una condivisione di rete");
            dialog.ShowNewFolderButton = false;
            dialog.RootFolder = Environment.SpecialFolder.Desktop;
            try
            {
                // Only OK overwrites the path; cancelling the folder picker leaves the typed text
                // as it was.
                if (dialog.ShowDialog(this) == DialogResult.OK) pathBox.Text = dialog.SelectedPath;
            }
            finally { dialog.Dispose(); }
        }

        /// <summary>
        /// The path is trimmed, stripped of surrounding quotes and upper-cased, the user is trimmed
        /// and upper-cased, and the password is kept exactly. For example, ` "c:\data" `, "bob" and
        /// "Pw" give `C:\DATA|BOB|Pw`. So a change in case or quoting keeps a test valid, but any
        /// password change voids it.
        /// </summary>
        private string BuildFingerprint()
        {
            return string.Join("|", new string[] { (pathBox.Text ?? string.Empty).Trim().Trim('"').ToUpperInvariant(), (userBox.Text ?? string.Empty).Trim().ToUpperInvariant(), passwordBox.Text ?? string.Empty });
        }

        private BackupSource Build()
        {
            string fingerprint = BuildFingerprint();
            // An empty fingerprint means no test has happened, so the status falls back to
            // pending. The comparison is ordinal because the fingerprint has already been
            // normalised.
            bool testStillValid = !string.IsNullOrWhiteSpace(testedFingerprint) && string.Equals(fingerprint, testedFingerprint, StringComparison.Ordinal);
            return new BackupSource
            {
                Path = (pathBox.Text ?? string.Empty).Trim().Trim('"'),
                Username = (userBox.Text ?? string.Empty).Trim(),
                PasswordProtected = CredentialProtector.Protect(passwordBox.Text),
                LastTestStatus = testStillValid ? testedStatus : "Da verificare",
                LastTestUtc = testStillValid ? testedUtc : string.Empty
            };
        }

        private void TestAccess()
        {
            try
            {
                // Build runs first so the test sees exactly the trimmed, unquoted path and
                // credentials that CONFERMA would save.
                BackupSource candidate = Build();
                if (string.IsNullOrWhiteSpace(candidate.Path)) throw new InvalidOperationException(Localization.L("Inserire il percorso sorgente."));
                // These validation throws land in the catch below, so even an empty or cloud path
                // is recorded as "Errore" for the current inputs.
                if (CloudSupport.IsCloudPath(candidate.Path)) throw new InvalidOperationException(Localization.L("Le sorgenti cloud si aggiungono con AGGIUNGI CLOUD."));

                // The network connection is held only for the existence check and released when
                // the using block ends. Local paths pass empty credentials through the same call.
                using (new NetworkConnection(candidate.Path, candidate.Username, CredentialProtector.Unprotect(candidate.PasswordProtected)))
                {
                    // A path counts as reachable if it is either a file or a directory.
                    if (!LongPathSupport.FileExists(candidate.Path) && !LongPathSupport.DirectoryExists(candidate.Path)) throw new System.IO.DirectoryNotFoundException(Localization.L("Percorso non accessibile."));
                }
                // The fingerprint is taken after the check, from the same box contents, so Build
                // will carry this success forward until an input changes.
                testedFingerprint = BuildFingerprint();
                testedStatus = "Accesso riuscito";
                testedUtc = DateTime.UtcNow.ToString("o");
                MessageBox.Show(Localization.L("Accesso riuscito. Lo stato verrà salvato premendo CONFERMA."), Localization.L("Test sorgente"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Failures are fingerprinted as well, so confirming unchanged inputs saves
                // "Errore" rather than the pending status.
                testedFingerprint = BuildFingerprint();
                testedStatus = "Errore";
                testedUtc = DateTime.UtcNow.ToString("o");
                MessageBox.Show(ex.Message, Localization.L("Test sorgente"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void Confirm()
        {
            BackupSource candidate = Build();
            // Only an empty path is rejected here; the cloud-path check exists only in TestAccess.
            if (string.IsNullOrWhiteSpace(candidate.Path))
            {
                MessageBox.Show(Localization.L("Inserire il percorso sorgente."));
                return;
            }
            Result = candidate;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
