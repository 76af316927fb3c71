using System;
using System.IO;
using System.Linq;
using System.Text;

namespace CalriVik.AutoCADPlugin
{
    // Where the plug-in keeps its files: settings, backups and menus in the user's roaming data
    // folder, logs below it; the plug-in folder itself holds only the program files.
    internal static class PluginPaths
    {
        private const String MenuGroupName = "XYCADMENU";
        private const String MenuTitle = "小阳CAD轮盘";

        public static String DataDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalriVik.AutoCADPlugin"); }
        }

        public static String LogDirectory { get { return Path.Combine(DataDirectory, "Logs"); } }
        public static String MainLogPath { get { return Path.Combine(LogDirectory, "plugin.log"); } }
        public static String ErrorLogPath { get { return Path.Combine(LogDirectory, "error.log"); } }
        public static String PluginDirectory { get { return Path.GetDirectoryName(typeof(PluginPaths).Assembly.Location); } }
        private static String MenuDirectory { get { return Path.Combine(DataDirectory, "Menus"); } }

        // One menu file per AutoCAD version; loading the source makes AutoCAD compile it to a
        // CUIX of the same name.
        public static String VersionMenuSourcePath { get { return Path.Combine(MenuDirectory, MenuGroupName + "-" + CadHostInfo.ProductYear + ".mnu"); } }
        public static String VersionMenuCompiledPath { get { return Path.ChangeExtension(VersionMenuSourcePath, ".cuix"); } }

        public static void EnsureRuntimeDirectories()
        {
            Directory.CreateDirectory(DataDirectory);
            Directory.CreateDirectory(LogDirectory);
        }

        // Earlier builds kept their settings files beside the plug-in; they are moved to the data
        // folder once, unless the data folder already has that file.
        public static void MigrateLegacyRuntimeFiles()
        {
            try
            {
                String legacy = PluginDirectory;
                if (String.IsNullOrEmpty(legacy) || !Directory.Exists(legacy)) return;
                foreach (String file in Directory.GetFiles(legacy, "autocad-*.json"))
                {
                    String target = Path.Combine(DataDirectory, Path.GetFileName(file));
                    if (File.Exists(target)) continue;
                    EnsureRuntimeDirectories();
                    File.Move(file, target);
                    Logger.Info("已迁移旧版配置文件：" + file + " -> " + target);
                }
            }
            catch (Exception ex) { Logger.Error("迁移旧版配置文件失败。", ex); }
        }

        // Writes this version's menu source when it is missing or differs; true means the file
        // was (re)written and must be loaded from source.
        public static Boolean EnsureVersionMenuFiles()
        {
            String[] items =
            {
                "打开轮盘|XYLP", "轮盘设置...|XYLPSZ", "输入法设置...|XYLPIME", "刷新命令库|XYREFRESHCMDS",
                "本地命令恢复|XYRESTORELOCALCMDS", "修复顶部菜单|XYLPMENU", "运行自检|XYLPZJ"
            };
            StringBuilder text = new StringBuilder();
            text.AppendLine("***MENUGROUP=" + MenuGroupName).AppendLine().AppendLine("***POP1").AppendLine("**XYCADMENU_POP");
            text.AppendLine("ID_XYCADMENU [" + MenuTitle + "]");
            foreach (String[] labelAndCommand in items.Select(item => item.Split('|')))
                text.AppendLine("ID_" + labelAndCommand[1] + " [" + labelAndCommand[0] + "]" + CadMenuBar.BuildCommandMacro(labelAndCommand[1]));
            String content = text.ToString();
            String path = VersionMenuSourcePath;
            if (File.Exists(path) && File.ReadAllText(path) == content) return false;
            Directory.CreateDirectory(MenuDirectory);
            File.WriteAllText(path, content, new UTF8Encoding(true));
            return true;
        }
    }
}
