/*
 * Applies one colour and shape scheme to a form's control tree by walking it recursively. Buttons
 * fall into three styles based on their current BackColor: accent blue, orange, or the default
 * light blue. All three get a clipped rounded Region and a painted rounded border, which are kept
 * in step through Resize and Paint handlers. Grids, group boxes, tab pages, text boxes and combo
 * boxes get fixed colours or flat styles.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WelleVik
{
    internal static class UiTheme
    {
        internal static readonly Color Blue = Color.FromArgb(0, 113, 189);
        internal static readonly Color BlueDark = Color.FromArgb(0, 82, 142);
        internal static readonly Color LightBlue = Color.FromArgb(238, 247, 253);
        internal static readonly Color Surface = Color.White;
        internal static readonly Color Window = Color.FromArgb(245, 248, 250);
        internal static readonly Color Border = Color.FromArgb(195, 208, 219);
        internal static readonly Color Orange = Color.FromArgb(244, 135, 29);

        public static void Apply(Control root)
        {
            // Apply only colours the root when it is a Form. All type-specific styling is done on
            // descendants.
            if (root == null) return;
            Form form = root as Form;
            if (form != null) form.BackColor = Window;
            ApplyRecursive(root);
        }

        private static void ApplyRecursive(Control parent)
        {
            // The type checks are independent and each child is recursed into, so nested
            // containers and controls inside tab pages are styled too.
            foreach (Control child in parent.Controls)
            {
                Button button = child as Button;
                if (button != null) StyleButton(button);

                GroupBox group = child as GroupBox;
                if (group != null)
                {
                    group.BackColor = Surface;
                    group.ForeColor = Color.FromArgb(45, 55, 65);
                    // Swapping the font family keeps the size but resets the style to Regular.
                    group.Font = new Font("Segoe UI", group.Font.Size, FontStyle.Regular);
                }

                TabPage page = child as TabPage;
                if (page != null) page.BackColor = Window;

                DataGridView grid = child as DataGridView;
                if (grid != null) StyleGrid(grid);

                TextBox box = child as TextBox;
                if (box != null)
                {
                    box.BackColor = Color.White;
                    box.BorderStyle = BorderStyle.FixedSingle;
                }

                ComboBox combo = child as ComboBox;
                if (combo != null)
                {
                    combo.FlatStyle = FlatStyle.Flat;
                }

                ApplyRecursive(child);
            }
        }

        private static void StyleButton(Button button)
        {
            // The button's current BackColor picks the style. With default SystemColors.Control
            // (240,240,240) neither test matches, so it gets the light style. A BackColor of
            // (0,82,142) passes IsAccent.
            bool accent = IsAccent(button.BackColor);
            bool orange = IsOrange(button.BackColor);

            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.BorderColor = Color.Empty;
            button.Cursor = Cursors.Hand;
            button.TextAlign = ContentAlignment.MiddleCenter;
            button.Padding = Padding.Empty;
            button.UseCompatibleTextRendering = false;
            // Bold is the only style carried over to the new font; other styles are dropped.
            button.Font = new Font("Segoe UI", button.Font.Size, button.Font.Bold ? FontStyle.Bold : FontStyle.Regular);

            if (!accent && !orange)
            {
                button.BackColor = LightBlue;
                button.ForeColor = BlueDark;
                button.FlatAppearance.MouseOverBackColor = Color.FromArgb(220, 239, 251);
                button.FlatAppearance.MouseDownBackColor = Color.FromArgb(201, 230, 248);
            }
            else if (accent)
            {
                button.BackColor = Blue;
                button.ForeColor = Color.White;
                button.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 132, 214);
                button.FlatAppearance.MouseDownBackColor = BlueDark;
            }
            else
            {
                button.BackColor = Orange;
                button.ForeColor = Color.White;
                button.FlatAppearance.MouseOverBackColor = Color.FromArgb(250, 153, 57);
                button.FlatAppearance.MouseDownBackColor = Color.FromArgb(207, 105, 11);
            }

            // The region is built once at the current size. The Resize handler rebuilds it
            // whenever the size changes.
            ApplyRoundedRegion(button, 10);
            // Removing before adding leaves exactly one subscription when the same button is
            // styled more than once.
            button.Resize -= RoundedButtonResize;
            button.Resize += RoundedButtonResize;
            button.Paint -= RoundedButtonPaint;
            button.Paint += RoundedButtonPaint;
        }

        private static void RoundedButtonResize(object sender, EventArgs e)
        {
            Control control = sender as Control;
            if (control != null) ApplyRoundedRegion(control, 10);
        }

        internal static void RoundedButtonPaint(object sender, PaintEventArgs e)
        {
            Button button = sender as Button;
            if (button == null || button.Width < 6 || button.Height < 6) return;
            Color borderColor;
            // The border is a darker shade of the fill. Any fill other than orange or exact Blue
            // gets a Blue border.
            if (IsOrange(button.BackColor)) borderColor = Color.FromArgb(191, 91, 0);
            else if (button.BackColor.ToArgb() == Blue.ToArgb()) borderColor = BlueDark;
            else borderColor = Blue;

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The 1.5 px inset and the centred 2.5 px pen keep the stroke inside the button.
            // Radius 9 sits just inside the region's radius of 10.
            using (GraphicsPath path = CreateRoundedPath(new RectangleF(1.5F, 1.5F, button.Width - 3, button.Height - 3), 9))
            using (Pen pen = new Pen(borderColor, 2.5F))
            {
                pen.Alignment = PenAlignment.Center;
                e.Graphics.DrawPath(pen, path);
            }
        }

        internal static GraphicsPath CreateRoundedPath(RectangleF rect, float radius)
        {
            GraphicsPath path = new GraphicsPath();
            // The diameter is clamped to the shorter side. A 100x20 rect with radius 9 uses 18; a
            // 100x10 rect uses 10. Below 2 the path is a plain rectangle.
            float diameter = Math.Min(radius * 2, Math.Min(rect.Width, rect.Height));
            if (diameter < 2) { path.AddRectangle(rect); path.CloseFigure(); return path; }
            // The four arcs go clockwise from the top-left corner; CloseFigure adds the joining
            // straight edges.
            path.AddArc(rect.Left, rect.Top, diameter, diameter, 180, 90);
            path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270, 90);
            path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        private static bool IsAccent(Color color)
        {
            // Matches dark, blue-leaning colours where red and green are low, for example
            // (0,82,142).
            return color.B < 170 && color.R < 80 && color.G < 130;
        }

        private static bool IsOrange(Color color)
        {
            // Matches strong red with medium green and little blue. Orange (244,135,29) passes.
            return color.R > 180 && color.G > 70 && color.G < 190 && color.B < 100;
        }

        private static void ApplyRoundedRegion(Control control, int radius)
        {
            if (control.Width < 4 || control.Height < 4) return;
            // The radius is clamped to half the shorter side; a 120x12 button gets radius 6
            // instead of 10.
            int actualRadius = Math.Min(radius, Math.Min(control.Width, control.Height) / 2);
            Rectangle bounds = new Rectangle(0, 0, control.Width, control.Height);
            GraphicsPath path = new GraphicsPath();
            path.AddArc(bounds.Left, bounds.Top, actualRadius * 2, actualRadius * 2, 180, 90);
            // The -1 on the right and bottom arcs keeps them inside the last pixel row and column
            // of the control.
            path.AddArc(bounds.Right - actualRadius * 2 - 1, bounds.Top, actualRadius * 2, actualRadius * 2, 270, 90);
            path.AddArc(bounds.Right - actualRadius * 2 - 1, bounds.Bottom - actualRadius * 2 - 1, actualRadius * 2, actualRadius * 2, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - actualRadius * 2 - 1, actualRadius * 2, actualRadius * 2, 90, 90);
            path.CloseFigure();
            // The old region is disposed only after the new one is assigned, so the control never
            // holds a disposed Region.
            Region old = control.Region;
            control.Region = new Region(path);
            if (old != null) old.Dispose();
            path.Dispose();
        }

        private static void StyleGrid(DataGridView grid)
        {
            grid.BorderStyle = BorderStyle.None;
            grid.BackgroundColor = Color.White;
            grid.GridColor = Color.FromArgb(225, 232, 238);
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Blue;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Blue;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(218, 235, 247);
            grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(25, 40, 55);
            // Row height is raised to at least 26 but never lowered.
            grid.RowTemplate.Height = Math.Max(grid.RowTemplate.Height, 26);
        }
    }
}
