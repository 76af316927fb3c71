/*
 * Hooks the plugin into AutoCAD. The assembly attribute names CadPlugin as the extension
 * application, so AutoCAD calls Initialize when it loads the plugin and Terminate when it unloads
 * it. Each CommandMethod attribute binds a typed command name to a static method. Every entry
 * point forwards straight to one shared application object and keeps no state of its own.
 */
using Autodesk.AutoCAD.Runtime;

[assembly: ExtensionApplication(typeof(CalriVik.AutoCADPlugin.CadPlugin))]

namespace CalriVik.AutoCADPlugin
{
    /// <summary>
    /// The class AutoCAD loads: its Initialize and Terminate and the nine commands go to one
    /// ICadPluginApplication.
    /// </summary>
    public sealed class CadPlugin : IExtensionApplication
    {
        /// <summary>
        /// Static, so the instance methods that AutoCAD calls and the static command methods all
        /// reach the same object; the type initializer creates it no later than its first use.
        /// </summary>
        private static readonly ICadPluginApplication App = new CadPluginApplication();

        public void Initialize() => App.Initialize();

        public void Terminate() => App.Terminate();

        [CommandMethod("XYLP")]
        public static void ShowWheel() => App.ShowWheel();

        [CommandMethod("XYLPSZ")]
        public static void ShowSettings() => App.ShowSettings();

        [CommandMethod("XYLPIME")]
        public static void ShowImeSettings() => App.ShowImeSettings();

        [CommandMethod("XYLPIMETOGGLE")]
        public static void ToggleImeSwitch() => App.ToggleImeSwitch();

        [CommandMethod("XYREFRESHCMDS")]
        public static void RefreshCommands() => App.RefreshCommands();

        [CommandMethod("XYRESTORELOCALCMDS")]
        public static void RestoreLocalCommands() => App.RestoreLocalCommands();

        [CommandMethod("XYLPMENU")]
        public static void RepairMenu() => App.RepairMenu();

        [CommandMethod("XYLPSTART")]
        public static void ScheduleStartupMenuRepair() => App.ScheduleStartupMenuRepair();

        [CommandMethod("XYLPZJ")]
        public static void RunSelfTest() => App.RunSelfTest();
    }
}
