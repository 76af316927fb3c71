// Stand-in for AutoCAD: reads a CUIX. A stand-in CUIX is a zip holding one XML part,
// CustomizationSection.xml:
//   <CustomizationSection MenuGroupName="ACAD">
//     <PartialCuiFile>yxtools.cuix</PartialCuiFile>
//     <MacroGroup Name="ACAD"><MenuMacro UID="ID_Line"><Macro Name="直线" Command="^C^C_line" CLICommand="LINE" HelpString="..."/></MenuMacro></MacroGroup>
//     <PopMenu Name="绘图(&amp;D)"><MenuItem Label="直线(&amp;L)" MacroID="ID_Line"/><Separator/></PopMenu>
//   </CustomizationSection>
// The Support folder keeps each CUIX as readable XML (name.cuix.xml); the zip is made from it at first use.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Autodesk.AutoCAD.Customization
{
    /// <summary>
    /// Reads only the one CustomizationSection.xml part of the zip into a menu group, its macro
    /// groups and its pop menus. Each pop menu item takes its command from the first macro of the
    /// first MenuMacro whose UID matches its MacroID, compared case-insensitively. If nothing
    /// matches, the item gets an empty command and, without a Label, an empty label. Separators
    /// become items with an empty label and an empty macro. BuildCuixFromSources remakes name.cuix
    /// from name.cuix.xml whenever the zip is missing or older than its source.
    /// </summary>
    public sealed class CustomizationSection
    {
        internal const string PartName = "CustomizationSection.xml";

        public CustomizationSection(string fileName)
        {
            CUIFileName = fileName;
            XElement root;
            using (var zip = ZipFile.OpenRead(fileName))
            {
                var part = zip.Entries.FirstOrDefault(entry => entry.FullName.Equals(PartName, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException("CUIX 中没有 " + PartName + "：" + fileName);
                using (var stream = part.Open()) root = XDocument.Load(stream).Root;
            }
            if (root?.Name != "CustomizationSection") throw new InvalidDataException("不是 CUIX 自定义部分：" + fileName);
            MenuGroup = new MenuGroup((string)root.Attribute("MenuGroupName") ?? "");
            foreach (var file in root.Elements("PartialCuiFile")) PartialCuiFiles.Add(file.Value.Trim());
            foreach (var groupElement in root.Elements("MacroGroup"))
            {
                var group = new MacroGroup((string)groupElement.Attribute("Name") ?? "");
                foreach (var menuMacroElement in groupElement.Elements("MenuMacro"))
                {
                    var menuMacro = new MenuMacro((string)menuMacroElement.Attribute("UID") ?? "");
                    foreach (var macroElement in menuMacroElement.Elements("Macro"))
                        menuMacro.Macros.Add(new Macro((string)macroElement.Attribute("Name"), (string)macroElement.Attribute("Command"), (string)macroElement.Attribute("CLICommand"), (string)macroElement.Attribute("HelpString")));
                    group.MenuMacros.Add(menuMacro);
                }
                MenuGroup.MacroGroups.Add(group);
            }
            var macrosById = MenuGroup.MacroGroups.SelectMany(g => g.MenuMacros).Where(m => m.ElementID.Length > 0 && m.Macros.Count > 0)
                .GroupBy(m => m.ElementID, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Macros[0], StringComparer.OrdinalIgnoreCase);
            foreach (var popElement in root.Elements("PopMenu"))
            {
                var pop = new PopMenu((string)popElement.Attribute("Name") ?? "");
                foreach (var itemElement in popElement.Elements().Where(e => e.Name == "MenuItem" || e.Name == "Separator"))
                {
                    if (itemElement.Name == "Separator") { pop.Items.Add(new PopMenuItem("", "")); continue; }
                    macrosById.TryGetValue((string)itemElement.Attribute("MacroID") ?? "", out Macro macro);
                    pop.Items.Add(new PopMenuItem((string)itemElement.Attribute("Label") ?? macro?.Name ?? "", macro?.Command ?? ""));
                }
                MenuGroup.PopMenus.Add(pop);
            }
        }

        public string CUIFileName { get; }
        public string MenuGroupName => MenuGroup.Name;
        public MenuGroup MenuGroup { get; }
        public PartialCuiFileCollection PartialCuiFiles { get; } = new PartialCuiFileCollection();

        /// <summary>Stand-in: writes a CUIX zip holding the given XML part (written beside, then moved in).</summary>
        internal static void WriteCuix(string path, XDocument part)
        {
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (var zip = ZipFile.Open(temp, ZipArchiveMode.Create))
            using (var stream = zip.CreateEntry(PartName).Open()) part.Save(stream);
            try
            {
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
            }
            catch (IOException) { File.Delete(temp); } // another process made the same file meanwhile
        }

        /// <summary>Stand-in: makes name.cuix from each name.cuix.xml of the folder that is newer than its zip.</summary>
        internal static void BuildCuixFromSources(string folder)
        {
            if (!Directory.Exists(folder)) return;
            foreach (string source in Directory.GetFiles(folder, "*.cuix.xml"))
            {
                string target = source.Substring(0, source.Length - 4);
                if (!File.Exists(target) || File.GetLastWriteTimeUtc(target) < File.GetLastWriteTimeUtc(source))
                    WriteCuix(target, XDocument.Load(source));
            }
        }
    }

    public sealed class PartialCuiFileCollection : List<string> { }

    public sealed class MenuGroup
    {
        internal MenuGroup(string name) { Name = name; }
        public string Name { get; }
        public List<MacroGroup> MacroGroups { get; } = new List<MacroGroup>();
        internal List<PopMenu> PopMenus { get; } = new List<PopMenu>();
    }

    public sealed class MacroGroup
    {
        internal MacroGroup(string name) { Name = name; }
        public string Name { get; }
        public List<MenuMacro> MenuMacros { get; } = new List<MenuMacro>();
    }

    public sealed class MenuMacro
    {
        internal MenuMacro(string elementId) { ElementID = elementId; }
        public string ElementID { get; }
        public List<Macro> Macros { get; } = new List<Macro>();
    }

    public sealed class Macro
    {
        internal Macro(string name, string command, string cliCommand, string helpString)
        {
            Name = name ?? ""; Command = command ?? ""; CLICommand = cliCommand ?? ""; HelpString = helpString ?? "";
        }
        public string Name { get; }
        public string Command { get; }
        public string CLICommand { get; }
        public string HelpString { get; }
    }

    internal sealed class PopMenu
    {
        internal PopMenu(string name) { Name = name; }
        internal string Name { get; }
        internal List<PopMenuItem> Items { get; } = new List<PopMenuItem>();
    }

    internal sealed class PopMenuItem
    {
        internal PopMenuItem(string label, string macro) { Label = label; Macro = macro; }
        internal string Label { get; }
        internal string Macro { get; }
    }
}
