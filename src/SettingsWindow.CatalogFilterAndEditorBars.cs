/*
 * Builds the settings window's editor rows for cell text style and colour, the wheel-clearing
 * buttons, the wheel-assignment bar and the batch bar, and keeps the command catalog tree in step
 * with the loaded commands and the saved config. LoadCatalog and ApplyLocalCommandRestoreResult
 * both replace _allCommands and then call FilterCatalog, which clears and rebuilds every node of
 * _catalogTree from _allCommands and _config.CustomCommands. Tree nodes carry either a
 * CadCommandInfo, a CustomCommandConfig or a CategoryNodeTag, and the details, assignment and
 * batch code branch on that tag. Display names come from _config.CommandDisplayNameOverrides,
 * keyed by the normalized global name, which RenameBuiltInCommand writes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CalriVik.AutoCADPlugin
{
    internal sealed partial class SettingsWindow : Form
    {
        /// <summary>
        /// Lays out one 36-pixel row of six columns; the controls are fields, so the click handlers
        /// wired here work on the same instances that other methods of this class read.
        /// </summary>
        private Control BuildTextStyleEditor()
        {
            var row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 6,
                RowCount = 1,
                Height = 36
            };
            // Fixed columns hold the bold check box, the buttons and the reset link; the Percent column gives
            // the effect combo box the remaining width. Column indexes must match the Controls.Add calls below.
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 62F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 56F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82F));

            _fontBold.Text = "加粗";
            _fontBold.Dock = DockStyle.Fill;
            _fontBold.TextAlign = ContentAlignment.MiddleLeft;

            _textEffect.Dock = DockStyle.Fill;
            _textEffect.DropDownStyle = ComboBoxStyle.DropDownList;
            _textEffect.DisplayMember = "Label";
            // The combo shows each item's Label property (DisplayMember), so a Choice made from an
            // effect's key and value is shown by its label.
            foreach (var effect in TextEffects.All)
            {
                _textEffect.Items.Add(new Choice(effect.Key, effect.Value));
            }

            _applyCurrentTextStyle.Text = "当前格";
            _applyCurrentTextStyle.Dock = DockStyle.Fill;
            _applyCurrentTextStyle.Click += (_, __) => ApplySelectedCellTextStyle();

            _applyAllTextStyles.Text = "全部格";
            _applyAllTextStyles.Dock = DockStyle.Fill;
            _applyAllTextStyles.Click += (_, __) => ApplyAllCellTextStyles();

            _resetTextStyle.Text = "恢复";
            _resetTextStyle.AutoSize = false;
            _resetTextStyle.Dock = DockStyle.Fill;
            _resetTextStyle.TextAlign = ContentAlignment.MiddleCenter;
            _resetTextStyle.LinkColor = AccentDark;
            _resetTextStyle.Click += (_, __) => ResetSelectedCellTextStyle();

            _applyPlainTextStyle.Text = "普通文字";
            _applyPlainTextStyle.Dock = DockStyle.Fill;
            _applyPlainTextStyle.Click += (_, __) => ApplyPlainTextStyle();

            row.Controls.Add(_fontBold, 0, 0);
            row.Controls.Add(_textEffect, 1, 0);
            row.Controls.Add(_applyCurrentTextStyle, 2, 0);
            row.Controls.Add(_applyAllTextStyles, 3, 0);
            row.Controls.Add(_resetTextStyle, 4, 0);
            row.Controls.Add(_applyPlainTextStyle, 5, 0);
            return row;
        }

        /// <summary>
        /// Two fixed 36-pixel rows; MinimumSize keeps the panel at 72 pixels so neither row is
        /// squeezed. The top row puts the read-only colour text across columns 0–2 and the swatch
        /// in column 3; the bottom row puts the three links in columns 1–3, leaving the stretching
        /// column 0 empty.
        /// </summary>
        private Control BuildTextColorPicker()
        {
            var colors = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 2,
                Height = 72,
                MinimumSize = new Size(0, 72),
                RowStyles =
                {
                    new RowStyle(SizeType.Absolute, 36F),
                    new RowStyle(SizeType.Absolute, 36F)
                },
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Percent, 100F),
                    new ColumnStyle(SizeType.Absolute, 96F),
                    new ColumnStyle(SizeType.Absolute, 96F),
                    new ColumnStyle(SizeType.Absolute, 64F)
                }
            };

            // Read-only, so the colour can't be typed; the controls built here change it only
            // through ChooseTextColor.
            _textColor.ReadOnly = true;
            _textColor.Dock = DockStyle.Fill;

            _textColorSwatch.Dock = DockStyle.Fill;
            _textColorSwatch.Margin = new Padding(6, 4, 6, 4);
            _textColorSwatch.BorderStyle = BorderStyle.FixedSingle;
            _textColorSwatch.Cursor = Cursors.Hand;
            _textColorSwatch.AccessibleName = "打开当前格文字色盘";
            // The swatch and the 当前格色盘 link both pass false; only the 全部格色盘 link passes true.
            _textColorSwatch.Click += (_, __) => ChooseTextColor(false);

            _chooseTextColor.Text = "当前格色盘";
            _chooseTextColor.AutoSize = false;
            _chooseTextColor.Dock = DockStyle.Fill;
            _chooseTextColor.TextAlign = ContentAlignment.MiddleCenter;
            _chooseTextColor.LinkColor = AccentDark;
            _chooseTextColor.Click += (_, __) => ChooseTextColor(false);

            _chooseAllTextColor.Text = "全部格色盘";
            _chooseAllTextColor.AutoSize = false;
            _chooseAllTextColor.Dock = DockStyle.Fill;
            _chooseAllTextColor.TextAlign = ContentAlignment.MiddleCenter;
            _chooseAllTextColor.LinkColor = AccentDark;
            _chooseAllTextColor.Click += (_, __) => ChooseTextColor(true);

            _resetTextColor.Text = "恢复";
            _resetTextColor.AutoSize = false;
            _resetTextColor.Dock = DockStyle.Fill;
            _resetTextColor.TextAlign = ContentAlignment.MiddleCenter;
            _resetTextColor.LinkColor = AccentDark;
            _resetTextColor.Click += (_, __) => ResetSelectedCellTextColor();

            colors.Controls.Add(_textColor, 0, 0);
            colors.SetColumnSpan(_textColor, 3);
            colors.Controls.Add(_textColorSwatch, 3, 0);
            colors.Controls.Add(_chooseTextColor, 1, 1);
            colors.Controls.Add(_chooseAllTextColor, 2, 1);
            colors.Controls.Add(_resetTextColor, 3, 1);
            return colors;
        }

        /// <summary>
        /// Puts the two clear buttons in one non-wrapping row, so they never move to a second line
        /// when the panel is narrow.
        /// </summary>
        private Control BuildWheelClearTools()
        {
            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 58,
                Padding = new Padding(0, 10, 0, 6),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };
            var clearCell = new Button { Text = "清空当前格子", AutoSize = true };
            clearCell.Click += (_, __) => ClearSelectedWheelCell();
            var clearWheel = new Button { Text = "清空当前轮盘", AutoSize = true, Tag = "danger" };
            clearWheel.Click += (_, __) => ClearCurrentWheel();
            panel.Controls.Add(clearCell);
            panel.Controls.Add(clearWheel);
            return panel;
        }

        /// <summary>
        /// Builds a bottom bar for the caller's AssignmentTarget. Its Ring and Slot numerics are
        /// configured and hidden; the visible part is the Status label, which starts at ring 1,
        /// slot 1. Each Ring change calls UpdateAssignmentSlotLimit, so the slot's limit follows
        /// the chosen ring. The button runs the caller's action.
        /// </summary>
        private Panel BuildAssignmentBar(
            string buttonText,
            AssignmentTarget assignment,
            Action action)
        {
            var bar = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 58,
                Padding = new Padding(10),
                BackColor = Color.FromArgb(235, 242, 245),
                Tag = "assignment"
            };
            var button = new Button
            {
                Text = buttonText,
                AutoSize = true,
                Dock = DockStyle.Right,
                Tag = "primary"
            };
            button.Click += (_, __) => action();
            ConfigureNumeric(assignment.Ring, 1, 4, 1);
            ConfigureNumeric(assignment.Slot, 1, 32, 1);
            assignment.Ring.ValueChanged += (_, __) => UpdateAssignmentSlotLimit(assignment);
            assignment.Ring.Visible = false;
            assignment.Slot.Visible = false;
            assignment.Status.Dock = DockStyle.Fill;
            assignment.Status.TextAlign = ContentAlignment.MiddleLeft;
            assignment.Status.ForeColor = AccentDark;
            assignment.Status.Text = "位置：第 1 圈 / 第 1 格（点右侧轮盘选择）";
            // WinForms docks the last-added control first, so the Right-docked button, added after
            // the label, takes the right edge and the Fill label gets what remains.
            bar.Controls.Add(assignment.Status);
            bar.Controls.Add(button);
            return bar;
        }

        /// <summary>
        /// Fills in the existing _batchBar field rather than returning a new panel; it starts
        /// hidden, and SetBatchMode shows it. The three Right-docked buttons dock from the last
        /// added outward, so reading left to right the bar shows status, 批量分类, 反选, 全选.
        /// </summary>
        private void BuildBatchBar()
        {
            _batchBar.Dock = DockStyle.Bottom;
            _batchBar.Height = 58;
            _batchBar.Padding = new Padding(10);
            _batchBar.BackColor = Color.FromArgb(235, 242, 245);
            _batchBar.Visible = false;
            var move = new Button
            {
                Text = "批量分类",
                AutoSize = true,
                Dock = DockStyle.Right,
                Tag = "primary"
            };
            move.Click += (_, __) => BatchMoveToCategory();
            var invert = new Button { Text = "反选", AutoSize = true, Dock = DockStyle.Right };
            invert.Click += (_, __) => InvertBatchChecks();
            var selectAll = new Button { Text = "全选", AutoSize = true, Dock = DockStyle.Right };
            selectAll.Click += (_, __) => SelectAllBatchChecks();
            _batchStatus.Dock = DockStyle.Fill;
            _batchStatus.TextAlign = ContentAlignment.MiddleLeft;
            _batchStatus.ForeColor = AccentDark;
            _batchStatus.Text = "已选择 0 项";
            _batchBar.Controls.Add(_batchStatus);
            _batchBar.Controls.Add(move);
            _batchBar.Controls.Add(invert);
            _batchBar.Controls.Add(selectAll);
        }

        /// <summary>
        /// force is passed straight to _catalog.GetAll. Any exception is logged and shown in a
        /// message box instead of propagating; if GetAll itself throws, _allCommands and the tree
        /// keep their earlier contents. The wait cursor is cleared in finally, on success and on
        /// failure.
        /// </summary>
        private void LoadCatalog(bool force)
        {
            try
            {
                UseWaitCursor = true;
                _allCommands = _catalog.GetAll(force);
                FilterCatalog();
                UpdateCatalogStatus();
            }
            catch (Exception error)
            {
                Logger.Error("读取 AutoCAD 命令目录失败。", error);
                MessageBox.Show(
                    this,
                    error.Message,
                    "命令读取失败",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                UseWaitCursor = false;
            }
        }

        /// <summary>
        /// Reloads with force set to false.
        /// </summary>
        internal void ReloadCommandCatalogFromCache()
        {
            LoadCatalog(false);
        }

        /// <summary>
        /// Without a restore callback, only an information message is shown and nothing else
        /// changes. Otherwise the status text is set before the callback runs, and it stays until
        /// UpdateCatalogStatus overwrites it, for example from ApplyLocalCommandRestoreResult.
        /// </summary>
        private void RequestLocalCommandRestore()
        {
            if (_requestLocalCommandRestore == null)
            {
                MessageBox.Show(
                    this,
                    "重新读取本地命令只能在 CAD 内运行。",
                    "重新读取本地命令",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            _catalogStatus.Text = "正在重新读取当前主 CUI、局部 CUIX 和 PGP 命令快照…";
            _requestLocalCommandRestore();
        }

        /// <summary>
        /// Replaces the whole command list with the result's commands, rebuilds the tree and
        /// status, then reports the counts that the result carries.
        /// </summary>
        internal void ApplyLocalCommandRestoreResult(LocalCommandRestoreResult result)
        {
            _allCommands = result.Commands;
            FilterCatalog();
            UpdateCatalogStatus();
            MessageBox.Show(
                this,
                $"已重新读取本地命令 {result.CommandCount} 个，其中 CAD/小阳命令 {result.NativeCommandCount} 个、第三方命令 {result.ThirdPartyCommandCount} 个。\n" +
                "当前 acad.pgp 仅被读取，未删除、改写或重载任何快捷键；轮盘配置和自定义命令保持不变。",
                "重新读取本地命令",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Rebuilds the catalog tree for the trimmed search text; an empty keyword matches
        /// everything. Built-in commands must be CanCallDirectly and match on display name
        /// (overrides included), global name, any alias, category or help. They are then grouped by
        /// GlobalName ignoring case, so entries "LINE" and "line" collapse into the single
        /// candidate chosen by SelectBestLocalizedCandidate. Custom commands match on name, command
        /// name or category. Only categories returned by CommandCategoryCatalog.GetAll get nodes,
        /// so a command whose category is not in that list appears in no node.
        /// </summary>
        private void FilterCatalog()
        {
            var keyword = _search.Text.Trim();
            var builtIn = _allCommands
                .Where(command => command.CanCallDirectly)
                .Where(command => keyword.Length == 0 ||
                    GetCommandDisplayName(command).Contains(keyword, StringComparison.CurrentCultureIgnoreCase) ||
                    command.GlobalName.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                    command.Aliases.Any(alias => alias.Contains(keyword, StringComparison.OrdinalIgnoreCase)) ||
                    CommandCategoryCatalog.Categorize(command, _config).Contains(keyword, StringComparison.CurrentCultureIgnoreCase) ||
                    command.Help.Contains(keyword, StringComparison.CurrentCultureIgnoreCase))
                .GroupBy(command => command.GlobalName, StringComparer.OrdinalIgnoreCase)
                .Select(CadCommandCatalog.SelectBestLocalizedCandidate)
                .ToList();
            var custom = _config.CustomCommands
                .Where(command => keyword.Length == 0 ||
                    command.Name.Contains(keyword, StringComparison.CurrentCultureIgnoreCase) ||
                    command.CommandName.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                    command.Category.Contains(keyword, StringComparison.CurrentCultureIgnoreCase))
                .ToList();
            var categoryNames = CommandCategoryCatalog.GetAll(_config);
            _catalogTree.BeginUpdate();
            _catalogTree.Nodes.Clear();
            foreach (var category in categoryNames)
            {
                // Built-in commands are placed with ==, an exact case-sensitive string comparison,
                // while custom commands below are placed ignoring case.
                var categoryBuiltIns = builtIn
                    .Where(command => CommandCategoryCatalog.Categorize(command, _config) == category)
                    .OrderBy(GetCommandDisplayName, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(command => command.GlobalName, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                var categoryCustom = custom
                    .Where(command => command.Category.Equals(category, StringComparison.CurrentCultureIgnoreCase))
                    .OrderBy(command => command.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(command => command.CommandName, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // isUserCategory is true for categories that CommandCategoryCatalog.IsBuiltIn rejects.
                // Those categories keep their node even with zero matches, so user-made categories stay
                // visible during a search. Built-in categories are dropped when empty.
                var isUserCategory = !CommandCategoryCatalog.IsBuiltIn(category);
                // Example: a search leaving 0 built-ins and 0 custom commands in a built-in
                // category drops that node, but a user category is kept with a count of 0.
                if (categoryBuiltIns.Count == 0 &&
                    categoryCustom.Count == 0 &&
                    !isUserCategory)
                {
                    continue;
                }

                // The count is the sum of both lists: 3 built-ins and 2 custom commands give "name
                // (5)". The tag's second argument is true only for user categories other than
                // 自定义命令, and DeleteSelectedCategory checks it through CanDelete.
                var node = new TreeNode(
                    $"{category}  ({categoryBuiltIns.Count + categoryCustom.Count})")
                {
                    ForeColor = AccentDark,
                    Tag = new CategoryNodeTag(
                        category,
                        isUserCategory && !category.Equals("自定义命令", StringComparison.CurrentCultureIgnoreCase))
                };
                foreach (var command in categoryBuiltIns)
                {
                    // With aliases L and LI the node ends in "[LINE · 快捷键 L/LI]"; with no aliases
                    // only the global name is in the brackets.
                    var aliases = command.Aliases.Count == 0
                        ? ""
                        : " · 快捷键 " + string.Join("/", command.Aliases);
                    node.Nodes.Add(new TreeNode(
                        GetCommandDisplayName(command) + "    [" + command.GlobalName + aliases + "]")
                    {
                        Tag = command,
                        ToolTipText = command.Help
                    });
                }
                foreach (var command in categoryCustom)
                {
                    node.Nodes.Add(new TreeNode(
                        "★ " + command.Name + "    [" + command.CommandName + "]")
                    {
                        Tag = command,
                        ForeColor = AccentDark,
                        ToolTipText = "自定义命令"
                    });
                }
                _catalogTree.Nodes.Add(node);
            }
            _catalogTree.EndUpdate();
            // The whole tree is expanded only while searching and only if the expand option is
            // checked; with an empty keyword the nodes stay collapsed.
            if (keyword.Length > 0 && _expandSearchCommandTree.Checked)
            {
                _catalogTree.ExpandAll();
            }
            ResetCatalogTreeToTop();
            // Counts all matches, including built-ins whose category has no node, so the text can
            // read as found while the tree shows none of them.
            _catalogDetails.Text = builtIn.Count + custom.Count == 0
                ? "没有找到匹配命令"
                : "展开分类，选择一个命令";
            UpdateCatalogStatus();
            // The new nodes carry no checks, so a batch count shown before the rebuild is reset.
            UpdateBatchStatus();
        }

        /// <summary>
        /// Fills the details box from the selected node's tag. For a built-in command, blank help
        /// falls back to a fixed label, and the rename marker is added when the override-aware name
        /// differs from command.DisplayName by a case-sensitive culture comparison. A category node
        /// or no selection shows the node text or the default prompt.
        /// </summary>
        private void ShowCatalogDetails()
        {
            if (_catalogTree.SelectedNode?.Tag is CadCommandInfo command)
            {
                var detail = string.IsNullOrWhiteSpace(command.Help)
                    ? "AutoCAD 命令"
                    : command.Help.Trim();
                var displayName = GetCommandDisplayName(command);
                var renameMarker = displayName.Equals(command.DisplayName, StringComparison.CurrentCulture)
                    ? ""
                    : " · 已改名";
                _catalogDetails.Text = displayName + "  ·  " + command.GlobalName + renameMarker + "\n" + detail;
                return;
            }
            if (_catalogTree.SelectedNode?.Tag is CustomCommandConfig custom)
            {
                _catalogDetails.Text = custom.Name + "  ·  " + custom.CommandName +
                    "\n自定义命令 · " + custom.Category;
                return;
            }
            _catalogDetails.Text = _catalogTree.SelectedNode?.Text ?? "展开分类，选择一个命令";
        }

        /// <summary>
        /// Reports totals over all loaded commands, not the current search. The CAD count takes
        /// distinct CanCallDirectly global names ignoring case, so "LINE" and "line" count once, as
        /// in FilterCatalog. The third-party count applies neither the CanCallDirectly filter nor
        /// that de-duplication.
        /// </summary>
        private void UpdateCatalogStatus()
        {
            var builtInCount = _allCommands
                .Where(command => command.CanCallDirectly)
                .Select(command => command.GlobalName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            var thirdPartyCount = _allCommands.Count(command =>
                CommandCategoryCatalog.Categorize(command, _config) == "第三方命令");
            _catalogStatus.Text =
                $"CAD 命令 {builtInCount} 个 · 第三方命令 {thirdPartyCount} 个 · " +
                $"自定义命令 {_config.CustomCommands.Count} 个 · " +
                $"分类 {CommandCategoryCatalog.GetAll(_config).Count} 个";
        }

        /// <summary>
        /// Built-in commands are stored on the wheel as kind "cad-command" with their GlobalName,
        /// custom commands as "custom-command" with their Id; both go to _catalogTarget. A category
        /// node returns silently, and only a missing selection or another tag type shows the
        /// message.
        /// </summary>
        private void AssignSelectedCatalogItem()
        {
            if (_catalogTree.SelectedNode?.Tag is CadCommandInfo command)
            {
                AssignToWheel(
                    GetCommandDisplayName(command),
                    "cad-command",
                    command.GlobalName,
                    _catalogTarget);
                return;
            }
            if (_catalogTree.SelectedNode?.Tag is CustomCommandConfig custom)
            {
                AssignToWheel(custom.Name, "custom-command", custom.Id, _catalogTarget);
                return;
            }
            if (_catalogTree.SelectedNode?.Tag is CategoryNodeTag)
            {
                return;
            }
            MessageBox.Show(
                this,
                "请展开分类并选择具体命令，不能直接添加分类节点。",
                "未选择命令",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Looks up the override by the normalized global name; a blank or whitespace override is
        /// ignored, and a valid one is trimmed. With no override the catalog's own DisplayName is
        /// returned, and a null command gives "".
        /// </summary>
        private string GetCommandDisplayName(CadCommandInfo command)
        {
            if (command == null)
            {
                return "";
            }
            var key = CadCommandCatalog.NormalizeCommandName(command.GlobalName);
            if (_config.CommandDisplayNameOverrides != null &&
                _config.CommandDisplayNameOverrides.TryGetValue(key, out var overrideName) &&
                !string.IsNullOrWhiteSpace(overrideName))
            {
                return overrideName.Trim();
            }
            return command.DisplayName;
        }

        /// <summary>
        /// The dialog receives the global name, the current name (override included) and the
        /// catalog's own name. Cancelling changes nothing. Restoring removes the override so
        /// GetCommandDisplayName falls back to DisplayName; otherwise the dialog's name is stored
        /// under the normalized id.
        /// </summary>
        private void RenameBuiltInCommand(CadCommandInfo command)
        {
            var id = CadCommandCatalog.NormalizeCommandName(command.GlobalName);
            using (var dialog = new CommandRenameDialog(
                command.GlobalName,
                GetCommandDisplayName(command),
                command.DisplayName))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                if (dialog.RestoreOriginalName)
                {
                    _config.CommandDisplayNameOverrides.Remove(id);
                }
                else
                {
                    _config.CommandDisplayNameOverrides[id] = dialog.CommandDisplayName;
                }
                var updatedName = dialog.RestoreOriginalName
                    ? command.DisplayName
                    : dialog.CommandDisplayName;
                // Wheel cells that already hold this command get the new label right away. "cad-command"
                // is the kind AssignToWheel stores and id is the overrides' key; UpdateWheelLabels
                // normalizes the stored values before comparing them with id.
                UpdateWheelLabels("cad-command", id, updatedName);
                SaveRenamedCommandAndRefresh(id, "");
            }
        }
    }
}
