/*
 * Resets the command catalog tree, routes renames by node type, puts a command into a chosen wheel
 * slot, and deletes custom commands. AssignToWheel replaces whatever sits in the target slot but
 * keeps that slot's text appearance. It saves, refreshes, and moves the selection to the next
 * empty cell. Deleting a custom command also removes every wheel item that points to its Id,
 * across all menus, before saving.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CalriVik.AutoCADPlugin;

internal sealed partial class SettingsWindow : Form
{
    private void ResetCatalogTreeToTop()
    {
        // 先清掉上一轮选择/可见位置，再把第一个分类作为当前显示的顶部节点。
        _catalogTree.SelectedNode = null;
        // With an empty tree only the selection is cleared.
        if (_catalogTree.Nodes.Count <= 0) return;
        _catalogTree.TopNode = _catalogTree.Nodes[0];
        _catalogTree.Nodes[0].EnsureVisible();
    }

    private void RenameSelectedCatalogCommand()
    {
        // Dispatches on the node's Tag type. Category nodes and an empty selection fall through to
        // the hint message.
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

    /// <summary>
    /// Exactly one of commandName and customId is normally non-empty. It tells
    /// SelectCatalogCommandNode which node to select again after FilterCatalog has rebuilt the
    /// tree.
    /// </summary>
    private void SaveRenamedCommandAndRefresh(string commandName, string customId)
    {
        _saveConfig(_config);
        RefreshWheelGrid();
        RefreshPreview();
        FilterCatalog();
        SelectCatalogCommandNode(commandName, customId);
    }

    private void AssignSelectedCustom()
    {
        // _editingCustomId is "" for a command that was never saved, so the lookup fails and the
        // user is asked to save first.
        var command = _config.CustomCommands.FirstOrDefault(item => item.Id == _editingCustomId);
        if (command is null)
        {
            MessageBox.Show(this, "请先选择或保存一个自定义命令。", "未选择", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        AssignToWheel(command.Name, "custom-command", command.Id, _customTarget);
    }

    /// <summary>
    /// The ring and slot numbers in the assignment controls are 1-based, while MenuItemConfig.Slot
    /// is 0-based. Example: ring 2, slot 3 resolves to the ring at index 1 and stores Slot = 2.
    /// </summary>
    private void AssignToWheel(string label, string kind, string value, AssignmentTarget assignment)
    {
        var ringNumber = (int)assignment.Ring.Value;
        var slotNumber = (int)assignment.Slot.Value;
        var ring = ResolveTargetRing(assignment);
        var slot = slotNumber - 1;
        // The old item's appearance is read before removal, so a reassigned cell keeps its color,
        // font size, font family, bold and effect. An empty slot gives "", 0, "", null and "".
        var previous = ring.Items.FirstOrDefault(item => item.Slot == slot);
        var previousColor = previous?.TextColor ?? "";
        var previousFontSize = previous?.FontSizePx ?? 0;
        var previousFontFamily = previous?.FontFamily ?? "";
        // RemoveAll clears every item in that slot, including duplicates, so exactly one item
        // holds the slot afterwards.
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
        _saveConfig(_config);
        RefreshWheelGrid();
        RefreshPreview();
        LoadSelectedCellAppearance();
        SelectFirstEmptyWheelCell();
        MessageBox.Show(this, $"已添加到全局轮盘：第 {ringNumber} 圈 / 第 {slotNumber} 格。已自动选择下一个空格。", "分配完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// The confirmation must be answered Yes. After removing the command and every wheel reference
    /// to its Id, the editor is reset to a blank new command and the lists are refreshed before the
    /// config is saved.
    /// </summary>
    private void DeleteSelectedCustom()
    {
        if (_customList.SelectedItem is not CustomCommandConfig command) return;
        if (MessageBox.Show(this, $"删除“{command.Name}”？引用它的轮盘格也会失效。", "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _config.CustomCommands.Remove(command);
        foreach (var menu in _config.Menus.Values)
        foreach (var ring in menu.Rings) ring.Items.RemoveAll(item => item.Kind == "custom-command" && item.Value == command.Id);
        BeginNewCustom();
        RefreshCustomList();
        RefreshWheelGrid();
        RefreshPreview();
        _saveConfig(_config);
        FilterCatalog();
    }
}
