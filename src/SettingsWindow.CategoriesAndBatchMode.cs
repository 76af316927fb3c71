/*
 * Manages user command categories, batch mode on the catalog tree and saving the import template.
 * New categories, deletions and batch moves each change _config, save it through _saveConfig,
 * refresh the category choices and then call FilterCatalog so the tree shows the change. Batch
 * mode turns on the tree's check boxes. While _checkingCatalogTree is set, CatalogTreeAfterCheck
 * returns at once, so changes the code makes to Checked don't trigger it again. Selected commands
 * are found by walking every node and keeping checked nodes whose tag is a command.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CalriVik.AutoCADPlugin;

internal sealed partial class SettingsWindow : Form
{
    /// <summary>
    /// Returns "" on cancel or an empty name. A name that already exists in any letter case is
    /// reported and returned without saving. A new name is added and saved; FilterCatalog runs
    /// before SelectCategoryNode so the node exists, and it shows because user categories stay in
    /// the tree even when empty.
    /// </summary>
    private string AddCategory()
    {
        var category = PromptCategoryName();
        if (category.Length == 0) return "";
        if (CommandCategoryCatalog.GetAll(_config).Any(item => string.Equals(item, category, StringComparison.CurrentCultureIgnoreCase)))
        {
            MessageBox.Show(this, $"分类“{category}”已经存在。", "分类已存在", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return category;
        }
        _config.CommandCategories.Add(category);
        _saveConfig(_config);
        RefreshCategoryOptions(category);
        FilterCatalog();
        SelectCategoryNode(category);
        return category;
    }

    /// <summary>
    /// Input is limited to 24 characters and passed through NormalizeName. Cancel returns ""
    /// silently, while a name that is empty after normalizing shows a warning and also returns "".
    /// </summary>
    private string PromptCategoryName()
    {
        using var dialog = new Form
        {
            Text = "新建命令分类",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(380, 138),
            Font = Font,
            BackColor = Surface
        };
        var label = new Label { Text = "分类名称", Left = 18, Top = 20, Width = 74, Height = 28, TextAlign = ContentAlignment.MiddleLeft };
        var textBox = new TextBox { Left = 96, Top = 21, Width = 264, MaxLength = 24 };
        var ok = new Button { Text = "确定", Left = 190, Top = 78, Width = 80, DialogResult = DialogResult.OK, Tag = "primary" };
        var cancel = new Button { Text = "取消", Left = 280, Top = 78, Width = 80, DialogResult = DialogResult.Cancel };
        dialog.Controls.AddRange([label, textBox, ok, cancel]);
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        ApplyTheme(dialog);
        textBox.Focus();
        if (dialog.ShowDialog(this) != DialogResult.OK) return "";
        var name = CommandCategoryCatalog.NormalizeName(textBox.Text);
        if (name.Length > 0) return name;
        MessageBox.Show(this, "分类名称不能为空。", "无法新建", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return "";
    }

    /// <summary>
    /// Only a node whose CategoryNodeTag has CanDelete set can be deleted. The affected custom
    /// commands and override keys are gathered into lists before asking, so the message can give
    /// counts, for example 2 custom commands and 3 CAD commands. The lists also let the override
    /// entries be removed without changing the dictionary while it is enumerated.
    /// </summary>
    private void DeleteSelectedCategory()
    {
        if (_catalogTree.SelectedNode?.Tag is not CategoryNodeTag { CanDelete: true } category)
        {
            MessageBox.Show(this, "请选择一个自行创建的分类。内置分类和“自定义命令”不能删除。", "不能删除", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var customCommands = _config.CustomCommands.Where(command => command.Category.Equals(category.Name, StringComparison.CurrentCultureIgnoreCase)).ToList();
        var cadOverrides = _config.CommandCategoryOverrides.Where(pair => pair.Value.Equals(category.Name, StringComparison.CurrentCultureIgnoreCase)).Select(pair => pair.Key).ToList();
        var message = customCommands.Count == 0 && cadOverrides.Count == 0
            ? $"删除分类“{category.Name}”？"
            : $"分类“{category.Name}”中有 {customCommands.Count} 个自定义命令、{cadOverrides.Count} 个 CAD 命令。删除后，自定义命令移到“自定义命令”，CAD 命令恢复自动分类。是否继续？";
        if (MessageBox.Show(this, message, "删除分类", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        foreach (var command in customCommands) command.Category = "自定义命令";
        foreach (var key in cadOverrides) _config.CommandCategoryOverrides.Remove(key);
        // Removes every entry equal to the name in any letter case, not only the first.
        _config.CommandCategories.RemoveAll(item => item.Equals(category.Name, StringComparison.CurrentCultureIgnoreCase));
        _saveConfig(_config);
        RefreshCategoryOptions("自定义命令");
        FilterCatalog();
    }

    /// <summary>
    /// Outside batch mode any check is undone at once. Checking a category sets all its children
    /// the same way; each child change raises this handler again, and the guard makes those calls
    /// return early. The finally block refreshes the batch count even on an early return.
    /// </summary>
    private void CatalogTreeAfterCheck(object? sender, TreeViewEventArgs e)
    {
        if (_checkingCatalogTree) return;
        _checkingCatalogTree = true;
        try
        {
            if (!_batchMode) { e.Node.Checked = false; return; }
            if (e.Node.Tag is CategoryNodeTag)
            {
                foreach (TreeNode child in e.Node.Nodes) child.Checked = e.Node.Checked;
            }
        }
        finally
        {
            _checkingCatalogTree = false;
            UpdateBatchStatus();
        }
    }

    /// <summary>
    /// The assignment bar and the batch bar swap visibility, so only one shows at a time. Leaving
    /// batch mode clears all checks before the count is updated.
    /// </summary>
    private void SetBatchMode(bool enabled)
    {
        _batchMode = enabled;
        _batchToggle.Text = enabled ? "退出批量" : "批量操作";
        _catalogTree.CheckBoxes = enabled;
        _batchBar.Visible = enabled;
        if (_catalogAssignmentBar is not null) _catalogAssignmentBar.Visible = !enabled;
        if (!enabled) ClearBatchChecks();
        UpdateBatchStatus();
    }

    /// <summary>
    /// Sets the guard so AfterCheck returns at once for each node instead of running per node.
    /// </summary>
    private void ClearBatchChecks()
    {
        _checkingCatalogTree = true;
        try
        {
            foreach (TreeNode node in EnumerateTreeNodes(_catalogTree.Nodes)) node.Checked = false;
        }
        finally
        {
            _checkingCatalogTree = false;
        }
    }

    /// <summary>
    /// Flips only command nodes; category nodes keep their state, so a checked category can stay
    /// checked while its children flip. The count is updated once, after the guard is cleared.
    /// </summary>
    private void InvertBatchChecks()
    {
        _checkingCatalogTree = true;
        try
        {
            foreach (TreeNode node in EnumerateTreeNodes(_catalogTree.Nodes))
            {
                if (node.Tag is CadCommandInfo or CustomCommandConfig) node.Checked = !node.Checked;
            }
        }
        finally
        {
            _checkingCatalogTree = false;
        }
        UpdateBatchStatus();
    }

    /// <summary>
    /// Outside batch mode the label is left as it was. Only checked command nodes count, not
    /// category nodes.
    /// </summary>
    private void UpdateBatchStatus()
    {
        if (!_batchMode) return;
        var count = EnumerateTreeNodes(_catalogTree.Nodes).Count(node => node.Checked && node.Tag is CadCommandInfo or CustomCommandConfig);
        _batchStatus.Text = $"已选择 {count} 个命令 · 可批量分类；上方“删除”只删除自定义项目";
    }

    /// <summary>
    /// CAD commands get a category override keyed by GlobalName as stored, not normalized, and
    /// custom commands have their Category changed. A target that is neither built-in nor already
    /// listed, ignoring case, is added to CommandCategories before the single save. Example: 3 CAD
    /// and 1 custom node give counts of 3 and 1 in the final message.
    /// </summary>
    private void BatchMoveToCategory()
    {
        var selected = EnumerateTreeNodes(_catalogTree.Nodes).Where(node => node.Checked && node.Tag is CadCommandInfo or CustomCommandConfig).ToList();
        if (selected.Count == 0) { MessageBox.Show(this, "请先勾选需要批量分类的命令。", "没有选择命令", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        var target = PromptTargetCategory();
        if (target.Length == 0) return;
        var cadChanged = 0;
        var customChanged = 0;
        foreach (var node in selected)
        {
            if (node.Tag is CadCommandInfo command) { _config.CommandCategoryOverrides[command.GlobalName] = target; cadChanged++; }
            else if (node.Tag is CustomCommandConfig customCommand) { customCommand.Category = target; customChanged++; }
        }
        if (!CommandCategoryCatalog.IsBuiltIn(target) && !_config.CommandCategories.Contains(target, StringComparer.CurrentCultureIgnoreCase)) _config.CommandCategories.Add(target);
        _saveConfig(_config);
        RefreshCategoryOptions(target);
        FilterCatalog();
        MessageBox.Show(this, $"已将 {cadChanged} 个 CAD 命令、{customChanged} 个自定义命令归入“{target}”。", "批量分类完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Offers every category from GetAll with the first one preselected. The chosen name is
    /// normalized on OK, and cancel returns "".
    /// </summary>
    private string PromptTargetCategory()
    {
        using var dialog = new Form { Text = "选择目标分类", StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, ClientSize = new Size(420, 150), Font = Font, BackColor = Surface };
        var label = new Label { Text = "目标分类", Left = 18, Top = 22, Width = 76, Height = 28, TextAlign = ContentAlignment.MiddleLeft };
        var combo = new ComboBox { Left = 98, Top = 22, Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
        combo.Items.AddRange(CommandCategoryCatalog.GetAll(_config).ToArray());
        if (combo.Items.Count > 0) combo.SelectedIndex = 0;
        var ok = new Button { Text = "确定", Left = 228, Top = 88, Width = 80, DialogResult = DialogResult.OK, Tag = "primary" };
        var cancel = new Button { Text = "取消", Left = 318, Top = 88, Width = 80, DialogResult = DialogResult.Cancel };
        dialog.Controls.AddRange([label, combo, ok, cancel]);
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        ApplyTheme(dialog);
        return dialog.ShowDialog(this) == DialogResult.OK ? CommandCategoryCatalog.NormalizeName(combo.SelectedItem as string) : "";
    }

    /// <summary>
    /// Cancelling the file dialog does nothing; an error while writing is logged and shown instead
    /// of propagating.
    /// </summary>
    private void SaveCommandImportTemplate()
    {
        using var dialog = new SaveFileDialog
        {
            Title = "保存固定的命令批量导入模板",
            Filter = "Excel 工作簿|*.xlsx",
            DefaultExt = "xlsx",
            AddExtension = true,
            FileName = "批量导入CAD快捷键模板.xlsx"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            CommandImportService.WriteTemplate(dialog.FileName);
            MessageBox.Show(this, "固定模板已保存。请保持第一行和前三列不变，从第 2 行开始填写命令。", "模板已保存", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            Logger.Error("保存命令批量导入模板失败。", ex);
            MessageBox.Show(this, ex.Message, "保存模板失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
