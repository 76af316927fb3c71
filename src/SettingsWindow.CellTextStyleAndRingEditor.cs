/*
 * Edits the text style of single wheel cells, wires the preview and layout controls to their
 * handlers, and applies per-ring slot and diameter edits to the "cad.global" menu. Every edit
 * writes straight into the shared _config object, then saves it through _saveConfig and redraws
 * the grid and preview. The _loadingUi and _updatingRingLayout flags, shared with the other parts
 * of this class, make ApplyRingEditor ignore control changes made while the form is being filled
 * or while this method resizes the menu itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace CalriVik.AutoCADPlugin
{
    internal sealed partial class SettingsWindow : Form
    {
        /// <summary>
        /// With applyToAll the color is stored once at config level, and each wheel item's own
        /// TextColor is set to "", so only the config-level value stays set. Otherwise only the
        /// selected item changes. Both paths end in one save and refresh.
        /// </summary>
        private void ApplyTextColor(string color, bool applyToAll)
        {
            if (applyToAll)
            {
                _config.TextColor = color;
                foreach (MenuItemConfig item in GetAllWheelItems()) item.TextColor = "";
            }
            else
            {
                // An empty cell or no selection leaves the config untouched and skips the save.
                if (!TryGetSelectedWheelItem(out MenuItemConfig item)) return;
                item.TextColor = color;
            }
            SaveCellAppearanceChanges();
        }
        /// <summary>
        /// Returns "none" when nothing is selected or the selected entry is not a Choice.
        /// </summary>
        private string SelectedTextEffect()
        {
            Choice choice = _textEffect.SelectedItem as Choice;
            return choice == null ? "none" : choice.Value;
        }
        private void ApplySelectedCellTextStyle()
        {
            // Text style is stored per item, so an empty cell has nothing to hold it and the user
            // is told to add a command first.
            if (!TryGetSelectedWheelItem(out MenuItemConfig item))
            {
                MessageBox.Show(this, "当前格子没有命令。请先添加命令，或在右侧预览选择一个已有命令的格子。", "无法设置文字样式", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            item.FontBold = _fontBold.Checked;
            item.TextEffect = SelectedTextEffect();
            SaveCellAppearanceChanges();
        }

        /// <summary>
        /// Order matters: the config is saved first, then the appearance editors are reloaded from
        /// it, and only then are the grid and preview redrawn, so all three show the stored state.
        /// </summary>
        private void SaveCellAppearanceChanges()
        {
            _saveConfig(_config);
            LoadSelectedCellAppearance();
            RefreshWheelGrid();
            RefreshPreview();
        }
        /// <summary>
        /// Each call adds another set of handlers, so this must run only once per window. The
        /// opacity sliders change only their percent label and the preview here, not _config.
        /// </summary>
        private void HookPreviewEvents()
        {
            _preview.EnableCellSelection = true;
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
        private void ApplyRingEditor(int index)
        {
            // Skips edits made while LoadConfigToUi fills the controls, re-entrant calls raised
            // while this method updates _menuSize, and configs that have no "cad.global" menu.
            if (_loadingUi || _updatingRingLayout || !_config.Menus.TryGetValue("cad.global", out SceneMenuConfig global)) return;
            RingConfig editedRing = global.Rings.FirstOrDefault(item => item.Index == index);
            // The ring must exist in the config and have both a slot editor and a diameter editor
            // at this index. Otherwise the edit is dropped.
            if (editedRing == null || index >= _ringSlotEditors.Count || index >= _ringDiameterEditors.Count) return;
            editedRing.Slots = (int)_ringSlotEditors[index].Value;
            editedRing.DiameterPx = (int)_ringDiameterEditors[index].Value;
            // The outermost enabled ring is the one with the highest Index, and its diameter sets
            // the whole menu size. Example: rings 0, 1 and 2 are enabled and ring 2 is set to 600
            // px. _menuSize becomes 600, clamped to its range, and that value is copied to
            // _config.MenuSizePx and to the global menu.
            List<RingConfig> enabledRings = global.Rings.Where(item => item.Enabled).OrderBy(item => item.Index).ToList();
            if (enabledRings.Count > 0 && editedRing == enabledRings[enabledRings.Count - 1])
            {
                // The flag is held while _menuSize.Value is set so that any call back into this
                // method returns early. finally clears it even if the assignment throws.
                _updatingRingLayout = true;
                try { _menuSize.Value = RuntimeCompat.Clamp(editedRing.DiameterPx, (int)_menuSize.Minimum, (int)_menuSize.Maximum); _config.MenuSizePx = (int)_menuSize.Value; global.MenuSizePx = _config.MenuSizePx; }
                finally { _updatingRingLayout = false; }
            }
            // After normalizing, both assignment targets' slot limits are updated and the editors
            // are rebuilt so they show the normalized values. Then the next empty cell is
            // selected.
            RingDiameterLayout.Normalize(global);
            UpdateAssignmentSlotLimit(_catalogTarget);
            UpdateAssignmentSlotLimit(_customTarget);
            RebuildRingEditors();
            RefreshPreview();
            SelectFirstEmptyWheelCell();
        }
    }
}
