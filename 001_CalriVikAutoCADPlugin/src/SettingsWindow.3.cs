using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CalriVik.AutoCADPlugin
{
    internal sealed partial class SettingsWindow : Form
    {
        private void RenameCustomCommand(CustomCommandConfig command)
        {
            using (var dialog = new CommandRenameDialog(command.CommandName, command.Name, command.CommandName))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Restoring the original name turns the display name back into the command name.
                string commandDisplayName = dialog.RestoreOriginalName ? command.CommandName : dialog.CommandDisplayName;
                command.Name = commandDisplayName;
                UpdateWheelLabels("custom-command", command.Id, command.Name);
                RefreshCustomList();
                // An empty command name means only the custom-command branch of the node search
                // can match, so the renamed custom command is the node selected.
                SaveRenamedCommandAndRefresh("", command.Id);
            }
        }
        private void UpdateWheelLabels(string kind, string value, string displayName)
        {
            // Menus, rings and item lists that are null are skipped. CAD command values are
            // normalized before the case-insensitive compare, so different spellings of the same
            // command match.
            foreach (MenuItemConfig item in _config.Menus.Values.Where(menu => menu?.Rings != null)
                         .SelectMany(menu => menu.Rings)
                         .Where(ring => ring?.Items != null)
                         .SelectMany(ring => ring.Items)
                         .Where(item => item.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase)
                                        && (kind == "cad-command"
                                            ? CadCommandCatalog.NormalizeCommandName(item.Value)
                                                .Equals(value, StringComparison.OrdinalIgnoreCase)
                                            : item.Value.Equals(value, StringComparison.OrdinalIgnoreCase))))
                item.Label = displayName;
        }
        private void SaveRenamedCommandAndRefresh(string commandName, string customId)
        {
            _saved(_config);
            RefreshWheelGrid();
            RefreshPreview();
            FilterCatalog();
            SelectCatalogCommandNode(commandName, customId);
        }
        private void SelectCatalogCommandNode(string commandName, string customId)
        {
            foreach (TreeNode group in _catalogTree.Nodes)
            foreach (TreeNode node in group.Nodes)
            {
                // && binds tighter than ||, so a node matches either as a CAD command by
                // normalized global name or as a custom command by Id. An empty commandName or
                // customId switches that branch off.
                bool matches = node.Tag is CadCommandInfo cad
                               && commandName.Length > 0
                               && CadCommandCatalog.NormalizeCommandName(cad.GlobalName).Equals(commandName, StringComparison.OrdinalIgnoreCase)
                               || node.Tag is CustomCommandConfig custom
                               && customId.Length > 0
                               && custom.Id.Equals(customId, StringComparison.OrdinalIgnoreCase);
                if (!matches) continue;
                group.Expand();
                _catalogTree.SelectedNode = node;
                node.EnsureVisible();
                return;
            }
        }
        private void AssignSelectedCustom()
        {
            var command = _config.CustomCommands.FirstOrDefault(item => item.Id == _editingCustomId);
            if (command == null) { MessageBox.Show(this, "请先选择或保存一个自定义命令。", "未选择", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            AssignToWheel(command.Name, "custom-command", command.Id, _customTarget);
        }
        private void AssignToWheel(string label, string kind, string value, AssignmentTarget assignment)
        {
            int targetRing = (int)assignment.Ring.Value;
            int targetSlot = (int)assignment.Slot.Value;
            var ring = ResolveTargetRing(assignment);
            // Stored slots are 0-based while the picker is 1-based, so UI slot 3 is stored as 2.
            int slot = targetSlot - 1;
            // Appearance is read from the item already in the slot before it is removed, so
            // replacing a command keeps that cell's colour, font, bold and effect. An empty slot
            // falls back to "", 0 and null.
            var previous = ring.Items.FirstOrDefault(item => item.Slot == slot);
            string color = previous?.TextColor ?? "";
            int size = previous?.FontSizePx ?? 0;
            string family = previous?.FontFamily ?? "";
            // RemoveAll clears every item on this slot, including duplicates, so exactly one item
            // holds it after the Add.
            ring.Items.RemoveAll(item => item.Slot == slot);
            ring.Items.Add(new MenuItemConfig
            {
                Slot = slot,
                Label = label,
                Kind = kind,
                Value = value,
                TextColor = color,
                FontSizePx = size,
                FontFamily = family,
                FontBold = previous?.FontBold,
                TextEffect = previous?.TextEffect ?? ""
            });
            _saved(_config);
            RefreshWheelGrid();
            RefreshPreview();
            LoadSelectedCellAppearance();
            // The next empty cell is selected after the grid refresh, so repeated assignments fill
            // slots in order.
            SelectFirstEmptyWheelCell();
            MessageBox.Show(this, $"已添加到全局轮盘：第 {targetRing} 圈 / 第 {targetSlot} 格。已自动选择下一个空格。", "分配完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        private RingConfig ResolveTargetRing(AssignmentTarget assignment)
        {
            var menu = _config.Menus["cad.global"];
            // The ring number in the UI is 1-based and the list index is 0-based: ring 1 is
            // Rings[0].
            int index = (int)assignment.Ring.Value - 1;
            // Adds rings until the requested one exists. Each new ring gets its list position as
            // Index and 8 slots. Example: with 2 rings, picking ring 4 adds rings with Index 2 and
            // 3.
            while (menu.Rings.Count <= index)
                menu.Rings.Add(new RingConfig { Index = menu.Rings.Count, Slots = 8 });
            var ring = menu.Rings[index];
            // The slot count only grows to cover the chosen slot and never shrinks. Picking slot
            // 10 on an 8-slot ring makes it 10; picking slot 3 leaves it at 8.
            ring.Slots = Math.Max(ring.Slots, (int)assignment.Slot.Value);
            return ring;
        }
        private void LoadConfigToUi()
        {
            // The flag is reset in finally so a failure while loading cannot leave the form stuck
            // in loading mode.
            _loadingUi = true;
            try
            {
                int triggerIndex = _trigger.Items.Cast<Choice>().ToList().FindIndex(choice => choice.Value.Equals(_config.TriggerMode, StringComparison.OrdinalIgnoreCase));
                // An unknown or missing trigger mode gives index -1, which falls back to the first
                // choice.
                _trigger.SelectedIndex = Math.Max(0, triggerIndex);
                // Stored values are clamped to the control range, because assigning an
                // out-of-range value to a NumericUpDown throws.
                _holdDelay.Value = (decimal)RuntimeCompat.Clamp(_config.HoldDelayMs, (int)_holdDelay.Minimum, (int)_holdDelay.Maximum);
                _menuSize.Value = (decimal)RuntimeCompat.Clamp(_config.MenuSizePx, (int)_menuSize.Minimum, (int)_menuSize.Maximum);
                _centerRadius.Value = (decimal)RuntimeCompat.Clamp(_config.CenterRadiusPx, (int)_centerRadius.Minimum, (int)_centerRadius.Maximum);
                _cellFontSize.Value = (decimal)RuntimeCompat.Clamp(_config.FontSizePx, (int)_cellFontSize.Minimum, (int)_cellFontSize.Maximum);
                _menuOpacity.Value = RuntimeCompat.Clamp(_config.OpacityPercent, _menuOpacity.Minimum, _menuOpacity.Maximum);
                _menuOpacityValue.Text = _menuOpacity.Value + "%";
                _expandSearchCommandTree.Checked = _config.ExpandSearchCommandTree;
                UpdateImeBasicStatus();
                if (_config.Menus.TryGetValue("cad.global", out SceneMenuConfig menu))
                {
                    _backgroundPath.Text = menu.BackgroundImagePath ?? "";
                    _backgroundOpacity.Value = RuntimeCompat.Clamp(menu.BackgroundOpacityPercent, _backgroundOpacity.Minimum, _backgroundOpacity.Maximum);
                    _backgroundOpacityValue.Text = _backgroundOpacity.Value + "%";
                    // Counts only enabled rings, kept within 1..4. A menu with no enabled ring
                    // still shows 1.
                    _ringCount.Value = (decimal)RuntimeCompat.Clamp(menu.Rings.Count(ring => ring.Enabled), 1, 4);
                    // The ring pickers cannot point past the ring count shown.
                    _catalogTarget.Ring.Maximum = _ringCount.Value;
                    _customTarget.Ring.Maximum = _ringCount.Value;
                    RebuildRingEditors();
                }
                RefreshCustomList();
                RefreshWheelGrid();
            }
            finally
            {
                _loadingUi = false;
            }
        }
        private void RefreshCustomList()
        {
            string selected = _editingCustomId;
            // DataSource is cleared first so the list rebinds to the new snapshot. The previous
            // selection is captured before this because rebinding changes it.
            _customList.DataSource = null;
            _customList.DataSource = _config.CustomCommands.ToList();
            _customList.DisplayMember = "Name";
            // The selection is restored by Id, since the bound objects are the same config entries
            // but the binding is new.
            if (selected.Length > 0) _customList.SelectedItem = _config.CustomCommands.FirstOrDefault(item => item.Id == selected);
            RefreshCategoryOptions();
        }
        private void RefreshCategoryOptions(string preferred = null)
        {
            // With no explicit choice the current combo selection is kept. Any name no longer in
            // the list falls back to "自定义命令".
            if (preferred == null) preferred = _customCategory.SelectedItem as string;
            List<string> categories = CommandCategoryCatalog.GetAll(_config).ToList();
            _customCategory.DataSource = null;
            _customCategory.DataSource = categories;
            string selected = categories.FirstOrDefault(category => category.Equals(preferred, StringComparison.CurrentCultureIgnoreCase))
                              ?? "自定义命令";
            _customCategory.SelectedItem = selected;
        }
        private void LoadSelectedCustom()
        {
            if (!(_customList.SelectedItem is CustomCommandConfig command)) return;
            _editingCustomId = command.Id;
            _customName.Text = command.Name;
            _commandName.Text = command.CommandName;
            RefreshCategoryOptions(command.Category);
        }
        private void BeginNewCustom()
        {
            _customList.SelectedIndex = -1;
            // An empty editing Id makes the next save create a new command instead of overwriting
            // one.
            _editingCustomId = "";
            _customName.Text = "";
            _commandName.Text = "";
            RefreshCategoryOptions("自定义命令");
            _customName.Focus();
        }
        private bool SaveCustom()
        {
            string name = _customName.Text.Trim();
            string commandName = _commandName.Text.Trim();
            if (name.Length == 0 || commandName.Length == 0)
            { MessageBox.Show(this, "请填写功能描述和执行命令。", "内容不完整", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
            if (!CadCommandCatalog.IsSafeCommandName(commandName))
            { MessageBox.Show(this, "执行命令只能使用英文字母、数字、连字符和下划线，例如 SUN-173。请切换为英文后重试。", "命令格式不正确", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
            // Normalization happens only after the name has passed the character check.
            commandName = CadCommandCatalog.NormalizeCommandName(commandName);
            string category = CommandCategoryCatalog.NormalizeName(_customCategory.SelectedItem as string);
            if (category.Length == 0) category = "自定义命令";
            var command = _config.CustomCommands.FirstOrDefault(item => item.Id == _editingCustomId);
            // No command with the editing Id exists, so a new one is added. Its Id is read after
            // construction so later saves update this same entry.
            if (command == null)
            {
                command = new CustomCommandConfig();
                _config.CustomCommands.Add(command);
                _editingCustomId = command.Id;
            }
            command.Name = name;
            command.CommandName = commandName;
            command.Category = category;
            // Each save resets arguments, icon and execution flags to these fixed values, whatever
            // the command held before.
            command.Arguments = new List<string>();
            command.IconPath = "";
            command.ShowIconOnly = false;
            command.Silent = true;
            command.DisableDialogs = false;
            // Wheel labels are updated before the grid and preview refresh, so those show the new
            // name.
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
            if (!(_customList.SelectedItem is CustomCommandConfig command)) return;
            if (MessageBox.Show(this, $"删除“{command.Name}”？引用它的轮盘格也会失效。", "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            _config.CustomCommands.Remove(command);
            foreach (var menu in _config.Menus.Values)
                foreach (var ring in menu.Rings)
                    ring.Items.RemoveAll(item => item.Kind == "custom-command" && item.Value == command.Id);
            // The editing state is cleared before the list refresh, so the deleted command cannot
            // be selected again.
            BeginNewCustom();
            RefreshCustomList();
            RefreshPreview();
            _saved(_config);
            FilterCatalog();
        }
        private void DeleteCatalogSelection()
        {
            if (_batchMode)
            {
                DeleteCheckedCatalogItems();
                return;
            }
            switch (_catalogTree.SelectedNode?.Tag)
            {
                case CategoryNodeTag _:
                    DeleteSelectedCategory();
                    break;
                case CustomCommandConfig command:
                    // The list selection is moved to the tree's command because
                    // DeleteSelectedCustom acts on the list selection.
                    _customList.SelectedItem = _config.CustomCommands.FirstOrDefault(item => item.Id == command.Id);
                    DeleteSelectedCustom();
                    break;
                case CadCommandInfo _:
                    MessageBox.Show(this, "AutoCAD 命令不能删除。可进入“批量操作”修改分类。", "不能删除", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    break;
                default:
                    MessageBox.Show(this, "请选择要删除的自定义分类或自定义命令。", "没有选择", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    break;
            }
        }
        private string AddCategory()
        {
            string category = PromptCategoryName();
            if (category.Length == 0) return "";
            if (CommandCategoryCatalog.GetAll(_config).Any(item => item.Equals(category, StringComparison.CurrentCultureIgnoreCase)))
            {
                MessageBox.Show(this, $"分类“{category}”已经存在。", "分类已存在", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // An existing category is returned as the result rather than "", so the caller can
                // still use it.
                return category;
            }
            _config.CommandCategories.Add(category);
            _saved(_config);
            RefreshCategoryOptions(category);
            FilterCatalog();
            SelectCategoryNode(category);
            return category;
        }
        private string PromptCategoryName()
        {
            using (Form dialog = new Form { Text = "新建命令分类", StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, ClientSize = new Size(380, 138), Font = Font, BackColor = Surface })
            {
                Label label = new Label { Text = "分类名称", Left = 18, Top = 20, Width = 74, Height = 28, TextAlign = ContentAlignment.MiddleLeft };
                TextBox input = new TextBox { Left = 96, Top = 21, Width = 264, MaxLength = 24 };
                Button ok = new Button { Text = "确定", Left = 190, Top = 78, Width = 80, DialogResult = DialogResult.OK, Tag = "primary" };
                Button cancel = new Button { Text = "取消", Left = 280, Top = 78, Width = 80, DialogResult = DialogResult.Cancel };
                dialog.Controls.AddRange(new Control[] { label, input, ok, cancel });
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                ApplyTheme(dialog);
                input.Focus();
                if (dialog.ShowDialog(this) != DialogResult.OK) return "";
                string category = CommandCategoryCatalog.NormalizeName(input.Text);
                // A name that is empty after normalization is rejected, and "" is returned as if
                // the dialog had been cancelled.
                if (category.Length > 0) return category;
                MessageBox.Show(this, "分类名称不能为空。", "无法新建", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return "";
            }
        }
        private void DeleteSelectedCategory()
        {
            if (!(_catalogTree.SelectedNode?.Tag is CategoryNodeTag category) || !category.CanDelete)
            {
                MessageBox.Show(this, "请选择一个自行创建的分类。内置分类和“自定义命令”不能删除。", "不能删除", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var commands = _config.CustomCommands.Where(command => command.Category.Equals(category.Name, StringComparison.CurrentCultureIgnoreCase)).ToList();
            // Override keys are CAD command global names, and their values are category names.
            var overrides = _config.CommandCategoryOverrides.Where(pair => pair.Value.Equals(category.Name, StringComparison.CurrentCultureIgnoreCase)).Select(pair => pair.Key).ToList();
            string message = commands.Count == 0 && overrides.Count == 0
                ? $"删除分类“{category.Name}”？"
                : $"分类“{category.Name}”中有 {commands.Count} 个自定义命令、{overrides.Count} 个 CAD 命令。删除后，自定义命令移到“{"自定义命令"}”，CAD 命令恢复自动分类。是否继续？";
            if (MessageBox.Show(this, message, "删除分类", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Custom commands fall back to "自定义命令". Removing an override returns a CAD command to
            // automatic categorization.
            foreach (var command in commands) command.Category = "自定义命令";
            // The keys were copied to a list first, so removing them from the dictionary here does
            // not break the enumeration.
            foreach (string commandName in overrides) _config.CommandCategoryOverrides.Remove(commandName);
            _config.CommandCategories.RemoveAll(item => item.Equals(category.Name, StringComparison.CurrentCultureIgnoreCase));
            _saved(_config);
            RefreshCategoryOptions("自定义命令");
            FilterCatalog();
        }
        private void CatalogTreeAfterCheck(object sender, TreeViewEventArgs e)
        {
            // Setting Checked inside this handler raises AfterCheck again. The flag stops that
            // recursion and also stops the bulk check loops from re-entering here for every node.
            if (_checkingCatalogTree) return;
            _checkingCatalogTree = true;
            try
            {
                // 常规工作区保持单击式交互，避免用户必须先打开“批量操作”才能使用树视图。
                if (!_batchMode) { e.Node.Checked = false; return; }
                // Checking a category cascades to its commands. Because of the guard, the children
                // do not cascade any further.
                if (e.Node.Tag is CategoryNodeTag)
                    foreach (TreeNode child in e.Node.Nodes)
                        child.Checked = e.Node.Checked;
            }
            finally { _checkingCatalogTree = false; UpdateBatchStatus(); }
        }
        private void SetBatchMode(bool enabled)
        {
            _batchMode = enabled;
            _batchToggle.Text = enabled ? "退出批量" : "批量操作";
            _catalogTree.CheckBoxes = enabled;
            _batchBar.Visible = enabled;
            if (_catalogAssignmentBar != null) _catalogAssignmentBar.Visible = !enabled;
            if (!enabled) ClearBatchChecks();
            UpdateBatchStatus();
        }
        private void ClearBatchChecks()
        {
            _checkingCatalogTree = true;
            // The guard keeps AfterCheck from running once per node while everything is cleared.
            try { foreach (TreeNode node in EnumerateTreeNodes(_catalogTree.Nodes)) node.Checked = false; }
            finally { _checkingCatalogTree = false; }
        }
        private void SelectAllBatchChecks()
        {
            _checkingCatalogTree = true;
            // Only command nodes are checked here. Category nodes keep their state, and the status
            // count only counts commands anyway.
            try { foreach (TreeNode node in EnumerateTreeNodes(_catalogTree.Nodes)) if (node.Tag is CadCommandInfo || node.Tag is CustomCommandConfig) node.Checked = true; }
            finally { _checkingCatalogTree = false; }
            UpdateBatchStatus();
        }
        private void InvertBatchChecks()
        {
            _checkingCatalogTree = true;
            try { foreach (TreeNode node in EnumerateTreeNodes(_catalogTree.Nodes)) if (node.Tag is CadCommandInfo || node.Tag is CustomCommandConfig) node.Checked = !node.Checked; }
            finally { _checkingCatalogTree = false; }
            UpdateBatchStatus();
        }
        private void UpdateBatchStatus()
        {
            if (!_batchMode) return;
            int selected = EnumerateTreeNodes(_catalogTree.Nodes).Count(node => node.Checked && (node.Tag is CadCommandInfo || node.Tag is CustomCommandConfig));
            _batchStatus.Text = $"已选择 {selected} 个命令 · 可批量分类；上方“删除”只删除自定义项目";
        }
        private void BatchMoveToCategory()
        {
            List<TreeNode> nodes = EnumerateTreeNodes(_catalogTree.Nodes).Where(node => node.Checked && (node.Tag is CadCommandInfo || node.Tag is CustomCommandConfig)).ToList();
            if (nodes.Count == 0) { MessageBox.Show(this, "请先勾选需要批量分类的命令。", "没有选择命令", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            string category = PromptTargetCategory();
            if (category.Length == 0) return;
            int autoCadCount = 0;
            int customCount = 0;
            foreach (TreeNode node in nodes)
            {
                // CAD commands are recategorized through an override keyed by global name. Custom
                // commands store their category directly.
                if (node.Tag is CadCommandInfo cad) { _config.CommandCategoryOverrides[cad.GlobalName] = category; autoCadCount++; }
                else if (node.Tag is CustomCommandConfig custom) { custom.Category = category; customCount++; }
            }
            // Only non-built-in categories are recorded, with no duplicates that differ only in
            // case.
            if (!CommandCategoryCatalog.IsBuiltIn(category) && !_config.CommandCategories.Contains(category, StringComparer.CurrentCultureIgnoreCase)) _config.CommandCategories.Add(category);
            _saved(_config);
            RefreshCategoryOptions(category);
            FilterCatalog();
            MessageBox.Show(this, $"已将 {autoCadCount} 个 CAD 命令、{customCount} 个自定义命令归入“{category}”。", "批量分类完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        private string PromptTargetCategory()
        {
            using (Form dialog = new Form { Text = "选择目标分类", StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, ClientSize = new Size(420, 150), Font = Font, BackColor = Surface })
            {
                Label label = new Label { Text = "目标分类", Left = 18, Top = 22, Width = 76, Height = 28, TextAlign = ContentAlignment.MiddleLeft };
                ComboBox combo = new ComboBox { Left = 98, Top = 22, Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
                combo.Items.AddRange(CommandCategoryCatalog.GetAll(_config).Cast<object>().ToArray());
                // The first category is preselected so OK returns a category without any further
                // choice.
                if (combo.Items.Count > 0) combo.SelectedIndex = 0;
                Button ok = new Button { Text = "确定", Left = 228, Top = 88, Width = 80, DialogResult = DialogResult.OK, Tag = "primary" };
                Button cancel = new Button { Text = "取消", Left = 318, Top = 88, Width = 80, DialogResult = DialogResult.Cancel };
                dialog.Controls.AddRange(new Control[] { label, combo, ok, cancel });
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                ApplyTheme(dialog);
                return dialog.ShowDialog(this) == DialogResult.OK ? CommandCategoryCatalog.NormalizeName(combo.SelectedItem as string) : "";
            }
        }
    }
}
