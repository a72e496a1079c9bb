/*
 * Builds the MainForm group boxes for backup sources, destination, backup mode, network
 * preferences, log type and encryption, and stores the controls users edit in form fields. Each
 * Create method returns a new container. Its controls are laid out either in TableLayoutPanel rows
 * or at absolute locations, and its buttons are wired to form methods such as EditSelectedSource
 * or TestDestination. CreatePreferencesPanel and CreateEncryptionPanel put several of these groups
 * into scrollable hosts. Mirror mode, the proprietary archive option and encryption limit each
 * other through their CheckedChanged handlers and UpdateEncryptionControls. Null guards in that
 * method let it run whichever group was built first.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelleVik
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Builds the sources box as four rows: a 24 px caption, the grid filling all remaining
        /// height, a 34 px button strip and a 30 px hint. Each call assigns new controls to
        /// sourcesGrid and sourcePath, replacing any earlier ones.
        /// </summary>
        private GroupBox CreateSourcesGroup()
        {
            GroupBox box = new GroupBox { Text = Localization.L("Sorgenti del backup"), Dock = DockStyle.Fill, Padding = new Padding(12) };
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(4) };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));

            layout.Controls.Add(new Label { Text = Localization.L("Cartelle e file da salvare"), AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
            // The grid is read-only, lets users add and delete no rows and generates no columns,
            // so rows only come from code filling the five named columns. Full-row multi-select
            // allows several rows to be selected for actions such as RIMUOVI.
            sourcesGrid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AutoGenerateColumns = false,
                MultiSelect = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                ReadOnly = true,
                BackgroundColor = Color.White,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            // With Fill auto-sizing, column widths split in proportion to FillWeight. The weights
            // total 104, so Path gets 48/104 (about 46%) and Password about 10%. The Name values
            // are the keys for reaching cells by column name.
            sourcesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Path", HeaderText = Localization.L("Percorso sorgente"), FillWeight = 48 });
            sourcesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Type", HeaderText = Localization.L("Tipo"), FillWeight = 12 });
            sourcesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "User", HeaderText = Localization.L("Nome utente"), FillWeight = 20 });
            sourcesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Password", HeaderText = Localization.L("Password"), FillWeight = 10 });
            sourcesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status", HeaderText = Localization.L("Stato"), FillWeight = 14 });
            // A double-click on a column header reports RowIndex -1, so this check limits editing
            // to real rows.
            sourcesGrid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) EditSelectedSource(); };
            layout.Controls.Add(sourcesGrid, 0, 1);

            TableLayoutPanel buttons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6, RowCount = 1, Margin = Padding.Empty, Padding = Padding.Empty };
            buttons.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Six equal columns of 16.666% each, one per button, filled left to right in the order
            // of the Add calls below.
            for (int i = 0; i < 6; i++) buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.666F));
            Button folder = MakeLayoutButton(Localization.L("AGGIUNGI CARTELLA"));
            Button file = MakeLayoutButton(Localization.L("AGGIUNGI FILE"));
            Button cloud = MakeLayoutButton(Localization.L("AGGIUNGI CLOUD"));
            Button edit = MakeLayoutButton(Localization.L("MODIFICA"));
            Button remove = MakeLayoutButton(Localization.L("RIMUOVI"));
            Button test = MakeLayoutButton(Localization.L("TEST SORGENTI"));
            // The folder button calls AddOrEditSource with null and true, and the cloud button
            // calls SelectCloudPathForBackup with true. The destination group calls the same cloud
            // method with false.
            folder.Click += delegate { AddOrEditSource(null, true); };
            file.Click += delegate { AddSourceFile(); };
            cloud.Click += delegate { SelectCloudPathForBackup(true); };
            edit.Click += delegate { EditSelectedSource(); };
            remove.Click += delegate { RemoveSelectedSources(); };
            test.Click += delegate { TestSources(); };
            buttons.Controls.Add(folder, 0, 0); buttons.Controls.Add(file, 1, 0); buttons.Controls.Add(cloud, 2, 0); buttons.Controls.Add(edit, 3, 0); buttons.Controls.Add(remove, 4, 0); buttons.Controls.Add(test, 5, 0);
            layout.Controls.Add(buttons, 0, 2);

            // sourcePath is created hidden and is not placed in this layout.
            sourcePath = new TextBox { Visible = false };
            // The hint sits in the fixed 30 px bottom row, so the grid above absorbs all height
            // changes.
            layout.Controls.Add(new Label { Text = Localization.L("Ogni sorgente di rete può avere credenziali diverse. Fai doppio clic su una riga oppure usa MODIFICA."), ForeColor = Color.DimGray, AutoSize = true }, 0, 3);
            box.Controls.Add(layout);
            return box;
        }

        /// <summary>
        /// Builds the destination box in six rows: path box, three action buttons, credential
        /// captions, credential boxes and a hint. The last row is a 100% row that takes leftover
        /// height, keeping the fixed rows packed at the top. Assigns destination, destinationUser
        /// and destinationPassword.
        /// </summary>
        private GroupBox CreateDestinationGroup()
        {
            GroupBox box = new GroupBox { Text = Localization.L("Destinazione del backup"), Dock = DockStyle.Fill, Padding = new Padding(12) };
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new Padding(4) };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            destination = new TextBox { Dock = DockStyle.Fill };
            layout.Controls.Add(destination, 0, 0);
            TableLayoutPanel destinationActions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
            // The shares 33.33, 33.33 and 33.34 add up to exactly 100.
            destinationActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
            destinationActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
            destinationActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34F));
            Button browse = MakeLayoutButton(Localization.L("SFOGLIA DESTINAZIONE...")); browse.Click += delegate { BrowseDestination(); };
            Button cloudDestination = MakeLayoutButton(Localization.L("CLOUD...")); cloudDestination.Click += delegate { SelectCloudPathForBackup(false); };
            Button test = MakeLayoutButton(Localization.L("TEST DESTINAZIONE")); test.Click += delegate { TestDestination(); };
            destinationActions.Controls.Add(browse, 0, 0); destinationActions.Controls.Add(cloudDestination, 1, 0); destinationActions.Controls.Add(test, 2, 0);
            layout.Controls.Add(destinationActions, 0, 1);

            TableLayoutPanel credentialLabels = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            credentialLabels.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            credentialLabels.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            credentialLabels.Controls.Add(new Label { Text = Localization.L("Nome utente destinazione (facoltativo)"), AutoSize = true }, 0, 0);
            credentialLabels.Controls.Add(new Label { Text = Localization.L("Password destinazione (facoltativa)"), AutoSize = true }, 1, 0);
            layout.Controls.Add(credentialLabels, 0, 2);
            TableLayoutPanel credentials = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            credentials.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            credentials.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // The 10 px right margin separates the user box from the password box in the next 50%
            // column. The password box masks its input with the system password character.
            destinationUser = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 3, 10, 3) };
            destinationPassword = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
            credentials.Controls.Add(destinationUser, 0, 0);
            credentials.Controls.Add(destinationPassword, 1, 0);
            layout.Controls.Add(credentials, 0, 3);
            layout.Controls.Add(new Label { Text = Localization.L("Per una destinazione locale le credenziali vengono ignorate. Sono memorizzate per un eventuale NAS o percorso UNC."), ForeColor = Color.DimGray, AutoSize = true }, 0, 4);
            box.Controls.Add(layout);
            return box;
        }

        /// <summary>
        /// Builds the mode box. Its six absolute rows total 282 px and hold each checkbox and its
        /// description in separate rows. Assigns compressed, mirror, vss and proprietaryArchive.
        /// </summary>
        private GroupBox CreateModeGroup()
        {
            GroupBox box = new GroupBox { Text = Localization.L("Modalità di backup"), Dock = DockStyle.Fill, Padding = new Padding(12) };
            // Layout esplicito e completo: nulla deve sovrapporsi e ogni controllo resta visibile.
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new Padding(4), AutoSize = false };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));

            // compressed starts unchecked and hidden, and UpdateEncryptionControls sets it back to
            // false on every call.
            compressed = new CheckBox { Checked = false, Visible = false };
            mirror = new CheckBox { Text = Localization.L("Modalità specchio"), Dock = DockStyle.Fill, AutoSize = false, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            // Description labels use AutoSize false with Dock Fill, so long text wraps inside its
            // fixed-height row. The 20 px left padding indents the text under its checkbox.
            Label mirrorDescription = new Label { Text = Localization.L("Crea nella destinazione una copia identica della sorgente. I file nuovi o modificati vengono copiati, mentre i file e le cartelle che non esistono più nella sorgente vengono eliminati anche dalla destinazione. Usala solo quando vuoi mantenere una replica esatta: le eliminazioni non sono recuperabili dal programma."), ForeColor = Color.Firebrick, Dock = DockStyle.Fill, AutoSize = false, Padding = new Padding(20, 0, 6, 0) };
            vss = new CheckBox { Text = Localization.L("Usa Shadow Copy (VSS) solo per i file bloccati"), Dock = DockStyle.Fill, AutoSize = false };
            Label vssDescription = new Label { Text = Localization.L("Il backup normale viene eseguito per primo. Shadow Copy interviene soltanto sui file locali in uso che non possono essere copiati normalmente."), ForeColor = Color.DimGray, Dock = DockStyle.Fill, AutoSize = false, Padding = new Padding(20, 0, 6, 0) };
            proprietaryArchive = new CheckBox { Text = Localization.L("Archivio ZalnoNia proprietario (.emmebackup)"), Dock = DockStyle.Fill, AutoSize = false, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            Label proprietaryDescription = new Label { Text = Localization.L("Crea un unico file Backup_aaaammgg_hhmm.emmebackup. Con doppio clic il contenuto viene aperto nell'Esplora File di Windows, con copia/incolla e trascinamento. L'apertura richiede una licenza attivata e non scaduta. La velocità/compressione si regola nella scheda Prestazioni."), ForeColor = Color.DimGray, Dock = DockStyle.Fill, AutoSize = false, Padding = new Padding(20, 0, 6, 0) };
            // Mirror and proprietary archive exclude each other. Checking one unchecks the other,
            // which also runs the other's handler. Unchecking either leaves the other alone. Both
            // handlers end in UpdateEncryptionControls so the encryption choices follow the new
            // mode.
            proprietaryArchive.CheckedChanged += delegate { if (proprietaryArchive.Checked) mirror.Checked = false; UpdateEncryptionControls(); };
            mirror.CheckedChanged += delegate { if (mirror.Checked && proprietaryArchive != null) proprietaryArchive.Checked = false; UpdateEncryptionControls(); };
            // Controls go in the row order that the six RowStyles above were sized for: checkbox,
            // description, checkbox, description, checkbox, description.
            layout.Controls.Add(mirror, 0, 0); layout.Controls.Add(mirrorDescription, 0, 1); layout.Controls.Add(vss, 0, 2); layout.Controls.Add(vssDescription, 0, 3); layout.Controls.Add(proprietaryArchive, 0, 4); layout.Controls.Add(proprietaryDescription, 0, 5);
            box.Controls.Add(layout);
            return box;
        }

        /// <summary>
        /// Stacks the network (115 px), mode (355 px) and log (115 px) groups in fixed rows, 585 px
        /// in all. AutoScroll adds scrollbars when the host is shorter than that. The mode box's
        /// 282 px of rows plus its paddings fits within its 355 px row.
        /// </summary>
        private Control CreatePreferencesPanel()
        {
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, AutoScroll = true };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 115));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 355));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 115));
            panel.Controls.Add(CreateNetworkPreferencesGroup(), 0, 0);
            panel.Controls.Add(CreateModeGroup(), 0, 1);
            panel.Controls.Add(CreateLogGroup(), 0, 2);
            return panel;
        }

        /// <summary>
        /// Re-docks the encryption group at the top with a fixed 310 px height, replacing the Fill
        /// dock it was created with. This keeps room for its absolutely positioned controls; the
        /// restore button ends at y 243 (205 + 38).
        /// </summary>
        private Control CreateEncryptionPanel()
        {
            Panel host = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            GroupBox box = CreateEncryptionGroup();
            box.Dock = DockStyle.Top;
            box.Height = 310;
            host.Controls.Add(box);
            return host;
        }

        /// <summary>
        /// Places the checkbox and its description at fixed points. Assigns
        /// disconnectNetworkOnExit, which starts unchecked.
        /// </summary>
        private GroupBox CreateNetworkPreferencesGroup()
        {
            GroupBox box = new GroupBox { Text = Localization.L("Credenziali di rete"), Dock = DockStyle.Fill, Padding = new Padding(12) };
            disconnectNetworkOnExit = new CheckBox { Text = Localization.L("Rimuovi le connessioni e le credenziali di rete usate dal programma all'uscita"), Location = new Point(18, 30), AutoSize = true };
            Label description = new Label { Text = Localization.L("Alla chiusura vengono disconnesse le sessioni SMB aperte per sorgenti e destinazione, impedendo l'accesso successivo senza nuove credenziali."), Location = new Point(38, 58), AutoSize = true, ForeColor = Color.DimGray };
            box.Controls.Add(disconnectNetworkOnExit); box.Controls.Add(description);
            return box;
        }

        private GroupBox CreateLogGroup()
        {
            GroupBox box = new GroupBox { Text = Localization.L("Tipo di log"), Dock = DockStyle.Fill, Padding = new Padding(12) };
            // The two radio buttons share the group box as parent, so checking one unchecks the
            // other. Full log starts checked.
            simpleLog = new RadioButton { Text = Localization.L("Log sintetico"), Location = new Point(18, 30), AutoSize = true };
            fullLog = new RadioButton { Text = Localization.L("Log completo per diagnosi e ricerca errori"), Location = new Point(165, 30), AutoSize = true, Checked = true };
            Button openLogs = MakeButton(Localization.L("APRI CARTELLA LOG"), 18, 62, 190, 34);
            openLogs.Click += delegate { OpenLogFolder(); };
            box.Controls.AddRange(new Control[] { simpleLog, fullLog, openLogs });
            return box;
        }

        /// <summary>
        /// Lays out the encryption controls at absolute positions, with the password and
        /// confirmation boxes side by side at x 18 and 455. encryptIndividual and encryptArchive
        /// share this box as parent, so they exclude each other, and the archive choice starts
        /// checked. Toggling encryptionEnabled reruns UpdateEncryptionControls.
        /// </summary>
        private GroupBox CreateEncryptionGroup()
        {
            GroupBox box = new GroupBox { Text = Localization.L("Crittografia del backup"), Dock = DockStyle.Fill, Padding = new Padding(12) };
            encryptionEnabled = new CheckBox { Text = Localization.L("ABILITA CRITTOGRAFIA DEL BACKUP"), Location = new Point(18, 30), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            Label passwordLabel = new Label { Text = Localization.L("Password di crittografia"), Location = new Point(18, 68), AutoSize = true };
            Label confirmLabel = new Label { Text = Localization.L("Conferma password"), Location = new Point(455, 68), AutoSize = true };
            encryptionPassword = new TextBox { Location = new Point(18, 90), Width = 380, UseSystemPasswordChar = true };
            encryptionConfirm = new TextBox { Location = new Point(455, 90), Width = 380, UseSystemPasswordChar = true };
            encryptIndividual = new RadioButton { Text = Localization.L("File cifrati singolarmente (.emmecrypt)"), Location = new Point(18, 132), AutoSize = true };
            encryptArchive = new RadioButton { Text = Localization.L("Archivio unico cifrato (.emmebackup)"), Location = new Point(360, 132), AutoSize = true, Checked = true };
            Label warning = new Label { Text = Localization.L("Conserva la password in un luogo sicuro: senza password il backup non può essere recuperato."), Location = new Point(18, 168), AutoSize = true, ForeColor = Color.DarkOrange };
            // The restore action is not touched by UpdateEncryptionControls, so it stays usable
            // whether or not encryption is enabled.
            Button restore = MakeButton(Localization.L("RIPRISTINA BACKUP CRITTOGRAFATO"), 18, 205, 300, 38);
            restore.Click += delegate { RestoreEncryptedBackup(); };
            encryptionEnabled.CheckedChanged += delegate { UpdateEncryptionControls(); };
            box.Controls.AddRange(new Control[] { encryptionEnabled, passwordLabel, confirmLabel, encryptionPassword, encryptionConfirm, encryptIndividual, encryptArchive, warning, restore });
            return box;
        }

        /// <summary>
        /// Derives the enabled and checked state of the encryption and mode controls from two
        /// inputs: whether encryption is on and whether the proprietary archive is checked.
        /// Handlers in both the mode group and the encryption group call it, so the null checks
        /// cover whichever group does not exist yet.
        /// </summary>
        private void UpdateEncryptionControls()
        {
            // For example, with encryption on and the proprietary archive checked, the password
            // boxes are enabled, encryptIndividual is disabled, encryptArchive is checked and
            // enabled, and mirror is unchecked and disabled. With encryption off and the archive
            // unchecked, both password boxes and both radios are disabled and mirror is enabled.
            bool enabled = encryptionEnabled != null && encryptionEnabled.Checked;
            if (encryptionPassword != null) encryptionPassword.Enabled = enabled;
            if (encryptionConfirm != null) encryptionConfirm.Enabled = enabled;
            if (encryptIndividual != null)
            {
                // Per-file encryption is unavailable while the proprietary archive is checked. If
                // encryption is also on, checking encryptArchive unchecks encryptIndividual
                // through their shared parent, so the single encrypted archive is the only choice
                // left.
                encryptIndividual.Enabled = enabled && (proprietaryArchive == null || !proprietaryArchive.Checked);
                if (enabled && proprietaryArchive != null && proprietaryArchive.Checked) encryptArchive.Checked = true;
            }
            if (encryptArchive != null) encryptArchive.Enabled = enabled;
            // compressed is forced off on every call, whatever the other settings are.
            if (compressed != null) compressed.Checked = false;
            // Mirror is enabled only when encryption is off and the proprietary archive is
            // unchecked, and turning encryption on also unchecks it. That uncheck fires mirror's
            // CheckedChanged, which calls this method again. The second pass finds mirror already
            // unchecked, and setting Checked to its current value raises no event, so the re-entry
            // stops after one level.
            if (mirror != null) { mirror.Enabled = !enabled && (proprietaryArchive == null || !proprietaryArchive.Checked); if (enabled) mirror.Checked = false; }
        }
    }
}
