using System;
using System.Linq;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CalriVik.AutoCADPlugin
{
    /// <summary>
    /// Runs a picked wheel item: the command line goes to the active drawing's command queue
    /// (SendStringToExecute) on the thread that created the executor, once the physical Shift,
    /// Ctrl and Alt keys are up, so a held trigger modifier does not change the command.
    /// </summary>
    internal sealed class CadCommandExecutor
    {
        internal const bool UsesPhysicalModifierReleaseGuard = true;
        /// <summary>
        /// No cancel (^C) is sent ahead of the command, so a running command is never ended.
        /// </summary>
        internal const bool PreservesActiveCommands = true;
        /// <summary>
        /// A cad-command cell is run by the catalog's entry for its stored command name, never by
        /// its label.
        /// </summary>
        internal const bool ConfiguredWheelCommandsUseCurrentCadResolution = true;

        private readonly CadCommandCatalog _catalog;
        private readonly Func<PluginConfig> _config;
        private readonly Control _uiThread = new Control();

        public CadCommandExecutor(CadCommandCatalog catalog, Func<PluginConfig> config)
        {
            _catalog = catalog;
            _config = config;
            // The handle binds the control to the creating (CAD main) thread, which BeginInvoke
            // then runs the command on.
            _ = _uiThread.Handle;
        }

        /// <summary>
        /// Called from the wheel's own thread; the item is resolved and sent on the thread that
        /// created the executor, since the catalog may read AutoCAD.
        /// </summary>
        public void Queue(MenuItemConfig item)
        {
            _uiThread.BeginInvoke(new Action(() =>
            {
                try
                {
                    string line = ResolveCommandLine(item);
                    if (line.Length == 0)
                    {
                        Logger.Error($"轮盘命令无法解析：{item?.Kind} {item?.Value}");
                        return;
                    }
                    SendAfterModifierRelease(line);
                }
                catch (Exception ex)
                {
                    Logger.Error("轮盘命令执行失败。", ex);
                }
            }));
        }

        public void ExecuteForSelfTest(string command)
        {
            Send(BuildInteractiveCommandLine(command, addFinalEnter: false));
        }

        /// <summary>
        /// The space after the command starts it and leaves its further prompts to the user; with
        /// addFinalEnter the line ends in Enter instead.
        /// </summary>
        internal static string BuildInteractiveCommandLine(string command, bool addFinalEnter)
        {
            return command + (addFinalEnter ? "\n" : " ");
        }

        private string ResolveCommandLine(MenuItemConfig item)
        {
            if (item == null) return "";
            if (item.Kind == ActionKinds.CadCommand)
            {
                string name = CadCommandCatalog.NormalizeCommandName(item.Value);
                // The catalog's cached entry (by global name, or a PGP alias of it) gives the name
                // the running CAD knows; a name it does not list is sent in its normalized form.
                var command = _catalog.GetAll().FirstOrDefault(entry =>
                    entry.GlobalName.Equals(name, StringComparison.OrdinalIgnoreCase) ||
                    entry.Aliases.Contains(name, StringComparer.OrdinalIgnoreCase));
                name = command?.GlobalName ?? name;
                return name.Length == 0 ? "" : BuildInteractiveCommandLine(name, addFinalEnter: false);
            }
            if (item.Kind == ActionKinds.CustomCommand)
            {
                var custom = _config().CustomCommands.FirstOrDefault(entry => entry.Id == item.Value);
                if (custom == null) return "";
                // The arguments follow the name as the answers to its prompts, each ended by a
                // space, as in a script line.
                var parts = new[] { custom.CommandName }.Concat(custom.Arguments);
                return BuildInteractiveCommandLine(string.Join(" ", parts), addFinalEnter: false);
            }
            return "";
        }

        private static void SendAfterModifierRelease(string line)
        {
            try
            {
                if (!AnyModifierDown())
                {
                    Send(line);
                    return;
                }
            }
            catch (Exception ex)
            {
                // Without user32 (Mono on Linux) the key state cannot be read: send at once.
                Logger.Trace("读取修饰键状态失败，命令直接发送：" + ex.Message);
                Send(line);
                return;
            }
            var timer = new Timer { Interval = 15 };
            timer.Tick += (_, _) =>
            {
                if (AnyModifierDown()) return;
                timer.Dispose();
                Send(line);
            };
            timer.Start();
        }

        private static bool AnyModifierDown()
        {
            return NativeInput.IsKeyDown(NativeInput.VK_SHIFT) ||
                   NativeInput.IsKeyDown(NativeInput.VK_CONTROL) ||
                   NativeInput.IsKeyDown(NativeInput.VK_MENU);
        }

        private static void Send(string line)
        {
            var document = CoreApplication.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                Logger.Error("当前没有活动图纸，轮盘命令未发送：" + line.Trim());
                return;
            }
            document.SendStringToExecute(line, true, false, true);
        }
    }
}
