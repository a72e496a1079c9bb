using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelleVik
{
    // Conferma prima di collegare o verificare un account cloud.
    internal sealed class CloudConnectionConfirmForm : Form
    {
        /// <summary>
        /// The action text is both the OK button caption and the switch for the note. Any value
        /// other than the localized "VERIFICA COLLEGAMENTO" counts as a new connection.
        /// </summary>
        public CloudConnectionConfirmForm(string provider, string action, string detail, bool configuredButNotVerified)
        {
            Text = Localization.L("Collegamento ") + provider;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(520, 230);
            Font = new Font("Segoe UI", 9F);
            // The theme is applied on Shown, after the controls exist. A theming failure is only
            // logged, so the dialog still opens.
            Shown += (s, e) => { try { UiTheme.Apply(this); } catch (Exception ex) { Program.WriteStartupDiagnostic("Tema cloud", ex); } };

            var title = new Label { Text = provider, Left = 18, Top = 14, Width = 480, Height = 28, Font = new Font("Segoe UI", 13F, FontStyle.Bold), ForeColor = Color.FromArgb(31, 91, 139) };
            var text = new Label { Text = detail, Left = 18, Top = 50, Width = 480, Height = 40 };
            var state = new Label { Text = configuredButNotVerified ? Localization.L("● Account configurato ma non verificato") : string.Empty, Left = 18, Top = 92, Width = 480, Height = 22, ForeColor = Color.DarkOrange };
            // This is an ordinal comparison against the localized text, so the caller must pass
            // exactly what Localization.L returns. Any other casing or language shows the
            // connecting note.
            bool connecting = !string.Equals(action, Localization.L("VERIFICA COLLEGAMENTO"), StringComparison.Ordinal);
            // Trim drops the trailing blank lines of the localized note.
            var note = new Label { Text = connecting ? Localization.L("Durante il collegamento il pulsante SCOLLEGA diventa ANNULLA COLLEGAMENTO: usalo se vuoi interrompere subito il tentativo.\r\n\r\n").Trim() : string.Empty, Left = 18, Top = 116, Width = 480, Height = 50, ForeColor = Color.DimGray };
            var ok = new RoundedButton { Text = action, Left = 228, Top = 184, Width = 170, Height = 32, DialogResult = DialogResult.OK };
            var cancel = new RoundedButton { Text = Localization.L("ANNULLA"), Left = 408, Top = 184, Width = 95, Height = 32, DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { title, text, state, note, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
