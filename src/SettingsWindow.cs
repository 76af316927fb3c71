/*
 * Creates the plugin's settings form with three areas: navigation buttons on the left, the page
 * area with its title and save/close footer in the middle, and a live wheel preview on the right.
 * The constructor builds every control, scales them for DPI, and fits the window to the screen
 * under the cursor. It then themes the form, loads the configuration into the controls, hooks and
 * refreshes the preview, and optionally loads the command catalog. The pages sit in a TabControl
 * whose tab strip is hidden, so pages change only through SelectPage, which keeps the title and
 * button highlight in step with the index. The thanks page shows images read from resources
 * embedded in the assembly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CalriVik.AutoCADPlugin;

internal sealed partial class SettingsWindow : Form
{
    private readonly CadCommandCatalog _catalog;
    private readonly Action<PluginConfig> _saveConfig;
    private readonly Action? _requestLocalCommandRestore;
    /// <summary>
    /// Starts as an empty list so code reading the commands works before, or without, a catalog
    /// load.
    /// </summary>
    private IReadOnlyList<CadCommandInfo> _allCommands = Array.Empty<CadCommandInfo>();
    private PluginConfig _config;
    private readonly TreeView _catalogTree = new();
    private readonly TextBox _search = new();
    private readonly CheckBox _expandSearchCommandTree = new();
    private readonly Label _catalogStatus = new();
    private readonly Label _catalogDetails = new();
    /// <summary>
    /// Marked non-null but only assigned by the page builder that creates the bar, so it must not
    /// be read before BuildUi has run.
    /// </summary>
    private Panel _catalogAssignmentBar = null!;
    private readonly Panel _batchBar = new();
    private readonly Label _batchStatus = new();
    private readonly Button _batchToggle = new();
    private readonly AssignmentTarget _catalogTarget = new();
    private readonly AssignmentTarget _customTarget = new();
    private readonly ComboBox _customList = new();
    private readonly TextBox _customName = new();
    private readonly ComboBox _customCategory = new();
    private readonly TextBox _commandName = new();
    private string _editingCustomId = "";
    private readonly ComboBox _trigger = new();
    private readonly NumericUpDown _holdDelay = new();
    private readonly NumericUpDown _menuSize = new();
    private readonly NumericUpDown _centerRadius = new();
    private readonly NumericUpDown _cellFontSize = new();
    private readonly CheckBox _autoFitCellFont = new();
    private readonly ComboBox _fontFamily = new();
    private readonly Button _applyCurrentFont = new();
    private readonly Button _applyAllFonts = new();
    private readonly LinkLabel _resetFontFamily = new();
    private readonly CheckBox _fontBold = new();
    private readonly ComboBox _textEffect = new();
    private readonly Button _applyCurrentTextStyle = new();
    private readonly Button _applyAllTextStyles = new();
    private readonly LinkLabel _resetTextStyle = new();
    private readonly Button _applyPlainTextStyle = new();
    private readonly TrackBar _menuOpacity = new();
    private readonly Label _menuOpacityValue = new();
    private readonly Label _imeBasicStatus = new();
    private readonly NumericUpDown _ringCount = new();
    private readonly TableLayoutPanel _ringEditors = new();
    private readonly List<NumericUpDown> _ringSlotEditors = new();
    private readonly List<NumericUpDown> _ringDiameterEditors = new();
    private readonly DataGridView _wheelGrid = new();
    private readonly Label _wheelSummary = new();
    private readonly TabControl _pages = new();
    private readonly Label _pageTitle = new();
    private readonly Dictionary<int, Button> _navButtons = new();
    /// <summary>
    /// Dock Fill here is replaced by DockStyle.None in BuildUi, where FitPreview sizes and places
    /// the control itself.
    /// </summary>
    private readonly RadialMenuControl _preview = new(Color.White) { Dock = DockStyle.Fill, ScaleMenuForPreview = true };
    private readonly TextBox _backgroundPath = new();
    private readonly TrackBar _backgroundOpacity = new();
    private readonly Label _backgroundOpacityValue = new();
    private readonly Label _previewSelection = new();
    private readonly TextBox _textColor = new();
    private readonly Panel _textColorSwatch = new();
    private readonly LinkLabel _chooseTextColor = new();
    private readonly LinkLabel _chooseAllTextColor = new();
    private readonly LinkLabel _resetTextColor = new();
    private bool _checkingCatalogTree, _batchMode;
    private bool _updatingCellAppearance, _updatingRingLayout, _loadingUi;

    public SettingsWindow(PluginConfig config, CadCommandCatalog catalog, Action<PluginConfig> saveConfig, bool loadCatalog = true, Action? requestLocalCommandRestore = null)
    {
        // These fields must be set before BuildUi, because the page builders and handlers read
        // them.
        _config = config; _catalog = catalog; _saveConfig = saveConfig;
        _requestLocalCommandRestore = requestLocalCommandRestore;
        Text = "明远CAD轮盘插件设置 · " + CadHostInfo.DisplayName;
        StartPosition = FormStartPosition.Manual;
        Font = new Font("Microsoft YaHei UI", 9F);
        FormBorderStyle = FormBorderStyle.Sizable;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Canvas;
        MinimumSize = new Size(980, 620);
        Size = new Size(1480, 860);
        // The order matters: controls must exist before PerformAutoScale scales them.
        // FitToWorkingArea measures the scaled size, and ApplyTheme walks the finished control
        // tree. The values are loaded before the preview events are hooked, and the preview is
        // then refreshed once explicitly.
        BuildUi();
        PerformAutoScale();
        FitToWorkingArea(Screen.FromPoint(Cursor.Position).WorkingArea);
        ApplyTheme(this);
        StyleGrid(_wheelGrid);
        LoadConfigToUi();
        HookPreviewEvents();
        RefreshPreview();
        SelectFirstEmptyWheelCell();
        SelectPage(0);
        // Passing loadCatalog false opens the form without filling the command catalog, and
        // _allCommands stays empty.
        if (loadCatalog) LoadCatalog(false);
    }

    /// <summary>
    /// DPI below 96 is treated as 96, so sizes never shrink, and negative input clamps to 0.
    /// Example: 12 at 144 dpi gives 18, and 10 at 120 dpi gives 12.5, which Math.Round's default
    /// to-even rounding turns into 12.
    /// </summary>
    internal static int ScaleLogicalForDpi(int logicalPixels, int dpi)
        => Math.Max(0, (int)Math.Round(logicalPixels * Math.Max(96, dpi) / 96D));

    private int ScaleLogical(int logicalPixels)
        => ScaleLogicalForDpi(logicalPixels, RuntimeCompat.DeviceDpi(this));

    private Padding ScaleLogical(Padding padding)
        => new(ScaleLogical(padding.Left), ScaleLogical(padding.Top), ScaleLogical(padding.Right), ScaleLogical(padding.Bottom));

    /// <summary>
    /// Keeps the window inside the screen with a scaled 12 px margin on each side. The minimum size
    /// is capped by the available space, so a small screen can lower it below 980 x 620.
    /// </summary>
    private void FitToWorkingArea(Rectangle workingArea)
    {
        var margin = ScaleLogical(12);
        var availableWidth = Math.Max(1, workingArea.Width - margin * 2);
        var availableHeight = Math.Max(1, workingArea.Height - margin * 2);
        var minWidth = Math.Min(ScaleLogical(980), availableWidth);
        var minHeight = Math.Min(ScaleLogical(620), availableHeight);
        MinimumSize = new Size(minWidth, minHeight);
        // Example at 96 dpi on a 1366 x 728 working area: the available space is 1342 x 704, so a
        // 1480 x 860 window becomes 1342 x 704. The location is then 12 px in from the left and
        // top, because the centred offset (12) equals the margin.
        Size = new Size(Math.Min(Math.Max(Width, minWidth), availableWidth), Math.Min(Math.Max(Height, minHeight), availableHeight));
        Location = new Point(workingArea.Left + Math.Max(margin, (workingArea.Width - Width) / 2), workingArea.Top + Math.Max(margin, (workingArea.Height - Height) / 2));
    }

    private void BuildUi()
    {
        _pages.Dock = DockStyle.Fill;
        _pages.Appearance = TabAppearance.FlatButtons;
        // FlatButtons with a fixed 0 x 1 item size hides the tab strip, leaving the sidebar
        // buttons as the only way to switch pages.
        _pages.ItemSize = new Size(0, 1);
        _pages.SizeMode = TabSizeMode.Fixed;
        _pages.TabStop = false;
        // The order of these tabs sets the indices 0 to 5 that CreateNavButton and the
        // SyncSelectedPage title switch both rely on, so the three must change together.
        _pages.TabPages.Add(BuildBasicTab());
        _pages.TabPages.Add(BuildCatalogTab());
        _pages.TabPages.Add(BuildCustomTab());
        _pages.TabPages.Add(BuildGeneralTab());
        _pages.TabPages.Add(BuildDonationTab());
        _pages.TabPages.Add(BuildHelpTab());
        _pages.SelectedIndexChanged += (_, _) => SyncSelectedPage();

        var sidebar = new Panel { Dock = DockStyle.Left, Width = 176, BackColor = Header, Tag = "header" };
        var brand = new Panel { Dock = DockStyle.Top, Height = 112, Padding = new Padding(18, 18, 12, 8), BackColor = Header, Tag = "header" };
        var brandTitle = new Label { Text = "明远CAD轮盘插件", Dock = DockStyle.Top, Height = 28, Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold), ForeColor = Color.White, Tag = "header-title" };
        var brandSubtitle = new Label { Text = CadHostInfo.DisplayName + "\n全局命令轮盘", Dock = DockStyle.Top, Height = 48, ForeColor = Color.FromArgb(201, 213, 222), Tag = "header-subtitle" };
        brand.Controls.Add(brandSubtitle); brand.Controls.Add(brandTitle);
        // Top-docked controls stack in reverse order of adding: the brand panel goes on top and
        // page 0's button just below it, down to page 5's button.
        sidebar.Controls.Add(CreateNavButton("功能说明", 5));
        sidebar.Controls.Add(CreateNavButton("感谢支持", 4));
        sidebar.Controls.Add(CreateNavButton("轮盘设置", 3));
        sidebar.Controls.Add(CreateNavButton("自定义命令", 2));
        sidebar.Controls.Add(CreateNavButton("命令分类", 1));
        sidebar.Controls.Add(CreateNavButton("基础", 0));
        sidebar.Controls.Add(brand);

        var previewPanel = new Panel
        {
            Dock = DockStyle.Right, Width = 460, Padding = new Padding(20, 22, 20, 24),
            BackColor = Color.FromArgb(175, 235, 235), Tag = "preview"
        };
        var previewHeader = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Color.Transparent };
        var previewTitle = new Label
        {
            Text = "预览", Dock = DockStyle.Top, Height = 28,
            Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold), ForeColor = Ink, Tag = "preview-title"
        };
        _previewSelection.Text = "点击轮盘格子可自动选择位置";
        _previewSelection.Dock = DockStyle.Fill;
        _previewSelection.ForeColor = AccentDark;
        _previewSelection.Tag = "preview-selection";
        previewHeader.Controls.Add(_previewSelection);
        previewHeader.Controls.Add(previewTitle);
        var previewSurface = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(8), Tag = "preview-surface" };
        _preview.Dock = DockStyle.None;
        previewSurface.Controls.Add(_preview);
        // FitPreview runs on every size or layout change of the surface and panel, and once now,
        // because the undocked preview does not resize on its own.
        previewSurface.SizeChanged += (_, _) => FitPreview();
        previewSurface.Layout += (_, _) => FitPreview();
        previewPanel.SizeChanged += (_, _) => FitPreview();
        previewPanel.Controls.Add(previewSurface);
        previewPanel.Controls.Add(previewHeader);
        FitPreview();

        var center = new Panel { Dock = DockStyle.Fill, BackColor = Canvas, Padding = new Padding(24, 0, 24, 0) };
        _pageTitle.Dock = DockStyle.Top; _pageTitle.Height = 58; _pageTitle.TextAlign = ContentAlignment.MiddleLeft;
        _pageTitle.Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold);
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(0, 12, 0, 10), BackColor = Canvas };
        var save = new Button { Text = "应用并保存", AutoSize = true, Dock = DockStyle.Right, Tag = "primary" };
        save.Click += (_, _) => SaveAndNotify();
        var close = new Button { Text = "关闭", AutoSize = true, Dock = DockStyle.Right, Margin = new Padding(8, 0, 0, 0) };
        close.Click += (_, _) => Close();
        var configPathLabel = new Label
        {
            Text = "配置：" + ConfigStore.ConfigPath, AutoEllipsis = true, Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft, ForeColor = Muted, Tag = "muted"
        };
        footer.Controls.Add(configPathLabel); footer.Controls.Add(close); footer.Controls.Add(save);
        // The Fill-docked _pages is added first so it takes only the space left after the title
        // and footer dock. In the footer, the Right-docked save button, added last, sits at the
        // far right.
        center.Controls.Add(_pages); center.Controls.Add(footer); center.Controls.Add(_pageTitle);

        // Adding center first lets it fill whatever remains after the right preview panel and the
        // left sidebar have docked.
        Controls.Add(center); Controls.Add(previewPanel); Controls.Add(sidebar);
        ApplyResponsiveLayout();
        ClientSizeChanged += (_, _) => ApplyResponsiveLayout();
    }

    private Button CreateNavButton(string text, int pageIndex)
    {
        var button = new Button
        {
            Text = text, Dock = DockStyle.Top, Height = 46, TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(22, 0, 0, 0), FlatStyle = FlatStyle.Flat,
            BackColor = Header, ForeColor = Color.White, Tag = "nav"
        };
        button.FlatAppearance.BorderSize = 0;
        button.Click += (_, _) => SelectPage(pageIndex);
        // Keyed by page index so SyncSelectedPage can find and highlight the button for the
        // selected page, and a repeated index would overwrite the earlier button.
        _navButtons[pageIndex] = button;
        return button;
    }

    /// <summary>
    /// Out-of-range indices are ignored.
    /// </summary>
    private void SelectPage(int pageIndex)
    {
        if (pageIndex < 0 || pageIndex >= _pages.TabPages.Count) return;
        _pages.SelectedIndex = pageIndex;
        // Setting SelectedIndex to its current value raises no SelectedIndexChanged, as with
        // SelectPage(0) in the constructor. The sync is therefore called directly so the title and
        // highlight are always updated.
        SyncSelectedPage();
    }

    private void SyncSelectedPage()
    {
        var selected = _pages.SelectedIndex;
        // Any index outside 0 to 4, including -1 when no page is selected, falls to the last
        // title.
        _pageTitle.Text = selected switch { 0 => "基础", 1 => "命令分类", 2 => "自定义命令", 3 => "轮盘设置", 4 => "感谢支持", _ => "功能说明" };
        foreach (var item in _navButtons)
        {
            item.Value.BackColor = item.Key == selected ? Color.FromArgb(61, 143, 220) : Header;
            item.Value.ForeColor = Color.White;
        }
    }

    private TabPage BuildDonationTab()
    {
        var tab = new TabPage("感谢支持") { Padding = new Padding(8), BackColor = Canvas };
        tab.AutoScroll = true;
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(22, 18, 22, 18), BackColor = Surface, Tag = "surface" };
        var title = new Label { Text = "感谢支持", Dock = DockStyle.Top, Height = 34, Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold), ForeColor = Ink };
        var message = new Label
        {
            Text = "自用插件，免费分享，不收费、不商用。\n" +
                   "后续大概率只做优化，不再新增大功能。\n" +
                   "你安装的第三方插件功能命令，需要填写到固定模板后导入。\n" +
                   "制作不易，感谢支持与配合——明远制作",
            Dock = DockStyle.Top, Height = 108, Font = new Font("Microsoft YaHei UI", 9.5F), ForeColor = Ink
        };
        var cards = new TableLayoutPanel
        {
            Dock = DockStyle.Top, Height = 286, ColumnCount = 4, RowCount = 1,
            Padding = new Padding(0, 12, 0, 0), BackColor = Surface
        };
        // Four equal 25% columns, one per card added below.
        for (var i = 0; i < 4; i++) cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        AddDonationCard(cards, 0, "支付宝", "支付宝.jpg");
        AddDonationCard(cards, 1, "微信", "微信.jpg");
        AddDonationCard(cards, 2, "明远爱学习", "抖音.jpg");
        AddDonationCard(cards, 3, "微信联系", "加我.jpg");
        panel.Controls.Add(cards);
        panel.Controls.Add(message);
        panel.Controls.Add(title);
        tab.Controls.Add(panel);
        return tab;
    }

    /// <summary>
    /// The label is added last, so it docks at the bottom first and the image fills the rest of the
    /// card. A missing resource leaves the PictureBox empty.
    /// </summary>
    private static void AddDonationCard(TableLayoutPanel cards, int column, string caption, string resourceFileName)
    {
        var card = new Panel { Dock = DockStyle.Fill, Margin = new Padding(6), Padding = new Padding(10), BackColor = Color.FromArgb(248, 250, 252) };
        var image = new PictureBox
        {
            Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White,
            Image = LoadEmbeddedDonationImage(resourceFileName)
        };
        var label = new Label { Text = caption, Dock = DockStyle.Bottom, Height = 34, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Ink };
        card.Controls.Add(image);
        card.Controls.Add(label);
        cards.Controls.Add(card, column, 0);
    }

    private static Image? LoadEmbeddedDonationImage(string fileName)
    {
        var assembly = typeof(SettingsWindow).Assembly;
        // Manifest resource names carry a namespace and folder prefix, so the match is on the "."
        // plus file name suffix, ignoring case, and the first match wins. Two resources ending in
        // the same file name would make the choice depend on list order.
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(name => name.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase));
        if (resourceName is null) return null;
        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream is null) return null;
        // Image.FromStream needs its stream kept open for the image's lifetime, so the pixels are
        // copied into a new Bitmap before the stream and source image are disposed.
        using var source = Image.FromStream(stream);
        return new Bitmap(source);
    }
}
