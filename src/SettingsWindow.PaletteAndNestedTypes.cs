using System;
using System.Linq;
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

        private sealed record Choice(string Value, string Label);

        private sealed record CategoryNodeTag(string Name, bool CanDelete);

        private sealed class AssignmentTarget
        {
            public NumericUpDown Ring { get; } = new NumericUpDown();
            public NumericUpDown Slot { get; } = new NumericUpDown();
            public Label Status { get; } = new Label();
        }

        /// <summary>
        /// Carries the zero-based ring and slot (RingIndex, SlotIndex) that find the cell in the
        /// config, and the one-based Ring and Slot numbers shown in the grid.
        /// </summary>
        private sealed record WheelRow(int RingIndex, int SlotIndex, int Ring, int Slot, string Label, string Command);

        /// <summary>
        /// Column 0 takes the caption and column 1 the editor; RowCount only grows here, so adding
        /// rows out of order never shrinks the table.
        /// Grows the table's RowCount until the given row exists. Rows can therefore be added out of
        /// order, and a gap leaves empty rows in between.
        /// </summary>
        private static void AddEditorRow(TableLayoutPanel table, int row, string label, Control control)
        {
            while (table.RowCount <= row) table.RowCount++;
            Label caption = new Label { Text = label, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
            control.Dock = DockStyle.Fill;
            table.Controls.Add(caption, 0, row);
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
