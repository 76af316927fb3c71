/*
 * Builds the input-method row of the basic settings page, which pairs a muted status label with a
 * button that opens the input-method settings. It also fills the font-family combo box from the
 * installed fonts, with 宋体 always listed first and selected.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CalriVik.AutoCADPlugin;

internal sealed partial class SettingsWindow : Form
{
    private Control BuildImeBasicEditor()
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Height = 38,
            ColumnStyles = { new ColumnStyle(SizeType.Percent, 100), new ColumnStyle(SizeType.Absolute, 132) }
        };
        _imeBasicStatus.Dock = DockStyle.Fill;
        _imeBasicStatus.TextAlign = ContentAlignment.MiddleLeft;
        _imeBasicStatus.ForeColor = Muted;
        _imeBasicStatus.Tag = "muted";
        var button = new Button { Text = "打开输入法设置", Dock = DockStyle.Fill, Tag = "primary" };
        button.Click += (_, _) => OpenImeSettingsFromBasicPage();
        panel.Controls.Add(_imeBasicStatus, 0, 0);
        panel.Controls.Add(button, 1, 0);
        return panel;
    }

    private void LoadInstalledFontFamilies()
    {
        // 宋体 is seeded before enumeration, so the list still holds it if reading the installed
        // fonts throws.
        var names = new List<string> { "宋体" };
        try
        {
            using var fonts = new System.Drawing.Text.InstalledFontCollection();
            names.AddRange(fonts.Families.Select(family => family.Name));
        }
        catch
        {
            // A damaged font service must not prevent the settings page from opening.
        }
        _fontFamily.Items.Clear();
        // Drops blank names and removes case-insensitive duplicates, keeping the first seen. It
        // then puts 宋体 first and sorts the rest; for example, "宋体", "Arial", "arial" and "" give
        // 宋体 then Arial.
        foreach (var name in names
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(name => name.Equals("宋体", StringComparison.CurrentCultureIgnoreCase) ? 0 : 1)
            .ThenBy(name => name, StringComparer.CurrentCultureIgnoreCase))
            _fontFamily.Items.Add(name);
        SelectFontFamilyInEditor("宋体");
    }
}
