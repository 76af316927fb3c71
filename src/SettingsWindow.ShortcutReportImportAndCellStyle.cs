/*
 * Builds a text report of custom command names that collide with each other, with the plugin's
 * reserved commands, with CUI commands or with acad.pgp aliases, and lists where each colliding
 * name sits on the wheels. It also imports custom commands from the Excel template, merging rows
 * into existing entries by command name, then saves the config and refreshes the list, catalog
 * filter and preview. The other methods read and edit text appearance for the wheel cell chosen by
 * the ring and slot spinners. In that cell data, an empty string or null value means the global
 * config value applies.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;

namespace CalriVik.AutoCADPlugin;

internal sealed partial class SettingsWindow : Form
{
    /// <summary>
    /// Names are collected from the custom commands and checked against four sources. Only names
    /// with at least one hit are printed, each with its hits and the wheel positions that use it. A
    /// summary block at the top and a PGP source list at the bottom bracket the per-name entries.
    /// </summary>
    private string BuildShortcutUsageReport()
    {
        // pgpAliases maps each alias to every target read for it. pgpSources holds the PGP path if
        // one is known and feeds the header count and the footer.
        var pgpAliases = ReadPgpAliases(out var pgpSources);
        // Keys are normalized GlobalNames, compared case-insensitively. When several commands
        // normalize to the same key, only the first one is kept, so the report shows that
        // command's display name alone.
        var builtIn = _allCommands
            .Where(command => !string.IsNullOrWhiteSpace(command.GlobalName))
            .GroupBy(command => CadCommandCatalog.NormalizeCommandName(command.GlobalName), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var pluginCommands = new HashSet<string>(new[]
        {
            "XYLP", "XYLPSZ", "XYLPZJ",
            "XYLPMENU", "XYLPSTART", "XYREFRESHCMDS",
            "XYRESTORELOCALCMDS", "XYLPIME", "XYLPIMETOGGLE"
        }, StringComparer.OrdinalIgnoreCase);

        // Only entries that pass IsSafeCommandName are counted, so a name they reject is never
        // reported as a duplicate. A count above 1 marks a duplicate.
        var commandNameCounts = _config.CustomCommands
            .Where(command => CadCommandCatalog.IsSafeCommandName(command.CommandName))
            .GroupBy(command => CadCommandCatalog.NormalizeCommandName(command.CommandName), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        // Unlike the counts above, this takes every non-empty normalized name, including names
        // IsSafeCommandName rejects.
        var uniqueCommands = _config.CustomCommands
            .Select(command => CadCommandCatalog.NormalizeCommandName(command.CommandName))
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The sort rank is 0 for duplicates or reserved names, 2 for CUI or PGP hits, and 1
        // otherwise, with ties broken alphabetically. Duplicate "L" sorts before "LINE" from CUI.
        // Rank-1 names have no hits, so the loop never prints them.
        uniqueCommands = uniqueCommands
            .OrderBy(name => commandNameCounts.TryGetValue(name, out var count) && count > 1 ? 0 :
                             pluginCommands.Contains(name) ? 0 :
                             builtIn.ContainsKey(name) || pgpAliases.ContainsKey(name) ? 2 : 1)
            .ThenBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // One name can add to several of these four counts, so their sum can exceed
        // uniqueCommands.Count.
        var duplicateNameCount = uniqueCommands.Count(name => commandNameCounts.TryGetValue(name, out var count) && count > 1);
        var pluginConflictCount = uniqueCommands.Count(pluginCommands.Contains);
        var builtInMatchCount = uniqueCommands.Count(builtIn.ContainsKey);
        var pgpMatchCount = uniqueCommands.Count(pgpAliases.ContainsKey);
        var report = new System.Text.StringBuilder();
        report.AppendLine("青松CAD轮盘插件 · 快捷命令重复 / 占用查询");
        report.AppendLine($"查询范围：自定义命令 {uniqueCommands.Count} 个；CUI 命令 {builtIn.Count} 个；PGP 文件 {pgpSources.Count} 个");
        report.AppendLine($"结果摘要：重复名称 {duplicateNameCount} 个；插件保留命令冲突 {pluginConflictCount} 个；CUI 已定义 {builtInMatchCount} 个；PGP 别名 {pgpMatchCount} 个");
        report.AppendLine("说明：只显示已发现的重复、占用或已有定义；没有命中 CUI/PGP 的命令已自动省略。");

        report.AppendLine(new string('─', 64));
        // With no names the loop below does nothing, and the "nothing found" line is skipped
        // because it needs Count > 0.
        if (uniqueCommands.Count == 0)
        {
            report.AppendLine("暂无可查询的自定义命令。请先填写一个英文执行命令，或保存自定义命令。"
            );
        }

        var reportedNameCount = 0;

        foreach (var name in uniqueCommands)
        {
            var issues = new List<string>();
            if (commandNameCounts.TryGetValue(name, out var duplicateCount) && duplicateCount > 1)
            {
                issues.Add($"【重复】自定义列表中有 {duplicateCount} 条使用同一执行命令");
            }

            if (pluginCommands.Contains(name))
            {
                issues.Add("【占用】这是青松CAD轮盘插件的保留命令");
            }

            if (builtIn.TryGetValue(name, out var builtInCommand))
            {
                issues.Add($"【已定义】AutoCAD CUI：{builtInCommand.DisplayName} [{builtInCommand.GlobalName}]");
            }

            if (pgpAliases.TryGetValue(name, out var aliasTargets))
            {
                // One line is printed per distinct target, ignoring case, even if the PGP lists
                // the same pair twice.
                foreach (var target in aliasTargets.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    issues.Add($"【PGP 别名】{name} → {target}");
                }
            }

            // Wheel usage alone never puts a name in the report. Positions are only looked up for
            // names that already have a hit.
            if (issues.Count == 0) continue;

            // Ids of every custom entry that normalizes to this name, so wheel items pointing at
            // any one of a set of duplicates are found.
            var customIds = _config.CustomCommands
                .Where(command => CadCommandCatalog.NormalizeCommandName(command.CommandName).Equals(name, StringComparison.OrdinalIgnoreCase))
                .Select(command => command.Id)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Searches all menus, not only cad.global. Custom-command items match by Id and
            // cad-command items by normalized value. Ring and slot are zero-based and shown plus
            // one: ring Index 0, Slot 2 prints 第 1 圈 / 第 3 格.
            var usages = _config.Menus.Values
                .SelectMany(menu => menu.Rings)
                .SelectMany(ring => ring.Items.Select(item => new { Ring = ring.Index, Item = item }))
                .Where(entry =>
                    (entry.Item.Kind == "custom-command" && customIds.Contains(entry.Item.Value)) ||
                    (entry.Item.Kind == "cad-command" &&
                     CadCommandCatalog.NormalizeCommandName(entry.Item.Value).Equals(name, StringComparison.OrdinalIgnoreCase)))
                .Select(entry => $"第 {entry.Ring + 1} 圈 / 第 {entry.Item.Slot + 1} 格")
                .ToList();
            if (usages.Count > 0)
            {
                issues.Add("【轮盘位置】" + string.Join("、", usages) + (usages.Count > 1 ? "（多处使用）" : ""));
            }

            reportedNameCount++;
            report.AppendLine(name);
            foreach (var issue in issues)
            {
                report.AppendLine("  " + issue);
            }
            report.AppendLine();
        }

        // Shown only when there were names to check but none had a hit.
        if (uniqueCommands.Count > 0 && reportedNameCount == 0)
        {
            report.AppendLine("未发现重复、插件保留命令冲突、CUI 已定义命令或 PGP 别名。\n"
            );
        }

        if (pgpSources.Count > 0)
        {
            report.AppendLine("PGP 来源：");
            foreach (var source in pgpSources)
            {
                report.AppendLine("  " + source);
            }
        }
        else
        {
            report.AppendLine("未找到 acad.pgp；PGP 别名未参与本次查询。");
        }

        return report.ToString();
    }

    /// <summary>
    /// Groups the catalog's alias pairs by alias, case-insensitively, so one alias read from
    /// several pairs keeps all its targets in read order. Duplicate targets stay here and are
    /// removed when the report is printed.
    /// </summary>
    private Dictionary<string, List<string>> ReadPgpAliases(out List<string> sources)
    {
        sources = String.IsNullOrWhiteSpace(_catalog.PgpPath)
            ? new List<string>()
            : new List<string> { _catalog.PgpPath };
        var aliases = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in _catalog.GetPgpAliases())
        {
            if (!aliases.TryGetValue(pair.Key, out var targets))
            {
                aliases[pair.Key] = targets = new List<string>();
            }
            targets.Add(pair.Value);
        }
        return aliases;
    }

    /// <summary>
    /// Cancelling the dialog returns with nothing changed. Errors from the reader and rows rejected
    /// here are listed together as skipped.
    /// </summary>
    private void ImportCustomCommands()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "批量导入命令（仅支持固定模板：批量导入CAD快捷键模板.xlsx）",
            Filter = "固定 Excel 模板|*.xlsx",
            CheckFileExists = true
        };

        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var imported = CommandImportService.Read(dialog.FileName);
            var added = 0;
            var updated = 0;
            var errors = imported.Errors.ToList();
            // The fallback category for rows without one: the category selected in the
            // custom-command combo, or the built-in default when that is blank.
            var selectedCategory = CommandCategoryCatalog.NormalizeName(_customCategory.SelectedItem as string);
            if (selectedCategory.Length == 0) selectedCategory = "自定义命令";
            var createdCategories = 0;
            CustomCommandConfig lastImported = null;
            foreach (var row in imported.Rows)
            {
                if (!CadCommandCatalog.IsSafeCommandName(row.CommandName))
                {
                    errors.Add($"第 {row.SourceRow} 行：命令“{row.CommandName}”格式无效");
                    continue;
                }

                var commandName = CadCommandCatalog.NormalizeCommandName(row.CommandName);
                var category = CommandCategoryCatalog.NormalizeName(row.Category);
                if (category.Length == 0) category = selectedCategory;
                // A category is added only if it is neither built in nor already present
                // (current-culture, ignoring case). Each one added counts once in the note.
                if (!CommandCategoryCatalog.IsBuiltIn(category) &&
                    !_config.CommandCategories.Any(item => item.Equals(category, StringComparison.CurrentCultureIgnoreCase)))
                {
                    _config.CommandCategories.Add(category);
                    createdCategories++;
                }
                // Matching is by stored CommandName, ignoring case. If the same command appears
                // twice in one file, the second row updates the entry the first row added and
                // counts as updated.
                var command = _config.CustomCommands.FirstOrDefault(item => item.CommandName.Equals(commandName, StringComparison.OrdinalIgnoreCase));
                if (command == null)
                {
                    command = new CustomCommandConfig();
                    _config.CustomCommands.Add(command);
                    added++;
                }
                else
                {
                    updated++;
                }

                // Every imported row overwrites these fields. An updated entry loses its arguments
                // and icon and gets Silent on and DisableDialogs off.
                command.Name = row.Name.Trim();
                command.CommandName = commandName;
                command.Category = category;
                command.Arguments = new List<string>();
                command.IconPath = "";
                command.ShowIconOnly = false;
                command.Silent = true;
                command.DisableDialogs = false;
                lastImported = command;
            }

            // The editor moves to the last imported entry. If no row was imported it keeps the
            // entry it had.
            _editingCustomId = lastImported?.Id ?? _editingCustomId;
            // Saving comes before the refreshes, so the list, catalog and preview are rebuilt from
            // the saved config.
            _saveConfig(_config);
            RefreshCustomList();
            FilterCatalog();
            RefreshPreview();

            // At most six errors are listed. With 9 errors, 6 lines are shown plus "另有 3 条".
            var details = errors.Count == 0
                ? ""
                : "\n\n未导入：\n" + string.Join("\n", errors.Take(6));
            if (errors.Count > 6) details += $"\n另有 {errors.Count - 6} 条错误，请检查文件。";
            var categoryNote = createdCategories == 0 ? "" : $"；文件中新建分类 {createdCategories} 个";
            // The skipped count equals errors.Count, so it includes errors reported by the reader,
            // not just invalid rows.
            MessageBox.Show(
                this,
                $"命令导入完成：新增 {added} 个，更新 {updated} 个，跳过 {errors.Count} 个{categoryNote}。{details}",
                "批量导入命令",
                MessageBoxButtons.OK,
                errors.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        catch (Exception error)
        {
            // Any exception from reading, saving or refreshing ends up here. Entries already
            // changed in _config stay changed in memory.
            Logger.Error("批量导入自定义命令失败。", error);
            MessageBox.Show(this, error.Message, "导入失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Only the cad.global menu is listed, ordered by ring Index then Slot. Each row carries both
    /// the zero-based position and the one-based position shown to the user.
    /// </summary>
    private void RefreshWheelGrid()
    {
        if (!_config.Menus.TryGetValue("cad.global", out var global))
        {
            _wheelGrid.DataSource = null;
            _wheelSummary.Text = "尚未建立全局轮盘";
            return;
        }

        var rows = global.Rings
            .OrderBy(ring => ring.Index)
            .SelectMany(ring => ring.Items.OrderBy(item => item.Slot).Select(item =>
            {
                // Custom-command items show the referenced entry's CommandName, or a placeholder
                // when no entry has that Id. Other kinds show their raw Value.
                var command = item.Kind == "custom-command"
                    ? _config.CustomCommands.FirstOrDefault(custom => custom.Id == item.Value)?.CommandName ?? "自定义命令"
                    : item.Value;
                return new WheelRow(ring.Index, item.Slot, ring.Index + 1, item.Slot + 1, item.Label, command);
            }));
        var bindingRows = new BindingList<WheelRow>(rows.ToList());
        _wheelGrid.DataSource = bindingRows;
        _wheelSummary.Text = bindingRows.Count == 0
            ? "暂无命令，可从“命令库”或“自定义命令”添加"
            : $"已配置 {bindingRows.Count} 个位置 · 所有 CAD 环境共用";
    }

    /// <summary>
    /// Clears only the path box and redraws the preview; nothing is saved here.
    /// </summary>
    private void ClearBackground()
    {
        _backgroundPath.Clear();
        RefreshPreview();
    }

    /// <summary>
    /// A single-cell change needs a selected cell with a command in it; applying to all cells does
    /// not.
    /// </summary>
    private void ChooseTextColor(bool applyToAll)
    {
        if (!applyToAll && !TryGetSelectedWheelItem(out _))
        {
            MessageBox.Show(
                this,
                "当前格子没有命令。请先添加命令，或在右侧预览选择一个已有命令的格子。",
                "无法设置颜色",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // Looked up again to get the item. When applying to all cells with no selection it stays
        // null, which the null-conditional below allows.
        TryGetSelectedWheelItem(out var item);
        var currentColor = applyToAll
            ? _config.TextColor
            : string.IsNullOrWhiteSpace(item?.TextColor) ? _config.TextColor : item.TextColor;
        using var dialog = new ColorDialog
        {
            FullOpen = true,
            AnyColor = true,
            Color = ParseHtmlColor(currentColor, Ink)
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        // Formats the colour as uppercase #RRGGBB and drops alpha: R=255, G=128, B=0 gives
        // "#FF8000".
        var color = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
        ApplyTextColor(color, applyToAll);
    }

    private void ResetSelectedCellTextColor()
    {
        if (!TryGetSelectedWheelItem(out var item)) return;
        // An empty string clears the cell's override so it falls back to the global text colour.
        item.TextColor = "";
        SaveCellAppearanceChanges();
    }

    /// <summary>
    /// The spinners are one-based and the config is zero-based: Ring 1, Slot 1 looks up ring Index
    /// 0, Slot 0. Returns false when there is no global menu, the ring is missing or the slot is
    /// empty.
    /// </summary>
    private bool TryGetSelectedWheelItem(out MenuItemConfig item)
    {
        item = null;
        if (!_config.Menus.TryGetValue("cad.global", out var menu))
        {
            return false;
        }

        var ringIndex = (int)_catalogTarget.Ring.Value - 1;
        var slotIndex = (int)_catalogTarget.Slot.Value - 1;
        var ring = menu.Rings.FirstOrDefault(value => value.Index == ringIndex);
        item = ring?.Items.FirstOrDefault(entry => entry.Slot == slotIndex);
        return item != null;
    }

    /// <summary>
    /// Sets which controls are enabled and fills them from the selected cell, falling back to
    /// global values. Whole-wheel actions stay enabled without a selection, and reset buttons are
    /// enabled only when the cell has an override.
    /// </summary>
    private void LoadSelectedCellAppearance()
    {
        var hasSelection = TryGetSelectedWheelItem(out var item);
        _textColorSwatch.Enabled = hasSelection;
        _chooseTextColor.Enabled = hasSelection;
        _chooseAllTextColor.Enabled = true;
        _resetTextColor.Enabled = hasSelection && !string.IsNullOrWhiteSpace(item?.TextColor);
        _applyCurrentFont.Enabled = hasSelection;
        _applyAllFonts.Enabled = true;
        _resetFontFamily.Enabled = hasSelection && !string.IsNullOrWhiteSpace(item?.FontFamily);
        _applyCurrentTextStyle.Enabled = hasSelection;
        _applyAllTextStyles.Enabled = true;
        _applyPlainTextStyle.Enabled = true;
        _resetTextStyle.Enabled = hasSelection && (item?.FontBold != null || !string.IsNullOrWhiteSpace(item?.TextEffect));

        // The flag is raised only while the controls below are set from the config, and lowered
        // right after.
        _updatingCellAppearance = true;
        _autoFitCellFont.Enabled = hasSelection;
        // A size of 0 or less means auto-fit, so the box is checked and the size spinner disabled.
        _autoFitCellFont.Checked = !hasSelection || item.FontSizePx <= 0;
        _cellFontSize.Enabled = hasSelection && item.FontSizePx > 0;
        // A stored size outside the spinner's range is moved to the nearest bound, since
        // NumericUpDown.Value throws for out-of-range values.
        _cellFontSize.Value = hasSelection && item.FontSizePx > 0
            ? RuntimeCompat.Clamp(item.FontSizePx, (int)_cellFontSize.Minimum, (int)_cellFontSize.Maximum)
            : RuntimeCompat.Clamp(_config.FontSizePx, (int)_cellFontSize.Minimum, (int)_cellFontSize.Maximum);
        SelectFontFamilyInEditor(hasSelection && !string.IsNullOrWhiteSpace(item.FontFamily) ? item.FontFamily : _config.FontFamily);
        // FontBold is nullable; null means the cell uses the global setting.
        _fontBold.Checked = !hasSelection
            ? _config.FontBold
            : item.FontBold ?? _config.FontBold;
        SelectTextEffectInEditor(hasSelection && !string.IsNullOrWhiteSpace(item.TextEffect) ? item.TextEffect : _config.TextEffect);
        _updatingCellAppearance = false;

        if (!hasSelection)
        {
            _textColor.Text = "空格（先添加命令）";
            _textColorSwatch.BackColor = Surface;
            return;
        }

        // An inherited colour is shown with the "默认" prefix; a cell override is shown bare.
        var hasCellOverride = !string.IsNullOrWhiteSpace(item.TextColor);
        var effectiveColor = hasCellOverride ? item.TextColor : _config.TextColor;
        _textColor.Text = hasCellOverride ? effectiveColor : $"默认 {effectiveColor}";
        _textColorSwatch.BackColor = ParseHtmlColor(effectiveColor, Ink);
    }

    /// <summary>
    /// Blank names fall back to the default font. If no item matches, ignoring case, the name is
    /// appended so it can still be selected, and later calls then find it.
    /// </summary>
    private void SelectFontFamilyInEditor(string familyName)
    {
        var target = string.IsNullOrWhiteSpace(familyName) ? "宋体" : familyName.Trim();
        var selectedIndex = -1;
        for (var index = 0; index < _fontFamily.Items.Count; index++)
        {
            if (string.Equals(_fontFamily.Items[index]?.ToString(), target, StringComparison.CurrentCultureIgnoreCase))
            {
                selectedIndex = index;
                break;
            }
        }

        if (selectedIndex < 0)
        {
            _fontFamily.Items.Add(target);
            selectedIndex = _fontFamily.Items.Count - 1;
        }

        _fontFamily.SelectedIndex = selectedIndex;
    }

    /// <summary>
    /// Uses the same default font as SelectFontFamilyInEditor when nothing is selected.
    /// </summary>
    private string SelectedFontFamily()
    {
        var selected = _fontFamily.SelectedItem?.ToString()?.Trim() ?? "";
        return selected.Length == 0 ? "宋体" : selected;
    }

    private void SelectTextEffectInEditor(string effect)
    {
        // Every item must be a Choice or the cast throws. An effect with no match selects item 0.
        var normalized = TextEffects.Normalize(effect);
        var selectedIndex = _textEffect.Items.Cast<Choice>().ToList().FindIndex(choice =>
            string.Equals(choice.Value, normalized, StringComparison.OrdinalIgnoreCase));
        _textEffect.SelectedIndex = Math.Max(0, selectedIndex);
    }

    /// <summary>
    /// Stores the editor's style as the global one, then clears every cell's bold and effect
    /// overrides so all cells inherit it.
    /// </summary>
    private void ApplyAllCellTextStyles()
    {
        _config.FontBold = _fontBold.Checked;
        _config.TextEffect = SelectedTextEffect();
        foreach (var item in GetAllWheelItems())
        {
            item.FontBold = null;
            item.TextEffect = "";
        }

        SaveCellAppearanceChanges();
    }

    /// <summary>
    /// Clears both bold and effect overrides for the selected cell only. It does nothing when no
    /// cell is selected.
    /// </summary>
    private void ResetSelectedCellTextStyle()
    {
        if (!TryGetSelectedWheelItem(out var item))
        {
            return;
        }

        item.FontBold = null;
        item.TextEffect = "";
        SaveCellAppearanceChanges();
    }
}
