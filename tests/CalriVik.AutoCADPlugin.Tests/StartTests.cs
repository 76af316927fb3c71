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
            var plugin = new CadPlugin();
            plugin.Initialize();
            try
            {
                Assert.True(File.Exists(ConfigStore.ConfigPath));
                Assert.True(CadMenuBar.IsVisible());
                Assert.Contains("小阳CAD轮盘插件已加载", File.ReadAllText(Logger.LogPath));
            }
            finally
            {
                plugin.Terminate();
            }
            Assert.Contains("小阳CAD轮盘插件已卸载", File.ReadAllText(Logger.LogPath));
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
            // The mouse hook and the TSF profiles need Windows, so the verdict is false here.
            Assert.False((bool)report["mouseTriggerInstalled"]);
            Assert.False((bool)report["passed"]);
        }
    }
}
