/*
 * Builds a fixed list of command records for the plug-in's own commands. Each record gets an Id
 * qualified by the menu group, a macro from CadMenuBar.BuildCommandMacro, and a help text that
 * starts with the wheel's title.
 */
using System.Collections.Generic;
using System.Linq;

namespace CalriVik.AutoCADPlugin {
    /// <summary>
    /// The plug-in's own nine commands, in its menu group XYCADMENU, which the native filter keeps.
    /// </summary>
    internal static class PluginCommandCatalog {
        /// <summary>
        /// The tuple array is projected and materialised by ToArray once, when the class
        /// initialises, so every read of All returns the same records. Id is the group name, a
        /// colon and the global name; for example XYLP becomes XYCADMENU:XYLP.
        /// </summary>
        public static IReadOnlyList<CadCommandInfo> All { get; } = new (string GlobalName, string DisplayName)[] {
            ("XYLP", "打开轮盘"),
            ("XYLPSZ", "轮盘设置"),
            ("XYLPIME", "输入法自动切换设置"),
            ("XYLPIMETOGGLE", "输入法自动切换开关"),
            ("XYREFRESHCMDS", "刷新命令库"),
            ("XYRESTORELOCALCMDS", "本地命令恢复"),
            ("XYLPMENU", "修复顶部菜单"),
            ("XYLPSTART", "启动菜单检查"),
            ("XYLPZJ", "运行自检")
        }.Select(command => new CadCommandInfo {
            Id = "XYCADMENU:" + command.GlobalName,
            DisplayName = command.DisplayName,
            GlobalName = command.GlobalName,
            Macro = CadMenuBar.BuildCommandMacro(command.GlobalName),
            Help = "小阳CAD轮盘：" + command.DisplayName,
            Group = "XYCADMENU"
        }).ToArray();
    }
}
