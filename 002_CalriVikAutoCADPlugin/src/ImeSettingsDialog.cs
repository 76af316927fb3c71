using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;

namespace CalriVik.AutoCADPlugin
{
    internal sealed class ImeSettingsDialog : Form
    {
        private static readonly Color Canvas = Color.FromArgb(242, 245, 248);
        private static readonly Color Surface = Color.White;
        private static readonly Color Ink = Color.FromArgb(30, 41, 53);
        private static readonly Color Muted = Color.FromArgb(99, 115, 129);
        private static readonly Color Border = Color.FromArgb(215, 223, 230);
        private static readonly Color Accent = Color.FromArgb(0, 146, 174);
        private static readonly Color Header = Color.FromArgb(28, 38, 49);

        private readonly Action<ImeSwitchConfig> _saved;
        private bool _loadingLanguage;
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

        public ImeSettingsDialog(ImeSwitchConfig? source, Action<ImeSwitchConfig>? saved)
        {
            // A missing callback becomes a no-op, so SaveAndClose can always call it.
            _saved = saved ?? (_ => { });
            Text = "CAD 输入法自动切换设置";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(760, 680);
            Size = new Size(900, 770);
            Font = new Font("Microsoft YaHei UI", 9F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Canvas;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BuildUi();
            // The dialog edits a copy. Cancel leaves the caller's object untouched, and a save
            // hands a new config to the callback.
            LoadConfiguration(Clone(source ?? new ImeSwitchConfig()));
            UpdateEnabledState();
        }

        private void BuildUi()
        {
            // Docked controls lay out in reverse order of adding. The header is added last, so it
            // takes the top edge first, then the footer takes the bottom and content fills the
            // rest.
            var header = new Panel { Dock = DockStyle.Top, Height = 78, BackColor = Header, Padding = new Padding(24, 15, 24, 10) };
            var title = new Label { Text = "CAD 输入法自动切换", Dock = DockStyle.Top, Height = 29, Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Bold), ForeColor = Color.White };
            var subtitle = new Label { Text = "仅在当前 AutoCAD 位于前台时切换；离开 CAD 立即停止干预", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(201, 213, 222) };
            // The title is added after the subtitle, so it docks at the top and the subtitle fills
            // below it.
            header.Controls.Add(subtitle);
            header.Controls.Add(title);

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 66, Padding = new Padding(20, 13, 20, 12), BackColor = Surface };
            var save = CreateButton("保存并应用", 112, primary: true);
            save.Dock = DockStyle.Right;
            save.Click += (_, _) => SaveAndClose();
            var cancel = CreateButton("取消", 82);
            cancel.Dock = DockStyle.Right;
            cancel.Margin = new Padding(8, 0, 0, 0);
            cancel.Click += (_, _) => Close();
            var reset = CreateButton("恢复推荐", 96);
            reset.Dock = DockStyle.Left;
            reset.Click += (_, _) => RestoreRecommended();
            // Cancel is added before save, so save sits at the far right and cancel to its left.
            footer.Controls.Add(cancel);
            footer.Controls.Add(save);
            footer.Controls.Add(reset);

            var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 16, 20, 16), AutoScroll = true, BackColor = Canvas };
            // The table grows with its cards, and the AutoScroll content panel scrolls once it is
            // taller than the window.
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 1,
                RowCount = 5,
                GrowStyle = TableLayoutPanelGrowStyle.AddRows
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.Controls.Add(BuildEnabledCard(), 0, 0);
            layout.Controls.Add(BuildBehaviorCard(), 0, 1);
            layout.Controls.Add(BuildLanguageCard(), 0, 2);
            layout.Controls.Add(BuildCommandCard(), 0, 3);
            _status.Dock = DockStyle.Top;
            _status.AutoSize = true;
            // A width limit with zero height makes the AutoSize label wrap long status text
            // instead of growing sideways.
            _status.MaximumSize = new Size(820, 0);
            _status.Padding = new Padding(4, 10, 4, 4);
            _status.ForeColor = Muted;
            layout.Controls.Add(_status, 0, 4);
            content.Controls.Add(layout);
            Controls.Add(content);
            Controls.Add(footer);
            Controls.Add(header);
            AcceptButton = save;
            CancelButton = cancel;
        }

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
            _enabled.CheckedChanged += (_, _) => UpdateEnabledState();
            _enabledHint.Text = "编辑已有文字按内容判断；新建文字和其他命令按下方名单。";
            _enabledHint.Dock = DockStyle.Fill;
            _enabledHint.ForeColor = Muted;
            // The hint is added first so the checkbox docks at the top and the hint fills beneath
            // it.
            _enabledCard.Controls.Add(_enabledHint);
            _enabledCard.Controls.Add(_enabled);
            return _enabledCard;
        }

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

        private Control BuildLanguageCard()
        {
            var card = CreateCard(178);
            var title = CreateSectionTitle("CAD 使用的输入法");
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(0, 2, 0, 0) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 152F));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 33F));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            ConfigureLanguageCombo(_inputMethod);
            // Programmatic selections made by SelectLanguage set _loadingLanguage, so they keep
            // the unavailable flag. Only a choice the user makes clears it and removes the
            // warning.
            _inputMethod.SelectedIndexChanged += (_, _) => { if (!_loadingLanguage) { _configuredInputMethodUnavailable = false; UpdateLanguageWarning(); UpdateStatus(); } };
            grid.Controls.Add(CreateFieldLabel("同一个输入法"), 0, 0);
            grid.Controls.Add(_inputMethod, 1, 0);
            grid.Controls.Add(new Label { Text = "英文和中文共用上面这个输入法；只在进入命令、编辑框或结束命令时切换一次，之后可手动切换，不会锁定。", Dock = DockStyle.Fill, AutoSize = false, ForeColor = Muted, TextAlign = ContentAlignment.MiddleLeft }, 1, 1);
            _inputMethodWarning.Dock = DockStyle.Fill;
            _inputMethodWarning.AutoSize = false;
            _inputMethodWarning.ForeColor = Color.FromArgb(190, 82, 35);
            _inputMethodWarning.TextAlign = ContentAlignment.MiddleLeft;
            grid.Controls.Add(_inputMethodWarning, 1, 2);
            card.Controls.Add(grid);
            card.Controls.Add(title);
            return card;
        }

        private Control BuildCommandCard()
        {
            var card = CreateCard(260);
            var title = CreateSectionTitle("需要中文输入的命令");
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(0, 3, 0, 0) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58F));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42F));

            var left = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(0, 25, 10, 0), ColumnCount = 1, RowCount = 2 };
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            var recommendedHeader = new Panel { Dock = DockStyle.Fill };
            recommendedHeader.Controls.Add(new Label { Text = "系统推荐（勾选即生效）", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Muted });
            var invert = CreateButton("反选", 58);
            invert.Dock = DockStyle.Right;
            invert.Click += (_, _) => InvertRecommendedCommands();
            var selectAll = CreateButton("全选", 58);
            selectAll.Dock = DockStyle.Right;
            selectAll.Click += (_, _) => SetAllRecommendedCommands(true);
            recommendedHeader.Controls.Add(invert);
            recommendedHeader.Controls.Add(selectAll);
            _recommendedCommands.Dock = DockStyle.Fill;
            _recommendedCommands.CheckOnClick = true;
            _recommendedCommands.MultiColumn = true;
            _recommendedCommands.ColumnWidth = 108;
            _recommendedCommands.IntegralHeight = false;
            _recommendedCommands.BorderStyle = BorderStyle.FixedSingle;
            // ItemCheck fires before the check state changes, so UpdateStatus is posted to run
            // afterwards, when CheckedItems already holds the new state. The handle check skips
            // this while items are added in LoadConfiguration, before the window exists, because
            // BeginInvoke needs a handle.
            _recommendedCommands.ItemCheck += (_, _) => { if (IsHandleCreated) BeginInvoke(new Action(UpdateStatus)); };
            left.Controls.Add(recommendedHeader, 0, 0);
            left.Controls.Add(_recommendedCommands, 0, 1);

            var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 25, 0, 0) };
            right.Controls.Add(new Label { Text = "第三方 / LISP 完整命令", Dock = DockStyle.Top, Height = 25, ForeColor = Muted });
            var input = new Panel { Dock = DockStyle.Top, Height = 34 };
            _customCommand.Dock = DockStyle.Fill;
            // Input is forced to upper case, matching the upper-case command names it is compared
            // with ignoring case.
            _customCommand.CharacterCasing = CharacterCasing.Upper;
            // The key press is suppressed so Enter only adds the command and does not reach the
            // text box.
            _customCommand.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { AddCustomCommand(); e.SuppressKeyPress = true; } };
            var add = CreateButton("添加", 66, primary: true);
            add.Dock = DockStyle.Right;
            add.Click += (_, _) => AddCustomCommand();
            input.Controls.Add(_customCommand);
            input.Controls.Add(add);
            _customCommands.Dock = DockStyle.Fill;
            _customCommands.BorderStyle = BorderStyle.FixedSingle;
            var delete = CreateButton("删除所选", 86);
            delete.Dock = DockStyle.Bottom;
            delete.Height = 32;
            delete.Click += (_, _) => DeleteCustomCommand();
            // The list is brought to the front so it docks last, filling the space between the top
            // input row and the bottom delete button.
            right.Controls.Add(_customCommands);
            right.Controls.Add(delete);
            right.Controls.Add(input);
            _customCommands.BringToFront();

            grid.Controls.Add(left, 0, 0);
            grid.Controls.Add(right, 1, 0);
            card.Controls.Add(grid);
            card.Controls.Add(title);
            return card;
        }

        private void LoadConfiguration(ImeSwitchConfig config)
        {
            // Entries backed by a TSF profile sort before those without one, then by display name
            // ignoring case. SelectLanguage's last fallbacks take the first match, so this order
            // decides which entry they pick.
            var chineseInputMethods = ImeNativeBridge.GetInstalledLanguages(true)
                .Where(choice => choice.IsChinese && choice.IsInputMethod)
                .OrderByDescending(choice => choice.TsfProfile != null)
                .ThenBy(choice => choice.DisplayName, StringComparer.CurrentCultureIgnoreCase);
            foreach (var choice in chineseInputMethods)
                _inputMethod.Items.Add(choice);
            // Set the loading flag before selecting and clear it after, so the
            // SelectedIndexChanged handler does not reset the flag that SelectLanguage returns.
            _loadingLanguage = true;
            // Items must already be in the combo here, because SelectLanguage only searches what
            // the combo holds.
            _configuredInputMethodUnavailable = SelectLanguage(_inputMethod, config.InputMethodLayoutId, config.InputMethodProfileId);
            _loadingLanguage = false;
            UpdateLanguageWarning();
            _enabled.Checked = config.Enabled;
            _directInputUsesEnglish.Checked = config.DirectInputUsesEnglish;
            _otherCommandsUseEnglish.Checked = config.OtherCommandsUseEnglish;
            _commandEndUsesEnglish.Checked = config.CommandEndUsesEnglish;
            _documentActivatedUsesEnglish.Checked = config.DocumentActivatedUsesEnglish;
            _showErrorReport.Checked = config.ShowErrorReport;

            // Matching is case-insensitive, so a saved "mtext" still checks the recommended
            // "MTEXT" entry.
            var selected = new HashSet<string>(config.TextCommands ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            // Items are added in ImeCommandCatalog.Recommended order, and AddCustomCommand relies
            // on this when it uses a catalog index as a list index.
            foreach (var command in ImeCommandCatalog.Recommended)
                _recommendedCommands.Items.Add(command, selected.Contains(command));
            // Saved commands that are not in the recommended catalog appear in the custom list, as
            // ImeCommandCatalog.CustomCommands returns them.
            foreach (var command in ImeCommandCatalog.CustomCommands(config))
                _customCommands.Items.Add(command);
            UpdateStatus();
        }

        private void SaveAndClose()
        {
            // Only an enabled configuration requires a chosen input method. A disabled one still
            // saves, using the fallback ids below.
            if (_enabled.Checked && _inputMethod.SelectedItem is not ImeLanguageChoice)
            {
                MessageBox.Show(this, "未检测到可用的中文输入法，请先在 Windows 中安装微软拼音、搜狗或微信输入法。", "未检测到输入法", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var selectedInputMethod = _inputMethod.SelectedItem as ImeLanguageChoice;
            // These are the same fallback layout and empty profile that RestoreRecommended passes
            // to SelectLanguage.
            string layout = selectedInputMethod?.LayoutId ?? "00000804";
            string profile = selectedInputMethod?.ProfileId ?? "";
            // English and Chinese both point at the one selected input method. Switching happens
            // between the modes inside it, not between two layouts.
            var config = new ImeSwitchConfig
            {
                Enabled = _enabled.Checked,
                DirectInputUsesEnglish = _directInputUsesEnglish.Checked,
                TextCommandsUseChinese = true,
                OtherCommandsUseEnglish = _otherCommandsUseEnglish.Checked,
                CommandEndUsesEnglish = _commandEndUsesEnglish.Checked,
                DocumentActivatedUsesEnglish = _documentActivatedUsesEnglish.Checked,
                ShowErrorReport = _showErrorReport.Checked,
                RestoreOnShutdown = false,
                InputMethodLayoutId = layout,
                InputMethodProfileId = profile,
                EnglishLayoutId = layout,
                ChineseLayoutId = layout,
                EnglishProfileId = profile,
                ChineseProfileId = profile,
                TextCommands = _recommendedCommands.CheckedItems.Cast<object>().Concat(_customCommands.Items.Cast<object>())
                    .Select(item => ImeCommandCatalog.Normalize(item?.ToString()))
                    .Where(command => command.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(command => command, StringComparer.OrdinalIgnoreCase).ToList()
            };
            // The callback runs before the dialog closes, so any exception in it leaves the window
            // open.
            _saved(config);
            DialogResult = DialogResult.OK;
            Close();
        }

        private void RestoreRecommended()
        {
            _directInputUsesEnglish.Checked = true;
            _otherCommandsUseEnglish.Checked = true;
            _commandEndUsesEnglish.Checked = true;
            _documentActivatedUsesEnglish.Checked = true;
            _showErrorReport.Checked = false;
            // Every catalog entry goes into the set, so this checks all recommended commands. The
            // lookup still goes by each item's text.
            var selected = new HashSet<string>(ImeCommandCatalog.Recommended, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < _recommendedCommands.Items.Count; i++)
                _recommendedCommands.SetItemChecked(i, selected.Contains(_recommendedCommands.Items[i]?.ToString() ?? ""));
            _customCommands.Items.Clear();
            _loadingLanguage = true;
            // An empty profile id never makes SelectLanguage return true, so a restore always
            // clears the warning. It leaves _enabled as it is.
            _configuredInputMethodUnavailable = SelectLanguage(_inputMethod, "00000804", "");
            _loadingLanguage = false;
            UpdateLanguageWarning();
            UpdateStatus();
        }

        private void AddCustomCommand()
        {
            var command = ImeCommandCatalog.Normalize(_customCommand.Text);
            // Normalization happens before validation, so the check sees the same text that will
            // be stored.
            if (!CadCommandCatalog.IsSafeCommandName(command))
            {
                MessageBox.Show(this, "只填写英文完整命令名，例如 HZQ-155、SUN-TEXT 或 MYTEXT。", "命令格式无效", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The catalog index is used directly as a list index. This holds only while the list
            // was filled in catalog order.
            var recommendedIndex = ImeCommandCatalog.Recommended
                .Select((item, index) => new { Item = item, Index = index })
                .FirstOrDefault(pair => pair.Item.Equals(command, StringComparison.OrdinalIgnoreCase))?.Index ?? -1;
            // A command that is already recommended gets checked there instead of being added to
            // the custom list, so it is never listed twice.
            if (recommendedIndex >= 0)
            {
                _recommendedCommands.SetItemChecked(recommendedIndex, true);
            }
            else if (!_customCommands.Items.Cast<object>().Any(item => item.ToString()!.Equals(command, StringComparison.OrdinalIgnoreCase)))
            {
                _customCommands.Items.Add(command);
            }
            _customCommand.Clear();
            UpdateStatus();
        }

        private void DeleteCustomCommand()
        {
            int index = _customCommands.SelectedIndex;
            if (index < 0) return;
            _customCommands.Items.RemoveAt(index);
            if (_customCommands.Items.Count > 0)
                _customCommands.SelectedIndex = Math.Min(index, _customCommands.Items.Count - 1);
            UpdateStatus();
        }

        private void SetAllRecommendedCommands(bool value)
        {
            for (int i = 0; i < _recommendedCommands.Items.Count; i++)
                _recommendedCommands.SetItemChecked(i, value);
            UpdateStatus();
        }

        private void InvertRecommendedCommands()
        {
            for (int i = 0; i < _recommendedCommands.Items.Count; i++)
                _recommendedCommands.SetItemChecked(i, !_recommendedCommands.GetItemChecked(i));
            UpdateStatus();
        }

        private void UpdateEnabledState()
        {
            _enabledCard.BackColor = _enabled.Checked ? Color.FromArgb(231, 247, 249) : Surface;
            _enabledHint.Text = _enabled.Checked
                ? "已启用：已有文字按内容判断；新建文字按下方名单；只切一次，不锁定。"
                : "当前已停用。保存后不会自动切换输入法。";
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            var languages = ImeNativeBridge.GetInstalledLanguages(false);
            bool hasIme = languages.Any(language => language.IsChinese && language.IsInputMethod);
            string state = _enabled.Checked ? "已启用" : "已停用";
            // This adds checked recommended commands and custom entries. Both lists prevent
            // duplicates between themselves through AddCustomCommand.
            int custom = _recommendedCommands.CheckedItems.Count + _customCommands.Items.Count;
            int imeCount = languages.Count(language => language.IsChinese && language.IsInputMethod);
            string language = hasIme ? $"同一输入法内部中英文模式 / {imeCount} 个具体输入法" : "缺少可用的中文输入法";
            string directMode = _directInputUsesEnglish.Checked ? "直接输入英文" : "直接输入保持当前模式";
            string commandText = custom > 0 ? $"另配置 {custom} 个中文输入命令" : "未配置额外中文命令";
            string reportMode = _showErrorReport.Checked ? "异常文本报告已开启" : "异常只记日志";
            _status.Text = $"状态：{state} · {directMode} · {language} · {commandText} · {reportMode}。\n" +
                "只操作当前 AutoCAD 输入控件；设置窗口或其他软件位于前台时不会切换。";
            // Red marks either no Chinese input method at all or a saved choice that could not be
            // honored.
            _status.ForeColor = hasIme && !_configuredInputMethodUnavailable ? Muted : Color.FromArgb(190, 70, 45);
        }

        private void UpdateLanguageWarning()
        {
            _inputMethodWarning.Text = _configuredInputMethodUnavailable
                ? "当前设置不可用；运行时将直接沿用 Windows 当前输入法，只有保存后才会更新选择。"
                : "";
        }

        /// <summary>
        /// Picks a combo entry and returns true only when a saved profile was given but could not
        /// be selected. Order of preference: the saved profile, then the profile active in Windows,
        /// then the saved layout, then the first Chinese entry, then the first entry. With no
        /// entries the selection stays as it is and the result is false.
        /// </summary>
        private static bool SelectLanguage(ComboBox combo, string layoutId, string profileId)
        {
            string preferredProfile = (profileId ?? "").Trim();
            if (preferredProfile.Length > 0)
            {
                for (int i = 0; i < combo.Items.Count; i++)
                {
                    if (combo.Items[i] is ImeLanguageChoice choice && choice.SelectionId.Equals(preferredProfile, StringComparison.OrdinalIgnoreCase))
                    {
                        combo.SelectedIndex = i;
                        return false;
                    }
                }
            }

            if (ImeTsfProfileCatalog.TryGetActiveSelectionId(out string activeProfile))
            {
                for (int i = 0; i < combo.Items.Count; i++)
                {
                    if (combo.Items[i] is ImeLanguageChoice choice && choice.SelectionId.Equals(activeProfile, StringComparison.OrdinalIgnoreCase))
                    {
                        combo.SelectedIndex = i;
                        // Falling back to the active profile still counts as unavailable when a
                        // profile was saved, so the warning shows even though an entry is
                        // selected.
                        return preferredProfile.Length > 0;
                    }
                }
            }

            if (preferredProfile.Length > 0)
            {
                // A configured language that is no longer installed must not silently become the
                // layout-only fallback, or a later save could erase its saved TSF profile.
                combo.SelectedIndex = -1;
                return true;
            }

            // An empty profile id lands here only when there is no active profile match. The
            // layout id is normalized against the same fallback used by RestoreRecommended and
            // SaveAndClose.
            string normalizedLayout = ImeNativeBridge.NormalizeLayoutId(layoutId, "00000804");
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (combo.Items[i] is ImeLanguageChoice choice && choice.IsInputMethod && ImeNativeBridge.SameLayout(choice.LayoutId, normalizedLayout))
                {
                    combo.SelectedIndex = i;
                    return false;
                }
            }
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (combo.Items[i] is ImeLanguageChoice choice && choice.IsChinese)
                {
                    combo.SelectedIndex = i;
                    return false;
                }
            }
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
            return false;
        }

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

        private static Panel CreateCard(int height)
        {
            return new Panel { Dock = DockStyle.Top, Height = height, Margin = new Padding(0, 0, 0, 10), Padding = new Padding(16, 10, 16, 10), BackColor = Surface, BorderStyle = BorderStyle.FixedSingle };
        }

        private static Label CreateSectionTitle(string text)
        {
            return new Label { Text = text, Dock = DockStyle.Top, Height = 28, Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold), ForeColor = Ink };
        }

        private static Label CreateFieldLabel(string text)
        {
            return new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Ink };
        }

        private static void ConfigureCheck(CheckBox check, string text)
        {
            check.Text = text;
            check.Dock = DockStyle.Fill;
            check.AutoSize = true;
            check.ForeColor = Ink;
        }

        private static void ConfigureLanguageCombo(ComboBox combo)
        {
            // DropDownList allows only listed entries, so SelectedItem is always an
            // ImeLanguageChoice or null.
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.Dock = DockStyle.Fill;
            combo.IntegralHeight = false;
            combo.DropDownHeight = 180;
        }

        private static Button CreateButton(string text, int width, bool primary = false)
        {
            var button = new Button { Text = text, Width = width, Height = 36 };
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = primary ? Accent : Surface;
            button.ForeColor = primary ? Color.White : Ink;
            button.Cursor = Cursors.Hand;
            button.FlatAppearance.BorderColor = primary ? Accent : Border;
            button.FlatAppearance.BorderSize = 1;
            return button;
        }
    }
}
