using System;
using System.Collections.Generic;
using System.Linq;

namespace CalriVik.AutoCADPlugin {
    /// <summary>
    /// The command catalog's categories: the built-in ones, filled automatically from a command's
    /// global name or the plug-in's menu group, then the user's own (config.CommandCategories,
    /// "自定义命令" among them).
    /// </summary>
    internal static class CommandCategoryCatalog {
        internal const string ThirdParty = "第三方命令";
        internal const string Other = "其他命令";
        internal const string Plugin = "小阳轮盘";

        // Category, exact global names, global-name prefixes. The first match wins.
        private static readonly (string Name, string[] Names, string[] Prefixes)[] Rules = {
            ("绘图", new[] { "LINE", "PLINE", "XLINE", "RAY", "CIRCLE", "ARC", "ELLIPSE", "RECTANG", "POLYGON", "SPLINE", "POINT", "DONUT", "HATCH", "GRADIENT", "BOUNDARY", "REGION", "REVCLOUD", "WIPEOUT", "MLINE", "DIVIDE", "MEASURE" }, new string[0]),
            ("修改", new[] { "ERASE", "MOVE", "COPY", "ROTATE", "SCALE", "STRETCH", "MIRROR", "OFFSET", "TRIM", "EXTEND", "FILLET", "CHAMFER", "EXPLODE", "BREAK", "JOIN", "LENGTHEN", "ALIGN", "PEDIT", "SPLINEDIT", "HATCHEDIT", "MATCHPROP", "DRAWORDER", "OVERKILL" }, new[] { "ARRAY" }),
            ("标注与文字", new[] { "QDIM", "TEXT", "DTEXT", "MTEXT", "TEXTEDIT", "DDEDIT", "STYLE", "LEADER", "QLEADER", "TABLE", "TOLERANCE", "SPELL", "FIND" }, new[] { "DIM", "MLEADER" }),
            ("图层与特性", new[] { "LAYER", "COLOR", "LINETYPE", "LWEIGHT", "LTSCALE", "PROPERTIES" }, new[] { "LAY" }),
            ("块与参照", new[] { "BLOCK", "INSERT", "WBLOCK", "BEDIT", "BASE", "ATTDEF", "ATTEDIT", "EATTEDIT", "ATTSYNC", "REFEDIT", "CLIP" }, new[] { "XREF", "XATTACH", "XCLIP", "IMAGE" }),
            ("视图", new[] { "ZOOM", "PAN", "REDRAW", "REDRAWALL", "REGEN", "REGENALL", "VIEW", "VPORTS", "LAYOUT", "MSPACE", "PSPACE" }, new[] { "3DORBIT" }),
            ("文件与打印", new[] { "NEW", "OPEN", "QSAVE", "SAVE", "SAVEAS", "CLOSE", "PLOT", "PUBLISH", "EXPORT", "IMPORT", "PURGE", "AUDIT", "RECOVER", "ETRANSMIT" }, new string[0]),
            ("查询与工具", new[] { "DIST", "AREA", "LIST", "ID", "MEASUREGEOM", "QSELECT", "FILTER", "UNITS", "OPTIONS", "OSNAP", "DSETTINGS", "CUI", "APPLOAD", "NETLOAD" }, new string[0])
        };

        private static readonly string[] BuiltIn = Rules.Select(rule => rule.Name).Concat(new[] { Plugin, Other, ThirdParty }).ToArray();

        public static string Categorize(CadCommandInfo command) {
            // Third-party is everything the native filter drops, so the category count matches
            // the restore's third-party count.
            if (!CadCommandCatalog.IsNativeOrPluginCommand(command)) return ThirdParty;
            // The plug-in's own commands (menu group XYCADMENU) have a category of their own.
            if (string.Equals(command.Group, "XYCADMENU", StringComparison.OrdinalIgnoreCase)) return Plugin;
            string name = CadCommandCatalog.NormalizeCommandName(command.GlobalName);
            foreach (var rule in Rules) {
                if (rule.Names.Contains(name, StringComparer.OrdinalIgnoreCase) ||
                    rule.Prefixes.Any(prefix => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))) return rule.Name;
            }
            return Other;
        }

        /// <summary>
        /// A category the user chose for the command (by global name) wins over the automatic one.
        /// </summary>
        public static string Categorize(CadCommandInfo command, PluginConfig config) {
            string name = CadCommandCatalog.NormalizeCommandName(command?.GlobalName);
            if (config?.CommandCategoryOverrides != null && config.CommandCategoryOverrides.TryGetValue(name, out string category)) {
                category = NormalizeName(category);
                if (category.Length > 0) return category;
            }
            return Categorize(command);
        }

        public static IReadOnlyList<string> GetAll(PluginConfig config) {
            return BuiltIn
                .Concat((config?.CommandCategories ?? new List<string>()).Select(NormalizeName).Where(name => name.Length > 0))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
        }

        public static bool IsBuiltIn(string name) {
            return BuiltIn.Contains(NormalizeName(name), StringComparer.CurrentCultureIgnoreCase);
        }

        public static string NormalizeName(string name) {
            return (name ?? "").Trim();
        }

        /// <summary>
        /// A YX_ command name, or a menu group of a known third-party add-on or of local runtime
        /// commands.
        /// </summary>
        public static bool HasKnownThirdPartyIdentity(CadCommandInfo command) {
            if (command == null) return false;
            string group = command.Group ?? "";
            return IsKnownThirdPartyCommandName(command.GlobalName) ||
                   group.StartsWith("YANXIU", StringComparison.OrdinalIgnoreCase) ||
                   group.Equals("LOCAL_RUNTIME", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsKnownThirdPartyCommandName(string name) {
            return CadCommandCatalog.NormalizeCommandName(name).StartsWith("YX_", StringComparison.OrdinalIgnoreCase);
        }
    }
}
