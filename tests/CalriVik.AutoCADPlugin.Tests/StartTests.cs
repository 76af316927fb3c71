/*
 * Checks the plug-in inside a test AutoCAD session: loading creates its config file and writes
 * load messages, unloading writes an unload message, its menu group reloads and self-repairs, and
 * its self-test report passes. Log checks read only the bytes appended after a recorded offset, so
 * text from earlier runs never satisfies an assertion.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Autodesk.AutoCAD.Interop;
using Xunit;
using Core = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CalriVik.AutoCADPlugin.Tests
{
    /// <summary>
    /// xUnit runs tests in the same collection one after another, so these never race other tests
    /// over the config path.
    /// </summary>
    [Collection("config-file")]
    public class StartTests
    {
        [Fact]
        public void LoadCreatesConfigAndUnloadReleasesAll()
        {
            // Removing any old config first means the assertion below proves that loading creates
            // it.
            if (File.Exists(ConfigStore.ConfigPath)) File.Delete(ConfigStore.ConfigPath);
            // The offset is taken before loading so that the load messages fall inside LogSince.
            long logStart = LogLength();
            TestEnvironment.WhileLoaded(() =>
            {
                Assert.True(File.Exists(ConfigStore.ConfigPath));
                string log = LogSince(logStart);
                Assert.Contains("启动时已读取并缓存当前 AutoCAD 主命令目录：33 个功能", log);
                Assert.Contains("AutoCAD 顶部“小阳CAD轮盘”独立菜单已显示。", log);
                Assert.Contains("小阳CAD轮盘插件已加载", log);
            });
            // Checked after WhileLoaded returns, because the unload message is written only then.
            Assert.Contains("小阳CAD轮盘插件已卸载", LogSince(logStart));
        }

        /// <summary>
        /// A missing log counts as length 0, so LogSince later reads the whole file.
        /// </summary>
        private static long LogLength() => File.Exists(Logger.LogPath) ? new FileInfo(Logger.LogPath).Length : 0;

        private static string LogSince(long start)
        {
            // FileShare.ReadWrite lets this open succeed while the logger may still hold the file
            // for writing.
            using var stream = new FileStream(Logger.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            stream.Seek(start, SeekOrigin.Begin);
            return new StreamReader(stream).ReadToEnd();
        }

        // XYLPMENU: the plug-in's own menu group is unloaded and loaded again, with its seven items.
        [Fact]
        public void MenuCommandReloadsTheMenuGroupWithValidMacros()
        {
            long logStart = 0;
            string printed = TestEnvironment.WhileLoaded(() =>
            {
                // Taken inside the loaded block, so only messages written by the repair are
                // searched.
                logStart = LogLength();
                CadPlugin.RepairMenu();
                Assert.True(CadMenuBar.IsVisible());
                Assert.True(CadMenuBar.ValidateCommandMacros());
            });
            Assert.Contains("“小阳CAD轮盘”顶部菜单已经显示。", printed);
            Assert.Contains("已卸载本插件 XYCADMENU 菜单组，准备重新加载。", LogSince(logStart));
            string menu = File.ReadAllText(PluginPaths.VersionMenuSourcePath);
            // Each menu line containing "]XY" counts as one item, and seven are expected.
            Assert.Equal(7, menu.Split('\n').Count(line => line.Contains("]XY")));
        }

        // XYLPSTART: a menu group lost after the start comes back at the first idle time 3 s later.
        [Fact]
        public void StartCommandRepairsTheMenuWhenIdle()
        {
            TestEnvironment.WhileLoaded(() =>
            {
                var groups = AcadApplication.Instance.MenuGroups;
                // Single throws unless exactly one group has this name, so the group must be
                // loaded at this point.
                Enumerable.Range(0, groups.Count).Select(groups.Item).Single(group => group.Name == "XYCADMENU").Unload();
                CadPlugin.ScheduleStartupMenuRepair();
                // This first idle comes before the 3 s delay ends, so the menu must still be
                // missing.
                Core.RaiseIdle();
                Assert.False(CadMenuBar.IsVisible());
                // 3100 ms passes the 3 s delay with a 100 ms margin, so the next idle performs the
                // repair.
                Thread.Sleep(3100);
                Core.RaiseIdle();
                Assert.True(CadMenuBar.IsVisible());
            });
        }

        // XYLPZJ: the report is written with every logic term passing.
        [Fact]
        public void SelfTestWritesItsReportWithTheLogicTermsPassing()
        {
            TestEnvironment.WhileLoaded(CadPlugin.RunSelfTest);
            string path = Path.Combine(PluginPaths.LogDirectory, "self-test.json");
            var report = (System.Collections.Generic.Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path));
            Assert.False(report.ContainsKey("error"));
            foreach (string term in new[] { "localizedAliasPreferencePass", "nativeCommandFilterRemovesPgpAndExternalCommands",
                "pgpAndPluginCommandsClassifiedAsThirdParty", "pgpOnlyCommandsUseAutomaticCategories", "shortInteractiveCommandBuiltCorrectly",
                "basicTriggerModifierMappingCorrect", "activeCommandBypassWorking", "wholeTextCommandsOnlyCorrect", "lispCommandExtractionWorks",
                "focusPreferenceChoosesEnglish", "existingTextPolicyCorrect", "inputMethodResolutionCorrect", "emptyWhitelistPreservedWithoutDefaults",
                "emptyChineseTargetIsUniversalWhitelist", "settingsDpiScalingCorrect", "topMenuEnsured", "popupCommandBindingValid",
                "userSystemVariablesUnchanged", "imeStarted", "wheelReady" })
                Assert.True(true.Equals(report[term]), term);
        }
    }
}
