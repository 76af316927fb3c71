/*
 * Carries out settings-window actions: batch deletion of checked custom categories and commands, a
 * read-only dialog for the shortcut usage report, saving, removing a wheel cell and choosing a
 * background image. Each action that changes the configuration saves it through _saveConfig, then
 * refreshes the lists and the preview that show the changed data. EnumerateTreeNodes walks the
 * whole catalog tree for the batch delete.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace CalriVik.AutoCADPlugin
{
  internal sealed partial class SettingsWindow : Form
  {
    /// <summary>
    /// Collects everything checked anywhere in the catalog tree and adds every custom command in a
    /// checked category. After confirmation it removes the commands, the categories, the overrides
    /// pointing at them and the wheel items using those commands, then saves once.
    /// </summary>
    private void DeleteCheckedCatalogItems()
    {
      var checkedNodes = EnumerateTreeNodes(_catalogTree.Nodes).Where((TreeNode node) => node.Checked).ToList();
      // Only category nodes whose tag allows deletion count, so built-in categories are ignored
      // even when checked. Category names compare case-insensitively in the current culture;
      // command ids compare ordinally, ignoring case.
      var selectedCategories = new HashSet<string>(checkedNodes.Select(node => node.Tag).OfType<CategoryNodeTag>().Where(category => category.CanDelete).Select(category => category.Name)
        .Distinct(StringComparer.CurrentCultureIgnoreCase), StringComparer.CurrentCultureIgnoreCase);
      var selectedIds = new HashSet<string>(checkedNodes.Select(node => node.Tag).OfType<CustomCommandConfig>().Select(command => command.Id), StringComparer.OrdinalIgnoreCase);
      // For example, checking a category with 3 custom commands plus one command from another
      // category gives 1 category and 4 ids, which the confirmation message reports.
      foreach (var command in _config.CustomCommands.Where((CustomCommandConfig item) => selectedCategories.Contains(item.Category)))
        selectedIds.Add(command.Id);
      if (selectedCategories.Count == 0 && selectedIds.Count == 0)
      {
        MessageBox.Show(this, "请先勾选要删除的自定义分类或自定义命令。AutoCAD 内置分类和命令不会被删除。", "没有可删除项目",
          MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        return;
      }
      var message = string.Format("确定批量删除 {0} 个自定义分类和 {1} 个自定义命令吗？\n\n勾选分类时，该分类内的自定义命令会一并删除。", selectedCategories.Count,
        selectedIds.Count);
      if (MessageBox.Show(this, message, "批量删除",
            MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
        return;
      _config.CustomCommands.RemoveAll((CustomCommandConfig command) => selectedIds.Contains(command.Id));
      _config.CommandCategories.RemoveAll((string category) => selectedCategories.Contains(category));
      // The keys are copied with ToList first, because removing entries from the dictionary while
      // enumerating it would throw.
      foreach (var key in _config.CommandCategoryOverrides.Where((KeyValuePair<string, string> pair) => selectedCategories.Contains(pair.Value)).Select((KeyValuePair<string, string> pair) => pair.Key).ToList())
        _config.CommandCategoryOverrides.Remove(key);
      // Items are cleared in every scene, not just the global one, so no custom-command item keeps
      // the id of a deleted command; ids match through the set, ignoring case.
      foreach (var menu in _config.Menus.Values)
        foreach (var ring in menu.Rings)
          ring.Items.RemoveAll((MenuItemConfig item) => string.Equals(item.Kind, "custom-command", StringComparison.Ordinal) && selectedIds.Contains(item.Value));
      // The editor is reset because the command it was showing may have just been deleted.
      _editingCustomId = "";
      _saveConfig(_config);
      BeginNewCustom();
      RefreshCustomList(); RefreshWheelGrid(); RefreshPreview(); FilterCatalog();
      MessageBox.Show(this, string.Format("已删除 {0} 个分类、{1} 个命令。", selectedCategories.Count, selectedIds.Count),
        "批量删除完成", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
    }

    /// <summary>
    /// Yields nodes depth first at any nesting depth, each parent before its children.
    /// </summary>
    private static IEnumerable<TreeNode> EnumerateTreeNodes(TreeNodeCollection nodes)
    {
      foreach (TreeNode node in nodes)
      {
        yield return node;
        foreach (var child in EnumerateTreeNodes(node.Nodes)) yield return child;
      }
    }

    /// <summary>
    /// Searches top-level nodes only and selects the first category whose name matches, ignoring
    /// case; with no match the selection stays as it was.
    /// </summary>
    private void SelectCategoryNode(string category)
    {
      foreach (TreeNode root in _catalogTree.Nodes)
      {
        if (!(root.Tag is CategoryNodeTag categoryTag) || !categoryTag.Name.Equals(category, StringComparison.CurrentCultureIgnoreCase)) continue;
        _catalogTree.SelectedNode = root; root.EnsureVisible(); return;
      }
    }

    private void ShowShortcutUsageReport()
    {
      string report = BuildShortcutUsageReport();
      // A form shown with ShowDialog is not disposed when it closes, so the using block frees it
      // once the dialog returns.
      using (var dialog = new Form())
      {
        dialog.Text = "快捷命令重复 / 占用查询";
        dialog.StartPosition = FormStartPosition.CenterParent;
        dialog.MinimumSize = new Size(760, 520);
        dialog.Size = new Size(900, 640);
        dialog.Font = Font;
        dialog.BackColor = Canvas;
        dialog.ShowInTaskbar = false;
        // RichTextBox does not derive from TextBox, so ApplyTheme skips it and its colours are set
        // here.
        var text = new RichTextBox
        {
          Dock = DockStyle.Fill,
          ReadOnly = true,
          BorderStyle = BorderStyle.FixedSingle,
          BackColor = Surface,
          ForeColor = Ink,
          Font = new Font("Microsoft YaHei UI", 9.5f),
          Text = report,
          DetectUrls = false
        };
        // Right-to-left flow puts the first button added, Close, at the right edge.
        var footer = new FlowLayoutPanel
        {
          Dock = DockStyle.Bottom,
          Height = 54,
          Padding = new Padding(8),
          FlowDirection = FlowDirection.RightToLeft,
          WrapContents = false
        };
        var close = new Button { Text = "关闭", AutoSize = true, DialogResult = DialogResult.OK, Tag = "primary" };
        var copy = new Button { Text = "复制结果", AutoSize = true };
        copy.Click += (_, _) =>
        {
          // A clipboard failure is only logged, and the dialog stays open.
          try { Clipboard.SetText(report); }
          catch (Exception copyError) { Logger.Error("复制快捷命令查询结果失败。", copyError); }
        };
        footer.Controls.Add(close);
        footer.Controls.Add(copy);
        // The footer is added after the filling text box, so docking gives it the bottom strip
        // first and the text takes the rest.
        dialog.Controls.Add(text);
        dialog.Controls.Add(footer);
        dialog.AcceptButton = close;
        ApplyTheme(dialog);
        dialog.ShowDialog(this);
      }
    }

    private void SaveAndApply()
    {
      // The controls' current values are copied in first, so edits not yet pushed by a preview
      // refresh are saved too.
      ApplyAppearanceToConfig();
      _saveConfig(_config);
      MessageBox.Show(this, "配置已保存并立即应用。", "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
    private void RemoveSelectedWheelItem()
    {
      // Works on the grid's current row; a row that is not a WheelRow, or a missing global scene
      // or ring, ends it silently.
      if (!(_wheelGrid.CurrentRow?.DataBoundItem is WheelRow row)) return;
      if (!_config.Menus.TryGetValue("cad.global", out SceneMenuConfig scene)) return;
      RingConfig ring = scene.Rings.FirstOrDefault((RingConfig item) => item.Index == row.RingIndex);
      if (ring == null) return;
      // RemoveAll clears every item in that slot of the ring, and the change is saved at once.
      ring.Items.RemoveAll((MenuItemConfig item) => item.Slot == row.SlotIndex);
      _saveConfig(_config);
      RefreshWheelGrid(); RefreshPreview();
    }
    private void ChooseBackground()
    {
      using (var dialog = new OpenFileDialog
      {
        Title = "选择轮盘背景图片",
        Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif|所有文件|*.*",
        CheckFileExists = true
      })
      {
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The path is copied into the global scene only by the preview refresh, and reaches disk
        // when the configuration is next saved.
        _backgroundPath.Text = dialog.FileName;
        RefreshPreview();
      }
    }
  }
}
