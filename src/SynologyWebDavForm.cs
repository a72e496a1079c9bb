using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelleVik
{
    // Collegamento Synology Drive via WebDAV: rete locale (IP/nome host) o accesso remoto (DDNS/dominio, solo HTTPS).
    internal sealed class SynologyWebDavForm : Form
    {
        private readonly RadioButton localMode;
        private readonly RadioButton remoteMode;
        private readonly Label introLabel;
        private readonly Label addressLabel;
        private readonly TextBox addressBox;
        private readonly ComboBox protocolBox;
        private readonly NumericUpDown portBox;
        private readonly TextBox userBox;
        private readonly TextBox passwordBox;
        private readonly CheckBox untrustedBox;
        private readonly Label noteLabel;
        private readonly TextBox instructionsBox;

        public string ServerAddress { get { return addressBox.Text.Trim(); } }
        public string ConnectionMode { get { return remoteMode.Checked ? "Remote" : "Local"; } }
        public string Protocol { get { return protocolBox.SelectedItem == null ? "HTTPS" : protocolBox.SelectedItem.ToString(); } }
        public int Port { get { return (int)portBox.Value; } }
        public string UserName { get { return userBox.Text.Trim(); } }
        public string Password { get { return passwordBox.Text; } }
        /// <summary>
        /// A disabled box counts as unchecked even if ticked, so remote mode or HTTP never accepts
        /// an untrusted certificate.
        /// </summary>
        public bool AcceptUntrustedCertificate { get { return untrustedBox.Enabled && untrustedBox.Checked; } }
        public string ServerUrl { get { return Protocol.ToLowerInvariant() + "://" + (Uri.CheckHostName(ServerAddress) == UriHostNameType.IPv6 ? "[" + ServerAddress + "]" : ServerAddress) + ":" + Port + "/"; } }

        public SynologyWebDavForm(AppConfig config)
        {
            Text = Localization.L("Collega Synology Drive - rete locale o accesso remoto");
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(720, 600);
            MinimumSize = new Size(600, 560);
            Font = new Font("Segoe UI", 9F);
            // The theme is applied on Shown, once every control exists. A failure is only logged,
            // so the dialog still opens unthemed.
            Shown += (s, e) => { try { UiTheme.Apply(this); } catch (Exception ex) { Program.WriteStartupDiagnostic("Tema cloud", ex); } };

            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 12, Padding = new Padding(14) };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Row 10 (the instructions box) takes all leftover height. Every other row sizes to
            // its content.
            for (int row = 0; row < 12; row++) table.RowStyles.Add(row == 10 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.AutoSize));

            introLabel = new Label { Dock = DockStyle.Fill, Height = 54, ForeColor = Color.FromArgb(31, 91, 139) };
            table.Controls.Add(introLabel, 0, 0);
            table.SetColumnSpan(introLabel, 2);

            table.Controls.Add(FieldLabel(Localization.L("Tipo di collegamento")), 0, 1);
            var modes = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false };
            localMode = new RadioButton { Text = Localization.L("RETE LOCALE"), AutoSize = true };
            remoteMode = new RadioButton { Text = Localization.L("ACCESSO REMOTO (DDNS / DOMINIO)"), AutoSize = true };
            modes.Controls.Add(localMode);
            modes.Controls.Add(remoteMode);
            table.Controls.Add(modes, 1, 1);

            addressLabel = FieldLabel(string.Empty);
            table.Controls.Add(addressLabel, 0, 2);
            addressBox = new TextBox { Dock = DockStyle.Fill, Text = config.SynologyServerAddress ?? string.Empty };
            table.Controls.Add(addressBox, 1, 2);

            table.Controls.Add(FieldLabel(Localization.L("Protocollo")), 0, 3);
            protocolBox = new ComboBox { Width = 120, DropDownStyle = ComboBoxStyle.DropDownList };
            protocolBox.Items.AddRange(new object[] { "HTTPS", "HTTP" });
            // Any stored value other than "HTTP", including null, selects HTTPS.
            protocolBox.SelectedItem = string.Equals(config.SynologyProtocol, "HTTP", StringComparison.OrdinalIgnoreCase) ? "HTTP" : "HTTPS";
            table.Controls.Add(protocolBox, 1, 3);

            table.Controls.Add(FieldLabel(Localization.L("Porta WebDAV")), 0, 4);
            // An out-of-range stored port falls back to 5006, because setting a value outside
            // 1-65535 would throw.
            portBox = new NumericUpDown { Width = 120, Minimum = 1, Maximum = 65535, Value = config.SynologyPort > 0 && config.SynologyPort <= 65535 ? config.SynologyPort : 5006 };
            table.Controls.Add(portBox, 1, 4);

            table.Controls.Add(FieldLabel(Localization.L("Nome utente NAS")), 0, 5);
            userBox = new TextBox { Dock = DockStyle.Fill, Text = config.SynologyUsername ?? string.Empty };
            table.Controls.Add(userBox, 1, 5);

            table.Controls.Add(FieldLabel(Localization.L("Password NAS")), 0, 6);
            passwordBox = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
            table.Controls.Add(passwordBox, 1, 6);

            // The stored choice is loaded even while the box is disabled;
            // AcceptUntrustedCertificate ignores it then.
            untrustedBox = new CheckBox { Text = Localization.L("Accetta il certificato HTTPS locale/non attendibile del NAS"), AutoSize = true, Checked = config.SynologyAcceptUntrustedCertificate };
            table.Controls.Add(untrustedBox, 1, 7);

            noteLabel = new Label { Dock = DockStyle.Fill, Height = 40, ForeColor = Color.DimGray };
            table.Controls.Add(noteLabel, 0, 8);
            table.SetColumnSpan(noteLabel, 2);

            var instructionsTitle = new Label { Text = Localization.L("CONFIGURAZIONE NECESSARIA SUL NAS / ROUTER"), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.DarkOrange };
            table.Controls.Add(instructionsTitle, 0, 9);
            table.SetColumnSpan(instructionsTitle, 2);
            instructionsBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White };
            table.Controls.Add(instructionsBox, 0, 10);
            table.SetColumnSpan(instructionsBox, 2);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            var ok = new RoundedButton { Text = Localization.L("COLLEGA E VERIFICA"), Width = 170, Height = 32 };
            // OK has no DialogResult, so the dialog closes only after Confirm passes validation.
            // Cancel closes directly.
            var cancel = new RoundedButton { Text = Localization.L("ANNULLA"), Width = 95, Height = 32, DialogResult = DialogResult.Cancel };
            ok.Click += (s, e) => Confirm();
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            table.Controls.Add(buttons, 0, 11);
            table.SetColumnSpan(buttons, 2);

            Controls.Add(table);
            AcceptButton = ok;
            CancelButton = cancel;

            // Only one handler is needed, because switching between the two radios always changes
            // localMode.
            localMode.CheckedChanged += (s, e) => UpdateMode();
            protocolBox.SelectedIndexChanged += (s, e) =>
            {
                // Porte predefinite di WebDAV Server: HTTPS 5006, HTTP 5005.
                if (Protocol == "HTTP" && Port == 5006) portBox.Value = 5005;
                else if (Protocol == "HTTPS" && Port == 5005) portBox.Value = 5006;
                // Refreshes the texts because the certificate option depends on the protocol.
                UpdateMode();
            };
            // Setting remoteMode alone raises no hooked event, and localMode may not change
            // either. The explicit UpdateMode call below covers that.
            remoteMode.Checked = string.Equals(config.SynologyConnectionMode, "Remote", StringComparison.OrdinalIgnoreCase);
            localMode.Checked = !remoteMode.Checked;
            UpdateMode();
        }

        private static Label FieldLabel(string text)
        {
            return new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 7, 3, 3) };
        }

        private void UpdateMode()
        {
            bool remote = remoteMode.Checked;
            introLabel.Text = remote
                ? Localization.L("ACCESSO REMOTO: inserisci il nome DDNS o dominio pubblico del NAS (es. mionas.synology.me) e la porta HTTPS esposta per WebDAV. ZalnoNia eseguirà un test reale prima di considerare Synology collegato.")
                : Localization.L("RETE LOCALE: inserisci l'indirizzo IP o il nome host del Synology NAS e la porta configurata in WebDAV Server. Con HTTPS puoi accettare il certificato locale solo se il NAS è conosciuto e si trova nella tua rete.");
            addressLabel.Text = remote ? Localization.L("DDNS / dominio / IP pubblico") : Localization.L("IP / nome host del NAS");
            // The certificate exception is offered only for local mode over HTTPS.
            untrustedBox.Enabled = !remote && Protocol == "HTTPS";
            noteLabel.Text = remote
                ? Localization.L("Per Internet è richiesto HTTPS con certificato valido. QuickConnect ID non è un endpoint WebDAV: per ZalnoNia usa DDNS/dominio, IP pubblico con inoltro porta oppure una VPN verso la rete del NAS.")
                : Localization.L("L'eccezione certificato è disponibile solo in rete locale. Per collegamenti remoti usa sempre un certificato HTTPS valido.");
            instructionsBox.Text = remote
                ? Localization.L("1. NAS > Centro pacchetti > WebDAV Server: abilita HTTPS. Porta interna consigliata: 5006; HTTP 5005 non è necessario per il collegamento remoto.\r\n2. DSM > Pannello di controllo > Accesso esterno > DDNS: crea o verifica un nome, ad es. mionas.synology.me.\r\n3. DSM > Sicurezza > Certificato > Impostazioni: assegna a WebDAV Server un certificato valido per lo stesso DDNS/dominio.\r\n4. Utente NAS: abilita l'accesso a WebDAV e assegna i permessi necessari alle cartelle condivise. Evita accesso anonimo.\r\n5. Router: inoltra una porta TCP esterna verso l'IP LAN del NAS e la porta WebDAV HTTPS. Esempio: TCP 45006 -> NAS:5006. Mantieni l'IP LAN del NAS fisso o prenotato DHCP.\r\n6. Se il firewall DSM è attivo, consenti la porta WebDAV HTTPS.\r\n7. In ZalnoNia inserisci il DDNS e la PORTA ESTERNA del router (nell'esempio 45006), quindi COLLEGA E VERIFICA. Prova da una rete esterna.\r\nNota: se la linea è sotto CGNAT, il port forwarding può non essere raggiungibile; in quel caso usa un IP pubblico o una VPN.")
                : Localization.L("RETE LOCALE - preparazione minima:\r\n1. NAS > WebDAV Server: abilita HTTPS (porta predefinita 5006) oppure HTTP solo se strettamente necessario nella LAN.\r\n2. Verifica che l'utente NAS abbia accesso WebDAV e permessi alle cartelle condivise da usare.\r\n3. Inserisci qui IP/nome host del NAS, porta WebDAV, utente e password, poi premi COLLEGA E VERIFICA.\r\nPer l'accesso da Internet seleziona ACCESSO REMOTO (DDNS / DOMINIO): verranno mostrate le istruzioni complete per DDNS, certificato e router.");
        }

        /// <summary>
        /// Checks only the form fields. The password may be empty.
        /// </summary>
        private void Confirm()
        {
            string error = null;
            // Empty or malformed text gives Unknown. DNS names, IPv4 and IPv6 literals pass.
            if (Uri.CheckHostName(ServerAddress) == UriHostNameType.Unknown)
                error = remoteMode.Checked ? Localization.L("Inserire un nome host/DDNS valido (es. mionas.synology.me) o un IP pubblico valido.") : Localization.L("Inserire un indirizzo IP o nome host valido del NAS.");
            else if (remoteMode.Checked && Protocol != "HTTPS") error = Localization.L("Per l'accesso remoto Synology è obbligatorio HTTPS.");
            else if (UserName.Length == 0) error = Localization.L("Inserire il nome utente del NAS.");
            if (error != null)
            {
                MessageBox.Show(this, error, Localization.L("Synology Drive"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
