/*
 * Builds four settings tabs: help text, the command catalog, the custom command editor and the
 * basic settings. Each builder creates its local layout panels and configures controls held in
 * fields shared with the other parts of the class. It wires their events to handlers defined
 * there, such as FilterCatalog, AssignSelectedCatalogItem, SaveCustom and AssignSelectedCustom. In
 * WinForms the control added last is docked first, so the order of the Controls.Add calls decides
 * which bar sits on the outer edge and which control fills the rest.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace CalriVik.AutoCADPlugin;

internal sealed partial class SettingsWindow : Form
{
    /// <summary>
    /// The help page is one read-only RichTextBox whose text is built once when the tab is created,
    /// plus a bottom row with a button that opens the plugin folder.
    /// </summary>
    private TabPage BuildHelpTab()
    {
        // These constants are used only inside the help text below.
        const string version = "2.2.0.45";
        const string hostName = "AutoCAD";
        const string supportRangeText = "  当前安装包支持 AutoCAD 2014–2024 x64（.NET Framework 4.8）和 AutoCAD 2025–2026 x64（.NET 8），会按当前 CAD API 系列自动加载对应 DLL。\n  DLL 按 NetFramework48 与 Net8 两个目录分组；安装器只保留本机已安装 CAD 年份对应的 DLL。\n";

        TabPage page = new TabPage("功能说明")
        {
            Padding = new Padding(8),
            BackColor = Canvas
        };
        // URL detection is off, so paths and command names in the text stay plain. The config and
        // log paths are read from ConfigStore and Logger when the tab is built.
        RichTextBox help = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = Surface,
            Font = new Font("Microsoft YaHei UI", 10),
            ForeColor = Ink,
            ScrollBars = RichTextBoxScrollBars.Vertical,
            DetectUrls = false,
            Text =
                $"小阳CAD轮盘插件 · {CadHostInfo.DisplayName}\n版本：{version}\n\n" +
                "一、快捷操作\n" +
                "  Shift / Alt / Ctrl + 右键长按  打开轮盘；滑向目标格，松开立即执行\n" +
                "  XYLP                打开轮盘\n" +
                "  XYLPSZ              设置命令和轮盘\n" +
                "  XYLPZJ              重新运行插件自检\n" +
                $"  XYREFRESHCMDS       手动重新读取 {hostName} 命令库\n" +
                "  XYRESTORELOCALCMDS  重新读取当前主 CUI、局部 CUIX 和 PGP 命令\n" +
                "  XYLPMENU            修复顶部“小阳CAD轮盘”菜单\n" +
                "  XYLPIME             打开 CAD 输入法自动切换设置弹窗\n\n" +
                "二、轮盘编辑\n" +
                "  1. 先在右侧预览中单击一个格子。\n" +
                "  2. 在“命令分类”中双击分类展开/收起，再选择具体命令；命令名优先采用当前 CAD 主 CUI及已加载局部 CUIX 中的中文功能名。选中命令后可点“改名”，只改变显示名称，不改变实际执行命令。\n" +
                "  3. 点击“添加到所选格子”。文字使用真实像素字号，按扇形空间完整、均衡换行；布局会逐点校验文字矩形位于当前格内，并按格数保持可读字号下限，不跨格、不压入中心圆、不超出外圈。\n" +
                "  4. 启动及手动刷新都会读取当前 CAD 主 CUI、已加载局部 CUIX 和当前 PGP，再建立命令缓存；轮盘点击只用缓存，不实时扫描。燕秀、YX_Q 等已知外部命令仍归入第三方命令。\n" +
                "     点击“重新读取本地命令”或执行 XYRESTORELOCALCMDS，只会重建上述只读命令快照；不会删除、改写或重载 acad.pgp，也不改第三方 CUI/LISP/FAS/VLX、系统变量、用户轮盘和自定义命令。\n" +
                $"  5. 无参数命令会进入 {hostName} 原生交互流程，保留对象捕捉、动态输入和后续选点提示；带参数自定义命令按用户保存的脚本配置执行。\n" +
                $"     命令执行对 {hostName} 系统变量只读不写，不临时修改或恢复 ORTHOMODE、OSMODE、FILEDIA、CMDDIA、CMDECHO、NOMUTT 等值。\n" +
                "  6. “轮盘设置”中的总尺寸和各圈尺寸都使用直径 px，所有圈以鼠标位置为共同圆心；最外圈直径与总直径同步。轮盘文字默认宋体，字体和颜色可设置当前格或统一全部格。\n" +
                "  7. 可清空当前格子或整个轮盘；改名、字号、字体、颜色、轮盘格子和分类都会进入设置备份。\n\n" +
                "三、固定模板批量导入\n" +
                "  仅支持插件提供的 批量导入CAD快捷键模板.xlsx，不直接支持 CSV 或 TXT。\n" +
                "  点击“保存模板”取得模板；第一行固定为：执行命令 | 功能描述 | 归属分类，不可改名、换列或插入其他题头。\n" +
                "  从第 2 行开始填写；执行命令必填，功能描述留空时使用命令名，归属分类留空时使用当前分类。\n" +
                "  TXT 数据请先复制到新建的 Excel 表格，使用“数据 → 分列”拆成三列，再复制到固定模板后导入。\n" +
                "  Excel 正在打开模板时也可导入，但请先保存工作簿，插件读取的是最近一次已保存内容。\n\n" +
                "四、重复 / 占用查询\n" +
                $"  “基础”页的“检查全部快捷命令重复/占用”会检查全部自定义命令：重名、插件保留命令、当前 {hostName} CUI 命令、当前版本 acad.pgp 别名及轮盘位置。\n" +
                "  查询结果只列出已发现的重复、占用或已有定义；CUI/PGP 均未找到的命令不会显示。\n\n" +
                "五、分类与批量操作\n" +
                "  分类单击只选择，左键双击展开或收起。点击“批量操作”后才显示复选框；可全选、反选、批量分类或删除自定义项目。\n" +
                "  选择具体命令后点“改名”，可自由修改中文显示名称；SUN-017 等执行命令保持不变，已有轮盘格名称会同步更新。\n" +
                "  搜索结果始终从命令树顶部显示；勾选“搜索命令树展开”时自动展开匹配分类，不勾选时分类保持收起，由用户双击展开。\n" +
                $"  {hostName} 命令不会被删除；批量分类可把 CAD 命令和自定义命令归入自行创建的分类。\n\n" +
                "六、基础设置与备份\n" +
                "  “基础”页管理触发方式、长按时间、菜单透明度、背景图片与背景透明度，可直接打开“输入法自动切换”设置，以及管理整个轮盘的设置导入、导出和恢复默认。\n" +
                "  设置备份包含轮盘格子、命令、分类、外观、背景和触发方式；导入或重置前会自动备份当前设置。\n\n" +

                "七、CAD 输入法自动切换\n" +
                "  可在“基础”页直接点击“打开输入法设置”；也可在“命令分类 → 小阳轮盘”中，把“输入法自动切换设置 [XYLPIME]”添加到任意轮盘格，点击该格打开同一个独立设置窗口。\n" +
                "  可设置“命令行直接输入时首选英文”。编辑已有中文或中英混合文字时自动首选中文，编辑纯数字/英文文字时首选英文；TEXT、DTEXT、MT、MTEXT 等新建文字命令只由下方名单统一控制，不设置重复开关。系统推荐命令支持全选和反选；已勾选的第三方/LISP 父命令启动原生命令时会继承中文状态。\n" +
                "  输入法下拉框会读取 Windows 已启用的具体输入法配置，包括系统自带输入法，以及已正确安装并启用的搜狗、微信等第三方输入法。\n" +
                $"  原位编辑器取得新焦点时只补设一次与当前文字内容匹配的模式；只有当前 {hostName} 位于前台时才允许切换，焦点转到其他软件后立即停止，不锁定系统全局输入法。全程不使用 SendKeys，不修改 CAD 系统变量。\n" +
                "  右键触发轮盘不读取配置文件，背景与格子文字布局会提前预热并复用缓存。普通右键长按只在 MDI 绘图区待命时识别，已有 CAD 命令运行时完全让行，避免干扰燕秀等第三方功能。\n\n" +
                "八、版本兼容\n" +
                supportRangeText +
                "  命令分类、主/已加载局部 CUIX 和 PGP 均读取当前正在运行的 " + hostName + " 配置，不会跨版本混读快捷键，也不会实时扫描。\n\n" +
                "九、文件与故障排查\n" +
                $"  配置：{ConfigStore.ConfigPath}\n" +
                $"  运行日志：{Logger.LogPath}\n" +
                $"  错误日志：{Logger.ErrorLogPath}\n" +
                "  顶部菜单缺失时执行 XYLPMENU。功能异常时执行 XYLPZJ，并查看错误日志。\n\n" +
                $"模型空间、布局空间和块编辑器共用一个轮盘。命令通过 {hostName} 原生命令上下文或命令队列执行，不使用 SendKeys 或轮盘文本框。"
        };

        FlowLayoutPanel folderRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 52,
            Padding = new Padding(0, 8, 0, 0)
        };
        Button openFolder = new Button { Text = "打开插件文件夹", AutoSize = true, Tag = "primary" };
        openFolder.Click += (_, _) =>
        {
            // UseShellExecute must be true to open a directory. Without it the path would be run
            // as an executable, which fails for a folder, and in .NET Core and later it defaults
            // to false.
            Process.Start(new ProcessStartInfo(PluginPaths.PluginDirectory) { UseShellExecute = true });
        };
        folderRow.Controls.Add(openFolder);

        // The Fill control is added first so it is docked last and takes the space the bottom row
        // leaves.
        page.Controls.Add(help);
        page.Controls.Add(folderRow);

        return page;
    }

    /// <summary>
    /// The catalog page stacks a three-row header (search box, six action buttons, expand option)
    /// above the command tree. Below the tree it docks the details label, status label, batch bar
    /// and assignment bar.
    /// </summary>
    private TabPage BuildCatalogTab()
    {
        TabPage page = new TabPage("命令分类")
        {
            Padding = new Padding(12)
        };
        // The fixed row heights 42 + 44 + 30 add up to 116 px, which fits within the header's 118
        // px.
        TableLayoutPanel catalogHeader = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 118,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = Surface,
            Tag = "surface"
        };
        catalogHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        catalogHeader.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        catalogHeader.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        catalogHeader.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        Panel searchRow = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(4, 5, 4, 5),
            BackColor = Surface,
            Tag = "surface"
        };
        TableLayoutPanel actions = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 6,
            RowCount = 1,
            Padding = new Padding(0, 2, 0, 2),
            BackColor = Surface,
            Tag = "surface"
        };
        // The six column widths add up to 100 percent. The 25 percent column, index 4, holds the
        // button with the longest caption.
        foreach (float width in new[] { 15f, 15f, 15f, 15f, 25f, 15f })
        {
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, width));
        }
        actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        FlowLayoutPanel searchOptions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(4, 2, 0, 0),
            BackColor = Surface,
            Tag = "surface"
        };

        RuntimeCompat.SetTextBoxCueBanner(_search, "搜索功能或英文命令");
        _search.Dock = DockStyle.Fill;
        // Filtering runs on every text change.
        _search.TextChanged += (_, _) => FilterCatalog();

        _expandSearchCommandTree.Text = "搜索命令树展开";
        _expandSearchCommandTree.AutoSize = true;
        _expandSearchCommandTree.Margin = new Padding(0, 2, 0, 0);
        // LoadConfigToUi sets Checked while _loadingUi is true, so that load neither writes the
        // value back to the config nor filters again.
        _expandSearchCommandTree.CheckedChanged += (_, _) =>
        {
            if (_loadingUi)
            {
                return;
            }

            _config.ExpandSearchCommandTree = _expandSearchCommandTree.Checked;
            FilterCatalog();
        };

        Button refresh = new Button { Name = "CatalogAction", Text = "刷新", Dock = DockStyle.Fill };
        refresh.Click += (_, _) => LoadCatalog(true);
        Button restoreLocalCommands = new Button
        {
            Name = "CatalogAction",
            Text = "重新读取本地命令",
            Dock = DockStyle.Fill
        };
        restoreLocalCommands.Click += (_, _) => RequestLocalCommandRestore();
        Button newCategory = new Button { Name = "CatalogAction", Text = "新建分类", Dock = DockStyle.Fill };
        newCategory.Click += (_, _) => AddCategory();
        Button deleteSelection = new Button { Name = "CatalogAction", Text = "删除", Dock = DockStyle.Fill, Tag = "danger" };
        deleteSelection.Click += (_, _) => DeleteCatalogSelection();
        Button rename = new Button { Name = "CatalogAction", Text = "改名", Dock = DockStyle.Fill };
        rename.Click += (_, _) => RenameSelectedCatalogCommand();
        _batchToggle.Text = "批量操作";
        _batchToggle.Name = "CatalogAction";
        _batchToggle.AutoSize = false;
        _batchToggle.Dock = DockStyle.Fill;
        // The button flips the current mode, so one click enters batch mode and the next leaves
        // it.
        _batchToggle.Click += (_, _) => SetBatchMode(!_batchMode);
        searchRow.Controls.Add(_search);
        // Columns from left to right: delete, rename, batch, new category, reload local commands,
        // refresh.
        actions.Controls.Add(deleteSelection, 0, 0);
        actions.Controls.Add(rename, 1, 0);
        actions.Controls.Add(_batchToggle, 2, 0);
        actions.Controls.Add(newCategory, 3, 0);
        actions.Controls.Add(restoreLocalCommands, 4, 0);
        actions.Controls.Add(refresh, 5, 0);
        searchOptions.Controls.Add(_expandSearchCommandTree);
        catalogHeader.Controls.Add(searchRow, 0, 0);
        catalogHeader.Controls.Add(actions, 0, 1);
        catalogHeader.Controls.Add(searchOptions, 0, 2);

        _catalogTree.Dock = DockStyle.Fill;
        _catalogTree.BorderStyle = BorderStyle.FixedSingle;
        _catalogTree.FullRowSelect = true;
        _catalogTree.HideSelection = false;
        _catalogTree.ShowLines = true;
        _catalogTree.ShowPlusMinus = true;
        // Root nodes are categories. With root lines off, neither lines nor plus/minus glyphs are
        // drawn at the root, so categories are expanded and collapsed by double-clicking.
        _catalogTree.ShowRootLines = false;
        // The tree starts without checkboxes.
        _catalogTree.CheckBoxes = false;
        _catalogTree.ItemHeight = 30;
        _catalogTree.AfterSelect += (_, _) => ShowCatalogDetails();
        _catalogTree.AfterCheck += CatalogTreeAfterCheck;
        // Double-clicking a command node assigns it to the selected cell. Category nodes are not
        // handled here, so the tree's own double-click expand or collapse applies to them.
        _catalogTree.NodeMouseDoubleClick += (_, e) =>
        {
            if (e.Node.Tag is CadCommandInfo or CustomCommandConfig)
            {
                AssignSelectedCatalogItem();
            }
        };

        _catalogDetails.Dock = DockStyle.Bottom;
        _catalogDetails.Height = 48;
        _catalogDetails.Padding = new Padding(10, 6, 10, 6);
        _catalogDetails.BackColor = Color.FromArgb(247, 249, 251);
        _catalogDetails.ForeColor = Muted;
        _catalogDetails.AutoEllipsis = true;
        _catalogDetails.Text = "展开分类，选择一个命令";

        _catalogAssignmentBar = BuildAssignmentBar(
            "添加到所选格子",
            _catalogTarget,
            () => AssignSelectedCatalogItem());

        // BuildBatchBar docks and fills _batchBar, so it must run before that bar is added to the page
        // below.
        BuildBatchBar();

        _catalogStatus.Dock = DockStyle.Bottom;
        _catalogStatus.Height = 26;
        _catalogStatus.Padding = new Padding(8, 4, 8, 4);
        _catalogStatus.ForeColor = Muted;

        // Added in reverse visual order: catalogHeader is docked first at the top, and the
        // assignment bar is docked below the batch bar, status and details. The tree, added first,
        // fills what is left.
        page.Controls.Add(_catalogTree);
        page.Controls.Add(_catalogDetails);
        page.Controls.Add(_catalogStatus);
        page.Controls.Add(_batchBar);
        page.Controls.Add(_catalogAssignmentBar);
        page.Controls.Add(catalogHeader);
        return page;
    }

    /// <summary>
    /// The custom command page is one editor table docked at the top. Its rows are: saved-command
    /// row, name, category, command name, hint, save-and-assign bar and guide text.
    /// </summary>
    private TabPage BuildCustomTab()
    {
        TabPage page = new TabPage("自定义命令")
        {
            Padding = new Padding(12)
        };

        // The seven row heights add up to 392 px, and with 36 px of vertical padding that is 428
        // px inside the 440 px table.
        TableLayoutPanel editor = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = 7,
            Height = 440,
            Padding = new Padding(18, 22, 18, 14),
            BackColor = Surface,
            Tag = "surface"
        };
        editor.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108));
        editor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        editor.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));
        editor.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        editor.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        editor.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        editor.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        editor.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
        editor.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));

        // The first row has the command list across both percent columns, then New and Delete in
        // the fixed columns. The second row has Save template and Import, with a hint spanning the
        // two fixed columns.
        TableLayoutPanel customFileRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 2
        };
        customFileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        customFileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        customFileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 88));
        customFileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 68));
        customFileRow.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        customFileRow.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

        _customList.Dock = DockStyle.Fill;
        _customList.DropDownStyle = ComboBoxStyle.DropDownList;
        _customList.DisplayMember = nameof(CustomCommandConfig.Name);
        _customList.SelectedIndexChanged += (_, _) => LoadSelectedCustom();
        Button exportTemplate = new Button { Text = "保存模板", Dock = DockStyle.Fill };
        exportTemplate.Click += (_, _) => SaveCommandImportTemplate();
        Button importCustom = new Button { Text = "批量导入", Dock = DockStyle.Fill };
        importCustom.Click += (_, _) => ImportCustomCommands();
        Button newCustom = new Button { Text = "新建", Dock = DockStyle.Fill };
        newCustom.Click += (_, _) => BeginNewCustom();
        Button deleteCustom = new Button { Text = "删除", Dock = DockStyle.Fill, Tag = "danger" };
        deleteCustom.Click += (_, _) => DeleteSelectedCustom();
        customFileRow.Controls.Add(_customList, 0, 0);
        customFileRow.SetColumnSpan(_customList, 2);
        customFileRow.Controls.Add(newCustom, 2, 0);
        customFileRow.Controls.Add(deleteCustom, 3, 0);
        customFileRow.Controls.Add(exportTemplate, 0, 1);
        customFileRow.Controls.Add(importCustom, 1, 1);
        Label importHint = new Label
        {
            Text = "仅固定 XLSX 模板",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Muted
        };
        customFileRow.Controls.Add(importHint, 2, 1);
        customFileRow.SetColumnSpan(importHint, 2);
        AddEditorRow(editor, 0, "已保存命令", customFileRow);
        AddEditorRow(editor, 1, "功能描述", _customName);
        TableLayoutPanel categoryRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        categoryRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        categoryRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
        _customCategory.DropDownStyle = ComboBoxStyle.DropDownList;
        _customCategory.Dock = DockStyle.Fill;
        Button newCategory = new Button { Text = "新建分类", Dock = DockStyle.Fill };
        // AddCategory returns the created category name, and only that name is selected.
        newCategory.Click += (_, _) =>
        {
            string categoryName = AddCategory();
            // An empty name means no category was created, so the current category selection is left
            // unchanged.
            if (categoryName.Length > 0)
            {
                _customCategory.SelectedItem = categoryName;
            }
        };
        categoryRow.Controls.Add(_customCategory, 0, 0);
        categoryRow.Controls.Add(newCategory, 1, 0);
        AddEditorRow(editor, 2, "归属分类", categoryRow);

        AddEditorRow(editor, 3, "执行命令", _commandName);
        // Input is uppercased and the IME is turned off while typing, which matches SaveCustom's
        // rule whose warning allows only English letters, digits, hyphens and underscores.
        _commandName.CharacterCasing = CharacterCasing.Upper;
        _commandName.ImeMode = ImeMode.Disable;
        Label commandNameHint = new Label
        {
            Text = "只填写英文命令名，例如 S3、SUN-173、S197。滑向轮盘格并松开后直接触发，不经过插件文本框、模拟键盘或输入法。",
            Dock = DockStyle.Fill,
            ForeColor = Muted,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft,
            Tag = "muted"
        };
        editor.Controls.Add(commandNameHint, 0, 4);
        editor.SetColumnSpan(commandNameHint, 2);
        // The command is assigned only after SaveCustom succeeds. For a new command, it is
        // SaveCustom that sets the _editingCustomId AssignSelectedCustom looks up.
        Panel saveRow = BuildAssignmentBar("应用并添加到轮盘", _customTarget, () =>
        {
            if (SaveCustom())
            {
                AssignSelectedCustom();
            }
        });
        editor.Controls.Add(saveRow, 0, 5);
        editor.SetColumnSpan(saveRow, 2);
        Label guide = new Label
        {
            Text = "操作：先点右侧轮盘格子，再点“应用并添加到轮盘”。添加后会自动选择下一个空格。",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = AccentDark
        };
        editor.Controls.Add(guide, 0, 6);
        editor.SetColumnSpan(guide, 2);

        page.Controls.Add(editor);
        return page;
    }

    /// <summary>
    /// The basic page lists trigger mode, hold delay, menu opacity, background image and opacity,
    /// the shortcut check and the IME settings in a two-column auto-sized table, with settings
    /// tools below.
    /// </summary>
    private TabPage BuildBasicTab()
    {
        TabPage page = new TabPage("基础")
        {
            Padding = new Padding(16),
            AutoScroll = true
        };

        Label title = new Label
        {
            Text = "基础",
            Dock = DockStyle.Top,
            Height = 44,
            Font = new Font("Microsoft YaHei UI", 11, FontStyle.Bold)
        };
        TableLayoutPanel editor = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Padding = new Padding(0, 8, 0, 12),
            ColumnCount = 2,
            AutoSize = true
        };
        editor.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
        editor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // Each Choice keeps its key and label. LoadConfigToUi later selects the entry whose Value
        // matches the config's TriggerMode, ignoring case.
        _trigger.DropDownStyle = ComboBoxStyle.DropDownList;
        _trigger.DisplayMember = nameof(Choice.Label);
        foreach (KeyValuePair<string, string> item in TriggerModes.All)
        {
            _trigger.Items.Add(new Choice(item.Key, item.Value));
        }

        ConfigureNumeric(_holdDelay, 100, 3000, 10);

        AddEditorRow(editor, 0, "触发方式", _trigger);
        AddEditorRow(editor, 1, "长按时间 ms", _holdDelay);
        AddEditorRow(editor, 2, "菜单透明度", BuildMenuOpacityEditor());
        AddEditorRow(editor, 3, "背景图片", BuildBackgroundPicker());
        AddEditorRow(editor, 4, "背景透明度", BuildBackgroundOpacityEditor());

        Button checkShortcuts = new Button
        {
            Text = "检查全部快捷命令重复 / 占用",
            Dock = DockStyle.Left,
            AutoSize = true,
            Tag = "primary"
        };
        checkShortcuts.Click += (_, _) => ShowShortcutUsageReport();
        AddEditorRow(editor, 5, "快捷命令检查", checkShortcuts);
        AddEditorRow(editor, 6, "输入法自动切换", BuildImeBasicEditor());

        Label hint = new Label
        {
            Text = "基础设置对整个轮盘生效，可管理触发、透明度、背景、输入法自动切换、全部快捷命令检查，以及完整设置的导入、导出和重置。",
            Dock = DockStyle.Top,
            Height = 52,
            ForeColor = Muted,
            Tag = "muted"
        };

        // All four controls dock to the top and the last added is docked first, so the title ends
        // up on top, followed by the editor, the hint and the settings tools.
        page.Controls.Add(BuildSettingsTools());
        page.Controls.Add(hint);
        page.Controls.Add(editor);
        page.Controls.Add(title);
        return page;
    }
}
