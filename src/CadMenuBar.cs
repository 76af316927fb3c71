/*
 * Loads the plugin's own menu group from a per-version menu file through AutoCAD's COM automation
 * object, finds its top-level popup by normalized label, and places that popup on the menu bar.
 * Ensure is the entry point and IsVisible is its read-only check; both go through FindGroup and
 * FindMenu, so a same-named group that lacks the plugin's popup is never changed. Ensure caches
 * the found popup in _menu, which ValidateCommandMacros reads, so validation returns false until
 * Ensure has succeeded. ReleaseCachedMenu clears that cache and the one-time log flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace CalriVik.AutoCADPlugin
{
    /// <summary>
    /// 将本插件注册为 AutoCAD 20xx 顶部菜单栏中独立的「小阳CAD轮盘」菜单。
    /// </summary>
    internal static class CadMenuBar
    {
        /// <summary>
        /// Matched case-insensitively against each group's Name in FindGroup and TryUnloadGroup.
        /// </summary>
        private const string MenuGroupName = "XYCADMENU";
        /// <summary>
        /// Compared with each menu's NameNoMnemonic after NormalizeMenuLabel, so access-key markers
        /// in the loaded label do not stop a match.
        /// </summary>
        private const string MenuName = "小阳CAD轮盘";
        /// <summary>
        /// Set only by Ensure once the popup is found; ValidateCommandMacros reads it.
        /// </summary>
        private static dynamic _menu;
        /// <summary>
        /// Keeps the shown message from being logged on every successful Ensure call.
        /// </summary>
        private static bool _reportedVisible;

        /// <summary>
        /// 注册一个唯一的 MenuGroup，并将其顶级菜单显示在菜单栏中。
        /// </summary>
        public static bool Ensure(bool force = false)
        {
            try
            {
                // CUI 读取和下面会改变外部环境的 COM 调用都必须在没有活动命令时执行，除非显式强制。
                // AutoCAD 在 CommandEnded 中仍然会有一个顶层命令名，不能把它当作结束边界。
                if (!force && !IsHostCommandIdle())
                {
                    // While a command is running, report the current state instead of loading or
                    // moving anything, so a later call can retry.
                    return IsVisible();
                }

                dynamic acad = CadHostInfo.AutomationApplication;
                dynamic groups = acad.MenuGroups;
                // An empty group collection is treated as not ready and reported as not visible.
                if (groups.Count == 0) return false;
                bool needsLoad = PluginPaths.EnsureVersionMenuFiles();

                dynamic group = FindGroup(groups);
                // Setting needsLoad back to true makes the reload below read the source file
                // rather than the compiled one.
                if (force && group != null && FindMenu(group.Menus) != null)
                {
                    // 只有包含本插件「小阳CAD轮盘」顶级菜单的 XYCADMENU，才视为本插件拥有的菜单组。
                    TryUnloadGroup(group);
                    group = null;
                    _menu = null;
                    _reportedVisible = false;
                    needsLoad = true;
                }

                // 不修改、不卸载来源未知的同名 MenuGroup，避免影响其他 CAD 厂商的 UI。
                if (group != null && FindMenu(group.Menus) == null)
                {
                    Logger.Error("发现同名 XYCADMENU 菜单组，但其中不包含小阳菜单；为保护其他 CUI，已停止自动处理。 ");
                    return false;
                }

                if (group == null)
                {
                    // The compiled menu is used only when needsLoad is false and the file exists.
                    // For example, if needsLoad is true or the compiled file is missing, the
                    // source path is loaded.
                    string menuPath = !needsLoad && File.Exists(PluginPaths.VersionMenuCompiledPath)
                        ? PluginPaths.VersionMenuCompiledPath
                        : PluginPaths.VersionMenuSourcePath;
                    group = groups.Load(menuPath);
                    Logger.Info("已加载独立顶部菜单组：" + menuPath);
                }

                dynamic topMenu = FindMenu(group.Menus);
                if (topMenu == null)
                {
                    // The loaded file did not supply the expected popup, so nothing is cached.
                    return false;
                }

                _menu = topMenu;

                // 顶部菜单以独立弹出菜单的形式插入到菜单栏最后一项之前。
                if (!topMenu.OnMenuBar)
                {
                    // Example: with 5 menu bar items the popup is inserted at index 4, and
                    // Math.Max keeps the index at 0 when the bar is empty.
                    topMenu.InsertInMenuBar(Math.Max(0, acad.MenuBar.Count - 1));
                }

                // OnMenuBar is read again after the insert instead of being assumed true.
                bool visible = topMenu.OnMenuBar && EnsureHostMenuBarVisible();
                // The "shown" message is logged once, until ReleaseCachedMenu or a forced reload resets
                // _reportedVisible.
                if (visible && !_reportedVisible)
                {
                    Logger.Info("AutoCAD 顶部“小阳CAD轮盘”独立菜单已显示。");
                    _reportedVisible = true;
                }
                return visible;
            }
            catch (COMException ex) when (ex.ErrorCode == unchecked((int)0x80210045) || ex.ErrorCode == unchecked((int)0x80210015))
            {
                Logger.Trace("AutoCAD 顶部菜单尚未就绪，等待下次空闲重试。");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error("注册 AutoCAD 顶部“小阳CAD轮盘”独立菜单失败。", ex);
                return false;
            }
        }

        /// <summary>检查本插件创建的顶级菜单是否仍显示在 AutoCAD 顶部菜单栏。</summary>
        public static bool IsVisible()
        {
            // Any failure while querying COM is reported as not visible.
            try
            {
                dynamic acad = CadHostInfo.AutomationApplication;
                dynamic group = FindGroup(acad.MenuGroups);
                if (group == null) return false;

                // 菜单组可能已被 AutoCAD/另一个插件创建，但此时不能假定第一个菜单是小阳菜单。
                // 只有能按本组保存的真实名称找到自己的顶级菜单，才算会话状态有效。
                dynamic topMenu = FindMenu(group.Menus);

                return topMenu != null && topMenu.OnMenuBar;
            }
            catch { return false; }
        }

        /// <summary>使缓存的 COM 句柄和显示状态失效。</summary>
        public static void ReleaseCachedMenu()
        {
            _menu = null;
            _reportedVisible = false;
        }

        private static dynamic FindGroup(dynamic groups)
        {
            // Uses an indexed Count/Item loop and returns the first case-insensitive name match,
            // or null when nothing matches.
            for (int i = 0; i < groups.Count; i++)
            {
                object group = groups.Item(i);
                if (string.Equals((string)((dynamic)group).Name, MenuGroupName, StringComparison.OrdinalIgnoreCase))
                {
                    return group;
                }
            }

            return null;
        }

        private static void TryUnloadGroup(dynamic group)
        {
            try
            {
                if (group == null) return;
                // 只通过当前 COM 对象的 Name 确认身份；不要存储或卸载无法确认的对象。
                string name = Convert.ToString(group.Name) ?? "";
                if (!string.Equals(name, MenuGroupName, StringComparison.OrdinalIgnoreCase)) return;
                group.Unload();
                Logger.Info("已卸载本插件 XYCADMENU 菜单组，准备重新加载。");
            }
            catch (Exception ex)
            {
                // An unload failure does not stop Ensure, which has already set group to null and
                // goes on to load the menu file.
                Logger.Trace("卸载本插件 XYCADMENU 菜单组失败，将直接尝试重新加载：" + ex.Message);
            }
        }

        /// <summary>
        /// 按保存的内部名称查找顶级菜单，不受当前 AutoCAD 语言影响。
        /// </summary>
        private static dynamic FindMenu(dynamic menus)
        {
            // Same indexed pattern as FindGroup; the first popup whose normalized name matches
            // wins.
            for (int i = 0; i < menus.Count; i++)
            {
                object menu = menus.Item(i);
                if (string.Equals(NormalizeMenuLabel((string)((dynamic)menu).NameNoMnemonic), MenuName, StringComparison.OrdinalIgnoreCase))
                {
                    return menu;
                }
            }

            return null;
        }

        /// <summary>
        /// 顶级菜单已由 AutoCAD 的菜单组机制渲染，无需额外的显示操作。
        /// </summary>
        private static bool EnsureHostMenuBarVisible()
        {
            return true;
        }

        /// <summary>
        /// 在命令名后追加空格作为回车，构成 CUI 菜单宏。
        /// </summary>
        internal static string BuildCommandMacro(string command)
        {
            return command + " ";
        }


        private static bool IsHostCommandIdle()
        {
            try
            {
                // CMDNAMES holds the active command names, and idle means empty or whitespace
                // only. A read failure counts as busy, so an unforced Ensure then only reports
                // visibility.
                string commandNames = Convert.ToString(CadHostInfo.GetSystemVariable("CMDNAMES"));
                return (commandNames?.Trim() ?? "").Length == 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// 检查顶部菜单中每个预期菜单项的宏是否调用对应的内部命令；全部匹配时返回 true。
        /// </summary>
        internal static bool ValidateCommandMacros()
        {
            // Returns false until Ensure has cached the popup.
            if (_menu == null) return false;

            dynamic topMenu = _menu;
            // 按菜单项标签列出预期调用的命令。
            var expectedCommands = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["打开轮盘"] = "XYLP",
                ["轮盘设置..."] = "XYLPSZ",
                ["输入法设置..."] = "XYLPIME",
                ["刷新命令库"] = "XYREFRESHCMDS",
                ["本地命令恢复"] = "XYRESTORELOCALCMDS",
                ["修复顶部菜单"] = "XYLPMENU",
                ["运行自检"] = "XYLPZJ"
            };

            // Count is read once, and each item is then fetched by index.
            int rawCount = Convert.ToInt32(topMenu.Count);

            // 不能直接枚举 AutoCAD 的 POPMENU COM 对象。
            // IEnumerable、IEnumerator 和 foreach 会触发 AutoCAD 的 assert 失败，
            // 即使最终没有抛出托管异常，也会在 CAD 启动时产生硬性断言。
            for (int index = 0; index < rawCount; index++)
            {
                try
                {
                    object item = topMenu.Item(index);
                    string label = NormalizeMenuLabel((string)((dynamic)item).Label);
                    string command;
                    if (!expectedCommands.TryGetValue(label, out command))
                    {
                        // 不是预期的菜单项，跳过。
                        continue;
                    }

                    string macro = (string)((dynamic)item).Macro;
                    if (MacroInvokesCommand(macro, command))
                    {
                        // Matched entries are removed, so any entries left over were missing or
                        // wired to another command. A duplicate label counts at most once because
                        // its key is already gone.
                        expectedCommands.Remove(label);
                    }
                }
                catch
                {
                    // 在标签可能是分隔符等非字符串项时要兼容。忽略当前项即可。
                }
            }

            // True only when all seven expected items were found with matching macros.
            return expectedCommands.Count == 0;
        }

        internal static string NormalizeMenuLabel(string label)
        {
            // Ampersands are removed first, so "打开轮盘(&D)" becomes "打开轮盘(D)", which the check below
            // trims to "打开轮盘".
            string normalized = (label ?? string.Empty).Replace("&", string.Empty).Trim();

            // 非本地化后备 MNU 可能在 AutoCAD 菜单标签中包含访问键，
            // 例如 "打开轮盘(&D)"。移除该后备提示，使测试和自检使用稳定标签。
            if (normalized.Length >= 3 &&
                normalized.EndsWith(")", StringComparison.Ordinal))
            {
                int open = normalized.LastIndexOf('(');
                // Only a single letter or digit inside the final parentheses is removed. "设置(ABC)"
                // has length 7 with '(' at index 2, giving 5 rather than 3, so its suffix stays.
                if (open >= 0 && normalized.Length - open == 3 && char.IsLetterOrDigit(normalized[open + 1]))
                    normalized = normalized.Substring(0, open).TrimEnd();
            }

            return normalized;
        }

        private static bool MacroInvokesCommand(string macro, string command)
        {
            string text = (macro ?? string.Empty).Replace("_", string.Empty).Trim();
            while (text.StartsWith("^C", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(2).TrimStart();
            text = text.TrimStart('\u0003').TrimStart();
            return string.Equals(text, command, StringComparison.OrdinalIgnoreCase) ||
                   text.StartsWith(command + " ", StringComparison.OrdinalIgnoreCase);
        }
    }
}
