/*
 * Shows a modal list of saved backup profiles and loads each one through AppConfig to display its
 * schedule, destination and last run. NUOVO, MODIFICA, ESEGUI ORA and a row double-click go
 * through Choose, which stores SelectedAction and SelectedProfile and closes with DialogResult.OK
 * for the caller to act on. DUPLICA and ELIMINA change the saved profiles directly and rebuild the
 * grid while the dialog stays open. CHIUDI closes without an OK result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace WelleVik
{
    internal sealed class BackupProfilesForm : Form
    {
        /// <summary>
        /// Read-only grid whose rows keep the plain profile name in Tag, because the first visible
        /// cell may carry the in-use suffix.
        /// </summary>
        private readonly DataGridView grid;
        /// <summary>
        /// Kept so that each refresh after a duplicate or delete still highlights the same profile.
        /// </summary>
        private readonly string activeProfile;

        /// <summary>
        /// Set only by Choose, so the caller should read these only after an OK result;
        /// SelectedProfile stays null for NewProfile.
        /// </summary>
        public BackupProfilesAction SelectedAction { get; private set; }
        public string SelectedProfile { get; private set; }

        public BackupProfilesForm(string activeProfile)
        {
            Text = Localization.L("Profili di backup");
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(940, 560);
            MinimumSize = new Size(820, 480);
            Font = new Font("Segoe UI", 9F);
            // Theming runs once the form is shown; a failure is logged through Program and the
            // dialog still opens.
            Shown += delegate { try { UiTheme.Apply(this); } catch (Exception ex) { Program.WriteStartupDiagnostic("Tema profili", ex); } };

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 4,
                ColumnCount = 1,
                Padding = new Padding(14)
            };
            // Four rows: a fixed title, the grid taking the remaining height, a fixed note and a
            // fixed button bar.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            Controls.Add(root);

            var title = new Label
            {
                Text = Localization.L("PROFILI DI BACKUP INDIPENDENTI"),
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 16F, FontStyle.Bold),
                ForeColor = UiTheme.Blue,
                TextAlign = ContentAlignment.MiddleLeft
            };
            root.Controls.Add(title, 0, 0);

            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoGenerateColumns = false,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells
            };
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Profile", HeaderText = Localization.L("Profilo"), Width = 180 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Schedule", HeaderText = Localization.L("Pianificazione"), Width = 210 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Destination", HeaderText = Localization.L("Destinazione"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "LastRun", HeaderText = Localization.L("Ultima esecuzione"), Width = 180 });
            // Header cells report row index -1, so only data-row double-clicks act, the same as
            // MODIFICA.
            grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) Choose(BackupProfilesAction.Load); };
            root.Controls.Add(grid, 0, 1);

            var note = new Label
            {
                Text = Localization.L("Ogni profilo conserva sorgenti, destinazione, opzioni e pianificazione proprie. Se due orari si sovrappongono, il secondo backup viene messo in coda."),
                Dock = DockStyle.Fill,
                ForeColor = Color.DimGray,
                TextAlign = ContentAlignment.MiddleLeft
            };
            root.Controls.Add(note, 0, 2);

            var actions = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 6
            };
            // Six equal columns, one per button.
            for (int i = 0; i < 6; i++) actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.666F));
            var create = MakeButton(Localization.L("NUOVO"));
            var edit = MakeButton(Localization.L("MODIFICA"));
            var duplicate = MakeButton(Localization.L("DUPLICA"));
            var delete = MakeButton(Localization.L("ELIMINA"));
            var run = MakeButton(Localization.L("ESEGUI ORA"));
            var close = MakeButton(Localization.L("CHIUDI"));
            create.Click += delegate { Choose(BackupProfilesAction.NewProfile); };
            edit.Click += delegate { Choose(BackupProfilesAction.Load); };
            run.Click += delegate { Choose(BackupProfilesAction.RunNow); };
            duplicate.Click += delegate { DuplicateSelected(); };
            delete.Click += delegate { DeleteSelected(); };
            close.Click += delegate { Close(); };
            actions.Controls.Add(create, 0, 0);
            actions.Controls.Add(edit, 1, 0);
            actions.Controls.Add(duplicate, 2, 0);
            actions.Controls.Add(delete, 3, 0);
            actions.Controls.Add(run, 4, 0);
            actions.Controls.Add(close, 5, 0);
            root.Controls.Add(actions, 0, 3);

            this.activeProfile = activeProfile;
            RefreshRows(activeProfile);
        }

        private Button MakeButton(string text)
        {
            return new RoundedButton
            {
                Text = text,
                Dock = DockStyle.Fill,
                Margin = new Padding(4),
                BackColor = Color.White
            };
        }

        /// <summary>
        /// Rebuilds every row from the saved profile list; a profile that throws while being loaded
        /// or described is left out without notice.
        /// </summary>
        private void RefreshRows(string activeProfile)
        {
            grid.Rows.Clear();
            foreach (string name in AppConfig.ListProfiles())
            {
                try
                {
                    AppConfig c = AppConfig.LoadNamed(name);
                    string schedule = DescribeSchedule(c);
                    string lastRun = Localization.L("Mai eseguito");
                    DateTime parsed;
                    // Shows "Mai eseguito" unless LastRunUtc parses. A parsed value is shown in
                    // local time as dd/MM/yyyy HH:mm, followed by " - " and LastRunResult when
                    // that is set.
                    if (!string.IsNullOrWhiteSpace(c.LastRunUtc) && DateTime.TryParse(c.LastRunUtc, out parsed))
                        lastRun = parsed.ToLocalTime().ToString("dd/MM/yyyy HH:mm") + (string.IsNullOrWhiteSpace(c.LastRunResult) ? string.Empty : " - " + c.LastRunResult);
                    int index = grid.Rows.Add(name, schedule, string.IsNullOrWhiteSpace(c.Destination) ? Localization.L("(non impostata)") : c.Destination, lastRun);
                    grid.Rows[index].Tag = name;
                    // The active profile is matched ignoring case, drawn bold and given the in-use
                    // tag in the visible cell only.
                    if (string.Equals(name, activeProfile, StringComparison.OrdinalIgnoreCase))
                    {
                        grid.Rows[index].DefaultCellStyle = new DataGridViewCellStyle { Font = new Font(grid.Font, FontStyle.Bold) };
                        grid.Rows[index].Cells[0].Value = name + Localization.L("  [IN USO]");
                    }
                }
                catch { }
            }
            // After a rebuild, selection goes to the first row, not to the profile that was
            // selected before.
            if (grid.Rows.Count > 0) grid.Rows[0].Selected = true;
        }

        private static string DescribeSchedule(AppConfig c)
        {
            // Null or disabled gives "Disattivata". "Once" shows its parsed date as dd/MM HH:mm,
            // or just the label if the date does not parse. Apart from "Weekly", any frequency,
            // including empty, is described as daily, with ScheduleTimes shown as stored.
            if (c == null || !c.ScheduleEnabled) return Localization.L("Disattivata");
            if (string.Equals(c.ScheduleFrequency, "Once", StringComparison.OrdinalIgnoreCase))
            {
                DateTime parsed;
                return DateTime.TryParse(c.ScheduleOnceDateTime, out parsed) ? Localization.L("Una volta - ") + parsed.ToString("dd/MM HH:mm") : Localization.L("Una volta");
            }
            string kind = string.Equals(c.ScheduleFrequency, "Weekly", StringComparison.OrdinalIgnoreCase) ? Localization.L("Settimanale") : Localization.L("Giornaliera");
            return kind + " - " + (string.IsNullOrWhiteSpace(c.ScheduleTimes) ? Localization.L("orario non impostato") : c.ScheduleTimes);
        }

        private string GetSelectedName()
        {
            // Null when nothing is selected or the row's Tag is not a string.
            return grid.SelectedRows.Count == 0 ? null : grid.SelectedRows[0].Tag as string;
        }

        private void Choose(BackupProfilesAction action)
        {
            // Every action except NewProfile needs a selected row; without one the call returns
            // and the dialog stays open.
            if (action != BackupProfilesAction.NewProfile)
            {
                SelectedProfile = GetSelectedName();
                if (string.IsNullOrWhiteSpace(SelectedProfile)) return;
            }
            SelectedAction = action;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void DuplicateSelected()
        {
            // The copy's name comes from ConfigurationNameDialog, pre-filled with the selected
            // name plus " - copia".
            string selected = GetSelectedName();
            if (string.IsNullOrWhiteSpace(selected)) return;
            List<string> existing = AppConfig.ListProfiles();
            using (ConfigurationNameDialog dialog = new ConfigurationNameDialog(Localization.L("Duplica profilo"), Localization.L("Nome del nuovo profilo:"), existing, selected + Localization.L(" - copia"), true))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string name = dialog.SelectedName;
                if (string.IsNullOrWhiteSpace(name)) return;
                // The name is checked again, ignoring case, against the list read before the
                // dialog opened; a clash shows a warning and nothing is saved.
                if (existing.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)))
                {
                    MessageBox.Show(Localization.L("Esiste gia un profilo con questo nome."), Localization.L("Profili backup"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                AppConfig source = AppConfig.LoadNamed(selected);
                source.ProfileName = name;
                // The copy gets a fresh 32-hex-digit id, its own schedule name, a disabled
                // schedule and no run history, so it starts out unscheduled and never run.
                source.ProfileId = Guid.NewGuid().ToString("N");
                source.ScheduleProfileName = name;
                source.ScheduleEnabled = false;
                source.LastRunUtc = string.Empty;
                source.LastRunResult = string.Empty;
                // The copy is saved under the new name; the selected profile is not saved here.
                source.SaveNamed(name);
                RefreshRows(activeProfile);
            }
        }

        private void DeleteSelected()
        {
            string selected = GetSelectedName();
            if (string.IsNullOrWhiteSpace(selected)) return;
            // Nothing is removed unless the user answers Yes.
            if (MessageBox.Show(Localization.L("Eliminare il profilo '") + selected + Localization.L("' e la sua pianificazione Windows?"), Localization.L("Profili backup"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            try
            {
                // Scheduled tasks are removed before the profile. If task removal throws, the
                // profile stays saved, the grid is not refreshed and the error message is shown.
                ScheduleService.RemoveProfileTasks(selected);
                AppConfig.DeleteNamed(selected);
                RefreshRows(activeProfile);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Localization.L("Profili backup"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
