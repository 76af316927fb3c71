// Stand-in for AutoCAD: the COM automation object (Application.AcadApplication) with its menu
// groups and menu bar. MenuGroups.Load takes a CUIX, or a .mnu menu source, which it compiles to
// a CUIX of the same name beside it (as AutoCAD does) and loads. The .mnu syntax read here:
//   ***MENUGROUP=XYCADMENU
//   ***POP1
//   **XYCADMENU_POP1
//   ID_XYCADMENU [小阳CAD轮盘]          (the first item line of a ***POPn section is the menu's title)
//   ID_XYLP      [打开轮盘]^C^CXYLP     (item: optional ID, [label], then the macro)
//   [--]                               (separator)
//   ***HELPSTRINGS
//   ID_XYLP      [打开命令轮盘]
// Lines starting with // are comments.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Autodesk.AutoCAD.Customization;

namespace Autodesk.AutoCAD.Interop
{
    public sealed class AcadApplication
    {
        private static AcadApplication _instance;
        internal static AcadApplication Instance => _instance ??= new AcadApplication();

        private AcadApplication()
        {
            MenuGroups = new AcadMenuGroups(this);
            MenuBar = new AcadMenuBar();
            string main = Convert.ToString(ApplicationServices.Core.Application.GetSystemVariable("MENUNAME")) + ".cuix";
            // The main CUIX and the partial CUIX files it names (beside it) load as menu groups;
            // their menus make up the menu bar.
            var mainGroup = MenuGroups.Load(main);
            var groups = new List<AcadMenuGroup> { mainGroup };
            foreach (string partial in new CustomizationSection(mainGroup.MenuFileName).PartialCuiFiles)
            {
                string path = Path.Combine(Path.GetDirectoryName(main), partial);
                if (File.Exists(path)) groups.Add(MenuGroups.Load(path));
            }
            foreach (var group in groups) MenuBar.Menus.AddRange(group.Menus.All);
        }

        public AcadMenuGroups MenuGroups { get; }
        public AcadMenuBar MenuBar { get; }
        /// <summary>Stand-in hook: the host redraws its menu strip when the bar changes.</summary>
        internal static event Action MenuBarChanged;
        internal void RaiseMenuBarChanged() => MenuBarChanged?.Invoke();
    }

    public sealed class AcadMenuGroups
    {
        private readonly AcadApplication _application;
        internal readonly List<AcadMenuGroup> Groups = new List<AcadMenuGroup>();
        internal AcadMenuGroups(AcadApplication application) { _application = application; }

        public int Count => Groups.Count;
        public AcadMenuGroup Item(int index) => Groups[index];

        public AcadMenuGroup Load(string menuFileName)
        {
            string path = Path.GetFullPath(menuFileName);
            if (path.EndsWith(".mnu", StringComparison.OrdinalIgnoreCase))
            {
                string compiled = Path.ChangeExtension(path, ".cuix");
                CustomizationSection.WriteCuix(compiled, CompileMnu(File.ReadAllLines(path, Encoding.UTF8)));
                path = compiled;
            }
            var section = new CustomizationSection(path);
            if (Groups.Any(g => g.Name.Equals(section.MenuGroupName, StringComparison.OrdinalIgnoreCase)))
                throw new COMException("菜单组已加载：" + section.MenuGroupName);
            var group = new AcadMenuGroup(_application, section);
            Groups.Add(group);
            return group;
        }

        /// <summary>Turns .mnu text into the stand-in CUIX part: one macro group and one pop menu per ***POPn.</summary>
        internal static XDocument CompileMnu(IEnumerable<string> lines)
        {
            var itemPattern = new Regex(@"^(?<id>[^\s\[]+)?\s*\[(?<label>[^\]]*)\](?<macro>.*)$");
            string groupName = "", section = "";
            var macros = new XElement("MacroGroup");
            var pops = new List<XElement>();
            var help = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            XElement pop = null;
            int generated = 0;
            foreach (string raw in lines)
            {
                string line = raw.TrimEnd('\r', '\n');
                if (line.TrimStart().StartsWith("//")) continue;
                if (line.StartsWith("***"))
                {
                    section = line.Substring(3).Trim().ToUpperInvariant();
                    if (section.StartsWith("MENUGROUP=")) groupName = line.Substring(line.IndexOf('=') + 1).Trim();
                    pop = null;
                    continue;
                }
                if (line.StartsWith("**")) continue;
                var match = itemPattern.Match(line.Trim());
                if (!match.Success) continue;
                string id = match.Groups["id"].Value, label = match.Groups["label"].Value;
                if (section == "HELPSTRINGS") { if (id.Length > 0) help[id] = label; continue; }
                if (!section.StartsWith("POP")) continue;
                if (pop == null) { pops.Add(pop = new XElement("PopMenu", new XAttribute("Name", label))); continue; }
                if (label.Trim() == "--") { pop.Add(new XElement("Separator")); continue; }
                label = Regex.Replace(label, "^(->|<-)+", "");
                if (id.Length == 0) id = "MM_" + groupName + "_" + ++generated;
                macros.Add(new XElement("MenuMacro", new XAttribute("UID", id),
                    new XElement("Macro", new XAttribute("Name", label), new XAttribute("Command", match.Groups["macro"].Value))));
                pop.Add(new XElement("MenuItem", new XAttribute("Label", label), new XAttribute("MacroID", id)));
            }
            macros.SetAttributeValue("Name", groupName);
            foreach (var macro in macros.Elements("MenuMacro"))
                if (help.TryGetValue((string)macro.Attribute("UID"), out string text)) macro.Element("Macro").SetAttributeValue("HelpString", text);
            return new XDocument(new XElement("CustomizationSection", new XAttribute("MenuGroupName", groupName), macros, pops));
        }
    }

    public sealed class AcadMenuGroup
    {
        private readonly AcadApplication _application;
        internal AcadMenuGroup(AcadApplication application, CustomizationSection section)
        {
            _application = application;
            Name = section.MenuGroupName;
            MenuFileName = section.CUIFileName;
            Menus = new AcadPopupMenus(section.MenuGroup.PopMenus.Select(p => new AcadPopupMenu(application, p)));
        }

        public string Name { get; }
        public string MenuFileName { get; }
        public AcadPopupMenus Menus { get; }

        public void Unload()
        {
            _application.MenuGroups.Groups.Remove(this);
            if (_application.MenuBar.Menus.RemoveAll(menu => Menus.All.Contains(menu)) > 0) _application.RaiseMenuBarChanged();
        }
    }

    public sealed class AcadPopupMenus
    {
        internal readonly List<AcadPopupMenu> All;
        internal AcadPopupMenus(IEnumerable<AcadPopupMenu> menus) { All = menus.ToList(); }
        public int Count => All.Count;
        public AcadPopupMenu Item(int index) => All[index];
    }

    public sealed class AcadPopupMenu
    {
        private readonly AcadApplication _application;
        private readonly List<AcadPopupMenuItem> _items;
        internal AcadPopupMenu(AcadApplication application, PopMenu menu)
        {
            _application = application;
            Name = menu.Name;
            _items = menu.Items.Select(item => new AcadPopupMenuItem(item.Label, item.Macro)).ToList();
        }

        public string Name { get; }
        public string NameNoMnemonic => Name.Replace("&", "");
        public int Count => _items.Count;
        public AcadPopupMenuItem Item(int index) => _items[index];
        public bool OnMenuBar => _application.MenuBar.Menus.Contains(this);

        public void InsertInMenuBar(int index)
        {
            if (OnMenuBar) return;
            var bar = _application.MenuBar.Menus;
            bar.Insert(Math.Max(0, Math.Min(index, bar.Count)), this);
            _application.RaiseMenuBarChanged();
        }
    }

    public sealed class AcadPopupMenuItem
    {
        internal AcadPopupMenuItem(string label, string macro) { Label = label; Macro = macro; }
        public string Label { get; }
        public string Macro { get; }
    }

    public sealed class AcadMenuBar
    {
        internal readonly List<AcadPopupMenu> Menus = new List<AcadPopupMenu>();
        public int Count => Menus.Count;
        public AcadPopupMenu Item(int index) => Menus[index];
    }
}
