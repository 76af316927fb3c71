using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace CalriVik.AutoCADPlugin.Tests
{
    /// <summary>
    /// Points the user's data folders at a temporary folder before any test runs, so no test
    /// writes to the real plug-in data folder.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "calrivik-tests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Initialize()
        {
            Directory.CreateDirectory(Root);
            foreach (string name in new[] { "APPDATA", "LOCALAPPDATA", "XDG_CONFIG_HOME", "XDG_DATA_HOME", "HOME" })
                Environment.SetEnvironmentVariable(name, Root);
            // Where the runtime ignores these variables (.NET Framework on Windows), no test may run.
            if (!PluginPaths.DataDirectory.StartsWith(Root, StringComparison.Ordinal))
                throw new InvalidOperationException("The plug-in data folder is not under the test folder: " + PluginPaths.DataDirectory);
        }

        /// <summary>
        /// Loads the plug-in as the host does, runs the commands, unloads it; returns what the
        /// command line printed meanwhile (messages and alerts).
        /// </summary>
        internal static string WhileLoaded(Action commands)
        {
            var plugin = new CadPlugin();
            var output = new StringWriter();
            var console = Console.Out;
            plugin.Initialize();
            Console.SetOut(output);
            try { commands(); }
            finally
            {
                Console.SetOut(console);
                plugin.Terminate();
            }
            return output.ToString();
        }
    }
}
