/*
 * Builds the main window's settings pages (performance, mail, schedule, retention and activation)
 * and the status box, keeping each control in a field of the form. Each page wires its checkboxes,
 * radio buttons and lists to an Update method that enables dependent controls and rewrites summary
 * or unit text, so those methods return early or null-check when their controls do not exist yet.
 * The activation page shows LicenseService.GetMachineCode, passes the entered counter-code to
 * LicenseService.TryActivate and calls UpdateTrialHeader after a change. ShouldSendBackupMail
 * decides from the mail settings whether a finished backup's outcome sends a mail.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Net.Mail;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Threading.Tasks;

namespace WelleVik
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Outcomes are compared as the exact strings "Fallito", "Interrotto" and "Completato".
        /// FailureOnly mails only the first two, and ErrorsOrFailure mails anything except a
        /// completed run. Any other condition, including null, mails every run, and disabled mail
        /// overrides all of them.
        /// </summary>
        private bool ShouldSendBackupMail(AppConfig config, string outcome)
        {
            if (!config.MailEnabled)
                return false;
            if (string.Equals(config.MailSendCondition, "FailureOnly", StringComparison.OrdinalIgnoreCase))
                return outcome == "Fallito" || outcome == "Interrotto";
            if (string.Equals(config.MailSendCondition, "ErrorsOrFailure", StringComparison.OrdinalIgnoreCase))
                return outcome != "Completato";
            return true;
        }

        /// <summary>
        /// Three stacked rows hold the profile choice (200 px), the parameter grid (300 px) and the
        /// summary label in the remaining height.
        /// </summary>
        private Control CreatePerformancePanel()
        {
            TableLayoutPanel page=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3,ColumnCount=1,AutoScroll=true,Padding=new Padding(4)}; page.RowStyles.Add(new RowStyle(SizeType.Absolute,200)); page.RowStyles.Add(new RowStyle(SizeType.Absolute,300)); page.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            GroupBox profileGroup=new GroupBox{Text=Localization.L("1. Profilo prestazioni"),Dock=DockStyle.Fill,Padding=new Padding(12)};
            perfSafe=new RadioButton{Text=Localization.L("Sicuro e verificato"),Location=new Point(18,28),AutoSize=true}; perfBalanced=new RadioButton{Text=Localization.L("Bilanciato (consigliato)"),Location=new Point(18,56),AutoSize=true};
            perfFast=new RadioButton{Text=Localization.L("Veloce"),Location=new Point(18,84),AutoSize=true}; perfCustom=new RadioButton{Text=Localization.L("Personalizzato"),Location=new Point(18,112),AutoSize=true};
            // The four radio buttons share profileGroup, so checking one clears the others.
            profileGroup.Controls.AddRange(new Control[]{perfSafe,perfBalanced,perfFast,perfCustom,new Label{Text=Localization.L("I profili impostano automaticamente i valori. Selezionando Personalizzato puoi modificarli liberamente."),Location=new Point(18,145),Size=new Size(880,36),ForeColor=Color.DimGray}});
            GroupBox parameters=new GroupBox{Text=Localization.L("2. Parametri del profilo"),Dock=DockStyle.Fill,Padding=new Padding(12)};
            // Labels get a fixed 380-pixel column and the inputs take the remaining width.
            TableLayoutPanel grid=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=8,Padding=new Padding(4)}; grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,380)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            perfDiskCopies=new NumericUpDown{Minimum=1,Maximum=32,Width=90}; perfCloudTransfers=new NumericUpDown{Minimum=1,Maximum=32,Width=90}; perfCloudChecks=new NumericUpDown{Minimum=1,Maximum=64,Width=90};
            perfSkipUnchanged=new CheckBox{Text=Localization.L("Salta rapidamente i file già presenti e invariati"),AutoSize=true}; perfCatalog=new CheckBox{Text=Localization.L("Mantieni un catalogo locale dell'ultimo backup"),AutoSize=true};
            // Each item keeps the untranslated value beside its translated text.
            // UpdatePerformanceControls passes these same untranslated values to ComboOption.Find,
            // so the presets work in every interface language.
            perfVerification=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=180}; foreach(string v in new[]{"Nessuna","Rapida","Completa"}) perfVerification.Items.Add(new ComboOption(v,Localization.L(v)));
            perfCompression=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=180}; foreach(string v in new[]{"Rapida","Bilanciata","Massima"}) perfCompression.Items.Add(new ComboOption(v,Localization.L(v)));
            // labels and inputs are parallel arrays of seven. A null label marks a checkbox that
            // goes in column 0 and spans both columns: index 3 puts perfSkipUnchanged alone on row
            // 3.
            string[] labels={"Copie contemporanee NAS/rete (1-32; disco locale = 1):","Trasferimenti cloud contemporanei (1-32):","Controlli cloud contemporanei (1-64):",null,null,"Verifica dopo il trasferimento:","Compressione archivio .emmebackup:"};
            Control[] inputs={perfDiskCopies,perfCloudTransfers,perfCloudChecks,perfSkipUnchanged,perfCatalog,perfVerification,perfCompression};
            for(int i=0;i<inputs.Length;i++){ if(labels[i]!=null) grid.Controls.Add(new Label{Text=Localization.L(labels[i]),AutoSize=true,Anchor=AnchorStyles.Left},0,i); grid.Controls.Add(inputs[i],labels[i]==null?0:1,i); if(labels[i]==null) grid.SetColumnSpan(inputs[i],2); }
            // Row 7, after the seven input rows, holds the compression hint across both columns.
            Label compressionHint=new Label{Text=Localization.L("Rapida = massima velocita; Bilanciata = compromesso consigliato; Massima = file piu piccolo ma maggiore uso CPU."),AutoSize=true,ForeColor=Color.DimGray}; grid.Controls.Add(compressionHint,0,7); grid.SetColumnSpan(compressionHint,2);
            parameters.Controls.Add(grid);
            perfSummary=new Label{Dock=DockStyle.Fill,ForeColor=Blue,Font=new Font("Segoe UI",9F,FontStyle.Bold),Padding=new Padding(8)};
            // Any change of profile, count or combo recomputes the presets and the summary line.
            foreach(RadioButton r in new[]{perfSafe,perfBalanced,perfFast,perfCustom}) r.CheckedChanged+=delegate{ UpdatePerformanceControls(); };
            foreach(NumericUpDown n in new[]{perfDiskCopies,perfCloudTransfers,perfCloudChecks}) n.ValueChanged+=delegate{ UpdatePerformanceControls(); };
            perfVerification.SelectedIndexChanged+=delegate{ UpdatePerformanceControls(); }; perfCompression.SelectedIndexChanged+=delegate{ UpdatePerformanceControls(); };
            page.Controls.Add(profileGroup,0,0); page.Controls.Add(parameters,0,1); page.Controls.Add(perfSummary,0,2); return page;
        }
        /// <summary>
        /// Returns early until both the Custom radio button and the summary label exist, because
        /// handlers can fire while the page is still being built.
        /// </summary>
        private void UpdatePerformanceControls()
        {
            if(perfCustom==null || perfSummary==null) return;
            bool custom=perfCustom.Checked;
            // This branch also runs when no profile is checked, and then applies the Balanced
            // values, because safe and fast are both false.
            if(!custom)
            {
                // I profili predefiniti impostano i valori; Bilanciato usa quelli calcolati per questo computer.
                bool safe=perfSafe.Checked, fast=perfFast.Checked;
                // Safe uses 1, 2 and 4 workers; Fast doubles the computed defaults within 32, 32
                // and 64; Balanced uses the defaults unchanged. For example, a disk default of 4
                // gives 8 in Fast, and 20 gives 32. Setting a NumericUpDown outside its
                // Minimum–Maximum throws, so the defaults must stay within 1–32 or 1–64.
                perfDiskCopies.Value=safe?1:fast?Math.Min(32,PerformanceDefaults.DiskCopyConcurrency*2):PerformanceDefaults.DiskCopyConcurrency;
                perfCloudTransfers.Value=safe?2:fast?Math.Min(32,PerformanceDefaults.CloudTransferConcurrency*2):PerformanceDefaults.CloudTransferConcurrency;
                perfCloudChecks.Value=safe?4:fast?Math.Min(64,PerformanceDefaults.CloudCheckConcurrency*2):PerformanceDefaults.CloudCheckConcurrency;
                perfSkipUnchanged.Checked=true; perfCatalog.Checked=true;
                // Verification is "Completa" for Safe, "Nessuna" for Fast and "Rapida" for
                // Balanced; compression is "Massima", "Rapida" and "Bilanciata" respectively.
                perfVerification.SelectedItem=ComboOption.Find(perfVerification,safe?"Completa":fast?"Nessuna":"Rapida");
                perfCompression.SelectedItem=ComboOption.Find(perfCompression,safe?"Massima":fast?"Rapida":"Bilanciata");
            }
            // The parameters are editable only under Custom, so preset values cannot be changed
            // without switching to it.
            foreach(Control c in new Control[]{perfDiskCopies,perfCloudTransfers,perfCloudChecks,perfSkipUnchanged,perfCatalog,perfVerification,perfCompression}) c.Enabled=custom;
            // Built from the combos' displayed text, so the summary appears in the interface
            // language.
            perfSummary.Text=Localization.L("Impostazioni correnti: copie NAS ")+perfDiskCopies.Value+Localization.L(" | trasferimenti cloud ")+perfCloudTransfers.Value+Localization.L(" | controlli cloud ")+perfCloudChecks.Value+Localization.L(" | verifica ")+perfVerification.Text+Localization.L(" | compressione .emmebackup ")+perfCompression.Text;
        }
        /// <summary>
        /// The page stacks the sending options (160 px), the message fields (140 px) and the
        /// sending method in the remaining height.
        /// </summary>
        private Control CreateMailPanel()
        {
            TableLayoutPanel page=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3,ColumnCount=1,AutoScroll=true,Padding=new Padding(4)}; page.RowStyles.Add(new RowStyle(SizeType.Absolute,160)); page.RowStyles.Add(new RowStyle(SizeType.Absolute,140)); page.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            GroupBox result=new GroupBox{Text=Localization.L("Invio del risultato del backup"),Dock=DockStyle.Fill,Padding=new Padding(12)};
            mailEnabled=new CheckBox{Text=Localization.L("ABILITA INVIO EMAIL AL TERMINE DEL BACKUP"),Location=new Point(18,26),AutoSize=true,Font=new Font("Segoe UI",9F,FontStyle.Bold)};
            // Each group of radio buttons gets its own panel because Windows Forms makes radio
            // buttons exclusive within one container; when, content and where therefore hold three
            // independent choices.
            Panel when=new Panel{Location=new Point(18,56),Size=new Size(300,110)}; Panel content=new Panel{Location=new Point(330,56),Size=new Size(280,80)}; Panel where=new Panel{Location=new Point(620,56),Size=new Size(300,80)};
            mailAlways=new RadioButton{Text=Localization.L("Invia sempre"),Location=new Point(0,24),AutoSize=true}; mailErrors=new RadioButton{Text=Localization.L("Solo con errori o backup fallito"),Location=new Point(0,50),AutoSize=true}; mailFailure=new RadioButton{Text=Localization.L("Solo se il backup fallisce"),Location=new Point(0,76),AutoSize=true};
            when.Controls.AddRange(new Control[]{new Label{Text=Localization.L("Quando inviare"),Location=new Point(0,0),AutoSize=true,Font=new Font("Segoe UI",9F,FontStyle.Bold)},mailAlways,mailErrors,mailFailure});
            mailSummary=new RadioButton{Text=Localization.L("Log sintetico"),Location=new Point(0,24),AutoSize=true}; mailFull=new RadioButton{Text=Localization.L("Log completo"),Location=new Point(0,50),AutoSize=true};
            content.Controls.AddRange(new Control[]{new Label{Text=Localization.L("Contenuto:"),Location=new Point(0,0),AutoSize=true,Font=new Font("Segoe UI",9F,FontStyle.Bold)},mailSummary,mailFull});
            mailInBody=new RadioButton{Text=Localization.L("Log nel testo della mail"),Location=new Point(0,24),AutoSize=true}; mailAttachment=new RadioButton{Text=Localization.L("Log come allegato"),Location=new Point(0,50),AutoSize=true};
            where.Controls.AddRange(new Control[]{mailInBody,mailAttachment});
            result.Controls.AddRange(new Control[]{mailEnabled,when,content,where});
            GroupBox message=new GroupBox{Text=Localization.L("Messaggio"),Dock=DockStyle.Fill,Padding=new Padding(12)};
            // Four columns alternate a fixed 150-pixel label column with a half-width text box
            // column.
            TableLayoutPanel fields=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=4,RowCount=4,Padding=new Padding(4)}; fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,150)); fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50)); fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,150)); fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
            mailSubject=new TextBox{Dock=DockStyle.Fill}; mailRecipient1=new TextBox{Dock=DockStyle.Fill}; mailRecipient2=new TextBox{Dock=DockStyle.Fill}; mailRecipient3=new TextBox{Dock=DockStyle.Fill}; mailSenderName=new TextBox{Dock=DockStyle.Fill}; mailSenderAddress=new TextBox{Dock=DockStyle.Fill};
            string[] messageLabels={"Oggetto della mail","Destinatario 1","Destinatario 2","Destinatario 3","Nome mittente","Indirizzo mittente"}; TextBox[] messageBoxes={mailSubject,mailRecipient1,mailRecipient2,mailRecipient3,mailSenderName,mailSenderAddress};
            // Two label and box pairs fill each row: column is 0 or 2 and row is i/2. Index 3
            // (recipient 3) lands in columns 2–3 of row 1, and index 4 (sender name) in columns
            // 0–1 of row 2.
            for(int i=0;i<messageBoxes.Length;i++){ int column=i%2*2, row=i/2; fields.Controls.Add(new Label{Text=Localization.L(messageLabels[i]),AutoSize=true,Anchor=AnchorStyles.Left},column,row); fields.Controls.Add(messageBoxes[i],column+1,row); }
            message.Controls.Add(fields);
            GroupBox method=new GroupBox{Text=Localization.L("Metodo di invio"),Dock=DockStyle.Fill,Padding=new Padding(12)};
            mailUseGmailOAuth=new CheckBox{Text=Localization.L("Usa Gmail con autenticazione web"),Location=new Point(18,28),AutoSize=true};
            // The connect and disconnect buttons sit beside the Gmail checkbox, and their enabled
            // state is set by UpdateMailControls.
            mailConnectGmail=MakeButton(Localization.L("COLLEGA ACCOUNT GMAIL"),300,22,210,32); mailDisconnectGmail=MakeButton(Localization.L("SCOLLEGA ACCOUNT GMAIL"),520,22,210,32);
            mailGmailStatus=new Label{Text=Localization.L("Non collegato"),Location=new Point(745,30),AutoSize=true,ForeColor=Color.DimGray};
            // The port defaults to 587, with the same 1–65535 range that MailService.Send checks.
            mailSmtpServer=new TextBox{Location=new Point(150,74),Width=330}; mailSmtpPort=new NumericUpDown{Location=new Point(560,74),Width=90,Minimum=1,Maximum=65535,Value=587}; mailUseSsl=new CheckBox{Text=Localization.L("Usa SSL/TLS"),Location=new Point(680,75),AutoSize=true};
            mailUsername=new TextBox{Location=new Point(150,110),Width=330}; mailPassword=new TextBox{Location=new Point(560,110),Width=220,UseSystemPasswordChar=true};
            Button testMail=MakeButton(Localization.L("INVIA MAIL DI PROVA"),18,150,220,34);
            method.Controls.AddRange(new Control[]{mailUseGmailOAuth,mailConnectGmail,mailDisconnectGmail,mailGmailStatus,new Label{Text=Localization.L("Server SMTP"),Location=new Point(18,77),AutoSize=true},mailSmtpServer,new Label{Text=Localization.L("Porta"),Location=new Point(500,77),AutoSize=true},mailSmtpPort,mailUseSsl,new Label{Text=Localization.L("Nome utente"),Location=new Point(18,113),AutoSize=true},mailUsername,new Label{Text=Localization.L("Password"),Location=new Point(500,113),AutoSize=true},mailPassword,testMail});
            // The Gmail connect and test-mail handlers receive the clicked button as sender.
            mailConnectGmail.Click+=(s,e)=>ConnectGmail(s); mailDisconnectGmail.Click+=(s,e)=>DisconnectGmail(); testMail.Click+=(s,e)=>SendTestMail(s);
            // Only these two checkboxes change which fields are enabled; the radio buttons are not
            // wired to anything here.
            mailEnabled.CheckedChanged+=delegate{ UpdateMailControls(); }; mailUseGmailOAuth.CheckedChanged+=delegate{ UpdateMailControls(); };
            page.Controls.Add(result,0,0); page.Controls.Add(message,0,1); page.Controls.Add(method,0,2); return page;
        }
        /// <summary>
        /// Returns early when the mail page has not been built.
        /// </summary>
        private void UpdateMailControls()
        {
            if(mailEnabled==null) return;
            bool on=mailEnabled.Checked, gmail=mailUseGmailOAuth.Checked;
            // With mail sending off, every option is disabled, the Gmail checkbox included.
            foreach(Control c in new Control[]{mailAlways,mailErrors,mailFailure,mailSummary,mailFull,mailInBody,mailAttachment,mailSubject,mailRecipient1,mailRecipient2,mailRecipient3,mailSenderName,mailSenderAddress,mailUseGmailOAuth}) c.Enabled=on;
            // SMTP fields are enabled only when sending without Gmail. The connect button needs
            // Gmail, and the disconnect button also needs a protected refresh token already stored
            // in _config.
            foreach(Control c in new Control[]{mailSmtpServer,mailSmtpPort,mailUseSsl,mailUsername,mailPassword}) c.Enabled=on && !gmail;
            mailConnectGmail.Enabled=on && gmail;
            mailDisconnectGmail.Enabled=on && gmail && !string.IsNullOrWhiteSpace(_config.MailGoogleRefreshTokenProtected);
        }
        /// <summary>
        /// The status label sits at the left with currentItem beside it; the progress bar is
        /// anchored left and right so it stretches with the group.
        /// </summary>
        private GroupBox CreateStatusGroup()
        {
            GroupBox group = new GroupBox { Text = Localization.L("Stato"), Dock=DockStyle.Fill, Padding=new Padding(12) };
            status = new Label { Text = Localization.L("Pronto"), Location = new Point(18, 26), AutoSize=true, ForeColor=Blue, Font=new Font("Segoe UI",9F,FontStyle.Bold)}; currentItem=new Label { Text="", Location=new Point(110,26), AutoEllipsis=true, Width=760 };
            progress=new ProgressBar { Location=new Point(18,50), Width=870, Height=18, Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right }; group.Controls.AddRange(new Control[]{status,currentItem,progress}); return group;
        }
        /// <summary>
        /// Fixed rows of 245, 155 and 135 pixels hold the frequency grid, the single-run date and
        /// time, and the help text.
        /// </summary>
        private Control CreateSchedulePanel()
        {
            TableLayoutPanel page=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3,ColumnCount=1,AutoScroll=true,Padding=new Padding(4)}; page.RowStyles.Add(new RowStyle(SizeType.Absolute,245)); page.RowStyles.Add(new RowStyle(SizeType.Absolute,155)); page.RowStyles.Add(new RowStyle(SizeType.Absolute,135));
            GroupBox planning=new GroupBox{Text=Localization.L("Frequenza dei salvataggi"),Dock=DockStyle.Fill,Padding=new Padding(12)};
            // Four columns alternate fixed 170-pixel label columns with input columns sharing the
            // rest 45/55.
            TableLayoutPanel grid=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=4,RowCount=5,Padding=new Padding(4)}; grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,170)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,45)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,170)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,55));
            scheduleEnabled=new CheckBox{Text=Localization.L("ABILITA PIANIFICAZIONE AUTOMATICA"),AutoSize=true,Font=new Font("Segoe UI",9F,FontStyle.Bold),Dock=DockStyle.Fill};
            scheduleProfile=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Dock=DockStyle.Fill};
            // The item order matters: UpdateScheduleControls treats index 2 as a single run.
            scheduleFrequency=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Dock=DockStyle.Fill}; scheduleFrequency.Items.AddRange(new object[]{Localization.L("Giornaliera"),Localization.L("Settimanale"),Localization.L("Esecuzione singola")});
            scheduleTimes=new TextBox{Dock=DockStyle.Fill};
            // Days are listed Monday to Sunday in 95-pixel columns, and a single click toggles a
            // day.
            scheduleDays=new CheckedListBox{Dock=DockStyle.Fill,CheckOnClick=true,MultiColumn=true,ColumnWidth=95,Height=62}; scheduleDays.Items.AddRange(new object[]{Localization.L("Lunedì"),Localization.L("Martedì"),Localization.L("Mercoledì"),Localization.L("Giovedì"),Localization.L("Venerdì"),Localization.L("Sabato"),Localization.L("Domenica")});
            scheduleDays.MinimumSize=new Size(300,62); // con larghezza nulla Mono calcola un indice negativo nelle colonne multiple
            grid.Controls.Add(scheduleEnabled,0,0); grid.SetColumnSpan(scheduleEnabled,4);
            grid.Controls.Add(new Label{Text=Localization.L("Profilo pianificato"),AutoSize=true,Anchor=AnchorStyles.Left},0,1);
            // The profile combo stays on the form but hidden, replaced by a label saying the
            // schedule belongs to this profile; UpdateScheduleControls also keeps it disabled.
            Label activeProfile=new Label{Text=Localization.L("Questo profilo (sorgenti e destinazione indipendenti)"),AutoSize=true,ForeColor=Blue,Anchor=AnchorStyles.Left}; grid.Controls.Add(activeProfile,1,1); grid.SetColumnSpan(activeProfile,3); scheduleProfile.Visible=false;
            grid.Controls.Add(new Label{Text=Localization.L("Frequenza"),AutoSize=true,Anchor=AnchorStyles.Left},0,2); grid.Controls.Add(scheduleFrequency,1,2);
            grid.Controls.Add(new Label{Text=Localization.L("Orari"),AutoSize=true,Anchor=AnchorStyles.Left},2,2); grid.Controls.Add(scheduleTimes,3,2);
            grid.Controls.Add(new Label{Text=Localization.L("Giorni della settimana"),AutoSize=true,Anchor=AnchorStyles.Left},0,3); grid.Controls.Add(scheduleDays,1,3); grid.SetColumnSpan(scheduleDays,3);
            Label note=new Label{Text=Localization.L("Questa pianificazione appartiene solo al profilo corrente. Inserire uno o più orari nel formato HH:mm, separati da virgola. Esempio: 02:00, 04:00, 21:00."),ForeColor=Color.DimGray,Dock=DockStyle.Fill}; grid.Controls.Add(note,0,4); grid.SetColumnSpan(note,4);
            planning.Controls.Add(grid);
            GroupBox once=new GroupBox{Text=Localization.L("Data e ora per esecuzione singola"),Dock=DockStyle.Fill,Padding=new Padding(12)};
            // The date picker uses the short date format and the time picker an up-down spinner
            // instead of a calendar.
            scheduleOnceDate=new DateTimePicker{Format=DateTimePickerFormat.Short,Location=new Point(18,34),Width=180}; scheduleOnceTime=new DateTimePicker{Format=DateTimePickerFormat.Time,ShowUpDown=true,Location=new Point(215,34),Width=140};
            once.Controls.AddRange(new Control[]{scheduleOnceDate,scheduleOnceTime,new Label{Text=Localization.L("Data e ora sono sempre modificabili, ma vengono usate soltanto scegliendo Esecuzione singola. Dopo l'avvio programmato, l'attività resta registrata come esecuzione unica."),Location=new Point(18,76),AutoSize=true,ForeColor=Color.DimGray}});
            GroupBox help=new GroupBox{Text=Localization.L("Come funziona"),Dock=DockStyle.Fill,Padding=new Padding(12)}; help.Controls.Add(new Label{Dock=DockStyle.Fill,AutoSize=false,ForeColor=Color.DimGray,Text=Localization.L("Ogni profilo ha una pianificazione indipendente. Crea piu profili da PROFILI BACKUP per usare sorgenti, destinazioni e orari differenti.\r\nGiornaliera: esegue questo profilo ogni giorno agli orari indicati.\r\nSettimanale: usa i giorni selezionati.\r\nEsecuzione singola: una sola volta.\r\nSe due backup si sovrappongono, il secondo viene messo in coda.")});
            // Enabling or disabling the schedule also refreshes the tray icon; a frequency change
            // only updates which controls are enabled.
            scheduleEnabled.CheckedChanged += delegate { UpdateScheduleControls(); UpdateScheduleTrayIcon(); }; scheduleFrequency.SelectedIndexChanged += delegate { UpdateScheduleControls(); };
            page.Controls.Add(planning,0,0); page.Controls.Add(once,0,1); page.Controls.Add(help,0,2); return page;
        }
        /// <summary>
        /// Fixed rows of 245, 155 and 130 pixels hold the criterion, the explanation and the
        /// warning.
        /// </summary>
        private Control CreateRetentionPanel()
        {
            TableLayoutPanel page=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3,ColumnCount=1,AutoScroll=true,Padding=new Padding(4)}; page.RowStyles.Add(new RowStyle(SizeType.Absolute,245)); page.RowStyles.Add(new RowStyle(SizeType.Absolute,155)); page.RowStyles.Add(new RowStyle(SizeType.Absolute,130));
            GroupBox criterion=new GroupBox{Text=Localization.L("Criterio di cancellazione dei backup"),Dock=DockStyle.Fill,Padding=new Padding(12)};
            retentionEnabled=new CheckBox{Text=Localization.L("ABILITA CONSERVAZIONE AUTOMATICA"),Location=new Point(18,28),AutoSize=true,Font=new Font("Segoe UI",9F,FontStyle.Bold)};
            // The three criteria share the criterion group, so choosing one clears the others; the
            // enable checkbox is independent of them.
            retentionDays=new RadioButton{Text=Localization.L("Giorni: elimina i backup più vecchi del numero di giorni indicato"),Location=new Point(18,66),AutoSize=true};
            retentionCount=new RadioButton{Text=Localization.L("Numero di backup: conserva soltanto le copie più recenti"),Location=new Point(18,98),AutoSize=true};
            retentionFreeSpace=new RadioButton{Text=Localization.L("Spazio residuo: elimina i backup più vecchi finché rimane lo spazio libero richiesto"),Location=new Point(18,130),AutoSize=true};
            // One numeric value serves all three criteria, with retentionUnit showing which unit
            // it currently means; the range is 1–99999 and the default is 1.
            retentionValue=new NumericUpDown{Location=new Point(690,92),Width=95,Minimum=1,Maximum=99999,Value=1};
            retentionUnit=new Label{Text=Localization.L("giorni"),Location=new Point(795,96),AutoSize=true,Font=new Font("Segoe UI",9F,FontStyle.Bold)};
            criterion.Controls.AddRange(new Control[]{retentionEnabled,retentionDays,retentionCount,retentionFreeSpace,retentionValue,retentionUnit});
            GroupBox details=new GroupBox{Text=Localization.L("Spiegazione"),Dock=DockStyle.Fill,Padding=new Padding(12)};
            // The explanation text repeats the rules for each criterion with the default value of
            // 1.
            details.Controls.Add(new Label{Dock=DockStyle.Fill,AutoSize=false,ForeColor=Color.DimGray,Text=Localization.L("Giorni: con valore 1 vengono eliminati i set Backup_* più vecchi di un giorno.\r\nNumero di backup: con valore 3 ogni esecuzione crea una nuova copia e, solo dopo il completamento, vengono mantenute le 3 più recenti.\r\nSpazio residuo: elimina i set più vecchi fino a raggiungere lo spazio libero richiesto, anche su destinazioni NAS/UNC; la copia storica più recente non viene mai eliminata automaticamente.\r\nIl valore predefinito è 1. La modalità specchio resta una copia unica sincronizzata e non applica la conservazione storica. La cifratura per singolo file non crea set Backup_* e non applica questo criterio.")});
            GroupBox warning=new GroupBox{Text=Localization.L("Attenzione"),Dock=DockStyle.Fill,Padding=new Padding(12)}; warning.Controls.Add(new Label{Dock=DockStyle.Fill,AutoSize=false,ForeColor=Color.Firebrick,Text=Localization.L("La cancellazione è definitiva. Prima di attivarla verifica che la destinazione contenga esclusivamente i backup che vuoi gestire automaticamente. Il controllo viene eseguito al termine di ogni backup completato.")});
            // Each of the four controls refreshes the enabled state and the unit label.
            retentionEnabled.CheckedChanged += delegate { UpdateRetentionControls(); }; retentionDays.CheckedChanged += delegate { UpdateRetentionControls(); }; retentionCount.CheckedChanged += delegate { UpdateRetentionControls(); }; retentionFreeSpace.CheckedChanged += delegate { UpdateRetentionControls(); };
            page.Controls.Add(criterion,0,0); page.Controls.Add(details,0,1); page.Controls.Add(warning,0,2); return page;
        }
        /// <summary>
        /// Every control is null-checked, so the method works before the schedule page exists.
        /// </summary>
        private void UpdateScheduleControls()
        {
            bool on=scheduleEnabled!=null && scheduleEnabled.Checked;
            // A single run is the third frequency item; it disables only the times box, while
            // days, date and time stay enabled whenever scheduling is on.
            bool once=scheduleFrequency!=null && scheduleFrequency.SelectedIndex==2;
            if(scheduleProfile!=null) scheduleProfile.Enabled=false;
            if(scheduleFrequency!=null) scheduleFrequency.Enabled=on;
            if(scheduleTimes!=null) scheduleTimes.Enabled=on && !once;
            if(scheduleDays!=null) scheduleDays.Enabled=on;
            if(scheduleOnceDate!=null) scheduleOnceDate.Enabled=on;
            if(scheduleOnceTime!=null) scheduleOnceTime.Enabled=on;
        }
        /// <summary>
        /// Each control is null-checked, so calls before the page exists do nothing.
        /// </summary>
        private void UpdateRetentionControls()
        {
            bool on=retentionEnabled!=null && retentionEnabled.Checked;
            if(retentionDays!=null) retentionDays.Enabled=on;
            if(retentionCount!=null) retentionCount.Enabled=on;
            if(retentionFreeSpace!=null) retentionFreeSpace.Enabled=on;
            if(retentionValue!=null) retentionValue.Enabled=on;
            // The unit follows the checked criterion: free space gives "GB liberi", count gives
            // "backup", and days or no selection gives "giorni".
            if(retentionUnit!=null) retentionUnit.Text=retentionFreeSpace!=null && retentionFreeSpace.Checked ? Localization.L("GB liberi") : retentionCount!=null && retentionCount.Checked ? Localization.L("backup") : Localization.L("giorni");
        }
        /// <summary>
        /// A single-cell page scrolls the fixed-height grid when the window is too small.
        /// </summary>
        private Control CreateActivationPanel()
        {
            TableLayoutPanel page=new TableLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,Padding=new Padding(14),ColumnCount=1,RowCount=1};
            // Ten fixed-height rows follow, with rows 2 and 9 left empty as spacing; column widths
            // of 62/19/19 percent put each box to the left of two buttons.
            TableLayoutPanel grid=new TableLayoutPanel{Dock=DockStyle.Top,Height=520,ColumnCount=3,RowCount=10};
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,62)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,19)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,19));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute,34)); grid.RowStyles.Add(new RowStyle(SizeType.Absolute,42)); grid.RowStyles.Add(new RowStyle(SizeType.Absolute,42)); grid.RowStyles.Add(new RowStyle(SizeType.Absolute,34)); grid.RowStyles.Add(new RowStyle(SizeType.Absolute,128)); grid.RowStyles.Add(new RowStyle(SizeType.Absolute,48)); grid.RowStyles.Add(new RowStyle(SizeType.Absolute,58)); grid.RowStyles.Add(new RowStyle(SizeType.Absolute,54)); grid.RowStyles.Add(new RowStyle(SizeType.Absolute,70)); grid.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
            Label machineLabel=new Label{Text=Localization.L("Codice univoco di questo computer"),AutoSize=true,Anchor=AnchorStyles.Left};
            // The machine code is computed once, when the page is built.
            activationMachineCode=new TextBox{Dock=DockStyle.Fill,ReadOnly=true,Font=new Font("Consolas",12F,FontStyle.Bold),Text=LicenseService.GetMachineCode()};
            Button copyMachine=MakeLayoutButton(Localization.L("COPIA CODICE")); Button saveMachine=MakeLayoutButton(Localization.L("SALVA CODICE MACCHINA"));
            copyMachine.Click+=delegate{Clipboard.SetText(activationMachineCode.Text);MessageBox.Show(Localization.L("Codice macchina copiato negli appunti."),Localization.L("Attivazione"),MessageBoxButtons.OK,MessageBoxIcon.Information);};
            saveMachine.Click+=delegate{SaveMachineCodeToFile();};
            Label codeLabel=new Label{Text=Localization.L("Controcodice di attivazione fornito da ZalnoNia"),AutoSize=true,Anchor=AnchorStyles.Left};
            // A multiline box accepts a pasted code split over lines, because TryActivate removes
            // all whitespace, line breaks included.
            activationCode=new TextBox{Dock=DockStyle.Fill,Multiline=true,ScrollBars=ScrollBars.Vertical,Font=new Font("Consolas",9F)};
            Button pasteCode=MakeLayoutButton(Localization.L("INCOLLA APPUNTI")); Button loadCode=MakeLayoutButton(Localization.L("CARICA DA FILE"));
            // Pasting acts only when the clipboard holds text, and surrounding whitespace is
            // trimmed.
            pasteCode.Click+=delegate{if(Clipboard.ContainsText()) activationCode.Text=Clipboard.GetText().Trim();};
            loadCode.Click+=delegate{LoadActivationCodeFromFile();};
            Button activate=MakeLayoutButton(Localization.L("ATTIVA QUESTO COMPUTER")); activate.BackColor=Blue; activate.ForeColor=Color.White; activate.FlatStyle=FlatStyle.Flat;
            Button deactivate=MakeLayoutButton(Localization.L("DISATTIVA LICENZA"));
            activate.Click+=delegate{ActivateThisComputer();}; deactivate.Click+=delegate{DeactivateThisComputer();};
            activationStatus=new Label{Dock=DockStyle.Fill,AutoSize=false,Font=new Font("Segoe UI",11F,FontStyle.Bold),ForeColor=Orange,TextAlign=ContentAlignment.MiddleLeft};
            Label note=new Label{Dock=DockStyle.Fill,AutoSize=false,Text=Localization.L("Il programma funziona in modalita di prova per 10 giorni dal primo avvio. Durante la prova ogni backup e limitato a 1 GB per esecuzione. Dopo la scadenza e necessaria l'attivazione.\r\n")+Localization.L("Invia il codice macchina a ZalnoNia e inserisci il controcodice ricevuto. Il controcodice funziona esclusivamente su questo PC.\r\n")+Localization.L("La sostituzione del disco di sistema o una reinstallazione di Windows che modifica l'identità del computer può richiedere una nuova attivazione.")};
            grid.Controls.Add(machineLabel,0,0); grid.SetColumnSpan(machineLabel,3);
            grid.Controls.Add(activationMachineCode,0,1); grid.Controls.Add(copyMachine,1,1); grid.Controls.Add(saveMachine,2,1);
            grid.Controls.Add(codeLabel,0,3); grid.SetColumnSpan(codeLabel,3); grid.Controls.Add(activationCode,0,4); grid.SetColumnSpan(activationCode,3); grid.Controls.Add(pasteCode,0,5); grid.Controls.Add(loadCode,1,5); grid.Controls.Add(activate,0,6); grid.Controls.Add(deactivate,1,6); grid.Controls.Add(activationStatus,0,7); grid.SetColumnSpan(activationStatus,3); grid.Controls.Add(note,0,8); grid.SetColumnSpan(note,3);
            page.Controls.Add(grid,0,0); UpdateTrialHeader(); return page;
        }
        /// <summary>
        /// The suggested name is the code without dashes: "11111-22222-33333-44444" gives
        /// "CodiceMacchina_11111222223333344444.emmemachine". The file itself receives the code
        /// with its dashes, and only when the dialog returns OK.
        /// </summary>
        private void SaveMachineCodeToFile()
        {
            using(SaveFileDialog dialog=new SaveFileDialog{Filter=Localization.L("Codice macchina ZalnoNia (*.emmemachine)|*.emmemachine|File di testo (*.txt)|*.txt"),FileName="CodiceMacchina_"+activationMachineCode.Text.Replace("-","")+".emmemachine"})
                if(dialog.ShowDialog(this)==DialogResult.OK) File.WriteAllText(dialog.FileName,activationMachineCode.Text);
        }
        /// <summary>
        /// The trimmed file text replaces the box contents; a cancelled dialog changes nothing, and
        /// activation still waits for the activate button.
        /// </summary>
        private void LoadActivationCodeFromFile()
        {
            using(OpenFileDialog dialog=new OpenFileDialog{Filter=Localization.L("Controcodice ZalnoNia (*.emmeactivation)|*.emmeactivation|File di testo (*.txt)|*.txt|Tutti i file (*.*)|*.*")})
                if(dialog.ShowDialog(this)==DialogResult.OK) activationCode.Text=File.ReadAllText(dialog.FileName).Trim();
        }
        /// <summary>
        /// When TryActivate returns false its message is shown as an error and nothing else
        /// changes; otherwise the code box is cleared and the header refreshed before the
        /// confirmation.
        /// </summary>
        private void ActivateThisComputer()
        {
            string message; bool ok=LicenseService.TryActivate(activationCode.Text,out message);
            if(!ok){MessageBox.Show(message,Localization.L("Attivazione"),MessageBoxButtons.OK,MessageBoxIcon.Error);return;}
            activationCode.Clear(); UpdateTrialHeader();
            MessageBox.Show(Localization.L("Attivazione completata correttamente su questo computer."),Localization.L("Attivazione"),MessageBoxButtons.OK,MessageBoxIcon.Information);
        }
        /// <summary>
        /// The method proceeds only on Yes: LicenseService.Deactivate removes the activation file
        /// and the header is refreshed.
        /// </summary>
        private void DeactivateThisComputer()
        {
            if(MessageBox.Show(Localization.L("Vuoi disattivare la licenza su questo computer?"),Localization.L("Attivazione"),MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
            LicenseService.Deactivate(); UpdateTrialHeader();
            MessageBox.Show(Localization.L("Licenza disattivata."),Localization.L("Attivazione"),MessageBoxButtons.OK,MessageBoxIcon.Information);
        }
    }
}
