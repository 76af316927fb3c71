/*
 * A WinForms dialog that edits the input-method auto-switch settings and hands a new
 * ImeSwitchConfig to a callback when the user saves. The constructor builds the layout (a header,
 * a scrolling stack of cards with a status line, and a button bar), loads a copy of the given
 * config and then syncs the enabled card. User edits only change controls; nothing reaches the
 * caller until SaveAndClose reads every control back into a fresh config, calls the callback and
 * closes with OK. SelectLanguage decides which combo entry stands for the saved input method and
 * reports when a saved profile is missing, which drives the warning row and the status colour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CalriVik.AutoCADPlugin
{
    internal sealed partial class ImeSettingsDialog : Form
    {
        /// <summary>
        /// The controls must exist before loading fills them, and the enabled card is synced last.
        /// </summary>
        public ImeSettingsDialog(ImeSwitchConfig source, Action<ImeSwitchConfig> onSaved)
        {
            _onSaved = onSaved ?? (_ => { });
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
            // Loads a clone, built from an empty default config when source is null, so the dialog
            // never holds the caller's object.
            LoadConfiguration(Clone(source ?? new ImeSwitchConfig()));
            // Setting _enabled.Checked during loading raises CheckedChanged only if the value
            // changes. With a disabled config the box stays unchecked and no event fires, so this
            // call paints the card and hint in either case.
            UpdateEnabledState();
        }

        /// <summary>
        /// Lays out a header band, a bottom button bar and a scrolling content panel that holds a
        /// one-column stack of four cards and then the status label.
        /// </summary>
        private void BuildUi()
        {
            var header = new Panel { Dock = DockStyle.Top, Height = 78, BackColor = Header, Padding = new Padding(24, 15, 24, 10) };
            var title = new Label
            {
                Text = "CAD 输入法自动切换",
                Dock = DockStyle.Top,
                Height = 29,
                Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Bold),
                ForeColor = Color.White
            };
            var note = new Label
            {
                Text = "仅在当前 AutoCAD 位于前台时切换；离开 CAD 立即停止干预",
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(201, 213, 222)
            };
            // The Fill note is added before the Top title because WinForms docks the last-added
            // control first. The same order (content, then actions, then header) is used for the
            // form below.
            header.Controls.Add(note);
            header.Controls.Add(title);

            var actions = new Panel { Dock = DockStyle.Bottom, Height = 66, Padding = new Padding(20, 13, 20, 12), BackColor = Surface };
            var save = CreateButton("保存并应用", 112, true);
            save.Dock = DockStyle.Right;
            save.Click += delegate { SaveAndClose(); };
            var cancel = CreateButton("取消", 82);
            cancel.Dock = DockStyle.Right;
            cancel.Margin = new Padding(8, 0, 0, 0);
            cancel.Click += delegate { Close(); };
            var reset = CreateButton("恢复推荐", 96);
            reset.Dock = DockStyle.Left;
            reset.Click += delegate { RestoreRecommended(); };
            // Save is added after cancel, so it is docked first and sits at the far right with
            // cancel to its left. Reset docks to the left edge.
            actions.Controls.Add(cancel);
            actions.Controls.Add(save);
            actions.Controls.Add(reset);

            // AutoScroll lets the Top-docked, auto-sized stack scroll when the window is shorter
            // than the cards.
            var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 16, 20, 16), AutoScroll = true, BackColor = Canvas };
            var stack = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 1,
                RowCount = 5,
                GrowStyle = TableLayoutPanelGrowStyle.AddRows
            };
            stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            stack.Controls.Add(BuildEnabledCard(), 0, 0);
            stack.Controls.Add(BuildBehaviorCard(), 0, 1);
            stack.Controls.Add(BuildLanguageCard(), 0, 2);
            stack.Controls.Add(BuildCommandCard(), 0, 3);
            // AutoSize with a maximum width of 820 and a height of 0 (no limit) makes the status
            // wrap onto more lines instead of growing wider.
            _status.Dock = DockStyle.Top;
            _status.AutoSize = true;
            _status.MaximumSize = new Size(820, 0);
            _status.Padding = new Padding(4, 10, 4, 4);
            _status.ForeColor = Muted;
            stack.Controls.Add(_status, 0, 4);
            content.Controls.Add(stack);

            Controls.Add(content);
            Controls.Add(actions);
            Controls.Add(header);
            // Enter saves from anywhere except the custom-command box, which keeps the key for
            // itself; Esc closes without saving.
            AcceptButton = save;
            CancelButton = cancel;
        }

        /// <summary>
        /// The card holds one combo of Chinese input methods beside a fixed 152-pixel label column,
        /// an explanatory note and a warning row.
        /// </summary>
        private Control BuildLanguageCard()
        {
            var card = CreateCard(178);
            var heading = CreateSectionTitle("CAD 使用的输入法");
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(0, 2, 0, 0) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 152));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 33));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            ConfigureLanguageCombo(_inputMethod);
            // A user pick clears the unavailable flag, since the new entry is what will be saved.
            // Selections made by code are ignored while _loadingLanguage is set.
            _inputMethod.SelectedIndexChanged += delegate
            {
                if (_loadingLanguage) return;
                _configuredInputMethodUnavailable = false;
                UpdateLanguageWarning();
                UpdateStatus();
            };
            grid.Controls.Add(CreateFieldLabel("同一个输入法"), 0, 0);
            grid.Controls.Add(_inputMethod, 1, 0);
            var usageNote = new Label
            {
                Text = "英文和中文共用上面这个输入法；只在进入命令、编辑框或结束命令时切换一次，之后可手动切换，不会锁定。",
                Dock = DockStyle.Fill,
                AutoSize = false,
                ForeColor = Muted,
                TextAlign = ContentAlignment.MiddleLeft
            };
            grid.Controls.Add(usageNote, 1, 1);
            _inputMethodWarning.Dock = DockStyle.Fill;
            _inputMethodWarning.AutoSize = false;
            _inputMethodWarning.ForeColor = Color.FromArgb(190, 82, 35);
            _inputMethodWarning.TextAlign = ContentAlignment.MiddleLeft;
            grid.Controls.Add(_inputMethodWarning, 1, 2);
            card.Controls.Add(grid);
            card.Controls.Add(heading);
            return card;
        }

        /// <summary>
        /// Checked recommended commands appear on the left and a free list of third-party or LISP
        /// commands on the right, split 58 to 42.
        /// </summary>
        private Control BuildCommandCard()
        {
            var card = CreateCard(260);
            var heading = CreateSectionTitle("需要中文输入的命令");
            var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(0, 3, 0, 0) };
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));

            var left = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(0, 25, 10, 0), ColumnCount = 1, RowCount = 2 };
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var topLine = new Panel { Dock = DockStyle.Fill };
            var listTitle = new Label { Text = "系统推荐（勾选即生效）", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Muted };
            var invert = CreateButton("反选", 58);
            invert.Dock = DockStyle.Right;
            invert.Click += delegate { InvertRecommendedCommands(); };
            var all = CreateButton("全选", 58);
            all.Dock = DockStyle.Right;
            all.Click += delegate { SetAllRecommendedCommands(true); };
            topLine.Controls.Add(listTitle);
            topLine.Controls.Add(invert);
            topLine.Controls.Add(all);
            _recommendedCommands.Dock = DockStyle.Fill;
            _recommendedCommands.CheckOnClick = true;
            _recommendedCommands.MultiColumn = true;
            _recommendedCommands.ColumnWidth = 108;
            _recommendedCommands.IntegralHeight = false;
            _recommendedCommands.BorderStyle = BorderStyle.FixedSingle;
            // ItemCheck fires before the new check state is applied, so UpdateStatus is posted to
            // run afterwards and count the new state. BeginInvoke needs a window handle, which
            // does not exist yet while the constructor fills the list.
            _recommendedCommands.ItemCheck += delegate { if (IsHandleCreated) BeginInvoke(new Action(UpdateStatus)); };
            left.Controls.Add(topLine, 0, 0);
            left.Controls.Add(_recommendedCommands, 0, 1);

            var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 25, 0, 0) };
            var customTitle = new Label { Text = "第三方 / LISP 完整命令", Dock = DockStyle.Top, Height = 25, ForeColor = Muted };
            right.Controls.Add(customTitle);
            var addRow = new Panel { Dock = DockStyle.Top, Height = 34 };
            _customCommand.Dock = DockStyle.Fill;
            // Letters are upper-cased as they are typed; AddCustomCommand still normalizes the
            // text itself.
            _customCommand.CharacterCasing = CharacterCasing.Upper;
            // A single-line text box leaves Enter to the form's accept button; marking it an input
            // key keeps it for the KeyDown handler below.
            _customCommand.PreviewKeyDown += delegate(object sender, PreviewKeyDownEventArgs e) { if (e.KeyCode == Keys.Enter) e.IsInputKey = true; };
            _customCommand.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Enter) return;
                AddCustomCommand();
                // Stops the text box from also handling Enter as a key press of its own.
                e.SuppressKeyPress = true;
            };
            var add = CreateButton("添加", 66, true);
            add.Dock = DockStyle.Right;
            add.Click += delegate { AddCustomCommand(); };
            addRow.Controls.Add(_customCommand);
            addRow.Controls.Add(add);
            _customCommands.Dock = DockStyle.Fill;
            _customCommands.BorderStyle = BorderStyle.FixedSingle;
            var remove = CreateButton("删除所选", 86);
            remove.Dock = DockStyle.Bottom;
            remove.Height = 32;
            remove.Click += delegate { DeleteCustomCommand(); };
            right.Controls.Add(_customCommands);
            right.Controls.Add(remove);
            right.Controls.Add(addRow);
            // Moving the Fill list to the front of the z-order makes it docked last, so it takes
            // only the space that the title, the add row and the delete button leave.
            _customCommands.BringToFront();
            split.Controls.Add(left, 0, 0);
            split.Controls.Add(right, 1, 0);
            card.Controls.Add(split);
            card.Controls.Add(heading);
            return card;
        }

        /// <summary>
        /// Reads every control into a new config, hands it to _onSaved and then closes with OK; the
        /// callback runs before the form closes.
        /// </summary>
        private void SaveAndClose()
        {
            // An enabled config needs an input method, so saving it without a selected entry is
            // refused and the dialog stays open. A disabled config may be saved with no entry.
            if (_enabled.Checked && !(_inputMethod.SelectedItem is ImeLanguageChoice))
            {
                MessageBox.Show(this, "未检测到可用的中文输入法，请先在 Windows 中安装微软拼音、搜狗或微信输入法。", "未检测到输入法", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // With no selection, the layout falls back to "00000804" and the profile to an empty
            // string; all six layout and profile fields then get the same pair.
            var selected = _inputMethod.SelectedItem as ImeLanguageChoice;
            string layoutId = (selected != null ? selected.LayoutId : null) ?? "00000804";
            string profileId = (selected != null ? selected.ProfileId : null) ?? "";
            // TextCommands merges the checked recommended items and all custom items, normalizes
            // them, drops duplicates ignoring case and sorts them ordinally ignoring case. For
            // example, checked TEXT and MTEXT plus custom HZQ-155 are saved as HZQ-155, MTEXT,
            // TEXT.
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
                // Compatibility fields for old configs/readers; the settings
                // dialog owns one input method, not a mandatory pair.
                InputMethodLayoutId = layoutId,
                InputMethodProfileId = profileId,
                EnglishLayoutId = layoutId,
                ChineseLayoutId = layoutId,
                EnglishProfileId = profileId,
                ChineseProfileId = profileId,
                TextCommands = _recommendedCommands.CheckedItems.Cast<object>()
                    .Concat(_customCommands.Items.Cast<object>())
                    .Select(item => ImeCommandCatalog.Normalize(item == null ? null : item.ToString()))
                    .Where(command => command.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(command => command, StringComparer.OrdinalIgnoreCase)
                    .ToList()
            };
            _onSaved(config);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Turns the four English options on and error reports off, checks every recommended
        /// command (the defaults set is the whole Recommended list) and empties the custom list.
        /// The master switch is left as it is. With an empty profile SelectLanguage never reports a
        /// missing profile, so the warning clears.
        /// </summary>
        private void RestoreRecommended()
        {
            _directInputUsesEnglish.Checked = true;
            _otherCommandsUseEnglish.Checked = true;
            _commandEndUsesEnglish.Checked = true;
            _documentActivatedUsesEnglish.Checked = true;
            _showErrorReport.Checked = false;
            var defaults = new HashSet<string>(ImeCommandCatalog.Recommended, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < _recommendedCommands.Items.Count; i++)
                _recommendedCommands.SetItemChecked(i, defaults.Contains(_recommendedCommands.Items[i] == null ? "" : _recommendedCommands.Items[i].ToString()));
            _customCommands.Items.Clear();
            _loadingLanguage = true;
            _configuredInputMethodUnavailable = SelectLanguage(_inputMethod, "00000804", "");
            _loadingLanguage = false;
            UpdateLanguageWarning();
            UpdateStatus();
        }

        /// <summary>
        /// Keeps a selection at the same position, or at the new last item: deleting index 2 of 3
        /// items selects index 1.
        /// </summary>
        private void DeleteCustomCommand()
        {
            int selected = _customCommands.SelectedIndex;
            if (selected < 0) return;
            _customCommands.Items.RemoveAt(selected);
            if (_customCommands.Items.Count > 0)
                _customCommands.SelectedIndex = Math.Min(selected, _customCommands.Items.Count - 1);
            UpdateStatus();
        }

        /// <summary>
        /// Rebuilds the status text from the current controls after edits.
        /// </summary>
        private void UpdateStatus()
        {
            // Counts the Chinese input methods installed now; two of them give "… / 2 个具体输入法", and
            // none gives the missing-input-method text.
            var languages = ImeNativeBridge.GetInstalledLanguages(false);
            bool hasChineseInputMethod = languages.Any(language => language.IsChinese && language.IsInputMethod);
            string enabledText = _enabled.Checked ? "已启用" : "已停用";
            // The count is the checked recommended items plus every custom item.
            int commandCount = _recommendedCommands.CheckedItems.Count + _customCommands.Items.Count;
            int inputMethodCount = languages.Count(language => language.IsChinese && language.IsInputMethod);
            string languageText = hasChineseInputMethod
                ? string.Format("同一输入法内部中英文模式 / {0} 个具体输入法", inputMethodCount)
                : "缺少可用的中文输入法";
            string direct = _directInputUsesEnglish.Checked ? "直接输入英文" : "直接输入保持当前模式";
            string commandText = commandCount > 0 ? string.Format("另配置 {0} 个中文输入命令", commandCount) : "未配置额外中文命令";
            string report = _showErrorReport.Checked ? "异常文本报告已开启" : "异常只记日志";
            _status.Text = "状态：" + enabledText + " · " + direct + " · " + languageText + " · " + commandText + " · " + report + "。\n只操作当前 AutoCAD 输入控件；设置窗口或其他软件位于前台时不会切换。";
            // The status turns red when no Chinese input method exists or the saved one could not
            // be selected, and stays muted otherwise.
            _status.ForeColor = !hasChineseInputMethod || _configuredInputMethodUnavailable ? Color.FromArgb(190, 70, 45) : Muted;
        }

        // The stored profile is matched first, then the active profile, then
        // the stored layout and finally the first Chinese choice. Returns true
        // when a stored profile could not be found among the choices.
        /// <summary>
        /// Picks a combo entry and returns true only when a saved profile was given but could not
        /// be selected. Order of preference: the saved profile, then the profile active in Windows,
        /// then the saved layout, then the first Chinese entry, then the first entry. With no
        /// entries the selection stays as it is and the result is false.
        /// </summary>
        private static bool SelectLanguage(ComboBox combo, string layoutId, string profileId)
        {
            // A blank profile skips the saved-profile search, and every later return is then
            // false.
            string profile = (profileId ?? "").Trim();
            if (profile.Length > 0)
            {
                for (int i = 0; i < combo.Items.Count; i++)
                {
                    var choice = combo.Items[i] as ImeLanguageChoice;
                    if (choice != null && choice.SelectionId.Equals(profile, StringComparison.OrdinalIgnoreCase))
                    {
                        combo.SelectedIndex = i;
                        return false;
                    }
                }
            }

            string activeProfile;
            // The entry matching the profile active in Windows is found by comparing SelectionId
            // strings, ignoring case.
            if (ImeTsfProfileCatalog.TryGetActiveSelectionId(out activeProfile))
            {
                for (int i = 0; i < combo.Items.Count; i++)
                {
                    var choice = combo.Items[i] as ImeLanguageChoice;
                    if (choice != null && choice.SelectionId.Equals(activeProfile, StringComparison.OrdinalIgnoreCase))
                    {
                        combo.SelectedIndex = i;
                        // A stored stale profile is still unavailable even if the
                        // active keyboard can fall back to a different IME.
                        return profile.Length > 0;
                    }
                }
            }

            if (profile.Length > 0)
            {
                // A saved profile that is neither listed nor active leaves the combo empty instead
                // of picking another entry, so the user must choose one before an enabled config
                // can be saved.
                combo.SelectedIndex = -1;
                return true;
            }

            // The layout pass calls NormalizeLayoutId with "00000804" as its second argument, the
            // same id that SaveAndClose and RestoreRecommended use.
            string preferred = ImeNativeBridge.NormalizeLayoutId(layoutId, "00000804");
            for (int i = 0; i < combo.Items.Count; i++)
            {
                var choice = combo.Items[i] as ImeLanguageChoice;
                if (choice != null && choice.IsInputMethod &&
                    ImeNativeBridge.SameLayout(choice.LayoutId, preferred))
                {
                    combo.SelectedIndex = i;
                    return false;
                }
            }
            // Every entry in this dialog's combo is a Chinese input method, so this pass selects
            // the first entry.
            for (int i = 0; i < combo.Items.Count; i++)
            {
                var choice = combo.Items[i] as ImeLanguageChoice;
                if (choice != null && choice.IsChinese)
                {
                    combo.SelectedIndex = i;
                    return false;
                }
            }
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
            return false;
        }

        /// <summary>
        /// Makes a white, bordered, Top-docked card of fixed height. Callers add their Fill content
        /// before the Top title to get the docking order they need.
        /// </summary>
        private static Panel CreateCard(int height)
        {
            return new Panel
            {
                Dock = DockStyle.Top,
                Height = height,
                Margin = new Padding(0, 0, 0, 10),
                Padding = new Padding(16, 10, 16, 10),
                BackColor = Surface,
                BorderStyle = BorderStyle.FixedSingle
            };
        }

        private static Label CreateSectionTitle(string text)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Top,
                Height = 28,
                Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold),
                ForeColor = Ink
            };
        }

        /// <summary>
        /// Makes a flat button. Primary buttons use the accent colour with white text; the others
        /// have a white face with a grey border.
        /// </summary>
        private static Button CreateButton(string text, int width, bool primary = false)
        {
            return new Button
            {
                Text = text,
                Width = width,
                Height = 36,
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Accent : Surface,
                ForeColor = primary ? Color.White : Ink,
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderColor = primary ? Accent : Border, BorderSize = 1 }
            };
        }
    }
}
