/*
 * Builds the wheel settings page and the small editor rows used on it and on other pages of the
 * settings form. Each builder wraps some of the form's shared control fields in a TableLayoutPanel
 * or FlowLayoutPanel: a percent column takes the spare width, and fixed columns hold buttons or
 * value labels. It also wires their Click events to form methods such as
 * ApplySelectedCellFontFamily or ChooseBackground. Because the controls are fields, a builder only
 * arranges and configures them, and their values are loaded and read elsewhere in the class. Two
 * further methods handle the input-method status: one opens its dialog and saves each update, the
 * other redraws the status label.
 */
#pragma warning disable WFO5001
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using WinForms = System.Windows.Forms;

namespace CalriVik.AutoCADPlugin
{
    internal sealed partial class SettingsWindow : WinForms.Form
    {
        /// <summary>
        /// Assembles the wheel page from top to bottom: header, the eight-row editor table, the
        /// hint text, and then the clear tools.
        /// </summary>
        private WinForms.TabPage BuildGeneralTab()
        {
            var page = new WinForms.TabPage("轮盘设置") { Padding = new WinForms.Padding(16) };
            page.AutoScroll = true;

            var header = new WinForms.Label
            {
                Text = "轮盘设置",
                Dock = WinForms.DockStyle.Top,
                Height = 42,
                Font = new Font("Microsoft YaHei UI", 11, FontStyle.Bold)
            };

            // Column 0 is a fixed 145 px label column and column 1 takes all remaining width, so
            // every AddEditorRow call below lines up its label and editor the same way.
            var layout = new WinForms.TableLayoutPanel
            {
                Dock = WinForms.DockStyle.Top,
                Padding = new WinForms.Padding(0, 4, 0, 12),
                ColumnCount = 2,
                AutoSize = true
            };
            layout.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Absolute, 145));
            layout.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Percent, 100));

            // The shared NumericUpDown fields are configured before AddEditorRow places them. The
            // font size editor goes in through BuildCellFontSizeEditor so that it shares a row
            // with its auto-fit checkbox.
            ConfigureNumeric(_menuSize, 260, 900, 10);
            ConfigureNumeric(_centerRadius, 20, 250, 2);
            ConfigureNumeric(_cellFontSize, 12, 72, 1);
            ConfigureNumeric(_ringCount, 1, 4, 1);
            AddEditorRow(layout, 0, "轮盘直径 px", _menuSize);
            AddEditorRow(layout, 1, "中心圆半径 px", _centerRadius);
            AddEditorRow(layout, 2, "当前格字号 px", BuildCellFontSizeEditor());
            AddEditorRow(layout, 3, "轮盘圈数", _ringCount);
            // The five fixed columns (66, 42, 92, 42, 92, about 334 px in total) lay out each
            // ring's editors side by side. This table is only given its columns here, and the ring
            // rows themselves are not added at this point.
            _ringEditors.Dock = WinForms.DockStyle.Fill;
            _ringEditors.AutoSize = true;
            _ringEditors.ColumnCount = 5;
            _ringEditors.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Absolute, 66));
            _ringEditors.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Absolute, 42));
            _ringEditors.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Absolute, 92));
            _ringEditors.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Absolute, 42));
            _ringEditors.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Absolute, 92));
            AddEditorRow(layout, 4, "各圈格数与直径", _ringEditors);
            AddEditorRow(layout, 5, "格子字体", BuildFontFamilyEditor());
            AddEditorRow(layout, 6, "格子文字样式", BuildTextStyleEditor());
            AddEditorRow(layout, 7, "格子文字颜色", BuildTextColorPicker());

            var hint = new WinForms.Label
            {
                Text = "每一圈都按外边界直径（px）设置，并以鼠标位置为共同圆心；最外圈直径与总直径同步。文字默认普通、无特效，会完整均衡换行并限制在所属格子内；字体、样式和颜色可按当前格设置，也可统一全部格子。",
                Dock = WinForms.DockStyle.Top,
                Height = 58,
                ForeColor = Muted,
                Tag = "muted"
            };

            // Top-docked controls are placed in reverse order of adding, so the header, added
            // last, ends up at the very top. The clear tools, added first, end up lowest, and
            // swapping these lines reorders the page.
            page.Controls.Add(BuildWheelClearTools());
            page.Controls.Add(hint);
            page.Controls.Add(layout);
            page.Controls.Add(header);
            return page;
        }

        private WinForms.Control BuildCellFontSizeEditor()
        {
            var panel = new WinForms.TableLayoutPanel
            {
                Dock = WinForms.DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Height = 36
            };
            // The numeric box stretches, while the checkbox keeps a fixed 116 px column so its
            // caption is not squeezed.
            panel.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Percent, 100));
            panel.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Absolute, 116));
            _cellFontSize.Dock = WinForms.DockStyle.Fill;
            _autoFitCellFont.Text = "自动适配格子";
            _autoFitCellFont.AutoSize = true;
            _autoFitCellFont.Dock = WinForms.DockStyle.Fill;
            _autoFitCellFont.TextAlign = ContentAlignment.MiddleLeft;
            panel.Controls.Add(_cellFontSize, 0, 0);
            panel.Controls.Add(_autoFitCellFont, 1, 0);
            return panel;
        }

        private void OpenImeSettingsFromBasicPage()
        {
            // The dialog receives the current ImeSwitch object, so a missing one is created first
            // and kept in the config.
            _config.ImeSwitch ??= new ImeSwitchConfig();
            // Each update the dialog reports replaces the config section and saves at once through
            // _saveConfig, without waiting for the main save button, and then refreshes the status
            // line on the basic page.
            using var dialog = new ImeSettingsDialog(_config.ImeSwitch, updated =>
            {
                _config.ImeSwitch = updated;
                _saveConfig(_config);
                UpdateImeBasicStatus();
            });
            dialog.ShowDialog(this);
        }

        private void UpdateImeBasicStatus()
        {
            // The null-conditional reads make a missing ImeSwitch or command list count as
            // disabled with 0 commands instead of throwing.
            var enabled = _config.ImeSwitch?.Enabled == true;
            var count = _config.ImeSwitch?.TextCommands?.Count ?? 0;
            var preferenceText = _config.ImeSwitch?.DirectInputUsesEnglish == true
                ? "直接输入英文 / 勾选命令中文"
                : "勾选命令中文";
            // Example: Enabled true, DirectInputUsesEnglish false and 3 text commands give the
            // enabled text with the plain preference and "3". When disabled, the count and
            // preference are not shown and the label turns Muted instead of AccentDark.
            _imeBasicStatus.Text = enabled
                ? $"已启用 · {preferenceText} · {count} 个中文输入命令"
                : "当前未启用 · 点击右侧按钮进行设置";
            _imeBasicStatus.ForeColor = enabled ? AccentDark : Muted;
        }

        /// <summary>
        /// One row holds the font list (stretching) and the current-cell, all-cells and reset
        /// actions in fixed 80, 80 and 72 px columns.
        /// </summary>
        private WinForms.Control BuildFontFamilyEditor()
        {
            var panel = new WinForms.TableLayoutPanel
            {
                Dock = WinForms.DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                Height = 36
            };
            panel.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Percent, 100));
            panel.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Absolute, 80));
            panel.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Absolute, 80));
            panel.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Absolute, 72));
            _fontFamily.Dock = WinForms.DockStyle.Fill;
            // DropDownList allows only the families that LoadInstalledFontFamilies puts in the
            // list, never free text.
            _fontFamily.DropDownStyle = WinForms.ComboBoxStyle.DropDownList;
            LoadInstalledFontFamilies();
            _applyCurrentFont.Text = "当前格";
            _applyCurrentFont.Dock = WinForms.DockStyle.Fill;
            // Handlers are added to the shared field controls on every call, so calling this
            // builder twice would run each action twice per click.
            _applyCurrentFont.Click += (_, _) => ApplySelectedCellFontFamily();
            _applyAllFonts.Text = "全部格";
            _applyAllFonts.Dock = WinForms.DockStyle.Fill;
            _applyAllFonts.Click += (_, _) => ApplyAllCellFontFamilies();
            _resetFontFamily.Text = "恢复";
            _resetFontFamily.AutoSize = false;
            _resetFontFamily.Dock = WinForms.DockStyle.Fill;
            _resetFontFamily.TextAlign = ContentAlignment.MiddleCenter;
            _resetFontFamily.LinkColor = AccentDark;
            _resetFontFamily.Click += (_, _) => ResetSelectedCellFontFamily();
            panel.Controls.Add(_fontFamily, 0, 0);
            panel.Controls.Add(_applyCurrentFont, 1, 0);
            panel.Controls.Add(_applyAllFonts, 2, 0);
            panel.Controls.Add(_resetFontFamily, 3, 0);
            return panel;
        }

        /// <summary>
        /// Slider plus a 52 px value label. The label text is not set here and is expected to be
        /// kept in step with the slider elsewhere.
        /// </summary>
        private WinForms.Control BuildMenuOpacityEditor()
        {
            var panel = new WinForms.TableLayoutPanel { Dock = WinForms.DockStyle.Fill, ColumnCount = 2, Height = 38 };
            panel.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Percent, 100));
            panel.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Absolute, 52));
            // The range starts at 20, so the menu opacity slider can never reach 0, unlike the
            // background opacity slider.
            _menuOpacity.Minimum = 20;
            _menuOpacity.Maximum = 100;
            _menuOpacity.TickStyle = WinForms.TickStyle.None;
            _menuOpacity.Dock = WinForms.DockStyle.Fill;
            _menuOpacityValue.Dock = WinForms.DockStyle.Fill;
            _menuOpacityValue.TextAlign = ContentAlignment.MiddleLeft;
            panel.Controls.Add(_menuOpacity, 0, 0);
            panel.Controls.Add(_menuOpacityValue, 1, 0);
            return panel;
        }

        /// <summary>
        /// The backup and reset buttons are placed left to right without wrapping, so at narrow
        /// widths they are clipped rather than moved to a second line.
        /// </summary>
        private WinForms.Control BuildSettingsTools()
        {
            var panel = new WinForms.FlowLayoutPanel
            {
                Dock = WinForms.DockStyle.Top,
                Height = 62,
                Padding = new WinForms.Padding(0, 12, 0, 8),
                FlowDirection = WinForms.FlowDirection.LeftToRight,
                WrapContents = false
            };
            var export = new WinForms.Button { Text = "导出设置备份", AutoSize = true };
            export.Click += (_, _) => ExportSettingsBackup();
            var import = new WinForms.Button { Text = "导入设置备份", AutoSize = true };
            import.Click += (_, _) => ImportSettingsBackup();
            var reset = new WinForms.Button { Text = "恢复默认设置", AutoSize = true, Tag = "danger" };
            reset.Click += (_, _) => ResetSettings();
            panel.Controls.Add(export);
            panel.Controls.Add(import);
            panel.Controls.Add(reset);
            return panel;
        }

        /// <summary>
        /// The path box stretches, and the choose and clear buttons take fixed 70 and 82 px
        /// columns.
        /// </summary>
        private WinForms.Control BuildBackgroundPicker()
        {
            var panel = new WinForms.TableLayoutPanel
            {
                Dock = WinForms.DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Height = 36
            };
            panel.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Percent, 100));
            panel.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Absolute, 70));
            panel.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Absolute, 82));
            _backgroundPath.Dock = WinForms.DockStyle.Fill;
            // Read-only, so the path changes only through ChooseBackground or ClearBackground.
            _backgroundPath.ReadOnly = true;
            var choose = new WinForms.Button { Text = "选图", Dock = WinForms.DockStyle.Fill };
            choose.Click += (_, _) => ChooseBackground();
            var clear = new WinForms.Button { Text = "清除背景", Dock = WinForms.DockStyle.Fill };
            clear.Click += (_, _) => ClearBackground();
            panel.Controls.Add(_backgroundPath, 0, 0);
            panel.Controls.Add(choose, 1, 0);
            panel.Controls.Add(clear, 2, 0);
            return panel;
        }

        private WinForms.Control BuildBackgroundOpacityEditor()
        {
            var panel = new WinForms.TableLayoutPanel { Dock = WinForms.DockStyle.Fill, ColumnCount = 2, RowCount = 1, Height = 38 };
            panel.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Percent, 100));
            panel.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Absolute, 52));
            // 0 to 100 here lets the background fade out completely, whereas menu opacity stops at
            // 20.
            _backgroundOpacity.Minimum = 0;
            _backgroundOpacity.Maximum = 100;
            _backgroundOpacity.TickStyle = WinForms.TickStyle.None;
            _backgroundOpacity.Dock = WinForms.DockStyle.Fill;
            _backgroundOpacityValue.Dock = WinForms.DockStyle.Fill;
            _backgroundOpacityValue.TextAlign = ContentAlignment.MiddleLeft;
            panel.Controls.Add(_backgroundOpacity, 0, 0);
            panel.Controls.Add(_backgroundOpacityValue, 1, 0);
            return panel;
        }
    }
}
