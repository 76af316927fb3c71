using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CalriVik.AutoCADPlugin;

internal sealed partial class SettingsWindow : Form
{
    private void BuildBatchBar()
    {
        _batchBar.Dock = DockStyle.Bottom;
        _batchBar.Height = 58;
        _batchBar.Padding = new Padding(10);
        _batchBar.BackColor = Color.FromArgb(235, 242, 245);
        _batchBar.Visible = false;
        var move = new Button { Text = "批量分类", AutoSize = true, Dock = DockStyle.Right, Tag = "primary" };
        move.Click += (_, _) => BatchMoveToCategory();
        var invert = new Button { Text = "反选", AutoSize = true, Dock = DockStyle.Right };
        invert.Click += (_, _) => InvertBatchChecks();
        var all = new Button { Text = "全选", AutoSize = true, Dock = DockStyle.Right };
        all.Click += (_, _) => SelectAllBatchChecks();
        _batchStatus.Dock = DockStyle.Fill;
        _batchStatus.TextAlign = ContentAlignment.MiddleLeft;
        _batchStatus.ForeColor = AccentDark; _batchStatus.Text = "已选择 0 项"; _batchBar.Controls.Add(_batchStatus);
        _batchBar.Controls.Add(move); _batchBar.Controls.Add(invert); _batchBar.Controls.Add(all);
    }

    private void LoadCatalog(bool force)
    {
        try
        {
            UseWaitCursor = true;
            _allCommands = _catalog.GetAll(force);
            FilterCatalog();
            UpdateCatalogStatus();
        }
        catch (Exception ex)
        {
            Logger.Error("读取 AutoCAD 命令目录失败。", ex);
            MessageBox.Show(this, ex.Message, "命令读取失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { UseWaitCursor = false; }
    }

    internal void ReloadCommandCatalogFromCache() => LoadCatalog(force: false);

    private void RequestLocalCommandRestore()
    {
        if (_requestLocalCommandRestore is null)
        {
            MessageBox.Show(this, "重新读取本地命令只能在 CAD 内运行。", "重新读取本地命令", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        _catalogStatus.Text = "正在重新读取当前主 CUI、局部 CUIX 和 PGP 命令快照…";
        _requestLocalCommandRestore();
    }

    internal void ApplyLocalCommandRestoreResult(LocalCommandRestoreResult result)
    {
        _allCommands = result.Commands;
        FilterCatalog();
        UpdateCatalogStatus();
        MessageBox.Show(
            this,
            $"已重新读取本地命令 {result.CommandCount} 个，其中 CAD/青木命令 {result.NativeCommandCount} 个、第三方命令 {result.ThirdPartyCommandCount} 个。\n" +
            "当前 acad.pgp 仅被读取，未删除、改写或重载任何快捷键；轮盘配置和自定义命令保持不变。",
            "重新读取本地命令",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    private void FilterCatalog()
    {
        var keyword = _search.Text.Trim();
        var filteredBuiltIn = _allCommands
            .Where(command =>
                command.CanCallDirectly &&
                (keyword.Length == 0 ||
                 GetCommandDisplayName(command).Contains(keyword, StringComparison.CurrentCultureIgnoreCase) ||
                 command.GlobalName.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                 command.Aliases.Any(alias => alias.Contains(keyword, StringComparison.OrdinalIgnoreCase)) ||
                 CommandCategoryCatalog.Categorize(command, _config).Contains(keyword, StringComparison.CurrentCultureIgnoreCase) ||
                 command.Help.Contains(keyword, StringComparison.CurrentCultureIgnoreCase)))
            .GroupBy(command => command.GlobalName, StringComparer.OrdinalIgnoreCase)
            .Select(CadCommandCatalog.SelectBestLocalizedCandidate)
            .ToList();
        var filteredCustom = _config.CustomCommands.Where(command =>
            keyword.Length == 0 ||
            command.Name.Contains(keyword, StringComparison.CurrentCultureIgnoreCase) ||
            command.CommandName.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
            command.Category.Contains(keyword, StringComparison.CurrentCultureIgnoreCase)).ToList();
        var categories = CommandCategoryCatalog.GetAll(_config);
        _catalogTree.BeginUpdate();
        _catalogTree.Nodes.Clear();
        foreach (var category in categories)
        {
            // Commands are placed by comparing their computed category with exact string equality,
            // while custom commands below use a case-insensitive match.
            var builtIn = filteredBuiltIn
                .Where(command => CommandCategoryCatalog.Categorize(command, _config) == category)
                .OrderBy(GetCommandDisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(command => command.GlobalName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var custom = filteredCustom
                .Where(command => command.Category.Equals(category, StringComparison.CurrentCultureIgnoreCase))
                .OrderBy(command => command.Name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(command => command.CommandName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var isCustomCategory = !CommandCategoryCatalog.IsBuiltIn(category);
            // Empty built-in categories are hidden, but user-created categories stay visible even
            // with no matches so they can still be selected and managed.
            if (builtIn.Count + custom.Count == 0 && !isCustomCategory) continue;
            var node = new TreeNode($"{category}  ({builtIn.Count + custom.Count})")
            {
                ForeColor = AccentDark,
                Tag = new CategoryNodeTag(category, isCustomCategory && !category.Equals("自定义命令", StringComparison.CurrentCultureIgnoreCase))
            };
            foreach (var command in builtIn)
            {
                var aliasSuffix = command.Aliases.Count == 0 ? "" : " · 快捷键 " + string.Join("/", command.Aliases);
                var displayName = GetCommandDisplayName(command);
                node.Nodes.Add(new TreeNode($"{displayName}    [{command.GlobalName}{aliasSuffix}]") { Tag = command, ToolTipText = command.Help });
            }
            foreach (var command in custom)
            {
                node.Nodes.Add(new TreeNode($"★ {command.Name}    [{command.CommandName}]") { Tag = command, ForeColor = AccentDark, ToolTipText = "自定义命令" });
            }
            _catalogTree.Nodes.Add(node);
        }
        _catalogTree.EndUpdate();
        // The tree is expanded only for a non-empty search with the option checked; otherwise
        // categories stay collapsed.
        if (keyword.Length > 0 && _expandSearchCommandTree.Checked) _catalogTree.ExpandAll();
        ResetCatalogTreeToTop();
        // The count covers everything that matched the search, including commands whose category
        // is never shown as a node.
        _catalogDetails.Text = filteredBuiltIn.Count + filteredCustom.Count == 0 ? "没有找到匹配命令" : "展开分类，选择一个命令";
        UpdateCatalogStatus();
    }

    private void ResetCatalogTreeToTop()
    {
        // 先清掉上一轮选择/可见位置，再把第一个分类作为当前显示的顶部节点。
        _catalogTree.SelectedNode = null;
        if (_catalogTree.Nodes.Count <= 0) return;
        _catalogTree.TopNode = _catalogTree.Nodes[0];
        _catalogTree.Nodes[0].EnsureVisible();
    }

    private void ShowCatalogDetails()
    {
        if (_catalogTree.SelectedNode?.Tag is CadCommandInfo command)
        {
            var helpText = string.IsNullOrWhiteSpace(command.Help) ? "AutoCAD 命令" : command.Help.Trim();
            var displayName = GetCommandDisplayName(command);
            // A "renamed" marker appears whenever the effective name differs from the catalog
            // DisplayName, using a case-sensitive culture comparison.
            var renamedSuffix = displayName.Equals(command.DisplayName, StringComparison.CurrentCulture) ? "" : " · 已改名";
            _catalogDetails.Text = $"{displayName}  ·  {command.GlobalName}{renamedSuffix}\n{helpText}";
        }
        else if (_catalogTree.SelectedNode?.Tag is CustomCommandConfig custom)
        {
            _catalogDetails.Text = $"{custom.Name}  ·  {custom.CommandName}\n自定义命令 · {custom.Category}";
        }
        else _catalogDetails.Text = _catalogTree.SelectedNode?.Text ?? "展开分类，选择一个命令";
    }

    private void UpdateCatalogStatus()
    {
        var thirdPartyCommandCount = _allCommands.Count(command => CommandCategoryCatalog.Categorize(command, _config) == "第三方命令");
        // This count is based on the full catalog, not the current search, and treats names
        // differing only in case as one command.
        var callableCommandCount = _allCommands
            .Where(command => command.CanCallDirectly)
            .Select(command => command.GlobalName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        _catalogStatus.Text = $"CAD 命令 {callableCommandCount} 个 · 第三方命令 {thirdPartyCommandCount} 个 · 自定义命令 {_config.CustomCommands.Count} 个 · 分类 {CommandCategoryCatalog.GetAll(_config).Count} 个";
    }

    private void AssignSelectedCatalogItem()
    {
        if (_catalogTree.SelectedNode?.Tag is CadCommandInfo command)
        {
            AssignToWheel(GetCommandDisplayName(command), "cad-command", command.GlobalName, _catalogTarget);
            return;
        }
        if (_catalogTree.SelectedNode?.Tag is CustomCommandConfig custom)
        {
            AssignToWheel(custom.Name, "custom-command", custom.Id, _catalogTarget);
            return;
        }
        // A category node is ignored without a message; only a node with no recognised tag gets
        // the prompt.
        if (_catalogTree.SelectedNode?.Tag is CategoryNodeTag) return;
        MessageBox.Show(this, "请展开分类并选择具体命令，不能直接添加分类节点。", "未选择命令", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private string GetCommandDisplayName(CadCommandInfo command)
    {
        if (command is null) return "";
        // Overrides are keyed by the normalized command name, so every spelling that normalizes
        // alike shares one display name. Blank override values fall back to the catalog name.
        var normalized = CadCommandCatalog.NormalizeCommandName(command.GlobalName);
        return _config.CommandDisplayNameOverrides is not null &&
               _config.CommandDisplayNameOverrides.TryGetValue(normalized, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : command.DisplayName;
    }

    private void RenameSelectedCatalogCommand()
    {
        switch (_catalogTree.SelectedNode?.Tag)
        {
            case CadCommandInfo command:
                RenameBuiltInCommand(command);
                break;
            case CustomCommandConfig custom:
                RenameCustomCommand(custom);
                break;
            default:
                MessageBox.Show(this, "请选择一个具体命令后再改名。分类名称请使用“新建分类”或分类管理功能。", "未选择命令", MessageBoxButtons.OK, MessageBoxIcon.Information);
                break;
        }
    }

    private void RenameBuiltInCommand(CadCommandInfo command)
    {
        var normalized = CadCommandCatalog.NormalizeCommandName(command.GlobalName);
        using var dialog = new CommandRenameDialog(command.GlobalName, GetCommandDisplayName(command), command.DisplayName);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Restoring the original name removes the override entirely instead of storing the catalog
        // name, so later catalog changes to that name still show.
        if (dialog.RestoreOriginalName) _config.CommandDisplayNameOverrides.Remove(normalized);
        else _config.CommandDisplayNameOverrides[normalized] = dialog.CommandDisplayName;
        var labelForWheel = dialog.RestoreOriginalName ? command.DisplayName : dialog.CommandDisplayName;
        UpdateWheelLabels("cad-command", normalized, labelForWheel);
        // An empty custom id tells SelectCatalogCommandNode to match only built-in commands, and
        // the reverse is true for custom commands.
        SaveRenamedCommandAndRefresh(normalized, "");
    }

    private void RenameCustomCommand(CustomCommandConfig command)
    {
        using var dialog = new CommandRenameDialog(command.CommandName, command.Name, command.CommandName);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        command.Name = dialog.RestoreOriginalName ? command.CommandName : dialog.CommandDisplayName;
        UpdateWheelLabels("custom-command", command.Id, command.Name);
        RefreshCustomList();
        SaveRenamedCommandAndRefresh("", command.Id);
    }

    private void UpdateWheelLabels(string kind, string value, string displayName)
    {
        // Menus, rings or item lists that are null are skipped, so partly filled configs do not
        // throw here.
        foreach (var item in _config.Menus.Values.Where(menu => menu?.Rings is not null)
                     .SelectMany(menu => menu.Rings)
                     .Where(ring => ring?.Items is not null)
                     .SelectMany(ring => ring.Items)
                     .Where(item => item.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase) &&
                                    (kind == "cad-command"
                                        ? CadCommandCatalog.NormalizeCommandName(item.Value).Equals(value, StringComparison.OrdinalIgnoreCase)
                                        : item.Value.Equals(value, StringComparison.OrdinalIgnoreCase))))
        {
            item.Label = displayName;
        }
    }

    private void SaveRenamedCommandAndRefresh(string commandName, string customId)
    {
        // The config is saved before the tree is rebuilt, because FilterCatalog replaces every
        // node and the old selection is lost; it is re-selected afterwards.
        _saved(_config);
        RefreshWheelGrid();
        RefreshPreview();
        FilterCatalog();
        SelectCatalogCommandNode(commandName, customId);
    }

    private void SelectCatalogCommandNode(string commandName, string customId)
    {
        foreach (TreeNode category in _catalogTree.Nodes)
        foreach (TreeNode child in category.Nodes)
        {
            // An empty name or id never matches, so only the node for the renamed command gets
            // selected.
            var matched = child.Tag is CadCommandInfo command
                ? commandName.Length > 0 && CadCommandCatalog.NormalizeCommandName(command.GlobalName).Equals(commandName, StringComparison.OrdinalIgnoreCase)
                : child.Tag is CustomCommandConfig custom && customId.Length > 0 && custom.Id.Equals(customId, StringComparison.OrdinalIgnoreCase);
            if (!matched) continue;
            category.Expand();
            _catalogTree.SelectedNode = child;
            child.EnsureVisible();
            return;
        }
    }

    private void AssignSelectedCustom()
    {
        var command = _config.CustomCommands.FirstOrDefault(item => item.Id == _editingCustomId);
        if (command is null)
        {
            MessageBox.Show(this, "请先选择或保存一个自定义命令。", "未选择", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        AssignToWheel(command.Name, "custom-command", command.Id, _customTarget);
    }

    private void AssignToWheel(string label, string kind, string value, AssignmentTarget assignment)
    {
        var ringNumber = (int)assignment.Ring.Value;
        var slotNumber = (int)assignment.Slot.Value;
        var ring = ResolveTargetRing(assignment);
        // Ring and slot numbers from the target controls are 1-based; item slots are stored
        // 0-based, so slot 3 in the UI is stored as Slot = 2.
        var slot = slotNumber - 1;
        // Text color, font size, font family, bold and text effect of whatever already sat in this
        // slot are carried over, so reassigning a slot changes only the command and keeps its
        // appearance.
        var previous = ring.Items.FirstOrDefault(item => item.Slot == slot);
        var previousColor = previous?.TextColor ?? "";
        // Zero is used when the slot was empty.
        var previousFontSize = previous?.FontSizePx ?? 0;
        var previousFontFamily = previous?.FontFamily ?? "";
        // Every item in the slot is removed before the new one is added, so a slot holds at most
        // one item even if duplicates were present.
        ring.Items.RemoveAll(item => item.Slot == slot);
        ring.Items.Add(new MenuItemConfig
        {
            Slot = slot,
            Label = label,
            Kind = kind,
            Value = value,
            TextColor = previousColor,
            FontSizePx = previousFontSize,
            FontFamily = previousFontFamily,
            FontBold = previous?.FontBold,
            TextEffect = previous?.TextEffect ?? ""
        });
        _saved(_config);
        RefreshWheelGrid();
        RefreshPreview();
        LoadSelectedCellAppearance();
        // Picking the next empty cell lets the user fill several slots in a row without moving the
        // target by hand.
        SelectFirstEmptyWheelCell();
        MessageBox.Show(this, $"已添加到全局轮盘：第 {ringNumber} 圈 / 第 {slotNumber} 格。已自动选择下一个空格。", "分配完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private RingConfig ResolveTargetRing(AssignmentTarget assignment)
    {
        // This indexer throws if the config has no "cad.global" menu; LoadConfigToUi checks for it
        // with TryGetValue, this path does not.
        var menu = _config.Menus["cad.global"];
        var ringNumber = (int)assignment.Ring.Value;
        while (menu.Rings.Count < ringNumber) menu.Rings.Add(new RingConfig { Index = menu.Rings.Count, Slots = 8 });
        var ring = menu.Rings[ringNumber - 1];
        // Slots only grow here: assigning to slot 10 of an 8-slot ring widens it to 10, while
        // assigning to slot 5 leaves it at 8.
        ring.Slots = Math.Max(ring.Slots, (int)assignment.Slot.Value);
        return ring;
    }

    private void LoadConfigToUi()
    {
        // The flag is set for the whole load and cleared in finally, so control change handlers
        // can tell programmatic updates apart from user edits even if loading throws.
        _loadingUi = true;
        try
        {
            var triggerIndex = _trigger.Items.Cast<Choice>().ToList().FindIndex(choice => choice.Value.Equals(_config.TriggerMode, StringComparison.OrdinalIgnoreCase));
            // An unknown TriggerMode gives -1 from FindIndex, which becomes the first choice.
            _trigger.SelectedIndex = Math.Max(0, triggerIndex);
            _holdDelay.Value = RuntimeCompat.Clamp(_config.HoldDelayMs, (int)_holdDelay.Minimum, (int)_holdDelay.Maximum);
            _menuSize.Value = RuntimeCompat.Clamp(_config.MenuSizePx, (int)_menuSize.Minimum, (int)_menuSize.Maximum);
            _centerRadius.Value = RuntimeCompat.Clamp(_config.CenterRadiusPx, (int)_centerRadius.Minimum, (int)_centerRadius.Maximum);
            _cellFontSize.Value = RuntimeCompat.Clamp(_config.FontSizePx, (int)_cellFontSize.Minimum, (int)_cellFontSize.Maximum);
            _menuOpacity.Value = RuntimeCompat.Clamp(_config.OpacityPercent, _menuOpacity.Minimum, _menuOpacity.Maximum);
            _menuOpacityValue.Text = _menuOpacity.Value + "%";
            _expandSearchCommandTree.Checked = _config.ExpandSearchCommandTree;
            UpdateImeBasicStatus();
            if (_config.Menus.TryGetValue("cad.global", out var menu))
            {
                _backgroundPath.Text = menu.BackgroundImagePath ?? "";
                _backgroundOpacity.Value = RuntimeCompat.Clamp(menu.BackgroundOpacityPercent, _backgroundOpacity.Minimum, _backgroundOpacity.Maximum);
                _backgroundOpacityValue.Text = _backgroundOpacity.Value + "%";
                // The ring count control counts only enabled rings and is held to 1 through 4,
                // even if the config has none or more.
                _ringCount.Value = RuntimeCompat.Clamp(menu.Rings.Count(ring => ring.Enabled), 1, 4);
                // Both assignment targets are capped to the visible ring count so a user cannot
                // choose a ring that is not shown.
                _catalogTarget.Ring.Maximum = _ringCount.Value;
                _customTarget.Ring.Maximum = _ringCount.Value;
                RebuildRingEditors();
            }
            RefreshCustomList();
            RefreshWheelGrid();
        }
        finally { _loadingUi = false; }
    }

    private void RefreshCustomList()
    {
        var selected = _editingCustomId;
        // The data source is cleared first so the list rebinds to a fresh copy of the custom
        // commands and shows added, renamed or removed entries.
        _customList.DataSource = null;
        _customList.DataSource = _config.CustomCommands.ToList();
        _customList.DisplayMember = nameof(CustomCommandConfig.Name);
        if (selected.Length > 0) _customList.SelectedItem = _config.CustomCommands.FirstOrDefault(item => item.Id == selected);
        RefreshCategoryOptions();
    }

    private void RefreshCategoryOptions(string? preferred = null)
    {
        preferred ??= _customCategory.SelectedItem as string;
        var categories = CommandCategoryCatalog.GetAll(_config).ToList();
        _customCategory.DataSource = null;
        _customCategory.DataSource = categories;
        // If the preferred category no longer exists, the default category is selected instead.
        var selected = categories.FirstOrDefault(category => category.Equals(preferred, StringComparison.CurrentCultureIgnoreCase))
                       ?? "自定义命令";
        _customCategory.SelectedItem = selected;
    }

    private void LoadSelectedCustom()
    {
        if (_customList.SelectedItem is not CustomCommandConfig command) return;
        _editingCustomId = command.Id;
        _customName.Text = command.Name;
        _commandName.Text = command.CommandName;
        RefreshCategoryOptions(command.Category);
    }

    private void BeginNewCustom()
    {
        _customList.SelectedIndex = -1;
        _editingCustomId = "";
        _customName.Text = "";
        _commandName.Text = "";
        RefreshCategoryOptions("自定义命令");
        _customName.Focus();
    }

    private bool SaveCustom()
    {
        var name = _customName.Text.Trim();
        var commandName = _commandName.Text.Trim();
        if (name.Length == 0 || commandName.Length == 0)
        {
            MessageBox.Show(this, "请填写功能描述和执行命令。", "内容不完整", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // 用白名单拒绝空格、引号、分号和换行，避免输入被解释成额外参数或命令序列。
        if (!CadCommandCatalog.IsSafeCommandName(commandName))
        {
            MessageBox.Show(this, "执行命令只能使用英文字母、数字、连字符和下划线，例如 SUN-173。请切换为英文后重试。", "命令格式不正确", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        var normalizedCommand = CadCommandCatalog.NormalizeCommandName(commandName);
        var category = CommandCategoryCatalog.NormalizeName(_customCategory.SelectedItem as string);
        if (category.Length == 0) category = "自定义命令";
        // An empty or unknown editing id means a new command; its generated Id becomes the editing
        // id so a second save updates it instead of adding another.
        var command = _config.CustomCommands.FirstOrDefault(item => item.Id == _editingCustomId);
        if (command is null)
        {
            command = new CustomCommandConfig();
            _config.CustomCommands.Add(command);
            _editingCustomId = command.Id;
        }
        command.Name = name;
        command.CommandName = normalizedCommand;
        command.Category = category;
        // Saving resets arguments, icon and execution flags to fixed values, so anything set
        // elsewhere is overwritten each time.
        command.Arguments = [];
        command.IconPath = "";
        command.ShowIconOnly = false;
        command.Silent = true;
        command.DisableDialogs = false;
        UpdateWheelLabels("custom-command", command.Id, command.Name);
        RefreshCustomList();
        RefreshWheelGrid();
        RefreshPreview();
        _saved(_config);
        FilterCatalog();
        return true;
    }

    private void DeleteSelectedCustom()
    {
        if (_customList.SelectedItem is not CustomCommandConfig command) return;
        if (MessageBox.Show(this, $"删除“{command.Name}”？引用它的轮盘格也会失效。", "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _config.CustomCommands.Remove(command);
        foreach (var menu in _config.Menus.Values)
        foreach (var ring in menu.Rings) ring.Items.RemoveAll(item => item.Kind == "custom-command" && item.Value == command.Id);
        // The editor is cleared before the list is refreshed so the deleted Id is no longer the
        // editing id and cannot be re-selected.
        BeginNewCustom();
        RefreshCustomList();
        RefreshPreview();
        _saved(_config);
        FilterCatalog();
    }
}
