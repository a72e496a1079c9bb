/*
 * Builds a fixed-size modal dialog that asks for a configuration name through a single combo box.
 * The box either accepts free text or only allows picking one of the supplied names. The OK and
 * Cancel buttons set DialogResult and are bound to Enter and Escape, so a caller shows the dialog
 * modally and reads SelectedName after OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace WelleVik
{
    // Chiede il nome di una configurazione: libero (allowNewName) oppure scelto tra quelle esistenti.
    internal sealed class ConfigurationNameDialog : Form
    {
        private readonly ComboBox nameBox;

        public string SelectedName
        {
            // In pick-only mode Text is the selected item, so the result is empty when no names
            // were supplied.
            get { return nameBox.Text.Trim(); }
        }

        public ConfigurationNameDialog(string title, string prompt, List<string> existingNames, string initialName, bool allowNewName)
        {
            Text = title;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(460, 150);
            Font = new Font("Segoe UI", 9F);
            // A theme failure is only logged to the startup diagnostic file, so the dialog still
            // opens unthemed.
            Shown += (s, e) => { try { UiTheme.Apply(this); } catch (Exception ex) { Program.WriteStartupDiagnostic("Tema nome configurazione", ex); } };

            Label label = new Label { Text = prompt, Location = new Point(14, 12), Size = new Size(432, 48) };
            // DropDown lets the user type a new name, while DropDownList restricts the choice to
            // the listed names.
            nameBox = new ComboBox { Location = new Point(14, 66), Width = 432, DropDownStyle = allowNewName ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList };
            foreach (string name in existingNames ?? new List<string>()) nameBox.Items.Add(name);
            // In pick-only mode an initialName that is not in the list gives IndexOf -1, which
            // Math.Max clamps to 0, so the first name is preselected.
            if (allowNewName) nameBox.Text = initialName ?? string.Empty;
            else if (nameBox.Items.Count > 0) nameBox.SelectedIndex = Math.Max(0, nameBox.Items.IndexOf(initialName ?? string.Empty));

            RoundedButton ok = new RoundedButton { Text = Localization.L("OK"), Location = new Point(256, 106), Size = new Size(90, 30), DialogResult = DialogResult.OK };
            RoundedButton cancel = new RoundedButton { Text = Localization.L("ANNULLA"), Location = new Point(356, 106), Size = new Size(90, 30), DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { label, nameBox, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
