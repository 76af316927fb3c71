/*
 * Editor handlers for the "cad.global" wheel scene in _config. They cover per-cell and window-wide
 * text appearance, clearing one cell or the whole wheel, backup export, import and reset to
 * defaults, ring count, ring geometry and per-ring editors, and choosing the target cell. Most
 * handlers mutate _config in place, persist it through _saveConfig or SaveCellAppearanceChanges,
 * and then refresh the grid and preview. The _loadingUi and _updatingRingLayout flags make the
 * geometry handlers return early while the UI itself is writing values into the editors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Collections;
using System.Runtime.InteropServices;

namespace CalriVik.AutoCADPlugin;

internal sealed partial class SettingsWindow : Form
{
    /// <summary>
    /// Resets the window-wide style to plain: not bold, no effect, fixed dark text colour. It then
    /// clears the bold, effect and colour set on every wheel item, so no cell keeps its own values.
    /// </summary>
    private void ApplyPlainTextStyle()
    {
        _fontBold.Checked = false;
        SelectTextEffectInEditor("none");

        _config.FontBold = false;
        _config.TextEffect = "none";
        _config.TextColor = "#1E2935";

        // GetAllWheelItems yields items from every ring, including disabled ones, so hidden rings
        // are reset as well.
        foreach (MenuItemConfig item in GetAllWheelItems())
        {
            item.FontBold = null;
            item.TextEffect = "";
            item.TextColor = "";
        }

        // Persists once, after all in-memory changes are made.
        SaveCellAppearanceChanges();
    }

    private void ApplySelectedCellFontFamily()
    {
        // A font can only be set on a cell that holds a command, so an empty cell shows a message
        // instead.
        if (!TryGetSelectedWheelItem(out MenuItemConfig item))
        {
            MessageBox.Show(
                this,
                "当前格子没有命令。请先添加命令，或在右侧预览选择一个已有命令的格子。",
                "无法设置字体",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        item.FontFamily = SelectedFontFamily();
        SaveCellAppearanceChanges();
    }
    
    /// <summary>
    /// Sets the font for the whole window and empties every cell's own font, so no cell keeps an
    /// override.
    /// </summary>
    private void ApplyAllCellFontFamilies()
    {
        _config.FontFamily = SelectedFontFamily();

        foreach (MenuItemConfig item in GetAllWheelItems())
        {
            item.FontFamily = "";
        }

        SaveCellAppearanceChanges();
    }
    
    private void ResetSelectedCellFontFamily()
    {
        // Unlike ApplySelectedCellFontFamily, an empty cell is ignored here with no message.
        if (!TryGetSelectedWheelItem(out MenuItemConfig item))
        {
            return;
        }

        item.FontFamily = "";
        SaveCellAppearanceChanges();
    }
    
    private IEnumerable<MenuItemConfig> GetAllWheelItems()
    {
        // Without the "cad.global" scene there are no items, and callers' loops simply do nothing.
        if (!_config.Menus.TryGetValue("cad.global", out SceneMenuConfig? scene))
        {
            return Enumerable.Empty<MenuItemConfig>();
        }

        return scene.Rings.SelectMany(ring => ring.Items);
    }

    private void ApplySelectedCellFontSize()
    {
        // _updatingCellAppearance is set while the editors are being loaded, which stops those
        // programmatic value changes from being written back.
        if (_updatingCellAppearance || !TryGetSelectedWheelItem(out MenuItemConfig item))
        {
            return;
        }

        // Zero marks auto-fit. With auto-fit checked the stored size is 0; otherwise the spinner
        // value, for example 14, is stored, and the spinner is disabled only while auto-fit is on.
        item.FontSizePx = _autoFitCellFont.Checked ? 0 : (int)_cellFontSize.Value;
        _cellFontSize.Enabled = !_autoFitCellFont.Checked;
        _saveConfig(_config);

        RefreshWheelGrid();
        RefreshPreview();
    }

    private static Color ParseHtmlColor(string value, Color fallback)
    {
        try
        {
            // Any parse exception from ColorTranslator.FromHtml returns the caller's fallback
            // colour instead.
            return ColorTranslator.FromHtml(value ?? "");
        }
        catch
        {
            return fallback;
        }
    }

    private void ClearSelectedWheelCell()
    {
        if (!_config.Menus.TryGetValue("cad.global", out SceneMenuConfig? scene))
        {
            return;
        }

        // The spinners are one-based and the config is zero-based; ring 2, slot 3 becomes
        // ringIndex 1, slotIndex 2.
        int ringIndex = (int)_catalogTarget.Ring.Value - 1;
        int slotIndex = (int)_catalogTarget.Slot.Value - 1;
        // Rings are matched by their Index field, not by list position.
        RingConfig? ring = scene.Rings.FirstOrDefault(item => item.Index == ringIndex);
        if (ring == null)
        {
            return;
        }

        // RemoveAll removes every item on that slot, so duplicate entries are cleared together.
        int removed = ring.Items.RemoveAll(item => item.Slot == slotIndex);
        if (removed == 0)
        {
            MessageBox.Show(
                this,
                "当前选中的格子已经是空的。",
                "无需清空",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        _saveConfig(_config);
        RefreshWheelGrid();
        RefreshPreview();
        // The selected cell is now empty, so its appearance editors are reloaded.
        LoadSelectedCellAppearance();
        MessageBox.Show(
            this,
            $"已清空第 {ringIndex + 1} 圈 / 第 {slotIndex + 1} 格。",
            "清空完成",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    private void ClearCurrentWheel()
    {
        if (!_config.Menus.TryGetValue("cad.global", out SceneMenuConfig? scene))
        {
            return;
        }

        // Counts items over all rings, disabled ones included, and that total is shown in the
        // confirmation.
        int count = scene.Rings.Sum(ring => ring.Items.Count);
        if (count == 0)
        {
            MessageBox.Show(
                this,
                "当前轮盘没有已配置的格子。",
                "无需清空",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        if (MessageBox.Show(
                this,
                $"确定清空当前轮盘上的全部 {count} 个格子吗？\n\n自定义命令和分类会保留。",
                "清空当前轮盘",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        // Only the items are removed; rings, slot counts and diameters stay as they are.
        foreach (RingConfig ring in scene.Rings)
        {
            ring.Items.Clear();
        }

        _saveConfig(_config);
        RefreshWheelGrid();
        RefreshPreview();
        // With every slot now empty, this selects slot 0 of the lowest-indexed enabled ring.
        SelectFirstEmptyWheelCell();
    }

    private void ExportSettingsBackup()
    {
        using SaveFileDialog dialog = new()
        {
            Title = "导出青禾CAD轮盘插件设置备份",
            Filter = "青禾CAD轮盘插件设置备份|*.xylpbackup|JSON 文件|*.json",
            DefaultExt = "xylpbackup",
            AddExtension = true,
            FileName = $"青禾CAD轮盘插件设置-{DateTime.Now:yyyyMMdd-HHmm}.xylpbackup"
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // Pending editor values are copied into _config first, so the file matches what the
            // window shows.
            ApplyAppearanceToConfig();
            SettingsBackupService.Export(dialog.FileName, _config);
            MessageBox.Show(
                this,
                "设置备份已导出。背景图片也已包含在备份中。",
                "导出完成",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception exception)
        {
            // On failure the error is logged and shown, and _config is left unchanged.
            Logger.Error("导出设置备份失败。", exception);
            MessageBox.Show(
                this,
                exception.Message,
                "导出失败",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }
    
    private void ImportSettingsBackup()
    {
        using OpenFileDialog dialog = new()
        {
            Title = "导入青禾CAD轮盘插件设置备份",
            Filter = "青禾CAD轮盘插件设置备份|*.xylpbackup;*.json|所有文件|*.*",
            CheckFileExists = true
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        if (MessageBox.Show(
                this,
                "导入会替换当前轮盘、命令、分类、背景和触发设置。是否继续？",
                "导入设置备份",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        try
        {
            // The current settings, including unsaved editor values, are written to an automatic
            // backup before anything is replaced.
            ApplyAppearanceToConfig();
            string autoBackup = SettingsBackupService.CreateAutomaticBackupPath("before-import");
            SettingsBackupService.Export(autoBackup, _config);

            // If Import throws, this assignment never happens, so _config keeps its old value
            // while the automatic backup file already exists.
            _config = SettingsBackupService.Import(dialog.FileName);
            // The custom command being edited may not exist in the imported settings, so edit mode
            // is dropped.
            _editingCustomId = "";
            _saveConfig(_config);

            ReloadAllSettingsUi();
            MessageBox.Show(
                this,
                "设置备份已导入并立即应用。\n原设置已自动备份到：\n" + autoBackup,
                "导入完成",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception exception)
        {
            Logger.Error("导入设置备份失败。", exception);
            MessageBox.Show(
                this,
                exception.Message,
                "导入失败",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private void ResetSettings()
    {
        if (MessageBox.Show(
                this,
                "恢复默认设置会重置轮盘、命令、分类、背景和触发方式。是否继续？",
                "恢复默认设置",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        try
        {
            // Follows the same order as import: push editor values, back up, replace _config,
            // clear the edit id, save, then reload.
            ApplyAppearanceToConfig();
            string autoBackup = SettingsBackupService.CreateAutomaticBackupPath("before-reset");
            SettingsBackupService.Export(autoBackup, _config);

            _config = ConfigStore.CreateDefault();
            ConfigStore.Normalize(_config);
            _editingCustomId = "";
            _saveConfig(_config);

            ReloadAllSettingsUi();
            MessageBox.Show(
                this,
                "已恢复默认设置。\n原设置已自动备份到：\n" + autoBackup,
                "重置完成",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception exception)
        {
            Logger.Error("恢复默认设置失败。", exception);
            MessageBox.Show(
                this,
                exception.Message,
                "重置失败",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }
    
    private void ReloadAllSettingsUi()
    {
        // The config is loaded into the editors first, because the category, catalog, grid,
        // preview and selection refreshes that follow read from it.
        LoadConfigToUi();
        RefreshCategoryOptions("自定义命令");
        FilterCatalog();
        RefreshWheelGrid();
        RefreshPreview();
        SelectFirstEmptyWheelCell();
    }

    private void ApplyRingCount()
    {
        // Returns while the UI is loading or the ring layout is being rebuilt, so programmatic
        // spinner changes do not re-enter.
        if (_loadingUi || _updatingRingLayout || !_config.Menus.TryGetValue("cad.global", out SceneMenuConfig? scene))
        {
            return;
        }

        int newCount = (int)_ringCount.Value;
        int previousEnabledCount = scene.Rings.Count(ring => ring.Enabled);

        // New rings start with 8 slots. Rings are never removed: rings past the new count are only
        // disabled, and their items are kept.
        while (scene.Rings.Count < newCount)
        {
            scene.Rings.Add(new RingConfig { Index = scene.Rings.Count, Slots = 8, Enabled = true });
        }

        // Index is rewritten to match list position for every ring, disabled ones included.
        for (int index = 0; index < scene.Rings.Count; index++)
        {
            scene.Rings[index].Index = index;
            scene.Rings[index].Enabled = index < newCount;
        }

        scene.MenuSizePx = (int)_menuSize.Value;
        scene.CenterRadiusPx = (int)_centerRadius.Value;
        // When rings are added, the outermost ring before the change is split to make room; for
        // example, going from 2 to 3 rings calls SplitOutermostRing(scene, 2). Otherwise diameters
        // are normalised.
        if (newCount > previousEnabledCount)
        {
            RingDiameterLayout.SplitOutermostRing(scene, previousEnabledCount);
        }
        else
        {
            RingDiameterLayout.Normalize(scene);
        }
        // The flag is held while the ring maxima change, so handlers that check it skip any value
        // changes this causes.
        _updatingRingLayout = true;
        _catalogTarget.Ring.Maximum = newCount;
        _customTarget.Ring.Maximum = newCount;
        _updatingRingLayout = false;
        RebuildRingEditors();
        RefreshPreview();
        SelectFirstEmptyWheelCell();
    }

    private void RebuildRingEditors()
    {
        // The flag stays set for the whole rebuild, and the finally block clears it even on early
        // return or exception.
        _updatingRingLayout = true;
        try
        {
            _ringEditors.SuspendLayout();
            // The old labels and editors are disposed, not only removed, so rebuilds keep no
            // window handles or handlers. That waits for the current event to end, as the editor
            // that raised it is among them.
            var removed = _ringEditors.Controls.Cast<Control>().ToArray();
            _ringEditors.Controls.Clear();
            if (IsHandleCreated) BeginInvoke(new Action(() => { foreach (var control in removed) control.Dispose(); }));
            _ringSlotEditors.Clear();
            _ringDiameterEditors.Clear();

            if (!_config.Menus.TryGetValue("cad.global", out SceneMenuConfig? scene))
            {
                return;
            }

            // The ring count shown is clamped to 1..4, and missing rings are added with 8 slots.
            int ringCount = RuntimeCompat.Clamp((int)_ringCount.Value, 1, 4);
            while (scene.Rings.Count < ringCount)
            {
                scene.Rings.Add(new RingConfig { Index = scene.Rings.Count, Slots = 8, Enabled = true });
            }
            scene.MenuSizePx = (int)_menuSize.Value;
            scene.CenterRadiusPx = (int)_centerRadius.Value;
            RingDiameterLayout.Normalize(scene);

            // Row count and row styles are reset so the table matches the ring count exactly.
            _ringEditors.RowCount = ringCount;
            _ringEditors.RowStyles.Clear();

            int innerDiameter = scene.CenterRadiusPx * 2;
            // minimumStep is the smallest gap kept between neighbouring ring diameters, capped at
            // 16 and at least 1. For example, menu 400 and centre radius 60 give inner diameter
            // 120, and 3 rings give max(3, 280) / 3 = 93, which is capped to 16.
            int minimumStep = Math.Max(1, Math.Min(16,
                Math.Max(ringCount, scene.MenuSizePx - innerDiameter) / ringCount));
            for (int row = 0; row < ringCount; row++)
            {
                RingConfig ring = scene.Rings[row];
                ring.Index = row;
                ring.Enabled = true;

                Label label = new()
                {
                    Text = $"第 {row + 1} 圈",
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft
                };
                Label slotLabel = new()
                {
                    Text = "格数",
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleRight
                };
                NumericUpDown slotEditor = new()
                {
                    Dock = DockStyle.Fill
                };
                ConfigureNumeric(slotEditor, 1, 32, 1);
                slotEditor.Value = RuntimeCompat.Clamp(ring.Slots, 1, 32);
                Label diameterLabel = new()
                {
                    Text = "直径",
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleRight
                };
                NumericUpDown diameterEditor = new()
                {
                    Dock = DockStyle.Fill
                };
                // Ring row r must exceed the inner diameter by (r + 1) steps, and each ring except
                // the outermost must leave room for the rings outside it. With the example above,
                // row 0 allows 136..368, and the last row allows 168..900.
                int minimum = innerDiameter + (minimumStep * (row + 1));
                int maximum = row == ringCount - 1
                    ? 900
                    : scene.MenuSizePx - (minimumStep * (ringCount - row - 1));
                // Minimum and maximum are swapped if they cross, and the stored diameter is then
                // clamped into that range.
                ConfigureNumeric(diameterEditor,
                    Math.Min(minimum, maximum), Math.Max(minimum, maximum), 10);
                diameterEditor.Value = RuntimeCompat.Clamp(ring.DiameterPx, (int)diameterEditor.Minimum, (int)diameterEditor.Maximum);

                // A copy of the row is captured so each lambda keeps its own ring number instead
                // of the loop variable.
                int captured = row;
                slotEditor.ValueChanged += (_, _) => ApplyRingEditor(captured);
                diameterEditor.ValueChanged += (_, _) => ApplyRingEditor(captured);
                _ringSlotEditors.Add(slotEditor);
                _ringDiameterEditors.Add(diameterEditor);
                _ringEditors.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
                _ringEditors.Controls.Add(label, 0, row);
                _ringEditors.Controls.Add(slotLabel, 1, row);
                _ringEditors.Controls.Add(slotEditor, 2, row);
                _ringEditors.Controls.Add(diameterLabel, 3, row);
                _ringEditors.Controls.Add(diameterEditor, 4, row);
            }
        }
        finally
        {
            _ringEditors.ResumeLayout(true);
            _updatingRingLayout = false;
        }
    }

    private void ApplyWheelGeometry()
    {
        if (_loadingUi || _updatingRingLayout || !_config.Menus.TryGetValue("cad.global", out SceneMenuConfig? scene))
        {
            return;
        }

        // The size is written to both the window-wide config and the scene before the editors are
        // rebuilt with new diameter limits.
        _config.MenuSizePx = (int)_menuSize.Value;
        _config.CenterRadiusPx = (int)_centerRadius.Value;
        scene.MenuSizePx = _config.MenuSizePx;
        scene.CenterRadiusPx = _config.CenterRadiusPx;
        RingDiameterLayout.Normalize(scene);
        RebuildRingEditors();
        RefreshPreview();
    }

    private void SelectWheelCell(int ringIndex, int slotIndex)
    {
        // Both assignment panels are moved to the same cell, so catalog and custom commands target
        // one location.
        SetAssignmentTarget(_catalogTarget, ringIndex, slotIndex);
        SetAssignmentTarget(_customTarget, ringIndex, slotIndex);
        _previewSelection.Text = $"已选择：第 {ringIndex + 1} 圈 / 第 {slotIndex + 1} 格";
        LoadSelectedCellAppearance();
    }

    private void SetAssignmentTarget(AssignmentTarget assignment, int ringIndex, int slotIndex)
    {
        // The ring is set first and the slot limit updated before the slot is set; otherwise slot
        // 11 on a 12-slot ring would be clamped by the previous ring's maximum of 8.
        assignment.Ring.Value = RuntimeCompat.Clamp(ringIndex + 1, (int)assignment.Ring.Minimum, (int)assignment.Ring.Maximum);
        UpdateAssignmentSlotLimit(assignment);
        assignment.Slot.Value = RuntimeCompat.Clamp(slotIndex + 1, (int)assignment.Slot.Minimum, (int)assignment.Slot.Maximum);
        assignment.Status.Text = $"位置：第 {ringIndex + 1} 圈 / 第 {slotIndex + 1} 格（点右侧轮盘可更换）";
    }

    private void UpdateAssignmentSlotLimit(AssignmentTarget assignment)
    {
        int ringIndex = (int)assignment.Ring.Value - 1;
        // Falls back to 8 slots when the scene or ring is missing, and the slot count is clamped
        // to 1..32.
        int max = 8;
        if (_config.Menus.TryGetValue("cad.global", out SceneMenuConfig? scene))
        {
            max = scene.Rings.FirstOrDefault(ring => ring.Index == ringIndex)?.Slots ?? 8;
        }

        assignment.Slot.Maximum = RuntimeCompat.Clamp(max, 1, 32);
        // Lowering the maximum also pulls down a slot value that is now too high.
        if (assignment.Slot.Value > assignment.Slot.Maximum)
        {
            assignment.Slot.Value = assignment.Slot.Maximum;
        }
    }

    private void SelectFirstEmptyWheelCell()
    {
        if (!_config.Menus.TryGetValue("cad.global", out SceneMenuConfig? scene))
        {
            return;
        }

        // Scans enabled rings by Index and their slots in order, and selects the first slot that
        // has no item.
        foreach (RingConfig ring in scene.Rings.Where(ring => ring.Enabled).OrderBy(ring => ring.Index))
        {
            for (int slot = 0; slot < ring.Slots; slot++)
            {
                if (!ring.Items.Any(item => item.Slot == slot))
                {
                    _preview.SelectCell(ring.Index, slot);
                    return;
                }
            }
        }

        // If every slot is filled, this selects slot 0 of the first enabled ring; with no enabled
        // ring or zero slots, nothing is selected.
        RingConfig? first = scene.Rings.Where(ring => ring.Enabled).OrderBy(ring => ring.Index).FirstOrDefault();
        if (first != null && first.Slots > 0)
        {
            _preview.SelectCell(first.Index, 0);
        }
    }

    private static void StyleGrid(DataGridView grid)
    {
        grid.BackgroundColor = SettingsWindow.Surface;
        grid.BorderStyle = BorderStyle.None;
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.GridColor = SettingsWindow.Border;
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(232, 238, 242);
        grid.ColumnHeadersDefaultCellStyle.ForeColor = SettingsWindow.Ink;
        // Each call creates a new header Font for the grid it styles.
        grid.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold);
        grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(6, 0, 6, 0);
        grid.ColumnHeadersHeight = 38;
        grid.DefaultCellStyle.BackColor = SettingsWindow.Surface;
        grid.DefaultCellStyle.ForeColor = SettingsWindow.Ink;
        grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(214, 238, 243);
        grid.DefaultCellStyle.SelectionForeColor = SettingsWindow.Ink;
        grid.DefaultCellStyle.Padding = new Padding(6, 0, 6, 0);
        grid.RowTemplate.Height = 34;
    }

}
