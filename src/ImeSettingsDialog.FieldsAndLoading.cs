/*
 * Holds the settings dialog's shared palette, its controls and its state, builds the first two
 * cards, and moves data between an ImeSwitchConfig and those controls. LoadConfiguration fills the
 * input-method combo and the two command lists from a config. The edit helpers change the lists
 * and then refresh the status line through UpdateStatus. Two flags work with the combo's change
 * handler in the other part: _loadingLanguage marks a selection made by code, and
 * _configuredInputMethodUnavailable records that the saved input method could not be selected.
 * Clone makes the copy that the dialog loads from.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;

namespace CalriVik.AutoCADPlugin
{
    internal sealed partial class ImeSettingsDialog : Form
    {
        /// <summary>
        /// Palette shared by both parts of the dialog: Canvas behind the cards, Surface for cards
        /// and plain buttons, Ink and Muted for text, Border for plain button outlines, Accent for
        /// primary buttons and Header for the top band.
        /// </summary>
        private static readonly Color Canvas = Color.FromArgb(242, 245, 248);
        private static readonly Color Surface = Color.White;
        private static readonly Color Ink = Color.FromArgb(30, 41, 53);
        private static readonly Color Muted = Color.FromArgb(99, 115, 129);
        private static readonly Color Border = Color.FromArgb(215, 223, 230);
        private static readonly Color Accent = Color.FromArgb(0, 146, 174);
        private static readonly Color Header = Color.FromArgb(28, 38, 49);

        /// <summary>
        /// Receives the config built by SaveAndClose. The constructor turns a null callback into a
        /// no-op, so SaveAndClose can call it without a check.
        /// </summary>
        private readonly Action<ImeSwitchConfig> _onSaved;
        /// <summary>
        /// True while code sets the combo's selection, so the SelectedIndexChanged handler does not
        /// treat that change as a user choice and clear _configuredInputMethodUnavailable.
        /// </summary>
        private bool _loadingLanguage;
        /// <summary>
        /// Set from SelectLanguage's result when a saved profile could not be selected. It fills
        /// the warning row and turns the status red until the user picks an entry or restores the
        /// defaults.
        /// </summary>
        private bool _configuredInputMethodUnavailable;
        private readonly CheckBox _enabled = new CheckBox();
        private readonly Panel _enabledCard = new Panel();
        private readonly CheckBox _directInputUsesEnglish = new CheckBox();
        private readonly CheckBox _otherCommandsUseEnglish = new CheckBox();
        private readonly CheckBox _commandEndUsesEnglish = new CheckBox();
        private readonly CheckBox _documentActivatedUsesEnglish = new CheckBox();
        private readonly CheckBox _showErrorReport = new CheckBox();
        private readonly ComboBox _inputMethod = new ComboBox();
        private readonly Label _inputMethodWarning = new Label();
        private readonly CheckedListBox _recommendedCommands = new CheckedListBox();
        private readonly ListBox _customCommands = new ListBox();
        private readonly TextBox _customCommand = new TextBox();
        private readonly Label _status = new Label();
        private readonly Label _enabledHint = new Label();

        /// <summary>
        /// The top card holds the master switch above a hint. The Fill hint is added before the Top
        /// check box because WinForms docks the last-added control first, so the check box takes
        /// the top strip and the hint fills the rest.
        /// </summary>
        private Control BuildEnabledCard()
        {
            _enabledCard.Dock = DockStyle.Top;
            _enabledCard.Height = 72;
            _enabledCard.Margin = new Padding(0, 0, 0, 10);
            _enabledCard.Padding = new Padding(16, 11, 16, 8);
            _enabledCard.BackColor = Surface;
            _enabledCard.BorderStyle = BorderStyle.FixedSingle;
            _enabled.Text = "启用输入法自动切换";
            _enabled.Dock = DockStyle.Top;
            _enabled.Height = 27;
            _enabled.Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold);
            _enabled.ForeColor = Ink;
            // UpdateEnabledState recolours this card, rewrites the hint and then refreshes the
            // status.
            _enabled.CheckedChanged += (_, _) => UpdateEnabledState();
            _enabledHint.Text = "编辑已有文字按内容判断；新建文字和其他命令按下方名单。";
            _enabledHint.Dock = DockStyle.Fill;
            _enabledHint.ForeColor = Muted;
            _enabledCard.Controls.Add(_enabledHint);
            _enabledCard.Controls.Add(_enabled);
            return _enabledCard;
        }

        /// <summary>
        /// Four on/off preferences sit in a two-column, three-row grid, with the error-report
        /// option on the last row spanning both columns.
        /// </summary>
        private Control BuildBehaviorCard()
        {
            var card = CreateCard(164);
            var title = CreateSectionTitle("输入偏好与切换规则");
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(0, 4, 0, 0) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33F));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33F));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 33.34F));
            ConfigureCheck(_directInputUsesEnglish, "命令行直接输入时首选英文");
            ConfigureCheck(_otherCommandsUseEnglish, "进入普通命令时切换一次英文");
            ConfigureCheck(_commandEndUsesEnglish, "命令结束、取消或失败后切一次英文");
            ConfigureCheck(_documentActivatedUsesEnglish, "切换图纸时回到英文");
            ConfigureCheck(_showErrorReport, "输入法异常时显示非阻塞文本报告（默认关闭）");
            // The status line says whether error reports are on, so toggling this box refreshes
            // it.
            _showErrorReport.CheckedChanged += (_, _) => UpdateStatus();
            grid.Controls.Add(_directInputUsesEnglish, 0, 0);
            grid.Controls.Add(_otherCommandsUseEnglish, 1, 0);
            grid.Controls.Add(_commandEndUsesEnglish, 0, 1);
            grid.Controls.Add(_documentActivatedUsesEnglish, 1, 1);
            grid.Controls.Add(_showErrorReport, 0, 2);
            grid.SetColumnSpan(_showErrorReport, 2);
            card.Controls.Add(grid);
            card.Controls.Add(title);
            return card;
        }

        /// <summary>
        /// Only the constructor calls this, with the output of Clone, so TextCommands is never null
        /// here.
        /// </summary>
        private void LoadConfiguration(ImeSwitchConfig config)
        {
            // Only Chinese input methods go into the combo. Entries with a TSF profile come first,
            // because true sorts before false when descending, and ties are ordered by name
            // ignoring case. The items must be in place before SelectLanguage, which searches
            // them.
            var chineseInputMethods = ImeNativeBridge.GetInstalledLanguages(true)
                .Where(choice => choice.IsChinese && choice.IsInputMethod)
                .OrderByDescending(choice => choice.TsfProfile != null)
                .ThenBy(choice => choice.DisplayName, StringComparer.CurrentCultureIgnoreCase);
            foreach (var choice in chineseInputMethods)
                _inputMethod.Items.Add(choice);
            // The flag brackets the selection made by code, so the combo's change handler leaves
            // the unavailable flag as SelectLanguage set it.
            _loadingLanguage = true;
            _configuredInputMethodUnavailable = SelectLanguage(_inputMethod, config.InputMethodLayoutId, config.InputMethodProfileId);
            _loadingLanguage = false;
            UpdateLanguageWarning();
            _enabled.Checked = config.Enabled;
            _directInputUsesEnglish.Checked = config.DirectInputUsesEnglish;
            _otherCommandsUseEnglish.Checked = config.OtherCommandsUseEnglish;
            _commandEndUsesEnglish.Checked = config.CommandEndUsesEnglish;
            _documentActivatedUsesEnglish.Checked = config.DocumentActivatedUsesEnglish;
            _showErrorReport.Checked = config.ShowErrorReport;

            // A recommended entry is checked when the saved list holds the same name, ignoring
            // case. Saved names outside the recommended list go to the custom list through
            // CustomCommands, which normalizes them and drops duplicates.
            var selected = new HashSet<string>(config.TextCommands ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (var command in ImeCommandCatalog.Recommended)
                _recommendedCommands.Items.Add(command, selected.Contains(command));
            foreach (var command in ImeCommandCatalog.CustomCommands(config))
                _customCommands.Items.Add(command);
            UpdateStatus();
        }

        /// <summary>
        /// The typed text is normalized first, so "_mytext" becomes "MYTEXT". When
        /// IsSafeCommandName refuses the result, a message is shown and the text stays in the box
        /// for editing.
        /// </summary>
        private void AddCustomCommand()
        {
            var command = ImeCommandCatalog.Normalize(_customCommand.Text);
            if (!CadCommandCatalog.IsSafeCommandName(command))
            {
                MessageBox.Show(this, "只填写英文完整命令名，例如 HZQ-155、SUN-TEXT 或 MYTEXT。", "命令格式无效", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The check list was filled in Recommended order, so an index found in Recommended is
            // the same item's index in the list box. A result of -1 means the name is not
            // recommended.
            var recommendedIndex = ImeCommandCatalog.Recommended
                .Select((item, index) => new { Item = item, Index = index })
                .FirstOrDefault(pair => pair.Item.Equals(command, StringComparison.OrdinalIgnoreCase))?.Index ?? -1;
            // A recommended name is checked in place instead of being copied into the custom list.
            // A custom name that is already present, in any case, is not added again, but the box
            // is still cleared.
            if (recommendedIndex >= 0)
            {
                _recommendedCommands.SetItemChecked(recommendedIndex, true);
            }
            else if (!_customCommands.Items.Cast<object>().Any(item => item.ToString().Equals(command, StringComparison.OrdinalIgnoreCase)))
            {
                _customCommands.Items.Add(command);
            }
            _customCommand.Clear();
            UpdateStatus();
        }

        /// <summary>
        /// Used by the 全选 button to check every recommended command at once.
        /// </summary>
        private void SetAllRecommendedCommands(bool value)
        {
            for (int i = 0; i < _recommendedCommands.Items.Count; i++)
                _recommendedCommands.SetItemChecked(i, value);
            UpdateStatus();
        }

        /// <summary>
        /// Flips each recommended item: with TEXT and MTEXT checked among the 17 entries, the other
        /// 15 become checked and those two become unchecked.
        /// </summary>
        private void InvertRecommendedCommands()
        {
            for (int i = 0; i < _recommendedCommands.Items.Count; i++)
                _recommendedCommands.SetItemChecked(i, !_recommendedCommands.GetItemChecked(i));
            UpdateStatus();
        }

        /// <summary>
        /// Driven by the master check box. The tint and the hint show whether switching will be
        /// active after saving.
        /// </summary>
        private void UpdateEnabledState()
        {
            _enabledCard.BackColor = _enabled.Checked ? Color.FromArgb(231, 247, 249) : Surface;
            _enabledHint.Text = _enabled.Checked
                ? "已启用：已有文字按内容判断；新建文字按下方名单；只切一次，不锁定。"
                : "当前已停用。保存后不会自动切换输入法。";
            UpdateStatus();
        }

        /// <summary>
        /// The text stays blank unless a saved input method could not be selected, so the warning
        /// row is empty in the normal case.
        /// </summary>
        private void UpdateLanguageWarning()
        {
            _inputMethodWarning.Text = _configuredInputMethodUnavailable
                ? "当前设置不可用；运行时将直接沿用 Windows 当前输入法，只有保存后才会更新选择。"
                : "";
        }

        /// <summary>
        /// TextCommandsUseChinese is forced to true and RestoreOnShutdown to false, the same values
        /// SaveAndClose writes. TextCommands becomes a new list, empty for null, so the copy shares
        /// no list with the source.
        /// </summary>
        private static ImeSwitchConfig Clone(ImeSwitchConfig source)
        {
            return new ImeSwitchConfig
            {
                Enabled = source.Enabled,
                DirectInputUsesEnglish = source.DirectInputUsesEnglish,
                TextCommandsUseChinese = true,
                OtherCommandsUseEnglish = source.OtherCommandsUseEnglish,
                CommandEndUsesEnglish = source.CommandEndUsesEnglish,
                DocumentActivatedUsesEnglish = source.DocumentActivatedUsesEnglish,
                ShowErrorReport = source.ShowErrorReport,
                RestoreOnShutdown = false,
                InputMethodLayoutId = source.InputMethodLayoutId,
                InputMethodProfileId = source.InputMethodProfileId,
                EnglishLayoutId = source.EnglishLayoutId,
                ChineseLayoutId = source.ChineseLayoutId,
                EnglishProfileId = source.EnglishProfileId,
                ChineseProfileId = source.ChineseProfileId,
                TextCommands = (source.TextCommands ?? new List<string>()).ToList()
            };
        }

        private static Label CreateFieldLabel(string text)
        {
            return new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Ink };
        }

        /// <summary>
        /// Common look for the behaviour check boxes; Dock Fill places each one in its grid cell.
        /// </summary>
        private static void ConfigureCheck(CheckBox check, string text)
        {
            check.Text = text;
            check.Dock = DockStyle.Fill;
            check.AutoSize = true;
            check.ForeColor = Ink;
        }

        /// <summary>
        /// Makes the combo a non-editable list whose drop-down stays 180 pixels high, because
        /// IntegralHeight is off.
        /// </summary>
        private static void ConfigureLanguageCombo(ComboBox combo)
        {
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.Dock = DockStyle.Fill;
            combo.IntegralHeight = false;
            combo.DropDownHeight = 180;
        }
    }
}
