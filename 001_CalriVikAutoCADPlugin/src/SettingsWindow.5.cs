using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using WinFormsPoint = System.Drawing.Point;
using WinFormsSize = System.Drawing.Size;

namespace CalriVik.AutoCADPlugin
{
    internal sealed partial class SettingsWindow : Form
    {
        private void ClearBackground()
        {
            _backgroundPath.Clear();
            RefreshPreview();
        }
        private void ChooseTextColor(bool applyToAll)
        {
            MenuItemConfig selected;
            if (!applyToAll && !TryGetSelectedWheelItem(out selected))
            {
                MessageBox.Show(this, "当前格子没有命令。请先添加命令，或在右侧预览选择一个已有命令的格子。", "无法设置颜色", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // When applyToAll is true, the check above short-circuits and never fills selected.
            // This call fills it so the per-cell colour can seed the dialog. selected may still be
            // null here, which is why the next line uses ?.
            TryGetSelectedWheelItem(out selected);
            string current = applyToAll ? _config.TextColor : (!string.IsNullOrWhiteSpace(selected?.TextColor) ? selected.TextColor : _config.TextColor);
            using (ColorDialog dialog = new ColorDialog { FullOpen = true, AnyColor = true, Color = ParseHtmlColor(current, Ink) })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Builds an opaque "#RRGGBB" string and drops alpha. For example, R=30, G=41, B=53
                // gives "#1E2935".
                string color = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
                ApplyTextColor(color, applyToAll);
            }
        }
        private void ApplyTextColor(string color, bool applyToAll)
        {
            if (applyToAll)
            {
                _config.TextColor = color;
                // An empty per-cell colour means the cell inherits _config.TextColor. Clearing
                // every cell is what makes the new global colour show everywhere.
                foreach (MenuItemConfig item in GetAllWheelItems()) item.TextColor = "";
            }
            else
            {
                if (!TryGetSelectedWheelItem(out MenuItemConfig item)) return;
                item.TextColor = color;
            }
            SaveCellAppearanceChanges();
        }
        private void ResetSelectedCellTextColor()
        {
            if (!TryGetSelectedWheelItem(out MenuItemConfig item)) return;
            item.TextColor = "";
            SaveCellAppearanceChanges();
        }
        private bool TryGetSelectedWheelItem(out MenuItemConfig item)
        {
            item = null;
            if (!_config.Menus.TryGetValue("cad.global", out SceneMenuConfig global)) return false;
            // The Ring and Slot numeric controls are 1-based, but RingConfig.Index and
            // MenuItemConfig.Slot are 0-based. The UI value 1 maps to index 0.
            int ringIndex = (int)_catalogTarget.Ring.Value - 1;
            int slotIndex = (int)_catalogTarget.Slot.Value - 1;
            RingConfig ring = global.Rings.FirstOrDefault(candidate => candidate.Index == ringIndex);
            item = ring?.Items.FirstOrDefault(entry => entry.Slot == slotIndex);
            return item != null;
        }
        private void LoadSelectedCellAppearance()
        {
            bool hasSelection = TryGetSelectedWheelItem(out MenuItemConfig item);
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
            // While this flag is set, ApplySelectedCellFontSize returns early. Otherwise setting
            // Checked and Value below would write the loaded size back into the cell and save it.
            _updatingCellAppearance = true;
            _autoFitCellFont.Enabled = hasSelection;
            // A FontSizePx of zero or less means auto-fit. The short-circuit on hasSelection keeps
            // item from being dereferenced when it is null.
            _autoFitCellFont.Checked = !hasSelection || item.FontSizePx <= 0;
            _cellFontSize.Enabled = hasSelection && item.FontSizePx > 0;
            // The value is clamped because NumericUpDown throws when Value is set outside
            // Minimum..Maximum.
            _cellFontSize.Value = hasSelection && item.FontSizePx > 0
                ? RuntimeCompat.Clamp(item.FontSizePx, (int)_cellFontSize.Minimum, (int)_cellFontSize.Maximum)
                : RuntimeCompat.Clamp(_config.FontSizePx, (int)_cellFontSize.Minimum, (int)_cellFontSize.Maximum);
            // A blank per-cell family falls back to the global family. The same inherit-on-empty
            // rule applies to effect and colour below.
            SelectFontFamilyInEditor(hasSelection && !string.IsNullOrWhiteSpace(item.FontFamily) ? item.FontFamily : _config.FontFamily);
            // A null FontBold means the cell inherits _config.FontBold.
            _fontBold.Checked = hasSelection ? (item.FontBold ?? _config.FontBold) : _config.FontBold;
            SelectTextEffectInEditor(hasSelection && !string.IsNullOrWhiteSpace(item.TextEffect) ? item.TextEffect : _config.TextEffect);
            _updatingCellAppearance = false;
            if (!hasSelection)
            {
                _textColor.Text = "空格（先添加命令）";
                _textColorSwatch.BackColor = Surface;
                return;
            }
            bool hasOverride = !string.IsNullOrWhiteSpace(item.TextColor);
            string value = hasOverride ? item.TextColor : _config.TextColor;
            _textColor.Text = hasOverride ? value : $"默认 {value}";
            _textColorSwatch.BackColor = ParseHtmlColor(value, Ink);
        }
        private void SelectFontFamilyInEditor(string familyName)
        {
            // A blank name falls back to "宋体". A name not already in the list is appended so it
            // can still be shown as selected.
            string value = string.IsNullOrWhiteSpace(familyName) ? "宋体" : familyName.Trim();
            int index = -1;
            for (int i = 0; i < _fontFamily.Items.Count; i++)
            {
                if (string.Equals(_fontFamily.Items[i]?.ToString(), value, StringComparison.CurrentCultureIgnoreCase))
                {
                    index = i;
                    break;
                }
            }
            if (index < 0)
            {
                _fontFamily.Items.Add(value);
                index = _fontFamily.Items.Count - 1;
            }
            _fontFamily.SelectedIndex = index;
        }

        private string SelectedFontFamily()
        {
            string value = (_fontFamily.SelectedItem?.ToString() ?? "").Trim();
            return value.Length > 0 ? value : "宋体";
        }
        private void SelectTextEffectInEditor(string effect)
        {
            string normalized = TextEffects.Normalize(effect);
            int index = _textEffect.Items.Cast<Choice>().ToList().FindIndex(choice =>
                string.Equals(choice.Value, normalized, StringComparison.OrdinalIgnoreCase));
            // FindIndex returns -1 for an unknown effect. The result is clamped to 0, so the first
            // choice is selected instead of leaving none.
            _textEffect.SelectedIndex = Math.Max(0, index);
        }

        private string SelectedTextEffect()
        {
            Choice choice = _textEffect.SelectedItem as Choice;
            return choice == null ? "none" : choice.Value;
        }
        private void ApplySelectedCellTextStyle()
        {
            if (!TryGetSelectedWheelItem(out MenuItemConfig item))
            {
                MessageBox.Show(this, "当前格子没有命令。请先添加命令，或在右侧预览选择一个已有命令的格子。", "无法设置文字样式", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Writing concrete values here turns the cell into an override, even if they match the
            // global style.
            item.FontBold = _fontBold.Checked;
            item.TextEffect = SelectedTextEffect();
            SaveCellAppearanceChanges();
        }

        private void ApplyAllCellTextStyles()
        {
            _config.FontBold = _fontBold.Checked;
            _config.TextEffect = SelectedTextEffect();
            foreach (MenuItemConfig item in GetAllWheelItems())
            {
                // A null FontBold and an empty TextEffect put the cell back on the global style.
                item.FontBold = null;
                item.TextEffect = "";
            }
            SaveCellAppearanceChanges();
        }

        private void ResetSelectedCellTextStyle()
        {
            if (!TryGetSelectedWheelItem(out MenuItemConfig item)) return;
            item.FontBold = null;
            item.TextEffect = "";
            SaveCellAppearanceChanges();
        }
        private void ApplyPlainTextStyle()
        {
            // The editor controls are reset too, so the panel matches the plain style that was
            // just saved.
            _fontBold.Checked = false;
            SelectTextEffectInEditor("none");
            _config.FontBold = false;
            _config.TextEffect = "none";
            _config.TextColor = "#1E2935";
            foreach (MenuItemConfig item in GetAllWheelItems())
            {
                item.FontBold = null;
                item.TextEffect = "";
                item.TextColor = "";
            }
            SaveCellAppearanceChanges();
        }
        private void ApplySelectedCellFontFamily()
        {
            if (!TryGetSelectedWheelItem(out MenuItemConfig item))
            {
                MessageBox.Show(this, "当前格子没有命令。请先添加命令，或在右侧预览选择一个已有命令的格子。", "无法设置字体", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            item.FontFamily = SelectedFontFamily();
            SaveCellAppearanceChanges();
        }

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
            if (!TryGetSelectedWheelItem(out MenuItemConfig item)) return;
            item.FontFamily = "";
            SaveCellAppearanceChanges();
        }

        private IEnumerable<MenuItemConfig> GetAllWheelItems()
        {
            if (!_config.Menus.TryGetValue("cad.global", out SceneMenuConfig global))
                return Enumerable.Empty<MenuItemConfig>();
            return global.Rings.SelectMany(ring => ring.Items);
        }

        private void SaveCellAppearanceChanges()
        {
            // The config is persisted first. The reload that follows re-evaluates which reset
            // buttons apply, now that overrides have changed.
            _saved(_config);
            LoadSelectedCellAppearance();
            RefreshWheelGrid();
            RefreshPreview();
        }
        private void ApplySelectedCellFontSize()
        {
            if (_updatingCellAppearance || !TryGetSelectedWheelItem(out MenuItemConfig item)) return;
            // A size of 0 stores "auto-fit", matching the FontSizePx <= 0 test used when loading.
            item.FontSizePx = _autoFitCellFont.Checked ? 0 : (int)_cellFontSize.Value;
            // Unlike the other appearance savers, this one does not reload the editor. Reloading
            // would rewrite the very controls whose change events called it.
            _cellFontSize.Enabled = !_autoFitCellFont.Checked;
            _saved(_config);
            RefreshWheelGrid();
            RefreshPreview();
        }
        private static Color ParseHtmlColor(string value, Color fallback)
        {
            // Text that ColorTranslator cannot parse throws, and then the fallback colour is
            // returned.
            try { return ColorTranslator.FromHtml(value ?? ""); }
            catch { return fallback; }
        }
        private void ClearSelectedWheelCell()
        {
            if (!_config.Menus.TryGetValue("cad.global", out SceneMenuConfig global)) return;
            int ringIndex = (int)_catalogTarget.Ring.Value - 1;
            int slotIndex = (int)_catalogTarget.Slot.Value - 1;
            RingConfig ring = global.Rings.FirstOrDefault(item => item.Index == ringIndex);
            if (ring == null) return;
            // RemoveAll deletes every item in that slot, including duplicates. The count reports
            // how many were removed.
            int removed = ring.Items.RemoveAll(item => item.Slot == slotIndex);
            if (removed == 0)
            {
                MessageBox.Show(this, "当前选中的格子已经是空的。", "无需清空", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _saved(_config);
            RefreshWheelGrid();
            RefreshPreview();
            LoadSelectedCellAppearance();
            MessageBox.Show(this, $"已清空第 {ringIndex + 1} 圈 / 第 {slotIndex + 1} 格。", "清空完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void ClearCurrentWheel()
        {
            if (!_config.Menus.TryGetValue("cad.global", out SceneMenuConfig global)) return;
            // The count only covers wheel placements. Custom commands and categories are stored
            // elsewhere and are left alone.
            int assignedCount = global.Rings.Sum(ring => ring.Items.Count);
            if (assignedCount == 0)
            {
                MessageBox.Show(this, "当前轮盘没有已配置的格子。", "无需清空", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(this, $"确定清空当前轮盘上的全部 {assignedCount} 个格子吗？\n\n自定义命令和分类会保留。", "清空当前轮盘", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // Rings themselves are kept, so ring count, slots and diameters are not affected.
            foreach (RingConfig ring in global.Rings) ring.Items.Clear();
            _saved(_config);
            RefreshWheelGrid();
            RefreshPreview();
            SelectFirstEmptyWheelCell();
        }
        private void ExportSettingsBackup()
        {
            using (SaveFileDialog dialog = new SaveFileDialog
            {
                Title = "导出青禾CAD轮盘插件设置备份",
                Filter = "青禾CAD轮盘插件设置备份|*.xylpbackup|JSON 文件|*.json",
                DefaultExt = "xylpbackup",
                AddExtension = true,
                FileName = $"青禾CAD轮盘插件设置-{DateTime.Now:yyyyMMdd-HHmm}.xylpbackup"
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Pending appearance control values are copied into _config before writing, so
                    // the file matches what the window shows.
                    ApplyAppearanceToConfig();
                    SettingsBackupService.Export(dialog.FileName, _config);
                    MessageBox.Show(this, "设置备份已导出。背景图片也已包含在备份中。", "导出完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    Logger.Error("导出设置备份失败。", ex);
                    MessageBox.Show(this, ex.Message, "导出失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void ImportSettingsBackup()
        {
            using (OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "导入青禾CAD轮盘插件设置备份",
                Filter = "青禾CAD轮盘插件设置备份|*.xylpbackup;*.json|所有文件|*.*",
                CheckFileExists = true
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                if (MessageBox.Show(this, "导入会替换当前轮盘、命令、分类、背景和触发设置。是否继续？",
                    "导入设置备份", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                try
                {
                    // The current settings are flushed and backed up before anything is replaced.
                    // If Import throws, _config is untouched, and the backup file already exists.
                    ApplyAppearanceToConfig();
                    string backupPath = SettingsBackupService.CreateAutomaticBackupPath("before-import");
                    SettingsBackupService.Export(backupPath, _config);
                    _config = SettingsBackupService.Import(dialog.FileName);
                    // The custom command being edited may not exist in the imported data, so the
                    // edit state is dropped.
                    _editingCustomId = "";
                    _saved(_config);
                    ReloadAllSettingsUi();
                    MessageBox.Show(this, $"设置备份已导入并立即应用。\n原设置已自动备份到：\n{backupPath}", "导入完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    Logger.Error("导入设置备份失败。", ex);
                    MessageBox.Show(this, ex.Message, "导入失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void ResetSettings()
        {
            if (MessageBox.Show(this, "恢复默认设置会重置轮盘、命令、分类、背景和触发方式。是否继续？",
                "恢复默认设置", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try
            {
                ApplyAppearanceToConfig();
                string backupPath = SettingsBackupService.CreateAutomaticBackupPath("before-reset");
                SettingsBackupService.Export(backupPath, _config);
                _config = ConfigStore.CreateDefault();
                // Defaults go through the same normalisation as loaded settings before they are
                // saved.
                ConfigStore.Normalize(_config);
                _editingCustomId = "";
                _saved(_config);
                ReloadAllSettingsUi();
                MessageBox.Show(this, $"已恢复默认设置。\n原设置已自动备份到：\n{backupPath}", "重置完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Logger.Error("恢复默认设置失败。", ex);
                MessageBox.Show(this, ex.Message, "重置失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ReloadAllSettingsUi()
        {
            LoadConfigToUi();
            RefreshCategoryOptions("自定义命令");
            FilterCatalog();
            RefreshWheelGrid();
            RefreshPreview();
            SelectFirstEmptyWheelCell();
        }

        private void HookPreviewEvents()
        {
            _preview.EnableCellSelection = true;
            // Preview cells report 0-based ring and slot indices.
            _preview.CellSelected += (_, e) => SelectWheelCell(e.RingIndex, e.Slot);
            _menuSize.ValueChanged += (_, _) => ApplyWheelGeometry();
            _centerRadius.ValueChanged += (_, _) => ApplyWheelGeometry();
            _cellFontSize.ValueChanged += (_, _) => ApplySelectedCellFontSize();
            _autoFitCellFont.CheckedChanged += (_, _) => ApplySelectedCellFontSize();
            _menuOpacity.ValueChanged += (_, _) => { _menuOpacityValue.Text = _menuOpacity.Value + "%"; RefreshPreview(); };
            _backgroundOpacity.ValueChanged += (_, _) => { _backgroundOpacityValue.Text = _backgroundOpacity.Value + "%"; RefreshPreview(); };
            _backgroundPath.TextChanged += (_, _) => RefreshPreview();
            _ringCount.ValueChanged += (_, _) => ApplyRingCount();
        }
        private void ApplyRingCount()
        {
            if (_loadingUi || _updatingRingLayout || !_config.Menus.TryGetValue("cad.global", out SceneMenuConfig global)) return;
            int requested = (int)_ringCount.Value;
            int enabledCount = global.Rings.Count(ring => ring.Enabled);
            while (global.Rings.Count < requested) global.Rings.Add(new RingConfig { Index = global.Rings.Count, Slots = 8, Enabled = true });
            // Indices are rewritten to match list positions. Lookups by Index elsewhere depend on
            // this.
            for (int i = 0; i < global.Rings.Count; i++) { global.Rings[i].Index = i; global.Rings[i].Enabled = i < requested; }
            global.MenuSizePx = (int)_menuSize.Value;
            global.CenterRadiusPx = (int)_centerRadius.Value;
            // When rings are added, the new ones are carved from the outermost enabled ring.
            // Otherwise diameters are only re-normalised.
            if (requested > enabledCount) RingDiameterLayout.SplitOutermostRing(global, enabledCount);
            else RingDiameterLayout.Normalize(global);
            // Changing Maximum can clamp Value and raise change events. The flag makes those
            // handlers return early.
            _updatingRingLayout = true;
            _catalogTarget.Ring.Maximum = requested;
            _customTarget.Ring.Maximum = requested;
            _updatingRingLayout = false;
            RebuildRingEditors();
            RefreshPreview();
            SelectFirstEmptyWheelCell();
        }

        private void RebuildRingEditors()
        {
            _updatingRingLayout = true;
            try
            {
                _ringEditors.SuspendLayout();
                _ringEditors.Controls.Clear();
                _ringSlotEditors.Clear();
                _ringDiameterEditors.Clear();
                if (!_config.Menus.TryGetValue("cad.global", out SceneMenuConfig global)) return;
                // The number of ring editors is limited to 1..4, whatever value the control holds.
                int ringCount = RuntimeCompat.Clamp((int)_ringCount.Value, 1, 4);
                while (global.Rings.Count < ringCount) global.Rings.Add(new RingConfig { Index = global.Rings.Count, Slots = 8, Enabled = true });
                global.MenuSizePx = (int)_menuSize.Value;
                global.CenterRadiusPx = (int)_centerRadius.Value;
                RingDiameterLayout.Normalize(global);
                _ringEditors.RowCount = ringCount;
                _ringEditors.RowStyles.Clear();
                int minimumDiameter = global.CenterRadiusPx * 2;
                // This is the minimum gap between neighbouring ring diameters, kept in 1..16. For
                // example, a menu of 400 and centre radius 40 give a minimum diameter of 80. With
                // 3 rings, (400-80)/3 = 106, so the step is 16. Taking the larger of ringCount and
                // the span keeps the quotient at least 1.
                int step = Math.Max(1, Math.Min(16, Math.Max(ringCount, global.MenuSizePx - minimumDiameter) / ringCount));
                for (int rowIndex = 0; rowIndex < ringCount; rowIndex++)
                {
                    RingConfig ring = global.Rings[rowIndex];
                    ring.Index = rowIndex;
                    ring.Enabled = true;
                    Label ringLabel = new Label { Text = $"第 {rowIndex + 1} 圈", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
                    Label slotLabel = new Label { Text = "格数", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight };
                    NumericUpDown slotEditor = new NumericUpDown { Dock = DockStyle.Fill };
                    ConfigureNumeric(slotEditor, 1, 32, 1);
                    slotEditor.Value = RuntimeCompat.Clamp(ring.Slots, 1, 32);
                    Label diameterLabel = new Label { Text = "直径", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight };
                    NumericUpDown diameterEditor = new NumericUpDown { Dock = DockStyle.Fill };
                    // Ring r must be at least one step wider than the centre and each inner ring.
                    // For example, row 0 of 3 with the numbers above has a minimum of 96.
                    int minimum = minimumDiameter + step * (rowIndex + 1);
                    // Inner rings leave one step for each ring outside them: row 0 of 3 gets 400 -
                    // 32 = 368. The outermost ring may go up to 900.
                    int maximum = rowIndex == ringCount - 1 ? 900 : global.MenuSizePx - step * (ringCount - rowIndex - 1);
                    // The bounds are swapped if they cross, because NumericUpDown needs Minimum <=
                    // Maximum.
                    ConfigureNumeric(diameterEditor, Math.Min(minimum, maximum), Math.Max(minimum, maximum), 10);
                    diameterEditor.Value = RuntimeCompat.Clamp(ring.DiameterPx, (int)diameterEditor.Minimum, (int)diameterEditor.Maximum);
                    // A per-iteration copy is taken so each handler sees its own row, not the loop
                    // variable's last value.
                    int capturedIndex = rowIndex;
                    slotEditor.ValueChanged += (_, _) => ApplyRingEditor(capturedIndex);
                    diameterEditor.ValueChanged += (_, _) => ApplyRingEditor(capturedIndex);
                    _ringSlotEditors.Add(slotEditor);
                    _ringDiameterEditors.Add(diameterEditor);
                    _ringEditors.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
                    _ringEditors.Controls.Add(ringLabel, 0, rowIndex);
                    _ringEditors.Controls.Add(slotLabel, 1, rowIndex);
                    _ringEditors.Controls.Add(slotEditor, 2, rowIndex);
                    _ringEditors.Controls.Add(diameterLabel, 3, rowIndex);
                    _ringEditors.Controls.Add(diameterEditor, 4, rowIndex);
                }
            }
            finally { _ringEditors.ResumeLayout(true); _updatingRingLayout = false; }
        }
        private void ApplyRingEditor(int index)
        {
            if (_loadingUi || _updatingRingLayout || !_config.Menus.TryGetValue("cad.global", out SceneMenuConfig global)) return;
            RingConfig editedRing = global.Rings.FirstOrDefault(item => item.Index == index);
            // The editor lists are indexed by row. An index outside them means the editors are out
            // of step with the rings.
            if (editedRing == null || index >= _ringSlotEditors.Count || index >= _ringDiameterEditors.Count) return;
            editedRing.Slots = (int)_ringSlotEditors[index].Value;
            editedRing.DiameterPx = (int)_ringDiameterEditors[index].Value;
            List<RingConfig> enabledRings = global.Rings.Where(item => item.Enabled).OrderBy(item => item.Index).ToList();
            // The outermost enabled ring's diameter defines the menu size, so editing it resizes
            // the whole menu. The flag stops that Value change from re-entering
            // ApplyWheelGeometry.
            if (enabledRings.Count > 0 && editedRing == enabledRings[enabledRings.Count - 1])
            {
                _updatingRingLayout = true;
                try { _menuSize.Value = RuntimeCompat.Clamp(editedRing.DiameterPx, (int)_menuSize.Minimum, (int)_menuSize.Maximum); _config.MenuSizePx = (int)_menuSize.Value; global.MenuSizePx = _config.MenuSizePx; }
                finally { _updatingRingLayout = false; }
            }
            RingDiameterLayout.Normalize(global);
            // The slot count may have shrunk, so the selected slot numbers are clamped to the new
            // maximum.
            UpdateAssignmentSlotLimit(_catalogTarget);
            UpdateAssignmentSlotLimit(_customTarget);
            // The editors are rebuilt so every row's diameter bounds reflect the new layout.
            RebuildRingEditors();
            RefreshPreview();
            SelectFirstEmptyWheelCell();
        }

        private void ApplyWheelGeometry()
        {
            if (_loadingUi || _updatingRingLayout || !_config.Menus.TryGetValue("cad.global", out SceneMenuConfig global)) return;
            _config.MenuSizePx = (int)_menuSize.Value;
            _config.CenterRadiusPx = (int)_centerRadius.Value;
            global.MenuSizePx = _config.MenuSizePx;
            global.CenterRadiusPx = _config.CenterRadiusPx;
            RingDiameterLayout.Normalize(global);
            RebuildRingEditors();
            RefreshPreview();
        }

        private void SelectWheelCell(int ringIndex, int slotIndex)
        {
            SetAssignmentTarget(_catalogTarget, ringIndex, slotIndex);
            SetAssignmentTarget(_customTarget, ringIndex, slotIndex);
            _previewSelection.Text = $"已选择：第 {ringIndex + 1} 圈 / 第 {slotIndex + 1} 格";
            LoadSelectedCellAppearance();
        }

        private void SetAssignmentTarget(AssignmentTarget assignment, int ringIndex, int slotIndex)
        {
            assignment.Ring.Value = RuntimeCompat.Clamp(ringIndex + 1, (int)assignment.Ring.Minimum, (int)assignment.Ring.Maximum);
            // The slot maximum must be updated for the new ring before Slot is set. Otherwise the
            // clamp would use the previous ring's slot count.
            UpdateAssignmentSlotLimit(assignment);
            assignment.Slot.Value = RuntimeCompat.Clamp(slotIndex + 1, (int)assignment.Slot.Minimum, (int)assignment.Slot.Maximum);
            assignment.Status.Text = $"位置：第 {ringIndex + 1} 圈 / 第 {slotIndex + 1} 格（点右侧轮盘可更换）";
        }

        private void UpdateAssignmentSlotLimit(AssignmentTarget assignment)
        {
            int ringIndex = (int)assignment.Ring.Value - 1;
            // 8 slots is assumed when the wheel or ring is not found.
            int slotCount = 8;
            if (_config.Menus.TryGetValue("cad.global", out SceneMenuConfig global))
                slotCount = global.Rings.FirstOrDefault(ring => ring.Index == ringIndex)?.Slots ?? 8;
            assignment.Slot.Maximum = RuntimeCompat.Clamp(slotCount, 1, 32);
            // Lowering Maximum may not clamp Value, so it is clamped down here explicitly.
            if (assignment.Slot.Value > assignment.Slot.Maximum) assignment.Slot.Value = assignment.Slot.Maximum;
        }
    }
}
