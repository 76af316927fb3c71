using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;
using Core = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CalriVik.AutoCADPlugin.Tests
{
    [Collection("config-file")]
    public class CommandCatalogTests
    {
        // XYREFRESHCMDS: the stand-in's main CUIX, its partial CUIX (the missing acetmain.cuix is
        // skipped) and acad.pgp, read again; here an acad.pgp with one alias more, for a command no
        // menu holds, now comes first on the support path.
        [Fact]
        public void RefreshCommandReadsCuixAndPgpAgain()
        {
            string prefix = (string)Core.GetSystemVariable("ACADPREFIX");
            string folder = Path.Combine(TestEnvironment.Root, "support-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string pgp = Path.Combine(folder, "acad.pgp");
            File.WriteAllText(pgp, File.ReadAllText(HostApplicationServices.Current.FindFile("acad.pgp", null, FindFileHint.Default)) + "\nZZ, *ZOOM\n");
            CadCommandCatalog catalog = null;
            string printed = TestEnvironment.WhileLoaded(() =>
            {
                Core.SetSystemVariable("ACADPREFIX", folder + ";" + prefix);
                try { CadPlugin.RefreshCommands(); }
                finally { Core.SetSystemVariable("ACADPREFIX", prefix); }
                catalog = (CadCommandCatalog)typeof(CadPluginApplication).GetField("_catalog", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            });
            Assert.Contains("已重新读取当前 AutoCAD 命令目录：34 个功能。", printed);
            Assert.Contains("已加载 CUIX：2 个；PGP 快捷键 22 个：" + pgp, printed);
            Assert.Equal(new[] { "acad.cuix", "yxtools.cuix" }, catalog.SourcePaths.Select(Path.GetFileName));
            var commands = catalog.GetAll();
            // The two LINE macros merge into one entry, the localized one, with its alias.
            var line = Assert.Single(commands, command => command.GlobalName == "LINE");
            Assert.Equal("直线", line.DisplayName);
            Assert.Equal(new[] { "L" }, line.Aliases);
            Assert.Equal(new[] { "CO", "CP" }, commands.Single(command => command.GlobalName == "COPY").Aliases);
            // PGP targets that no menu defines are added.
            var aligned = commands.Single(command => command.GlobalName == "DIMALIGNED");
            Assert.Equal(("PGP:DIMALIGNED", "PGP", true, "DAL"), (aligned.Id, aligned.Group, aligned.IsCoreCommand, aligned.Aliases.Single()));
            Assert.Equal("YANXIU", commands.Single(command => command.GlobalName == "YX_QSAVE").Group);
            Assert.Equal("文字对齐", commands.Single(command => command.GlobalName == "YX_TEXTALIGN").DisplayName);
            Assert.Equal(9, commands.Count(command => command.Group == "XYCADMENU"));
            Assert.Equal(new[] { "L", "LINE" }, catalog.GetEquivalentCommandNames("l").OrderBy(name => name));
        }

        // XYRESTORELOCALCMDS as typed (the command itself stands in CMDNAMES), then while another
        // command runs, which it does not cancel.
        [Fact]
        public void RestoreCommandCountsNativeAndThirdPartyAndWaitsForOtherCommands()
        {
            string printed = TestEnvironment.WhileLoaded(() =>
            {
                Core.SetSystemVariable("CMDNAMES", "XYRESTORELOCALCMDS");
                CadPlugin.RestoreLocalCommands();
                Core.SetSystemVariable("CMDNAMES", "LINE");
                CadPlugin.RestoreLocalCommands();
                Core.SetSystemVariable("CMDNAMES", "");
            });
            Assert.Contains("已重新读取本地命令 33 个，其中 CAD/小阳命令 28 个、第三方命令 5 个。", printed);
            Assert.Contains("当前有 CAD 命令正在运行。", printed);
        }

        // The self-test checks the third-party and PGP-only cases.
        [Fact]
        public void CategoryRules()
        {
            var line = new CadCommandInfo { DisplayName = "直线", GlobalName = "LINE", Group = "ACAD", IsCoreCommand = true };
            Assert.Equal("绘图", CommandCategoryCatalog.Categorize(line));
            Assert.Equal("小阳轮盘", CommandCategoryCatalog.Categorize(PluginCommandCatalog.All[0]));
            Assert.Equal("其他命令", CommandCategoryCatalog.Categorize(new CadCommandInfo { GlobalName = "UNDO", Group = "ACAD", IsCoreCommand = true }));
            // The user's override wins; the user's categories follow the built-in ones.
            var config = new PluginConfig();
            config.CommandCategories.Add(" 自定义命令 ");
            config.CommandCategories.Add("常用");
            config.CommandCategoryOverrides["LINE"] = "常用";
            Assert.Equal("常用", CommandCategoryCatalog.Categorize(line, config));
            var all = CommandCategoryCatalog.GetAll(config);
            Assert.Equal(new[] { "自定义命令", "常用" }, all.Skip(all.Count - 2));
            Assert.True(all.Take(all.Count - 2).All(CommandCategoryCatalog.IsBuiltIn));
            Assert.False(CommandCategoryCatalog.IsBuiltIn("自定义命令"));
            // The native filter keeps the plug-in's nine commands.
            Assert.Equal(9, CadCommandCatalog.SelectNativeCommands(PluginCommandCatalog.All).Count);
        }
    }
}
