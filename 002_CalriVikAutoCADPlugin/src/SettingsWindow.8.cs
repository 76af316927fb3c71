using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Text;
using System.IO.Compression;
using System.Text.Json;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Microsoft.Win32;
using AutoCADApp = Autodesk.AutoCAD.ApplicationServices.Application;
using DbText = Autodesk.AutoCAD.DatabaseServices.DBText;
using DbMText = Autodesk.AutoCAD.DatabaseServices.MText;
using AutodeskPoint3d = Autodesk.AutoCAD.Geometry.Point3d;

namespace CalriVik.AutoCADPlugin
{
    internal sealed partial class SettingsWindow : Form
    {
        private static readonly Color Canvas = Color.FromArgb(242, 245, 248);
        private static readonly Color Surface = Color.White;
        private static readonly Color Ink = Color.FromArgb(30, 41, 53);
        private static readonly Color Muted = Color.FromArgb(99, 115, 129);
        private static readonly Color Border = Color.FromArgb(215, 223, 230);
        private static readonly Color Accent = Color.FromArgb(0, 146, 174);
        private static readonly Color AccentDark = Color.FromArgb(0, 104, 125);
        private static readonly Color Header = Color.FromArgb(28, 38, 49);

        /// <summary>
        /// Walks the whole control tree depth-first, recursing after each child is styled, so
        /// controls nested in panels and tab pages get the same palette as top-level ones.
        /// </summary>
        private static void ApplyTheme(Control root)
        {
            foreach (Control control in root.Controls)
            {
                // Case order matters where types overlap; each control matches only the first case
                // that fits, and types not listed keep their defaults but are still recursed into.
                switch (control)
                {
                    case TabPage page:
                        page.BackColor = Surface; page.ForeColor = Ink; page.UseVisualStyleBackColor = false;
                        break;
                    // Buttons get a base flat look first; the tag checks below then override
                    // colours, and "nav" also clears the minimum size and uses left padding.
                    case Button button:
                        button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderSize = 1; button.FlatAppearance.BorderColor = Border;
                        button.BackColor = Surface; button.ForeColor = Ink; button.Cursor = Cursors.Hand;
                        button.MinimumSize = new Size(86, 34);
                        button.Padding = new Padding(10, 2, 10, 2);
                        // This name check runs before the tag checks, so a catalog button that
                        // also carries a tag keeps the narrower size but takes the tag's colours.
                        if (button.Name == "CatalogAction")
                        {
                            // The catalog header has limited horizontal space. Give both direct-management buttons a fixed,
                            // slightly narrower footprint so Chinese labels never collapse into overlapping glyphs.
                            button.MinimumSize = new Size(72, 34);
                            button.Padding = new Padding(6, 2, 6, 2);
                        }
                        if (Equals(button.Tag, "primary")) { button.BackColor = Accent; button.ForeColor = Color.White; button.FlatAppearance.BorderColor = AccentDark; }
                        else if (Equals(button.Tag, "danger")) { button.BackColor = Color.FromArgb(255, 242, 242); button.ForeColor = Color.FromArgb(177, 47, 47); button.FlatAppearance.BorderColor = Color.FromArgb(235, 190, 190); }
                        else if (Equals(button.Tag, "nav"))
                        {
                            button.BackColor = Header; button.ForeColor = Color.White; button.FlatAppearance.BorderSize = 0;
                            button.MinimumSize = Size.Empty; button.Padding = new Padding(22, 0, 0, 0);
                        }
                        break;
                    case TextBox text:
                        text.BorderStyle = BorderStyle.FixedSingle; text.BackColor = Surface; text.ForeColor = Ink;
                        break;
                    case ComboBox combo:
                        combo.FlatStyle = FlatStyle.Flat; combo.BackColor = Surface; combo.ForeColor = Ink;
                        break;
                    case NumericUpDown numeric:
                        numeric.BorderStyle = BorderStyle.FixedSingle; numeric.BackColor = Surface; numeric.ForeColor = Ink;
                        break;
                    case ListBox list:
                        // A fixed item height of 30 gives owner-drawn or padded list rows a
                        // uniform height.
                        list.BorderStyle = BorderStyle.FixedSingle; list.BackColor = Surface; list.ForeColor = Ink; list.ItemHeight = 30;
                        break;
                    // Labels tagged with anything other than "muted" keep the colour they were
                    // given, so tagged labels can carry their own styling.
                    case Label label:
                        if (Equals(label.Tag, "muted")) { label.ForeColor = Muted; }
                        else if (label.Tag == null) { label.ForeColor = Ink; }
                        break;
                    case CheckBox checkbox:
                        checkbox.ForeColor = Ink;
                        break;
                }
                ApplyTheme(control);
            }
        }

        private sealed record Choice(string Value, string Label);

        private sealed record CategoryNodeTag(string Name, bool CanDelete);

        private sealed class AssignmentTarget
        {
            public NumericUpDown Ring { get; } = new NumericUpDown();
            public NumericUpDown Slot { get; } = new NumericUpDown();
            public Label Status { get; } = new Label();
        }

        /// <summary>
        /// Holds both an index and a separate value for ring and slot, so a row's position in the
        /// list and the numbers shown to the user can differ.
        /// </summary>
        private sealed record WheelRow(int RingIndex, int SlotIndex, int Ring, int Slot, string Label, string Command);

        /// <summary>
        /// Column 0 takes the caption and column 1 the editor; RowCount only grows here, so adding
        /// rows out of order never shrinks the table.
        /// </summary>
        private static void AddEditorRow(TableLayoutPanel table, int row, string label, Control control)
        {
            while (table.RowCount <= row) table.RowCount++;
            Label text = new Label { Text = label, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
            control.Dock = DockStyle.Fill;
            table.Controls.Add(text, 0, row);
            table.Controls.Add(control, 1, row);
        }

        /// <summary>
        /// Minimum is set before Maximum; assigning either can move the other, so a range lying
        /// entirely above the current one should be checked when calling this.
        /// </summary>
        private static void ConfigureNumeric(NumericUpDown control, int minimum, int maximum, int increment)
        {
            control.Minimum = minimum;
            control.Maximum = maximum;
            control.Increment = increment;
            control.Width = 78;
        }
    }
}
