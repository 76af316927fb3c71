using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace CalriVik.AutoCADPlugin.Tests
{
    [Collection("config-file")]
    public class StartTests
    {
        [Fact]
        public void LoadCreatesConfigAndUnloadReleasesAll()
        {
            if (File.Exists(ConfigStore.ConfigPath)) File.Delete(ConfigStore.ConfigPath);
            long logStart = File.Exists(Logger.LogPath) ? new FileInfo(Logger.LogPath).Length : 0;
            var plugin = new CadPlugin();
            plugin.Initialize();
            try
            {
                Assert.True(File.Exists(ConfigStore.ConfigPath));
                Assert.True(CadMenuBar.IsVisible());
                Assert.Contains("小阳CAD轮盘插件已加载", LogSince(logStart));
            }
            finally
            {
                plugin.Terminate();
            }
            Assert.Contains("小阳CAD轮盘插件已卸载", LogSince(logStart));
        }

        private static string LogSince(long start)
        {
            using var stream = new FileStream(Logger.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            stream.Seek(start, SeekOrigin.Begin);
            return new StreamReader(stream).ReadToEnd();
        }

        [Fact]
        public void MenuEnsureLoadsTheSevenItemsWithValidMacros()
        {
            Assert.True(CadMenuBar.Ensure(force: true));
            Assert.True(CadMenuBar.IsVisible());
            Assert.True(CadMenuBar.ValidateCommandMacros());
            string menu = File.ReadAllText(PluginPaths.VersionMenuSourcePath);
            Assert.Equal(7, menu.Split('\n').Count(line => line.Contains("]XY")));
        }

        [Fact]
        public void SelfTestWritesItsReportWithTheLogicTermsPassing()
        {
            var plugin = new CadPlugin();
            plugin.Initialize();
            try
            {
                CadPlugin.RunSelfTest();
            }
            finally
            {
                plugin.Terminate();
            }
            string path = Path.Combine(PluginPaths.LogDirectory, "self-test.json");
            var report = (System.Collections.Generic.Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path));
            Assert.False(report.ContainsKey("error"));
            foreach (string term in new[] { "localizedAliasPreferencePass", "nativeCommandFilterRemovesPgpAndExternalCommands",
                "pgpOnlyCommandsUseAutomaticCategories", "shortInteractiveCommandBuiltCorrectly", "activeCommandBypassWorking",
                "wholeTextCommandsOnlyCorrect", "lispCommandExtractionWorks", "focusPreferenceChoosesEnglish", "existingTextPolicyCorrect",
                "inputMethodResolutionCorrect", "emptyWhitelistPreservedWithoutDefaults", "settingsDpiScalingCorrect",
                "topMenuEnsured", "popupCommandBindingValid", "userSystemVariablesUnchanged", "imeStarted", "wheelReady" })
                Assert.True(true.Equals(report[term]), term);
            // Off Windows the mouse hook and the TSF profiles fail, so the verdict is false.
            if (System.Environment.OSVersion.Platform != System.PlatformID.Win32NT)
            {
                Assert.False((bool)report["mouseTriggerInstalled"]);
                Assert.False((bool)report["passed"]);
            }
        }
    }
}
