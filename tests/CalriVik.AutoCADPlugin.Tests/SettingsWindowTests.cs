/*
 * Drives the plugin's settings window through its own buttons and fields with xUnit tests. Each
 * test checks both the config the window edits live and the config handed to its save callback.
 * Open builds and shows a window whose callback records every saved config. Answering runs a 50 ms
 * timer that notes each newly shown dialog's caption and applies the next scripted answer, falling
 * back to OK. Helpers walk the control tree and the command catalogue tree, so controls are found
 * by caption or node tag and private fields are read by reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace CalriVik.AutoCADPlugin.Tests
{
    // XYLPSZ: the window is built as CadPluginApplication.ShowSettings builds it, shown, and driven
    // through its own controls; a timer answers the dialogs it opens.
    [Collection("config-file")]
    public class SettingsWindowTests
    {
        /// <summary>
        /// Every config the window's save callback receives, in order; tests read the last one.
        /// </summary>
        private readonly List<PluginConfig> _saved = new List<PluginConfig>();

        /// <summary>
        /// A null config is replaced by the normalized default. The window is shown modelessly so
        /// the test keeps control, and saves go to _saved unless another callback is given.
        /// </summary>
        private SettingsWindow Open(PluginConfig config = null, Action<PluginConfig> apply = null)
        {
            if (config == null) { config = ConfigStore.CreateDefault(); ConfigStore.Normalize(config); }
            var window = new SettingsWindow(config, new CadCommandCatalog(), apply ?? _saved.Add, true, () => { });
            window.Show();
            return window;
        }

        /// <summary>
        /// A wrong field name throws NullReferenceException, and a wrong T throws
        /// InvalidCastException.
        /// </summary>
        private static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);

        /// <summary>
        /// The window's live config: edits through its controls change this object at once, before
        /// any save.
        /// </summary>
        private static PluginConfig Config(SettingsWindow window) => Field<PluginConfig>(window, "_config");

        /// <summary>
        /// The "cad.global" menu is the wheel every test edits, so it must exist in the config.
        /// </summary>
        private static SceneMenuConfig Wheel(SettingsWindow window) => Config(window).Menus["cad.global"];

        /// <summary>
        /// Depth-first with each parent before its children, including controls on pages that are
        /// not shown.
        /// </summary>
        private static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

        // Clicks the visible button with this caption (the same caption may sit on a hidden page).
        private static void Click(Control root, string text) =>
            All(root).OfType<Button>().First(button => button.Visible && button.Text.Replace("&", "") == text).PerformClick();

        /// <summary>
        /// Flattens every tree level so a node can be found at any depth.
        /// </summary>
        private static IEnumerable<TreeNode> Nodes(TreeNodeCollection nodes) =>
            nodes.Cast<TreeNode>().SelectMany(node => new[] { node }.Concat(Nodes(node.Nodes)));

        /// <summary>
        /// Finds the first node anywhere whose Tag passes the test and throws if there is none.
        /// </summary>
        private static TreeNode Node(SettingsWindow window, Func<object, bool> tag) =>
            Nodes(Field<TreeView>(window, "_catalogTree").Nodes).First(node => tag(node.Tag));

        /// <summary>
        /// Top-level captions read as name, two spaces and a count, e.g. "绘图  (2)"; matching on
        /// name plus "  (" keeps a name from matching a longer one that begins with it.
        /// </summary>
        private static TreeNode Category(SettingsWindow window, string name) =>
            Field<TreeView>(window, "_catalogTree").Nodes.Cast<TreeNode>().First(node => node.Text.StartsWith(name + "  ("));

        /// <summary>
        /// Setting DialogResult closes a modal dialog and returns that result to the code that
        /// showed it.
        /// </summary>
        private static readonly Action<Form> Ok = dialog => dialog.DialogResult = DialogResult.OK;
        private static readonly Action<Form> Yes = dialog => dialog.DialogResult = DialogResult.Yes;

        // Types into the dialog's text box (a file dialog's name box) and presses the button.
        private static Action<Form> Type(string text, string button) => dialog =>
        {
            // Only a DropDown-style combo box takes typed text, so DropDownList ones are passed
            // over.
            All(dialog).First(control => control is TextBox || control is ComboBox { DropDownStyle: ComboBoxStyle.DropDown }).Text = text;
            Click(dialog, button);
        };

        // Runs the action while each dialog it opens gets the next answer; returns their captions.
        private static List<string> Answering(Form window, Action action, params Action<Form>[] answers)
        {
            // Captions in the order the dialogs were first seen; the nth dialog gets answers[n-1].
            var captions = new List<string>();
            // Each dialog is added once, so one still open on a later tick is not answered twice.
            var answered = new HashSet<Form>();
            using var timer = new Timer { Interval = 50 };
            // The timer ticks on the UI thread inside the modal loop of whatever the action shows,
            // so answers arrive while action() is still blocked.
            timer.Tick += (_, _) =>
            {
                // Copied with ToList because answering a dialog can close it and change OpenForms
                // during the loop.
                foreach (Form dialog in Application.OpenForms.Cast<Form>().ToList())
                {
                    // Skips the settings window itself, hidden forms and forms already answered.
                    if (dialog == window || !dialog.Visible || !answered.Add(dialog)) continue;
                    captions.Add(dialog.Text);
                    // Dialogs beyond the script get Ok; with answers Yes and Ok, for example, a
                    // third dialog also gets Ok. If an answer throws, the dialog is cancelled so
                    // the action can return.
                    try { (captions.Count <= answers.Length ? answers[captions.Count - 1] : Ok)(dialog); }
                    catch { dialog.DialogResult = DialogResult.Cancel; }
                }
            };
            timer.Start();
            action();
            // The timer is disposed on return, so a dialog opened after the action is not
            // answered.
            return captions;
        }

        [Fact]
        public void BasicPageImeStatus()
        {
            using var window = Open();
            var status = Field<Label>(window, "_imeBasicStatus");
            // The button opens the IME dialog; switching off and saving there saves at once.
            var captions = Answering(window, () => Click(window, "打开输入法设置"), dialog =>
            {
                All(dialog).OfType<CheckBox>().First(box => box.Text == "启用输入法自动切换").Checked = false;
                Click(dialog, "保存并应用");
            });
            Assert.Equal(new[] { "CAD 输入法自动切换设置" }, captions);
            Assert.False(_saved.Last().ImeSwitch.Enabled);
            // The status label shows the disabled text once the dialog has closed.
            Assert.Equal("当前未启用 · 点击右侧按钮进行设置", status.Text);
        }

        // XYLPSZ: one window, however often it is typed, built by the program with its own save
        // path: "应用并保存" writes the config that the wheel and the trigger then read.
        [Fact]
        public void SettingsCommandOpensOneWindowThatSavesTheConfigTheProgramRuns()
        {
            // Runs with the plugin loaded, so ShowSettings uses the program's own config and save
            // path.
            TestEnvironment.WhileLoaded(() =>
            {
                CadPlugin.ShowSettings();
                // A second call must reuse the open window; Single below fails if two exist.
                CadPlugin.ShowSettings();
                var window = Application.OpenForms.OfType<SettingsWindow>().Single();
                // The combo's items follow the key order of TriggerModes.All, so MiddleHold's
                // index among those keys selects it.
                Field<ComboBox>(window, "_trigger").SelectedIndex = TriggerModes.All.Keys.ToList().IndexOf(TriggerModes.MiddleHold);
                Field<NumericUpDown>(window, "_holdDelay").Value = 700;
                Assert.Equal(new[] { "完成" }, Answering(window, () => Click(window, "应用并保存")));
                var written = ConfigStore.Load();
                Assert.Equal((TriggerModes.MiddleHold, 700), (written.TriggerMode, written.HoldDelayMs));
                // The window edits the very object held in the plugin's static _config, so the
                // running wheel and trigger see the values without reloading.
                Assert.Same(Config(window), typeof(CadPluginApplication).GetField("_config", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
            });
        }

        [Fact]
        public void CatalogSearchAssignToChosenCellAndRename()
        {
            using var window = Open();
            Click(window, "命令分类");
            // Setting the text filters the tree at once.
            Field<TextBox>(window, "_search").Text = "line";
            var tree = Field<TreeView>(window, "_catalogTree");
            Assert.Contains(tree.Nodes.Cast<TreeNode>(), node => node.Text.StartsWith("绘图  (2)"));
            // Every command node left at level 1 shows LINE, so the lower-case search matches
            // upper-case names.
            Assert.All(Nodes(tree.Nodes).Where(node => node.Level == 1), node => Assert.Contains("LINE", node.Text));
            // The third cell of the first ring is picked on the preview, then LINE is added there.
            Field<RadialMenuControl>(window, "_preview").SelectCell(0, 2);
            // Nodes are found by their CadCommandInfo tag, since captions carry display names that
            // can be renamed.
            tree.SelectedNode = Node(window, tag => tag is CadCommandInfo { GlobalName: "LINE" });
            Assert.Equal(new[] { "分配完成" }, Answering(window, () => Click(window, "添加到所选格子")));
            var item = Wheel(window).Rings[0].Items.Single();
            // The cell takes slot 2 from the preview, the display name 直线 as its label, and the
            // global name as its value.
            Assert.Equal((2, "直线", "cad-command", "LINE"), (item.Slot, item.Label, item.Kind, item.Value));
            // Renaming changes only the shown name, in the tree and on the wheel.
            tree.SelectedNode = Node(window, tag => tag is CadCommandInfo { GlobalName: "LINE" });
            Assert.Equal(new[] { "修改显示名称" }, Answering(window, () => Click(window, "改名"), Type("画线", "保存名称")));
            // The override is keyed by global name, so the command run by the cell stays LINE.
            Assert.Equal("画线", Config(window).CommandDisplayNameOverrides["LINE"]);
            Assert.Equal(("画线", "LINE"), (item.Label, item.Value));
            Assert.StartsWith("画线", tree.SelectedNode.Text);
        }

        [Fact]
        public void NewCategoryBatchMoveAndBatchDelete()
        {
            using var window = Open();
            Click(window, "命令分类");
            // The new category's name goes through the dialog's text box.
            Answering(window, () => Click(window, "新建分类"), Type("常用", "确定"));
            Assert.Contains("常用", Config(window).CommandCategories);
            // Batch mode makes command nodes checkable, and each check updates the count label.
            Click(window, "批量操作");
            Node(window, tag => tag is CadCommandInfo { GlobalName: "LINE" }).Checked = true;
            Node(window, tag => tag is CadCommandInfo { GlobalName: "COPY" }).Checked = true;
            Assert.StartsWith("已选择 2 个命令", Field<Label>(window, "_batchStatus").Text);
            var captions = Answering(window, () => Click(window, "批量分类"), dialog =>
            {
                All(dialog).OfType<ComboBox>().Single().SelectedItem = "常用";
                Click(dialog, "确定");
            });
            Assert.Equal(new[] { "选择目标分类", "批量分类完成" }, captions);
            // The checks are cleared once the move is done.
            Assert.StartsWith("已选择 0 个命令", Field<Label>(window, "_batchStatus").Text);
            // Moves are stored as overrides from global command name to category.
            Assert.Equal(new[] { "COPY", "LINE" }, Config(window).CommandCategoryOverrides.Where(pair => pair.Value == "常用").Select(pair => pair.Key).OrderBy(key => key));
            // Checking the user's category deletes it; its CAD commands return to their own.
            Category(window, "常用").Checked = true;
            // The delete asks first (Yes) and then reports completion (Ok).
            Assert.Equal(new[] { "批量删除", "批量删除完成" }, Answering(window, () => Click(window, "删除"), Yes, Ok));
            Assert.DoesNotContain("常用", Config(window).CommandCategories);
            // Deleting the category also drops every override that pointed at it.
            Assert.Empty(Config(window).CommandCategoryOverrides);
        }

        [Fact]
        public void ShortcutUsageReport()
        {
            var config = ConfigStore.CreateDefault();
            // The four names give the report one of each kind of problem it counts: COPY twice in
            // different case, the alias CO, and XYLP.
            foreach (string command in new[] { "CO", "XYLP", "COPY", "copy" })
                config.CustomCommands.Add(new CustomCommandConfig { Name = command, CommandName = command, Category = "自定义命令" });
            using var window = Open(config);
            string report = null;
            // The report is read from the dialog's rich text box, and the dialog is closed with
            // its own button.
            Answering(window, () => Click(window, "检查全部快捷命令重复 / 占用"), dialog =>
            {
                report = All(dialog).OfType<RichTextBox>().Single().Text;
                Click(dialog, "关闭");
            });
            Assert.Contains("结果摘要：重复名称 1 个；插件保留命令冲突 1 个；CUI 已定义 2 个；PGP 别名 1 个", report);
            Assert.Contains("【重复】自定义列表中有 2 条使用同一执行命令", report);
            Assert.Contains("【占用】", report);
            Assert.Contains("【PGP 别名】CO → COPY", report);
            // The report's last line ends with acad.pgp.
            Assert.EndsWith("acad.pgp" + Environment.NewLine, report);
        }

        [Fact]
        public void CustomCommandNewEditRefuseAndDelete()
        {
            using var window = Open();
            Click(window, "自定义命令");
            var name = Field<TextBox>(window, "_customName");
            var command = Field<TextBox>(window, "_commandName");
            // A description or a command left empty is refused with its message.
            name.Text = "偏移";
            Assert.Equal(new[] { "内容不完整" }, Answering(window, () => Click(window, "应用并添加到轮盘")));
            // The command is typed lower-case; the saved entry below shows it upper-cased.
            name.Text = ""; command.Text = "offset";
            Assert.Equal(new[] { "内容不完整" }, Answering(window, () => Click(window, "应用并添加到轮盘")));
            Assert.Empty(Config(window).CustomCommands);
            name.Text = "偏移";
            Assert.Equal(new[] { "分配完成" }, Answering(window, () => Click(window, "应用并添加到轮盘")));
            var saved = Config(window).CustomCommands.Single();
            // The command goes into the 自定义命令 category by default.
            Assert.Equal(("偏移", "OFFSET", "自定义命令"), (saved.Name, saved.CommandName, saved.Category));
            var item = Wheel(window).Rings[0].Items.Single();
            // The cell refers to the custom command by its Id, in slot 0 of the empty first ring.
            Assert.Equal((0, "custom-command", saved.Id), (item.Slot, item.Kind, item.Value));
            // Editing the selected command keeps it and renames its wheel cell.
            name.Text = "偏移二";
            // With the command still selected, applying again edits it instead of adding a second
            // one.
            Answering(window, () => Click(window, "应用并添加到轮盘"));
            Assert.Equal("偏移二", Config(window).CustomCommands.Single().Name);
            Assert.All(Wheel(window).Rings[0].Items, cell => Assert.Equal("偏移二", cell.Label));
            // Deleting asks for confirmation and removes both the command and its wheel cell.
            Assert.Equal(new[] { "确认删除" }, Answering(window, () => Click(window, "删除"), Yes));
            Assert.Empty(Config(window).CustomCommands);
            Assert.Empty(Wheel(window).Rings[0].Items);
        }

        [Fact]
        public void ImportTemplateSavedThenFilledAndImported()
        {
            using var window = Open();
            Click(window, "自定义命令");
            // A unique name keeps runs from colliding in the shared test root.
            string path = Path.Combine(TestEnvironment.Root, "模板-" + Guid.NewGuid().ToString("N") + ".xlsx");
            Assert.Equal(new[] { "保存固定的命令批量导入模板", "模板已保存" }, Answering(window, () => Click(window, "保存模板"), Type(path, "Save")));
            // Filled as a user would, whichever order the template's titles have: a row without its
            // description takes the command's name; rows with a bad or missing command are skipped.
            using (var zip = new ZipArchive(File.Open(path, FileMode.Open), ZipArchiveMode.Update))
            {
                var entry = zip.GetEntry("xl/worksheets/sheet1.xml");
                string sheet;
                using (var reader = new StreamReader(entry.Open())) sheet = reader.ReadToEnd();
                entry.Delete();
                string rows = Row(2, "偏移一百", "OF100", "常用") + Row(3, "", "CIRCLE", "") + Row(4, "坏", "L 1", "") + Row(5, "缺命令", "", "");
                using var writer = new StreamWriter(zip.CreateEntry("xl/worksheets/sheet1.xml").Open());
                // The rows are spliced in after the last existing row, so the template's sheet
                // data must end with a closing row tag.
                writer.Write(sheet.Replace("</row></sheetData>", "</row>" + rows + "</sheetData>"));
            }
            Assert.Equal(new[] { "批量导入命令（仅支持固定模板：批量导入CAD快捷键模板.xlsx）", "批量导入命令" },
                Answering(window, () => Click(window, "批量导入"), Type(path, "Open")));
            var imported = Config(window).CustomCommands.Select(item => (item.Name, item.CommandName, item.Category));
            // Row 2 keeps its values, row 3 takes CIRCLE as its name and the default category, and
            // rows 4 and 5 are skipped.
            Assert.Equal(new[] { ("偏移一百", "OF100", "常用"), ("CIRCLE", "CIRCLE", "自定义命令") }, imported);
            // A category named in the file is added to the category list.
            Assert.Contains("常用", Config(window).CommandCategories);
        }

        /// <summary>
        /// Builds one row of inline-string cells in the template's own column order, taking each
        /// value from the header title above it; an empty value writes no cell.
        /// </summary>
        private static string Row(int number, string name, string command, string category)
        {
            var values = CommandImportService.Header.Select(title => title == "功能描述" ? name : title == "执行命令" ? command : category);
            // A cell reference is a letter from the column index plus the row number, e.g. B3 for
            // the second title in row 3.
            return $"<row r=\"{number}\">" + string.Concat(values.Select((value, i) => value.Length == 0 ? "" :
                $"<c r=\"{(char)('A' + i)}{number}\" t=\"inlineStr\"><is><t>{value}</t></is></c>")) + "</row>";
        }

        [Fact]
        public void WheelSettingsRingsAppearanceBackgroundAndClearing()
        {
            using var window = Open();
            Click(window, "轮盘设置");
            var wheel = Wheel(window);
            Field<NumericUpDown>(window, "_ringCount").Value = 2;
            // Going from one ring to two gives diameters 304 and 520.
            Assert.Equal(new[] { 304, 520 }, wheel.Rings.Select(ring => ring.DiameterPx));
            Field<List<NumericUpDown>>(window, "_ringSlotEditors")[1].Value = 12;
            Field<List<NumericUpDown>>(window, "_ringDiameterEditors")[0].Value = 300;
            Assert.Equal((12, 300), (wheel.Rings[1].Slots, wheel.Rings[0].DiameterPx));
            // The menu size sets the outer ring's diameter, here 600.
            Field<NumericUpDown>(window, "_menuSize").Value = 600;
            Assert.Equal(600, wheel.Rings[1].DiameterPx);
            // Slot 11 is the last of the 12 slots set above.
            wheel.Rings[1].Items.Add(new MenuItemConfig { Slot = 11, Label = "圆", Value = "CIRCLE" });
            Field<RadialMenuControl>(window, "_preview").SelectCell(1, 11);
            Field<ComboBox>(window, "_fontFamily").SelectedItem = "宋体";
            // Two visible buttons share this caption; Click takes the first and the line below the
            // last, each applying its own setting to the selected cell.
            Click(window, "当前格");
            Field<CheckBox>(window, "_fontBold").Checked = true;
            All(window).OfType<Button>().Where(button => button.Visible && button.Text == "当前格").Last().PerformClick();
            var cell = wheel.Rings[1].Items.Single();
            Assert.Equal(("宋体", true), (cell.FontFamily, cell.FontBold));
            // Auto-fit is turned off so the fixed size of 20 is stored on the cell.
            Field<CheckBox>(window, "_autoFitCellFont").Checked = false;
            Field<NumericUpDown>(window, "_cellFontSize").Value = 20;
            Assert.Equal(20, cell.FontSizePx);
            // The colour dialog hands its pick to ApplyTextColor.
            typeof(SettingsWindow).GetMethod("ApplyTextColor", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(window, new object[] { "#FF0000", false });
            Assert.Equal(("#FF0000", "#FF0000"), (cell.TextColor, Field<TextBox>(window, "_textColor").Text));
            // Opacity and background go into the config on save.
            Click(window, "基础");
            Field<TrackBar>(window, "_menuOpacity").Value = 60;
            string image = Path.Combine(TestEnvironment.Root, "背景.png");
            using (var bitmap = new Bitmap(8, 8)) bitmap.Save(image);
            Assert.Equal(new[] { "选择轮盘背景图片" }, Answering(window, () => Click(window, "选图"), Type(image, "Open")));
            Answering(window, () => Click(window, "应用并保存"));
            // Opacity and background are read from the config passed to the save callback.
            Assert.Equal((60, image), (_saved.Last().OpacityPercent, wheel.BackgroundImagePath));
            Click(window, "轮盘设置");
            // Clearing one cell needs no confirmation, only a completion notice.
            Assert.Equal(new[] { "清空完成" }, Answering(window, () => Click(window, "清空当前格子")));
            Assert.Empty(wheel.Rings[1].Items);
            wheel.Rings[0].Items.Add(new MenuItemConfig { Slot = 0, Label = "圆", Value = "CIRCLE" });
            // Clearing the wheel asks first, then empties every ring.
            Assert.Equal(new[] { "清空当前轮盘" }, Answering(window, () => Click(window, "清空当前轮盘"), Yes));
            Assert.All(wheel.Rings, ring => Assert.Empty(ring.Items));
        }

        [Fact]
        public void BackupExportImportAndResetWithItsBackup()
        {
            using var window = Open();
            Wheel(window).Rings[0].Items.Add(new MenuItemConfig { Slot = 1, Label = "圆", Value = "CIRCLE" });
            string backup = Path.Combine(TestEnvironment.Root, Guid.NewGuid().ToString("N") + ".xylpbackup");
            Assert.Equal(new[] { "导出青禾CAD轮盘插件设置备份", "导出完成" }, Answering(window, () => Click(window, "导出设置备份"), Type(backup, "Save")));
            Wheel(window).Rings[0].Items.Clear();
            // Import asks for the file, then for confirmation (Yes), then reports completion.
            Assert.Equal(new[] { "导入青禾CAD轮盘插件设置备份", "导入设置备份", "导入完成" }, Answering(window, () => Click(window, "导入设置备份"), Type(backup, "Open"), Yes));
            Assert.Equal("CIRCLE", Wheel(window).Rings[0].Items.Single().Value);
            // Reset writes an automatic backup before clearing the wheel.
            Assert.Equal(new[] { "恢复默认设置", "重置完成" }, Answering(window, () => Click(window, "恢复默认设置"), Yes));
            Assert.Empty(Wheel(window).Rings[0].Items);
            // Exactly one before-reset file must sit in the automatic backup directory; it is
            // deleted afterwards so a later run again finds just one.
            string automatic = Directory.GetFiles(Path.GetDirectoryName(SettingsBackupService.CreateAutomaticBackupPath("x")), "before-reset-*").Single();
            Assert.Equal("CIRCLE", SettingsBackupService.Import(automatic).Menus["cad.global"].Rings[0].Items.Single().Value);
            File.Delete(automatic);
        }

        [Fact]
        public void RingEditingRules()
        {
            using var window = Open();
            var wheel = Wheel(window);
            var rings = Field<NumericUpDown>(window, "_ringCount");
            rings.Value = 3;
            // Three rings are indexed 0 to 2, the outer one is 520, and diameters grow outward.
            Assert.Equal(new[] { 0, 1, 2 }, wheel.Rings.Select(ring => ring.Index));
            Assert.Equal(520, wheel.Rings.Last().DiameterPx);
            Assert.True(wheel.Rings.Zip(wheel.Rings.Skip(1), (inner, outer) => inner.DiameterPx < outer.DiameterPx).All(ascending => ascending));
            // Fewer rings only switch the outer ones off; their cells come back with them.
            wheel.Rings[2].Items.Add(new MenuItemConfig { Slot = 0, Value = "LINE" });
            // Lowering the count only disables the outer rings, so their cells survive.
            rings.Value = 1;
            Assert.Equal(new[] { true, false, false }, wheel.Rings.Select(ring => ring.Enabled));
            rings.Value = 3;
            Assert.Single(wheel.Rings[2].Items);
            // A ring's slot count limits the slot that can be picked on it.
            var target = Field<object>(window, "_catalogTarget");
            var slot = (NumericUpDown)target.GetType().GetProperty("Slot").GetValue(target);
            Field<RadialMenuControl>(window, "_preview").SelectCell(0, 7);
            Field<List<NumericUpDown>>(window, "_ringSlotEditors")[0].Value = 4;
            // With slot 7 picked, lowering the first ring to 4 slots brings both its slot count
            // and the picker's maximum to 4.
            Assert.Equal((4, 4m), (wheel.Rings[0].Slots, slot.Maximum));
        }

        [Fact]
        public void CellAppearanceRules()
        {
            using var window = Open();
            var ring = Wheel(window).Rings[0];
            ring.Items.Add(new MenuItemConfig { Slot = 0, Label = "直线", Value = "LINE", TextColor = "#00FF00", FontBold = true, TextEffect = "shadow" });
            ring.Items.Add(new MenuItemConfig { Slot = 1, Label = "圆", Value = "CIRCLE", TextColor = "#0000FF" });
            // Selecting a cell loads its own style into the editors and enables the reset link.
            Field<RadialMenuControl>(window, "_preview").SelectCell(0, 0);
            Assert.Equal("#00FF00", Field<TextBox>(window, "_textColor").Text);
            Assert.True(Field<LinkLabel>(window, "_resetTextStyle").Enabled);
            // "All cells" sets the shared style and drops every cell's own.
            Click(window, "轮盘设置");
            Field<CheckBox>(window, "_fontBold").Checked = false;
            All(window).OfType<Button>().Where(button => button.Visible && button.Text == "全部格").Last().PerformClick();
            // Bold is reset to null, meaning the shared style, and the effect to empty.
            Assert.All(ring.Items, item => Assert.Equal((null, ""), (item.FontBold, item.TextEffect)));
            Click(window, "普通文字");
            Assert.All(ring.Items, item => Assert.Equal("", item.TextColor));
            // With no cell colour left, the box shows the default colour.
            Assert.Equal("默认 #1E2935", Field<TextBox>(window, "_textColor").Text);
            // A command put on a filled cell keeps that cell's look.
            ring.Items[0].FontSizePx = 18;
            Click(window, "命令分类");
            Field<TreeView>(window, "_catalogTree").SelectedNode = Node(window, tag => tag is CadCommandInfo { GlobalName: "COPY" });
            Answering(window, () => Click(window, "添加到所选格子"));
            var cell = ring.Items.Single(item => item.Slot == 0);
            Assert.Equal(("COPY", 18), (cell.Value, cell.FontSizePx));
        }

        [Fact]
        public void CategoryRules()
        {
            var config = ConfigStore.CreateDefault();
            config.CommandCategories.Add("常用");
            config.CommandCategoryOverrides["LINE"] = "常用";
            config.CustomCommands.Add(new CustomCommandConfig { Name = "偏移", CommandName = "OFFSET", Category = "常用" });
            using var window = Open(config);
            Click(window, "命令分类");
            // A user's category stays in the tree while a search finds nothing in it.
            Field<TextBox>(window, "_search").Text = "CIRCLE";
            // The user category stays in the tree with a count of 0 while the search finds nothing
            // in it.
            Assert.Contains(Field<TreeView>(window, "_catalogTree").Nodes.Cast<TreeNode>(), node => node.Text == "常用  (0)");
            Field<TextBox>(window, "_search").Text = "";
            // Built-in categories and "自定义命令" cannot be deleted.
            var tree = Field<TreeView>(window, "_catalogTree");
            tree.SelectedNode = Category(window, "绘图");
            // Deleting a built-in category is refused with a notice.
            Assert.Equal(new[] { "不能删除" }, Answering(window, () => Click(window, "删除")));
            // A name already there is not added twice.
            Assert.Equal(new[] { "新建命令分类", "分类已存在" }, Answering(window, () => Click(window, "新建分类"), Type("常用", "确定")));
            // The test's own config object is checked, since the window edits the object it was
            // given.
            Assert.Single(config.CommandCategories, "常用");
            // Deleting one category keeps its custom commands under "自定义命令" and lets its CAD
            // commands fall back to their own category.
            tree.SelectedNode = Category(window, "常用");
            Answering(window, () => Click(window, "删除"), Yes);
            Assert.Equal("自定义命令", config.CustomCommands.Single().Category);
            Assert.Empty(config.CommandCategoryOverrides);
            // With the override gone, LINE falls back to 绘图.
            Assert.Equal("绘图", CommandCategoryCatalog.Categorize(new CadCommandCatalog().GetAll(false).First(command => command.GlobalName == "LINE"), config));
        }
    }
}
