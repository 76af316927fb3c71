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
    private void DeleteCheckedCatalogItems()
    {
      var checkedNodes = EnumerateTreeNodes(_catalogTree.Nodes).Where((TreeNode node) => node.Checked).ToList();
      // Only categories whose tag allows deletion are counted. Names are compared
      // case-insensitively under the current culture, so two nodes whose names differ only in case
      // count once.
      var selectedCategories = new HashSet<string>(checkedNodes.Select(node => node.Tag).OfType<CategoryNodeTag>().Where(category => category.CanDelete).Select(category => category.Name)
        .Distinct(StringComparer.CurrentCultureIgnoreCase), StringComparer.CurrentCultureIgnoreCase);
      var selectedIds = new HashSet<string>(checkedNodes.Select(node => node.Tag).OfType<CustomCommandConfig>().Select(command => command.Id), StringComparer.OrdinalIgnoreCase);
      // Checking a category also removes every custom command filed under it, even if that
      // command's own node was left unchecked. Those IDs join the explicitly checked ones, so the
      // count shown to the user covers both.
      foreach (var command in _config.CustomCommands.Where((CustomCommandConfig item) => selectedCategories.Contains(item.Category)))
        selectedIds.Add(command.Id);
      if (selectedCategories.Count == 0 && selectedIds.Count == 0)
      {
        MessageBox.Show(this, "请先勾选要删除的自定义分类或自定义命令。AutoCAD 内置分类和命令不会被删除。", "没有可删除项目",
          MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        return;
      }
      var message = string.Format("确定批量删除 {0} 个自定义分类和 {1} 个自定义命令吗？\n\n勾选分类时，该分类内的自定义命令会一并删除。", (object) selectedCategories.Count,
        (object) selectedIds.Count);
      if (MessageBox.Show(this, message, "批量删除",
            MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
        return;
      // All IDs are gathered before anything is removed, so the wheel cleanup below still knows
      // which custom-command slots point at deleted commands.
      _config.CustomCommands.RemoveAll((CustomCommandConfig command) => selectedIds.Contains(command.Id));
      _config.CommandCategories.RemoveAll((string category) => selectedCategories.Contains(category));
      // The keys are copied with ToList first, because removing entries from the dictionary while
      // enumerating it would throw.
      foreach (var key in _config.CommandCategoryOverrides.Where((KeyValuePair<string, string> pair) => selectedCategories.Contains(pair.Value)).Select((KeyValuePair<string, string> pair) => pair.Key).ToList())
        _config.CommandCategoryOverrides.Remove(key);
      // Wheel items that referenced a deleted command are dropped from every ring of every menu,
      // so no slot is left pointing at a missing ID.
      foreach (var menu in _config.Menus.Values)
        foreach (var ring in menu.Rings)
          ring.Items.RemoveAll((MenuItemConfig item) => string.Equals(item.Kind, "custom-command", StringComparison.Ordinal) && selectedIds.Contains(item.Value));
      // The editing ID is cleared before saving, so the editor does not keep a command that may
      // have just been removed.
      _editingCustomId = "";
      _saved(_config);
      BeginNewCustom();
      RefreshCustomList(); RefreshWheelGrid(); RefreshPreview(); FilterCatalog();
      MessageBox.Show(this, string.Format("已删除 {0} 个分类、{1} 个命令。", (object) selectedCategories.Count, (object) selectedIds.Count),
        "批量删除完成", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
    }

    private static IEnumerable<TreeNode> EnumerateTreeNodes(TreeNodeCollection nodes)
    {
      foreach (TreeNode node in nodes)
      {
        yield return node;
        // Nodes are yielded depth-first with each parent before its children, so checked children
        // under an unchecked parent are still found.
        foreach (var child in EnumerateTreeNodes(node.Nodes)) yield return child;
      }
    }

    private void SelectCategoryNode(string category)
    {
      foreach (TreeNode root in _catalogTree.Nodes)
      {
        // Only root nodes are searched; a category nested deeper is never selected.
        if (!(root.Tag is CategoryNodeTag categoryTag) || !categoryTag.Name.Equals(category, StringComparison.CurrentCultureIgnoreCase)) continue;
        _catalogTree.SelectedNode = root; root.EnsureVisible(); return;
      }
    }

    private void SaveCommandImportTemplate()
    {
      using (var dialog = new SaveFileDialog())
      {
        dialog.Title = "保存固定的命令批量导入模板";
        dialog.Filter = "Excel 工作簿|*.xlsx";
        dialog.DefaultExt = "xlsx";
        dialog.AddExtension = true;
        dialog.FileName = "批量导入CAD快捷键模板.xlsx";
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
          CommandImportService.WriteTemplate(dialog.FileName);
          MessageBox.Show(this, "固定模板已保存。请保持第一行和前三列不变，从第 2 行开始填写命令。", "模板已保存",
            MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
        catch (Exception exception)
        {
          Logger.Error("保存命令批量导入模板失败。", exception);
          MessageBox.Show(this, exception.Message, "保存模板失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
      }
    }

    private void ShowShortcutUsageReport()
    {
      string report = BuildShortcutUsageReport();
      using (var dialog = new Form())
      {
        dialog.Text = "快捷命令重复 / 占用查询";
        dialog.StartPosition = FormStartPosition.CenterParent;
        dialog.MinimumSize = new Size(760, 520);
        dialog.Size = new Size(900, 640);
        dialog.Font = Font;
        dialog.BackColor = Canvas;
        dialog.ShowInTaskbar = false;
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
          // A clipboard failure is only logged; the dialog stays open and shows no error.
          try { Clipboard.SetText(report); }
          catch (Exception copyError) { Logger.Error("复制快捷命令查询结果失败。", copyError); }
        };
        // The footer flows right to left, so the close button, added first, ends up rightmost.
        footer.Controls.Add(close);
        footer.Controls.Add(copy);
        dialog.Controls.Add(text);
        dialog.Controls.Add(footer);
        dialog.AcceptButton = close;
        ApplyTheme(dialog);
        dialog.ShowDialog(this);
      }
    }

    private string BuildShortcutUsageReport()
    {
      var pgpAliases = ReadPgpAliases(out List<string> pgpSources);
      // Several CUI entries can normalize to the same name; only the first one is kept for the
      // report.
      var builtIn = _allCommands.Where((CadCommandInfo command) => !string.IsNullOrWhiteSpace(command.GlobalName))
        .GroupBy((CadCommandInfo command) => CadCommandCatalog.NormalizeCommandName(command.GlobalName), StringComparer.OrdinalIgnoreCase)
        .ToDictionary((System.Linq.IGrouping<string, CadCommandInfo> group) => group.Key, (System.Linq.IGrouping<string, CadCommandInfo> group) => group.First(), StringComparer.OrdinalIgnoreCase);
      var pluginCommands = new HashSet<string>(new[] { "XYLP", "XYLPSZ", "XYLPZJ", "XYLPMENU", "XYLPSTART", "XYREFRESHCMDS", "XYRESTORELOCALCMDS", "XYLPIME", "XYLPIMETOGGLE" }, StringComparer.OrdinalIgnoreCase);
      var duplicates = _config.CustomCommands.Where((CustomCommandConfig command) => CadCommandCatalog.IsSafeCommandName(command.CommandName))
        .GroupBy((CustomCommandConfig command) => CadCommandCatalog.NormalizeCommandName(command.CommandName), StringComparer.OrdinalIgnoreCase)
        .ToDictionary((System.Linq.IGrouping<string, CustomCommandConfig> group) => group.Key, (System.Linq.IGrouping<string, CustomCommandConfig> group) => group.Count(), StringComparer.OrdinalIgnoreCase);
      // This list is not filtered by IsSafeCommandName. A name that fails that check can still be
      // listed, but it is never counted as a duplicate.
      var names = _config.CustomCommands.Select((CustomCommandConfig command) => CadCommandCatalog.NormalizeCommandName(command.CommandName)).Where((string name) => name.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
      // Sort rank: 0 for a name used by more than one custom command or for a plugin-reserved
      // name, 2 for a name already defined in CUI or PGP, and 1 for everything else. Names are
      // alphabetical within a rank. For example, a name used twice sorts ahead of one that is only
      // a PGP alias.
      names = names
        .OrderBy((string name) => duplicates.TryGetValue(name, out var count) && count > 1 ? 0 : pluginCommands.Contains(name) ? 0 : builtIn.ContainsKey(name) || pgpAliases.ContainsKey(name) ? 2 : 1)
        .ThenBy((string name) => name, StringComparer.OrdinalIgnoreCase).ToList();
      int duplicateCount = names.Count((string name) => duplicates.TryGetValue(name, out var count) && count > 1);
      int pluginConflictCount = names.Count((string name) => pluginCommands.Contains(name));
      int builtInCount = names.Count((string name) => builtIn.ContainsKey(name));
      int pgpCount = names.Count((string name) => pgpAliases.ContainsKey(name));
      var report = new StringBuilder();
      report.AppendLine("星河CAD轮盘插件 · 快捷命令重复 / 占用查询");
      report.AppendLine(string.Format("查询范围：自定义命令 {0} 个；CUI 命令 {1} 个；PGP 文件 {2} 个", (object)names.Count, (object)builtIn.Count, (object)pgpSources.Count));
      report.AppendLine(string.Format("结果摘要：重复名称 {0} 个；插件保留命令冲突 {1} 个；CUI 已定义 {2} 个；PGP 别名 {3} 个", (object)duplicateCount, (object)pluginConflictCount, (object)builtInCount, (object)pgpCount));
      report.AppendLine("说明：只显示已发现的重复、占用或已有定义；没有命中 CUI/PGP 的命令已自动省略。");
      report.AppendLine(new string('─', 64));
      if (names.Count == 0) report.AppendLine("暂无可查询的自定义命令。请先填写一个英文执行命令，或保存自定义命令。");
      int displayed = 0;
      foreach (var name in names)
      {
        var findings = new List<string>();
        if (duplicates.TryGetValue(name, out int count) && count > 1) findings.Add("【重复】自定义列表中有 " + count + " 条使用同一执行命令");
        if (pluginCommands.Contains(name)) findings.Add("【占用】这是星河CAD轮盘插件的保留命令");
        if (builtIn.TryGetValue(name, out CadCommandInfo builtInCommand)) findings.Add("【已定义】AutoCAD CUI：" + builtInCommand.DisplayName + " [" + builtInCommand.GlobalName + "]");
        if (pgpAliases.TryGetValue(name, out List<string> aliases))
        {
          foreach (var alias in aliases.Distinct(StringComparer.OrdinalIgnoreCase)) findings.Add("【PGP 别名】" + name + " → " + alias);
        }
        // Names with no duplicate, reservation, CUI or PGP hit are left out of the report
        // entirely. Wheel locations are looked up only for names that are shown.
        if (findings.Count == 0) continue;
        var customIds = new HashSet<string>(_config.CustomCommands.Where((CustomCommandConfig command) => CadCommandCatalog.NormalizeCommandName(command.CommandName).Equals(name, StringComparison.OrdinalIgnoreCase)).Select((CustomCommandConfig command) => command.Id), StringComparer.OrdinalIgnoreCase);
        var paletteLocations = _config.Menus.Values
          .SelectMany((SceneMenuConfig menu) => menu.Rings)
          .SelectMany((RingConfig ring) => ring.Items.Select(item => new { ring.Index, item }))
          .Where((item) => item.item.Kind == "custom-command" && customIds.Contains(item.item.Value) || item.item.Kind == "cad-command" && CadCommandCatalog.NormalizeCommandName(item.item.Value).Equals(name, StringComparison.OrdinalIgnoreCase))
          .Select((item) => string.Format("第 {0} 圈 / 第 {1} 格", item.Index + 1, item.item.Slot + 1))
          .ToList();
        if (paletteLocations.Count > 0) findings.Add("【轮盘位置】" + string.Join("、", paletteLocations) + (paletteLocations.Count > 1 ? "（多处使用）" : ""));
        displayed++;
        report.AppendLine(name);
        foreach (var finding in findings) report.AppendLine("  " + finding);
        report.AppendLine();
      }
      // This case means there were names to check but every one was skipped for having no
      // findings.
      if (names.Count > 0 && displayed == 0) report.AppendLine("未发现重复、插件保留命令冲突、CUI 已定义命令或 PGP 别名。\n");
      if (pgpSources.Count > 0)
      {
        report.AppendLine("PGP 来源：");
        foreach (var source in pgpSources) report.AppendLine("  " + source);
      }
      else report.AppendLine("未找到 acad.pgp；PGP 别名未参与本次查询。");
      return report.ToString();
    }

    private Dictionary<string, List<string>> ReadPgpAliases(out List<string> sources)
    {
      sources = string.IsNullOrWhiteSpace(_catalog.PgpPath) ? new List<string>() : new List<string> { _catalog.PgpPath };
      var aliases = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
      foreach (var pair in _catalog.GetPgpAliases())
      {
        // One PGP key can map to several commands, so the values are grouped into a list per key.
        if (!aliases.TryGetValue(pair.Key, out var values)) aliases[pair.Key] = values = new List<string>();
        values.Add(pair.Value);
      }
      return aliases;
    }

    private void ImportCustomCommands()
    {
      using (var dialog = new OpenFileDialog())
      {
        dialog.Title = "批量导入命令（仅支持固定模板：批量导入CAD快捷键模板.xlsx）";
        dialog.Filter = "固定 Excel 模板|*.xlsx";
        dialog.CheckFileExists = true;
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
          var parsed = CommandImportService.Read(dialog.FileName);
          int added = 0, updated = 0, createdCategories = 0;
          // Parse errors from the file count as skipped rows, together with rows rejected below
          // for an invalid command name.
          var skipped = parsed.Errors.ToList();
          // Rows with a blank category fall back to the category selected in the editor, or to the
          // default name if nothing usable is selected.
          string fallbackCategory = CommandCategoryCatalog.NormalizeName(_customCategory.SelectedItem as string); if (fallbackCategory.Length == 0) fallbackCategory = "自定义命令";
          CustomCommandConfig edited = null;
          foreach (var row in parsed.Rows)
          {
            if (!CadCommandCatalog.IsSafeCommandName(row.CommandName)) { skipped.Add(string.Format("第 {0} 行：命令“{1}”格式无效", row.SourceRow, row.CommandName)); continue; }
            string commandName = CadCommandCatalog.NormalizeCommandName(row.CommandName);
            string category = CommandCategoryCatalog.NormalizeName(row.Category);
            if (category.Length == 0) category = fallbackCategory;
            // A new category is added only once. Later rows with the same name find it through Any
            // and do not raise the counter again.
            if (!CommandCategoryCatalog.IsBuiltIn(category) && !_config.CommandCategories.Any((string item) => item.Equals(category, StringComparison.CurrentCultureIgnoreCase))) { _config.CommandCategories.Add(category); createdCategories++; }
            // Import matches an existing command by command name, ignoring case. A match is
            // overwritten rather than duplicated.
            var existing = _config.CustomCommands.FirstOrDefault((CustomCommandConfig item) => item.CommandName.Equals(commandName, StringComparison.OrdinalIgnoreCase));
            if (existing == null) { existing = new CustomCommandConfig(); _config.CustomCommands.Add(existing); added++; }
            else updated++;
            existing.Name = row.Name.Trim(); existing.CommandName = commandName; existing.Category = category;
            // Updating an existing command resets its arguments, icon and flags to the import
            // defaults, so earlier edits to those fields are lost.
            existing.Arguments = new List<string>(); existing.IconPath = ""; existing.ShowIconOnly = false;
            existing.Silent = true; existing.DisableDialogs = false;
            edited = existing;
          }
          // The editor moves to the last row that was imported. If no row was imported, the
          // current editing ID is kept.
          _editingCustomId = edited?.Id ?? _editingCustomId;
          _saved(_config); RefreshCustomList(); FilterCatalog(); RefreshPreview();
          // At most six errors are listed. With 9 skipped rows, 6 are shown and the message adds
          // that 3 more exist.
          var problems = skipped.Count == 0 ? "" : "\n\n未导入：\n" + string.Join("\n", skipped.Take(6));
          if (skipped.Count > 6) problems += string.Format("\n另有 {0} 条错误，请检查文件。", skipped.Count - 6);
          var categoryNote = createdCategories == 0 ? "" : string.Format("；文件中新建分类 {0} 个", createdCategories);
          MessageBox.Show(this, string.Format("命令导入完成：新增 {0} 个，更新 {1} 个，跳过 {2} 个{3}。{4}", added, updated, skipped.Count, categoryNote, problems), "批量导入命令",
            MessageBoxButtons.OK, skipped.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        catch (Exception exception)
        {
          Logger.Error("批量导入自定义命令失败。", exception);
          MessageBox.Show(this, exception.Message, "导入失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
      }
    }

    private void SaveAndApply()
    {
      // Appearance settings are copied into the config first, so the save includes them.
      ApplyAppearanceToConfig();
      _saved(_config);
      MessageBox.Show(this, "配置已保存并立即应用。", "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
    private void RefreshWheelGrid()
    {
      // Without the global menu the grid is emptied rather than left showing stale rows.
      if (!_config.Menus.TryGetValue("cad.global", out SceneMenuConfig scene)) { _wheelGrid.DataSource = null; _wheelSummary.Text = "尚未建立全局轮盘"; return; }
      var rows = scene.Rings.OrderBy((RingConfig ring) => ring.Index).SelectMany((RingConfig ring) => ring.Items.OrderBy((MenuItemConfig item) => item.Slot).Select(item =>
      {
        int ringIndex = ring.Index, slotIndex = item.Slot;
        int ringNumber = ring.Index + 1, slotNumber = item.Slot + 1;
        string title = item.Label;
        string commandText;
        if (item.Kind == "custom-command")
        {
          // If the referenced custom command no longer exists, a generic label is shown instead of
          // a command name.
          commandText = _config.CustomCommands.FirstOrDefault((CustomCommandConfig command) => command.Id == item.Value)?.CommandName ?? "自定义命令";
        }
        else
        {
          commandText = item.Value;
        }
        return new WheelRow(ringIndex, slotIndex, ringNumber, slotNumber, title, commandText);
      })).ToList();
      _wheelGrid.DataSource = new BindingList<WheelRow>(rows);
      _wheelSummary.Text = rows.Count == 0 ? "暂无命令，可从“命令库”或“自定义命令”添加" : string.Format("已配置 {0} 个位置 · 所有 CAD 环境共用", rows.Count);
    }
    private void RemoveSelectedWheelItem()
    {
      // Nothing happens when no row is current or the row is not bound to a WheelRow.
      if (!(_wheelGrid.CurrentRow?.DataBoundItem is WheelRow row)) return;
      if (!_config.Menus.TryGetValue("cad.global", out SceneMenuConfig scene)) return;
      RingConfig ring = scene.Rings.FirstOrDefault((RingConfig item) => item.Index == row.RingIndex);
      if (ring == null) return;
      // This removes every item in that ring sharing the selected slot, not just the first one.
      ring.Items.RemoveAll((MenuItemConfig item) => item.Slot == row.SlotIndex);
      _saved(_config);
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
        // The path is only put in the text box and the preview here; it is written to the config
        // when appearance is applied on save.
        _backgroundPath.Text = dialog.FileName;
        RefreshPreview();
      }
    }
  }
}
