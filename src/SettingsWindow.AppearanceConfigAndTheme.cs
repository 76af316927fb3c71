/*
 * Copies the appearance settings from the window's controls into the configuration, redraws the
 * preview from it, and gives the window its flat colour theme. ApplyAppearanceToConfig writes the
 * window-wide values first. If a "cad.global" scene exists, it then mirrors size and centre radius
 * into that scene before its rings are normalised. RefreshPreview runs it and then redraws the
 * preview from the edited but unsaved configuration. DrawTab paints owner-drawn tab headers, and
 * ApplyTheme styles a whole control tree from the shared palette.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;

namespace CalriVik.AutoCADPlugin;

internal sealed partial class SettingsWindow : Form
{
    private void ApplyAppearanceToConfig()
    {
        // With no Choice selected, the trigger falls back to ShiftRightHold instead of becoming
        // null.
        _config.TriggerMode = (_trigger.SelectedItem as Choice)?.Value ?? TriggerModes.ShiftRightHold;
        _config.HoldDelayMs = (int)_holdDelay.Value;
        _config.MenuSizePx = (int)_menuSize.Value;
        _config.CenterRadiusPx = (int)_centerRadius.Value;
        _config.OpacityPercent = _menuOpacity.Value;
        _config.ExpandSearchCommandTree = _expandSearchCommandTree.Checked;
        // Without a global scene the window-wide values are still written; only the scene fields
        // and the ring normalisation are skipped.
        if (!_config.Menus.TryGetValue("cad.global", out var menu)) return;

        // Size and centre radius go into the scene before Normalize because it reads both from
        // there; for example, size 400 and radius 40 give an inner diameter of 80, leaving a 320
        // px band that the enabled rings are fitted into.
        menu.MenuSizePx = _config.MenuSizePx;
        menu.CenterRadiusPx = _config.CenterRadiusPx;
        menu.BackgroundImagePath = _backgroundPath.Text.Trim();
        menu.BackgroundOpacityPercent = _backgroundOpacity.Value;
        // Normalize keeps the rings in order and stretches the outermost one to the new size, so
        // changing the menu size also moves explicitly set diameters.
        RingDiameterLayout.Normalize(menu);
    }

    private void RefreshPreview()
    {
        // While the controls are being filled, their half-loaded values must not be written back
        // into the configuration.
        if (_loadingUi) return;
        if (!_config.Menus.TryGetValue("cad.global", out var menu)) return;
        ApplyAppearanceToConfig();
        _preview.SetMenu(_config, menu, false, false);
    }

    /// <summary>
    /// Owner-draws one tab header. The selected tab gets the Surface fill, a 3 px Accent bar along
    /// its bottom edge and bold Ink text; the others get Canvas and Muted text. Long titles end in
    /// an ellipsis.
    /// </summary>
    private static void DrawTab(object? sender, DrawItemEventArgs e)
    {
        if (sender is not TabControl tabs) return;
        var selected = e.Index == tabs.SelectedIndex;
        using var background = new SolidBrush(selected ? Surface : Canvas);
        e.Graphics.FillRectangle(background, e.Bounds);
        if (selected)
        {
            using var indicator = new SolidBrush(Accent);
            e.Graphics.FillRectangle(indicator, e.Bounds.Left, e.Bounds.Bottom - 3, e.Bounds.Width, 3);
        }
        // The font is created and disposed on every paint of a tab header.
        using var font = new Font("Microsoft YaHei UI", 9F, selected ? FontStyle.Bold : FontStyle.Regular);
        TextRenderer.DrawText(
            e.Graphics,
            tabs.TabPages[e.Index].Text,
            font,
            e.Bounds,
            selected ? Ink : Muted,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// Styles every control under root, depth first: each control is matched by type and then
    /// recursed into, so children of tab pages, panels and other containers are reached whatever
    /// their own type. Types with no case keep their colours, but their children are still styled.
    /// </summary>
    private static void ApplyTheme(Control root)
    {
        foreach (Control control in root.Controls)
        {
            switch (control)
            {
                case TabPage page:
                    page.BackColor = Surface;
                    page.ForeColor = Ink;
                    page.UseVisualStyleBackColor = false;
                    break;
                case Button button:
                    button.FlatStyle = FlatStyle.Flat;
                    button.FlatAppearance.BorderSize = 1;
                    button.FlatAppearance.BorderColor = Border;
                    button.BackColor = Surface;
                    button.ForeColor = Ink;
                    button.Cursor = Cursors.Hand;
                    button.MinimumSize = new Size(86, 34);
                    button.Padding = new Padding(10, 2, 10, 2);
                    // Buttons named CatalogAction get a smaller minimum size and padding; a Tag
                    // checked below can still change their colours.
                    if (button.Name == "CatalogAction")
                    {
                        button.MinimumSize = new Size(72, 34);
                        button.Padding = new Padding(6, 2, 6, 2);
                    }
                    // The Tag string picks a variant over the base style: primary gets the accent
                    // fill, danger a red tint, and nav a borderless header-coloured look with no
                    // minimum size and left-indented text.
                    if (Equals(button.Tag, "primary"))
                    {
                        button.BackColor = Accent;
                        button.ForeColor = Color.White;
                        button.FlatAppearance.BorderColor = AccentDark;
                    }
                    else if (Equals(button.Tag, "danger"))
                    {
                        button.BackColor = Color.FromArgb(255, 242, 242);
                        button.ForeColor = Color.FromArgb(177, 47, 47);
                        button.FlatAppearance.BorderColor = Color.FromArgb(235, 190, 190);
                    }
                    else if (Equals(button.Tag, "nav"))
                    {
                        button.BackColor = Header;
                        button.ForeColor = Color.White;
                        button.FlatAppearance.BorderSize = 0;
                        button.MinimumSize = Size.Empty;
                        button.Padding = new Padding(22, 0, 0, 0);
                    }
                    break;
                case TextBox box:
                    box.BorderStyle = BorderStyle.FixedSingle;
                    box.BackColor = Surface;
                    box.ForeColor = Ink;
                    break;
                case ComboBox combo:
                    combo.FlatStyle = FlatStyle.Flat;
                    combo.BackColor = Surface;
                    combo.ForeColor = Ink;
                    break;
                case NumericUpDown numeric:
                    numeric.BorderStyle = BorderStyle.FixedSingle;
                    numeric.BackColor = Surface;
                    numeric.ForeColor = Ink;
                    break;
                case ListBox list:
                    list.BorderStyle = BorderStyle.FixedSingle;
                    list.BackColor = Surface;
                    list.ForeColor = Ink;
                    list.ItemHeight = 30;
                    break;
                case Label label:
                    // Labels with any other Tag keep the colour they already have.
                    if (Equals(label.Tag, "muted")) label.ForeColor = Muted;
                    else if (label.Tag is null) label.ForeColor = Ink;
                    break;
                case CheckBox checkbox:
                    checkbox.ForeColor = Ink;
                    break;
            }

            ApplyTheme(control);
        }
    }
}
