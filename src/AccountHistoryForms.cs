using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelleVik
{
    internal static class AccountHistoryForms
    {
        // Chiede l'account che si sta collegando, proponendo quelli già usati; null = annullato.
        public static string AskNewAccountEmail(IWin32Window owner, string provider)
        {
            using (var form = new Form { Text = Localization.L("Collegamento ") + provider, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ClientSize = new Size(460, 170), Font = new Font("Segoe UI", 9F) })
            using (var label = new Label { Text = Localization.L("Account cloud") + " - " + provider, Left = 18, Top = 14, Width = 420, Font = new Font("Segoe UI", 10F, FontStyle.Bold) })
            using (var input = new ComboBox { Left = 18, Top = 42, Width = 420, DropDownStyle = ComboBoxStyle.DropDown })
            using (var hint = new Label { Text = Localization.L("Si aprirà il browser predefinito. Accedi al tuo account e autorizza WelleVik.\r\n\r\n").Trim(), Left = 18, Top = 74, Width = 420, Height = 40, ForeColor = Color.DimGray })
            using (var ok = new RoundedButton { Text = Localization.L("CONFERMA"), Left = 238, Top = 124, Width = 95, Height = 30, DialogResult = DialogResult.OK, Enabled = false })
            using (var cancel = new RoundedButton { Text = Localization.L("ANNULLA"), Left = 343, Top = 124, Width = 95, Height = 30, DialogResult = DialogResult.Cancel })
            {
                // Past accounts for this provider come newest first; the user can pick one or type
                // a new one.
                input.Items.AddRange(AccountHistoryStore.GetEmails(provider).ToArray());
                // OK stays disabled until there is non-blank text, so whitespace alone cannot be
                // confirmed.
                input.TextChanged += (s, e) => ok.Enabled = input.Text.Trim().Length > 0;
                form.Controls.AddRange(new Control[] { label, input, hint, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                // A theme failure is only logged, and the dialog still opens.
                form.Shown += (s, e) => { try { UiTheme.Apply(form); } catch (Exception ex) { Program.WriteStartupDiagnostic("Tema cloud", ex); } };
                // Cancel or closing the window gives null; otherwise the trimmed text. Nothing is
                // stored here.
                return form.ShowDialog(owner) == DialogResult.OK ? input.Text.Trim() : null;
            }
        }
    }
}
