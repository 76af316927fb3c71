/*
 * Handles editing of custom commands and loading the config into the settings controls. A rename
 * or save rewrites the label of every matching wheel item through UpdateWheelLabels, then
 * refreshes the list, grid, preview and catalog. _editingCustomId ties the editor fields to one
 * CustomCommandConfig: LoadSelectedCustom sets it, BeginNewCustom clears it to "", and SaveCustom
 * creates a new command when no command has that Id. LoadConfigToUi holds _loadingUi while it
 * fills the controls, so change handlers that check the flag do not write back into _config.
 * ResolveTargetRing grows the global menu on demand so that any ring and slot chosen in the
 * assignment controls exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CalriVik.AutoCADPlugin
{
    internal sealed partial class SettingsWindow : Form
    {
        /// <summary>
        /// The dialog receives the command name, the current display name and the command name
        /// again. When RestoreOriginalName is set, the display name goes back to the command name
        /// and the typed name is ignored.
        /// </summary>
        private void RenameCustomCommand(CustomCommandConfig command)
        {
            using (var dialog = new CommandRenameDialog(command.CommandName, command.Name, command.CommandName))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                command.Name = dialog.RestoreOriginalName ? command.CommandName : dialog.CommandDisplayName;
                UpdateWheelLabels("custom-command", command.Id, command.Name);
                RefreshCustomList();
                // commandName is passed as "", so the catalog node is selected again by custom Id
                // only.
                SaveRenamedCommandAndRefresh("", command.Id);
            }
        }
        /// <summary>
        /// Visits every item of every ring in every menu and skips menus or rings whose collection
        /// is null. Kind is matched ignoring case. For "cad-command" items the stored value is
        /// normalized before comparing, so an item stored in another spelling still matches. Other
        /// kinds compare the raw value ignoring case, and value is used as passed.
        /// </summary>
        private void UpdateWheelLabels(string kind, string value, string displayName)
        {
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
        /// <summary>
        /// Searches only category nodes and their direct children. The first match expands its
        /// category, is selected and scrolled into view, and ends the search. An empty commandName
        /// or customId turns off that branch of the test.
        /// </summary>
        private void SelectCatalogCommandNode(string commandName, string customId)
        {
            foreach (TreeNode group in _catalogTree.Nodes)
            foreach (TreeNode node in group.Nodes)
            {
                // && binds tighter than ||, so this is two complete alternatives: a matching
                // built-in command or a matching custom command.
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
        /// <summary>
        /// The ring number is 1-based. Missing rings are appended with Index equal to their
        /// position and 8 slots. Example: asking for ring 3 when only one ring exists adds rings 1
        /// and 2.
        /// </summary>
        private RingConfig ResolveTargetRing(AssignmentTarget assignment)
        {
            var menu = _config.Menus["cad.global"];
            int index = (int)assignment.Ring.Value - 1;
            while (menu.Rings.Count <= index)
                menu.Rings.Add(new RingConfig { Index = menu.Rings.Count, Slots = 8 });
            var ring = menu.Rings[index];
            // The slot count is raised so the chosen slot number fits, and it is never lowered
            // here.
            ring.Slots = Math.Max(ring.Slots, (int)assignment.Slot.Value);
            return ring;
        }
        /// <summary>
        /// Every value goes through RuntimeCompat.Clamp into the control's Minimum..Maximum before
        /// it is assigned, because NumericUpDown and TrackBar throw when Value is set outside that
        /// range.
        /// </summary>
        private void LoadConfigToUi()
        {
            _loadingUi = true;
            try
            {
                // An unknown TriggerMode gives index -1, and Math.Max turns that into the first
                // choice.
                int triggerIndex = _trigger.Items.Cast<Choice>().ToList().FindIndex(choice => choice.Value.Equals(_config.TriggerMode, StringComparison.OrdinalIgnoreCase));
                _trigger.SelectedIndex = Math.Max(0, triggerIndex);
                _holdDelay.Value = RuntimeCompat.Clamp(_config.HoldDelayMs, (int)_holdDelay.Minimum, (int)_holdDelay.Maximum);
                _menuSize.Value = RuntimeCompat.Clamp(_config.MenuSizePx, (int)_menuSize.Minimum, (int)_menuSize.Maximum);
                _centerRadius.Value = RuntimeCompat.Clamp(_config.CenterRadiusPx, (int)_centerRadius.Minimum, (int)_centerRadius.Maximum);
                _cellFontSize.Value = RuntimeCompat.Clamp(_config.FontSizePx, (int)_cellFontSize.Minimum, (int)_cellFontSize.Maximum);
                _menuOpacity.Value = RuntimeCompat.Clamp(_config.OpacityPercent, _menuOpacity.Minimum, _menuOpacity.Maximum);
                _menuOpacityValue.Text = _menuOpacity.Value + "%";
                _expandSearchCommandTree.Checked = _config.ExpandSearchCommandTree;
                UpdateImeBasicStatus();
                if (_config.Menus.TryGetValue("cad.global", out SceneMenuConfig menu))
                {
                    _backgroundPath.Text = menu.BackgroundImagePath ?? "";
                    _backgroundOpacity.Value = RuntimeCompat.Clamp(menu.BackgroundOpacityPercent, _backgroundOpacity.Minimum, _backgroundOpacity.Maximum);
                    _backgroundOpacityValue.Text = _backgroundOpacity.Value + "%";
                    // The ring count shown is the number of enabled rings, kept within 1..4. Both
                    // assignment targets may then choose up to that ring.
                    _ringCount.Value = RuntimeCompat.Clamp(menu.Rings.Count(ring => ring.Enabled), 1, 4);
                    _catalogTarget.Ring.Maximum = _ringCount.Value;
                    _customTarget.Ring.Maximum = _ringCount.Value;
                    RebuildRingEditors();
                }
                RefreshCustomList();
                RefreshWheelGrid();
            }
            finally
            {
                // Reset in finally so an exception while loading cannot leave the handlers muted.
                _loadingUi = false;
            }
        }
        /// <summary>
        /// The Id is read before rebinding so the same command can be selected again afterwards.
        /// The list is rebound to a fresh copy of CustomCommands so added, removed or renamed
        /// entries appear.
        /// </summary>
        private void RefreshCustomList()
        {
            string selected = _editingCustomId;
            _customList.DataSource = null;
            _customList.DataSource = _config.CustomCommands.ToList();
            _customList.DisplayMember = "Name";
            // When the Id is no longer present, FirstOrDefault returns null and nothing is
            // selected.
            if (selected.Length > 0) _customList.SelectedItem = _config.CustomCommands.FirstOrDefault(item => item.Id == selected);
            RefreshCategoryOptions();
        }
        /// <summary>
        /// Without a preferred name the current selection is kept. The match ignores case under the
        /// current culture, and when nothing matches the built-in default category string is
        /// selected.
        /// </summary>
        private void RefreshCategoryOptions(string preferred = null)
        {
            if (preferred == null) preferred = _customCategory.SelectedItem as string;
            List<string> categories = CommandCategoryCatalog.GetAll(_config).ToList();
            _customCategory.DataSource = null;
            _customCategory.DataSource = categories;
            _customCategory.SelectedItem = categories.FirstOrDefault(category => category.Equals(preferred, StringComparison.CurrentCultureIgnoreCase))
                                           ?? "自定义命令";
        }
        /// <summary>
        /// Copies the chosen command into the editor fields and records its Id, so a later
        /// SaveCustom updates this command and does not create a new one.
        /// </summary>
        private void LoadSelectedCustom()
        {
            if (!(_customList.SelectedItem is CustomCommandConfig command)) return;
            _editingCustomId = command.Id;
            _customName.Text = command.Name;
            _commandName.Text = command.CommandName;
            RefreshCategoryOptions(command.Category);
        }
        /// <summary>
        /// SelectedIndex -1 clears the list selection, and the empty Id makes the next SaveCustom
        /// create a new command.
        /// </summary>
        private void BeginNewCustom()
        {
            _customList.SelectedIndex = -1;
            _editingCustomId = "";
            _customName.Text = "";
            _commandName.Text = "";
            RefreshCategoryOptions("自定义命令");
            _customName.Focus();
        }
        /// <summary>
        /// Returns false after a warning when either field is blank or the command name fails
        /// IsSafeCommandName. Normalization runs only after validation. An empty category falls
        /// back to the default category string. The Id of a newly created command is recorded at
        /// once, so AssignSelectedCustom can find it straight after a successful save.
        /// </summary>
        private bool SaveCustom()
        {
            string name = _customName.Text.Trim();
            string commandName = _commandName.Text.Trim();
            if (name.Length == 0 || commandName.Length == 0)
            { MessageBox.Show(this, "请填写功能描述和执行命令。", "内容不完整", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
            if (!CadCommandCatalog.IsSafeCommandName(commandName))
            { MessageBox.Show(this, "执行命令只能使用英文字母、数字、连字符和下划线，例如 SUN-173。请切换为英文后重试。", "命令格式不正确", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
            commandName = CadCommandCatalog.NormalizeCommandName(commandName);
            string category = CommandCategoryCatalog.NormalizeName(_customCategory.SelectedItem as string);
            if (category.Length == 0) category = "自定义命令";
            var command = _config.CustomCommands.FirstOrDefault(item => item.Id == _editingCustomId);
            if (command == null)
            {
                command = new CustomCommandConfig();
                _config.CustomCommands.Add(command);
                _editingCustomId = command.Id;
            }
            command.Name = name;
            command.CommandName = commandName;
            command.Category = category;
            // A save always resets arguments, icon, icon-only, silent and dialog flags to fixed
            // values, whatever the command held before.
            command.Arguments = new List<string>();
            command.IconPath = "";
            command.ShowIconOnly = false;
            command.Silent = true;
            command.DisableDialogs = false;
            UpdateWheelLabels("custom-command", command.Id, command.Name);
            RefreshCustomList();
            RefreshWheelGrid();
            RefreshPreview();
            _saveConfig(_config);
            FilterCatalog();
            return true;
        }
        /// <summary>
        /// In batch mode the checked nodes are deleted, whatever node is selected.
        /// </summary>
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
                    // DeleteSelectedCustom acts on _customList's selection, so the matching entry
                    // is selected there first.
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
        /// <summary>
        /// Only command nodes are checked, not category nodes. _checkingCatalogTree is raised
        /// around the loop and cleared in finally, and the batch status is updated once afterwards.
        /// </summary>
        private void SelectAllBatchChecks()
        {
            _checkingCatalogTree = true;
            try { foreach (TreeNode node in EnumerateTreeNodes(_catalogTree.Nodes)) if (node.Tag is CadCommandInfo || node.Tag is CustomCommandConfig) node.Checked = true; }
            finally { _checkingCatalogTree = false; }
            UpdateBatchStatus();
        }
    }
}
