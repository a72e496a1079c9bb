using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WelleVik
{
    internal sealed class CloudPathPickerForm : Form
    {
        private readonly string rclonePath;
        private readonly bool asSource;
        private readonly ComboBox providerBox;
        private readonly TextBox pathBox;
        private readonly Label statusLabel;

        public string SelectedCloudPath { get; private set; }
        public List<string> SelectedCloudPaths { get; private set; }
        private readonly List<string> browsedPaths = new List<string>();

        public CloudPathPickerForm(string rclonePath, bool asSource)
        {
            this.rclonePath = rclonePath;
            this.asSource = asSource;
            SelectedCloudPaths = new List<string>();
            Text = asSource ? Localization.L("Seleziona cloud come sorgente") : Localization.L("Seleziona cloud come destinazione");
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScroll = true;
            ClientSize = new Size(710, 270);
            MinimumSize = new Size(520, 310);
            AutoScrollMinSize = new Size(700, 260);
            Font = new Font("Segoe UI", 9.0f);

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
            providerBox.Items.AddRange(new object[] { "Google Drive", "Dropbox", "OneDrive", "Synology Drive" });
            providerBox.SelectedIndex = 0;
            providerBox.SelectedIndexChanged += (s, e) => { browsedPaths.Clear(); pathBox.Clear(); statusLabel.Text = Localization.L("Seleziona una cartella oppure usa SFOGLIA CLOUD..."); statusLabel.ForeColor = Color.DimGray; };
            table.Controls.Add(providerBox, 0, 1);
            table.SetColumnSpan(providerBox, 4);

            table.Controls.Add(new Label { Text = asSource ? Localization.L("Cartella/e nel cloud") : Localization.L("Cartella nel cloud (facoltativa)"), Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.BottomLeft }, 0, 2);
            pathBox = new TextBox { Dock = DockStyle.Fill, ReadOnly = false };
            table.Controls.Add(pathBox, 0, 3);
            table.SetColumnSpan(pathBox, 2);

            var browse = new RoundedButton { Text = Localization.L("SFOGLIA CLOUD..."), Dock = DockStyle.Fill };
            browse.Click += (s, e) => BrowseCloud();
            table.Controls.Add(browse, 2, 3);

            var test = new RoundedButton { Text = Localization.L("TEST ACCESSO"), Dock = DockStyle.Fill };
            test.Click += async (s, e) => await TestAsync();
            table.Controls.Add(test, 3, 3);

            statusLabel = new Label { Text = asSource ? Localization.L("Puoi selezionare una o più cartelle cloud.") : Localization.L("Seleziona un account già collegato nella scheda Cloud."), Dock = DockStyle.Fill, ForeColor = Color.DimGray, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, AutoEllipsis = true };
            table.Controls.Add(statusLabel, 0, 4);
            table.SetColumnSpan(statusLabel, 2);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, AutoSize = false, Padding = new Padding(0, 4, 0, 0) };
            var ok = new RoundedButton { Text = Localization.L("CONFERMA"), Width = 105, Height = 30, Margin = new Padding(6, 0, 0, 0) };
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
            return CloudSupport.BuildCloudPath(SelectedProviderRemote(), pathBox.Text);
        }

        private void BrowseCloud()
        {
            try
            {
                var remote = SelectedProviderRemote();
                statusLabel.Text = Localization.L("Lettura delle cartelle cloud in corso...");
                statusLabel.ForeColor = Color.DarkOrange;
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
                var paths = browsedPaths.Count > 0 ? browsedPaths.Select(x => CloudSupport.BuildCloudPath(SelectedProviderRemote(), x)).ToList() : new List<string> { BuildSelectedPath() };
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
                SelectedCloudPaths = browsedPaths.Count > 0 ? browsedPaths.Select(x => CloudSupport.BuildCloudPath(remote, x)).ToList() : new List<string> { BuildSelectedPath() };
                if (!asSource && SelectedCloudPaths.Count > 1) throw new InvalidOperationException(Localization.L("Per la destinazione puoi selezionare una sola cartella cloud."));
                SelectedCloudPath = SelectedCloudPaths.FirstOrDefault() ?? BuildSelectedPath();
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Localization.L("Cloud"), MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
