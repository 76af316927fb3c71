using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using WinIoPath = System.IO.Path;

namespace CalriVik.AutoCADPlugin;

internal sealed partial class SettingsWindow : Form
{
    private TabPage BuildCatalogTab()
    {
        var page = new TabPage("命令分类") { Padding = new Padding(12) };
        // Height 118 equals the three absolute rows, 42 + 44 + 30. Change it together with the row
        // styles.
        var panel = new TableLayoutPanel { Dock = DockStyle.Top, Height = 118, ColumnCount = 1, RowCount = 3, BackColor = Surface, Tag = "surface" };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));

        var top = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4, 5, 4, 5), BackColor = Surface, Tag = "surface" };
        var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6, RowCount = 1, Padding = new Padding(0, 2, 0, 2), BackColor = Surface, Tag = "surface" };
        // These six percentages sum to 100. The 25 goes to column 4, which holds the longest
        // caption (re-read local commands).
        foreach (var width in new[] { 15, 15, 15, 15, 25, 15 })
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, width));
        actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var treeTools = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(4, 2, 0, 0), BackColor = Surface, Tag = "surface" };
        RuntimeCompat.SetTextBoxCueBanner(_search, "搜索功能或英文命令");
        _search.Dock = DockStyle.Fill;
        _search.TextChanged += (_, _) => FilterCatalog();
        _expandSearchCommandTree.Text = "搜索命令树展开";
        _expandSearchCommandTree.AutoSize = true;
        _expandSearchCommandTree.Margin = new Padding(0, 2, 0, 0);
        _expandSearchCommandTree.CheckedChanged += (_, _) =>
        {
            // Checkbox state is set in code while the UI is being loaded. Without this guard that
            // would write back into the config and refilter during load.
            if (_loadingUi)
                return;
            _config.ExpandSearchCommandTree = _expandSearchCommandTree.Checked;
            FilterCatalog();
        };

        var refresh = new Button { Name = "CatalogAction", Text = "刷新", Dock = DockStyle.Fill };
        refresh.Click += (_, _) => LoadCatalog(true);
        var refreshLocal = new Button { Name = "CatalogAction", Text = "重新读取本地命令", Dock = DockStyle.Fill };
        refreshLocal.Click += (_, _) => RequestLocalCommandRestore();
        var addCategory = new Button { Name = "CatalogAction", Text = "新建分类", Dock = DockStyle.Fill };
        addCategory.Click += (_, _) => AddCategory();
        var delete = new Button { Name = "CatalogAction", Text = "删除", Dock = DockStyle.Fill, Tag = "danger" };
        delete.Click += (_, _) => DeleteCatalogSelection();
        var rename = new Button { Name = "CatalogAction", Text = "改名", Dock = DockStyle.Fill };
        rename.Click += (_, _) => RenameSelectedCatalogCommand();
        _batchToggle.Text = "批量操作";
        _batchToggle.Name = "CatalogAction";
        _batchToggle.AutoSize = false;
        _batchToggle.Dock = DockStyle.Fill;
        // The batch button toggles the mode rather than setting it, so each click flips the
        // current _batchMode.
        _batchToggle.Click += (_, _) => SetBatchMode(!_batchMode);
        top.Controls.Add(_search);
        actions.Controls.Add(delete, 0, 0);
        actions.Controls.Add(rename, 1, 0);
        actions.Controls.Add(_batchToggle, 2, 0);
        actions.Controls.Add(addCategory, 3, 0);
        actions.Controls.Add(refreshLocal, 4, 0);
        actions.Controls.Add(refresh, 5, 0);
        treeTools.Controls.Add(_expandSearchCommandTree);
        panel.Controls.Add(top, 0, 0); panel.Controls.Add(actions, 0, 1); panel.Controls.Add(treeTools, 0, 2);

        _catalogTree.Dock = DockStyle.Fill; _catalogTree.BorderStyle = BorderStyle.FixedSingle; _catalogTree.FullRowSelect = true;
        _catalogTree.HideSelection = false; _catalogTree.ShowLines = true; _catalogTree.ShowPlusMinus = true;
        _catalogTree.ShowRootLines = false; _catalogTree.CheckBoxes = false; _catalogTree.ItemHeight = 30;
        _catalogTree.AfterSelect += (_, _) => ShowCatalogDetails();
        _catalogTree.AfterCheck += CatalogTreeAfterCheck;
        // Only command nodes (catalog or custom) are assigned on double-click. Double-clicking a
        // category node keeps its normal expand/collapse behaviour.
        _catalogTree.NodeMouseDoubleClick += (_, e) => { if (e.Node.Tag is CadCommandInfo or CustomCommandConfig) AssignSelectedCatalogItem(); };
        _catalogDetails.Dock = DockStyle.Bottom; _catalogDetails.Height = 48; _catalogDetails.Padding = new Padding(10, 6, 10, 6);
        _catalogDetails.BackColor = Color.FromArgb(247, 249, 251); _catalogDetails.ForeColor = Muted; _catalogDetails.AutoEllipsis = true;
        _catalogDetails.Text = "展开分类，选择一个命令";
        _catalogAssignmentBar = BuildAssignmentBar("添加到所选格子", _catalogTarget, AssignSelectedCatalogItem);
        BuildBatchBar();
        _catalogStatus.Dock = DockStyle.Bottom; _catalogStatus.Height = 26; _catalogStatus.Padding = new Padding(8, 4, 8, 4); _catalogStatus.ForeColor = Muted;
        // Docked controls are laid out in reverse order of adding, so the tool panel added last
        // claims the top edge first. The bars and status take the bottom edge, and the tree, added
        // first, fills whatever space remains. Changing this order changes the layout.
        page.Controls.Add(_catalogTree); page.Controls.Add(_catalogDetails); page.Controls.Add(_catalogStatus); page.Controls.Add(_batchBar); page.Controls.Add(_catalogAssignmentBar); page.Controls.Add(panel);
        return page;
    }
    private TabPage BuildCustomTab()
    {
        var page = new TabPage("自定义命令") { Padding = new Padding(12) };
        var form = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, RowCount = 7, Height = 440, Padding = new Padding(18, 22, 18, 14), BackColor = Surface, Tag = "surface" };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        var savedRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2 };
        savedRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        savedRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        savedRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 88));
        savedRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 68));
        savedRow.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        savedRow.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        _customList.Dock = DockStyle.Fill;
        _customList.DropDownStyle = ComboBoxStyle.DropDownList;
        _customList.DisplayMember = "Name";
        _customList.SelectedIndexChanged += (_, _) => LoadSelectedCustom();
        var exportCustomTemplate = new Button { Text = "保存模板", Dock = DockStyle.Fill };
        exportCustomTemplate.Click += (_, _) => SaveCommandImportTemplate();
        var importCustom = new Button { Text = "批量导入", Dock = DockStyle.Fill };
        importCustom.Click += (_, _) => ImportCustomCommands();
        var add = new Button { Text = "新建", Dock = DockStyle.Fill };
        add.Click += (_, _) => BeginNewCustom();
        var delete = new Button { Text = "删除", Dock = DockStyle.Fill, Tag = "danger" };
        delete.Click += (_, _) => DeleteSelectedCustom();
        // The saved-command list spans both percent columns, so it shares the free width with the
        // template and import buttons below it.
        savedRow.Controls.Add(_customList, 0, 0); savedRow.SetColumnSpan(_customList, 2);
        savedRow.Controls.Add(add, 2, 0); savedRow.Controls.Add(delete, 3, 0);
        savedRow.Controls.Add(exportCustomTemplate, 0, 1); savedRow.Controls.Add(importCustom, 1, 1);
        var templateStatus = new Label { Text = "仅固定 XLSX 模板", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Muted };
        savedRow.Controls.Add(templateStatus, 2, 1);
        savedRow.SetColumnSpan(templateStatus, 2);
        AddEditorRow(form, 0, "已保存命令", savedRow);
        AddEditorRow(form, 1, "功能描述", _customName);
        var categoryRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        categoryRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        categoryRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
        _customCategory.DropDownStyle = ComboBoxStyle.DropDownList; _customCategory.Dock = DockStyle.Fill;
        var addCustomCategory = new Button { Text = "新建分类", Dock = DockStyle.Fill };
        // An empty id means no category was created, for example when the user cancelled. The
        // current selection is then left unchanged.
        addCustomCategory.Click += (_, _) => { var id = AddCategory(); if (id.Length > 0) _customCategory.SelectedItem = id; };
        categoryRow.Controls.Add(_customCategory, 0, 0); categoryRow.Controls.Add(addCustomCategory, 1, 0);
        AddEditorRow(form, 2, "归属分类", categoryRow);
        AddEditorRow(form, 3, "执行命令", _commandName);
        // Command names are forced to upper case with the IME disabled, so the field only receives
        // the English command name that is executed directly.
        _commandName.CharacterCasing = CharacterCasing.Upper;
        _commandName.ImeMode = ImeMode.Disable;
        var commandHint = new Label { Text = "只填写英文命令名，例如 S3、SUN-173、S197。滑向轮盘格并松开后直接触发，不经过插件文本框、模拟键盘或输入法。", Dock = DockStyle.Fill, ForeColor = Muted, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Tag = "muted" };
        form.Controls.Add(commandHint, 0, 4); form.SetColumnSpan(commandHint, 2);
        // The custom command is only placed on the wheel when saving it succeeded. A rejected
        // entry is never assigned.
        var assignBar = BuildAssignmentBar("应用并添加到轮盘", _customTarget, () => { if (SaveCustom()) AssignSelectedCustom(); });
        form.Controls.Add(assignBar, 0, 5); form.SetColumnSpan(assignBar, 2);
        var assignmentHint = new Label { Text = "操作：先点右侧轮盘格子，再点“应用并添加到轮盘”。添加后会自动选择下一个空格。", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = AccentDark };
        form.Controls.Add(assignmentHint, 0, 6); form.SetColumnSpan(assignmentHint, 2);
        page.Controls.Add(form);
        return page;
    }
    private TabPage BuildBasicTab()
    {
        var page = new TabPage("基础") { Padding = new Padding(16), AutoScroll = true };
        var title = new Label { Text = "基础", Dock = DockStyle.Top, Height = 44, Font = new Font("Microsoft YaHei UI", 11, FontStyle.Bold) };
        var layout = new TableLayoutPanel { Dock = DockStyle.Top, Padding = new Padding(0, 8, 0, 12), ColumnCount = 2, AutoSize = true };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _trigger.DropDownStyle = ComboBoxStyle.DropDownList; _trigger.DisplayMember = nameof(Choice.Label);
        foreach (var item in TriggerModes.All) _trigger.Items.Add(new Choice(item.Key, item.Value));
        // Hold delay ranges from 100 to 3000 ms in steps of 10.
        ConfigureNumeric(_holdDelay, 100, 3000, 10);
        AddEditorRow(layout, 0, "触发方式", _trigger);
        AddEditorRow(layout, 1, "长按时间 ms", _holdDelay);
        AddEditorRow(layout, 2, "菜单透明度", BuildMenuOpacityEditor());
        AddEditorRow(layout, 3, "背景图片", BuildBackgroundPicker());
        AddEditorRow(layout, 4, "背景透明度", BuildBackgroundOpacityEditor());
        var shortcutCheck = new Button { Text = "检查全部快捷命令重复 / 占用", Dock = DockStyle.Left, AutoSize = true, Tag = "primary" };
        shortcutCheck.Click += (_, _) => ShowShortcutUsageReport();
        AddEditorRow(layout, 5, "快捷命令检查", shortcutCheck);
        AddEditorRow(layout, 6, "输入法自动切换", BuildImeBasicEditor());
        var hint = new Label { Text = "基础设置对整个轮盘生效，可管理触发、透明度、背景、输入法自动切换、全部快捷命令检查，以及完整设置的导入、导出和重置。", Dock = DockStyle.Top, Height = 52, ForeColor = Muted, Tag = "muted" };
        // Same reverse docking order: the title is added last so it sits at the very top, and the
        // settings tools, added first, end up below the hint.
        page.Controls.Add(BuildSettingsTools()); page.Controls.Add(hint); page.Controls.Add(layout); page.Controls.Add(title);
        return page;
    }
    private TabPage BuildGeneralTab()
    {
        var page = new TabPage("轮盘设置") { Padding = new Padding(16), AutoScroll = true };
        var title = new Label { Text = "轮盘设置", Dock = DockStyle.Top, Height = 42, Font = new Font("Microsoft YaHei UI", 11, FontStyle.Bold) };
        var layout = new TableLayoutPanel { Dock = DockStyle.Top, Padding = new Padding(0, 4, 0, 12), ColumnCount = 2, AutoSize = true };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Wheel diameter ranges from 260 to 900 px in steps of 10. Centre radius ranges from 20 to
        // 250 in steps of 2.
        ConfigureNumeric(_menuSize, 260, 900, 10);
        ConfigureNumeric(_centerRadius, 20, 250, 2);
        ConfigureNumeric(_cellFontSize, 12, 72, 1);
        // One to four rings. The ring editor grid below shows the per-ring cell count and
        // diameter.
        ConfigureNumeric(_ringCount, 1, 4, 1);
        AddEditorRow(layout, 0, "轮盘直径 px", _menuSize);
        AddEditorRow(layout, 1, "中心圆半径 px", _centerRadius);
        AddEditorRow(layout, 2, "当前格字号 px", BuildCellFontSizeEditor());
        AddEditorRow(layout, 3, "轮盘圈数", _ringCount);
        _ringEditors.Dock = DockStyle.Fill; _ringEditors.AutoSize = true;
        // Five fixed columns: one label column followed by two pairs of a narrow caption and a
        // wider value editor.
        _ringEditors.ColumnCount = 5;
        _ringEditors.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 66));
        _ringEditors.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42));
        _ringEditors.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
        _ringEditors.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42));
        _ringEditors.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
        AddEditorRow(layout, 4, "各圈格数与直径", _ringEditors);
        AddEditorRow(layout, 5, "格子字体", BuildFontFamilyEditor());
        AddEditorRow(layout, 6, "格子文字样式", BuildTextStyleEditor());
        AddEditorRow(layout, 7, "格子文字颜色", BuildTextColorPicker());
        var hint = new Label { Text = "每一圈都按外边界直径（px）设置，并以鼠标位置为共同圆心；最外圈直径与总直径同步。文字默认普通、无特效，会完整均衡换行并限制在所属格子内；字体、样式和颜色可按当前格设置，也可统一全部格子。", Dock = DockStyle.Top, Height = 58, ForeColor = Muted, Tag = "muted" };
        // The title is added last so it docks topmost, and the clear tools, added first, sit below
        // the hint.
        page.Controls.Add(BuildWheelClearTools()); page.Controls.Add(hint); page.Controls.Add(layout); page.Controls.Add(title);
        return page;
    }
    /// <summary>
    /// Puts the cell font size box next to the auto-fit checkbox in a single row, with the checkbox
    /// given a fixed 116 px.
    /// </summary>
    private Control BuildCellFontSizeEditor()
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Height = 36, ColumnStyles = { new ColumnStyle(SizeType.Percent, 100), new ColumnStyle(SizeType.Absolute, 116) } };
        _cellFontSize.Dock = DockStyle.Fill;
        _autoFitCellFont.Text = "自动适配格子";
        _autoFitCellFont.AutoSize = true; _autoFitCellFont.Dock = DockStyle.Fill; _autoFitCellFont.TextAlign = ContentAlignment.MiddleLeft;
        panel.Controls.Add(_cellFontSize, 0, 0); panel.Controls.Add(_autoFitCellFont, 1, 0);
        return panel;
    }

    /// <summary>
    /// Shows a one-line summary of input-method switching together with the button that opens the
    /// full dialog.
    /// </summary>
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

    /// <summary>
    /// Opens the input-method dialog modally. It creates a default config first so the dialog never
    /// receives null.
    /// </summary>
    private void OpenImeSettingsFromBasicPage()
    {
        _config.ImeSwitch ??= new ImeSwitchConfig();
        // Every update reported by the dialog is stored and persisted right away through _saved,
        // and the status line is then refreshed. Changes do not wait for the settings window to
        // close.
        using var dialog = new ImeSettingsDialog(_config.ImeSwitch, updated =>
        {
            _config.ImeSwitch = updated;
            _saved(_config);
            UpdateImeBasicStatus();
        });
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Tolerates a missing ImeSwitch or command list. Both count as disabled, with zero commands.
    /// </summary>
    private void UpdateImeBasicStatus()
    {
        var enabled = _config.ImeSwitch?.Enabled == true;
        var fixedCount = _config.ImeSwitch?.TextCommands?.Count ?? 0;
        // The mode text only mentions direct English input when DirectInputUsesEnglish is exactly
        // true. Null counts as false.
        var mode = _config.ImeSwitch?.DirectInputUsesEnglish == true ? "直接输入英文 / 勾选命令中文" : "勾选命令中文";
        _imeBasicStatus.Text = enabled ? $"已启用 · {mode} · {fixedCount} 个中文输入命令" : "当前未启用 · 点击右侧按钮进行设置";
        _imeBasicStatus.ForeColor = enabled ? AccentDark : Muted;
    }
    /// <summary>
    /// Builds the font row: family picker, apply to current cell, apply to all cells, and a reset
    /// link for the selected cell.
    /// </summary>
    private Control BuildFontFamilyEditor()
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, Height = 36, ColumnStyles = { new ColumnStyle(SizeType.Percent, 100), new ColumnStyle(SizeType.Absolute, 80), new ColumnStyle(SizeType.Absolute, 80), new ColumnStyle(SizeType.Absolute, 72) } };
        _fontFamily.Dock = DockStyle.Fill; _fontFamily.DropDownStyle = ComboBoxStyle.DropDownList;
        // The list is filled before the buttons are wired, so the default family is already
        // selected when the row appears.
        LoadInstalledFontFamilies();
        _applyCurrentFont.Text = "当前格"; _applyCurrentFont.Dock = DockStyle.Fill;
        _applyCurrentFont.Click += (_, _) => ApplySelectedCellFontFamily();
        _applyAllFonts.Text = "全部格"; _applyAllFonts.Dock = DockStyle.Fill;
        _applyAllFonts.Click += (_, _) => ApplyAllCellFontFamilies();
        _resetFontFamily.Text = "恢复"; _resetFontFamily.AutoSize = false; _resetFontFamily.Dock = DockStyle.Fill; _resetFontFamily.TextAlign = ContentAlignment.MiddleCenter;
        _resetFontFamily.LinkColor = AccentDark; _resetFontFamily.Click += (_, _) => ResetSelectedCellFontFamily();
        panel.Controls.Add(_fontFamily, 0, 0);
        panel.Controls.Add(_applyCurrentFont, 1, 0);
        panel.Controls.Add(_applyAllFonts, 2, 0);
        panel.Controls.Add(_resetFontFamily, 3, 0);
        return panel;
    }

    /// <summary>
    /// Fills the font picker with the installed families and selects 宋体.
    /// </summary>
    private void LoadInstalledFontFamilies()
    {
        // 宋体 is seeded before enumeration, so the list and the default selection still have an
        // entry if reading the installed fonts fails.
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
        // The list is cleared first so a repeat call does not duplicate entries.
        _fontFamily.Items.Clear();
        // Blank names are dropped. Duplicates are removed ignoring case, keeping the first
        // occurrence, so the seeded 宋体 wins over an installed copy. 宋体 is sorted first and the
        // rest follow alphabetically.
        foreach (var name in names
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(name => name.Equals("宋体", StringComparison.CurrentCultureIgnoreCase) ? 0 : 1)
            .ThenBy(name => name, StringComparer.CurrentCultureIgnoreCase))
            _fontFamily.Items.Add(name);
        // Selects the seeded default. It is always present because it was added before
        // enumeration.
        SelectFontFamilyInEditor("宋体");
    }
}
