using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace CalriVik.AutoCADPlugin.Tests
{
    public class CommandCatalogTests
    {
        // XYREFRESHCMDS: the stand-in's main CUIX, its partial CUIX (the missing acetmain.cuix is
        // skipped) and acad.pgp, read again.
        [Fact]
        public void RefreshReadsCuixAndPgp()
        {
            var catalog = new CadCommandCatalog();
            var commands = catalog.GetAll(forceRefresh: true);
            Assert.Equal(new[] { "acad.cuix", "yxtools.cuix" }, catalog.SourcePaths.Select(Path.GetFileName));
            Assert.Equal("acad.pgp", Path.GetFileName(catalog.PgpPath));
            Assert.Equal(21, catalog.PgpAliasCount);
            Assert.True(catalog.IsLoaded);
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
            Assert.Equal(33, commands.Count);
            Assert.Equal(new[] { "L", "LINE" }, catalog.GetEquivalentCommandNames("l").OrderBy(name => name));
        }

        // XYRESTORELOCALCMDS: native and third-party counts add up to the total.
        [Fact]
        public void RestoreCountsNativeAndThirdParty()
        {
            var result = new CadCommandCatalog().RestoreNativeCommands();
            Assert.Equal(33, result.CommandCount);
            Assert.Equal(5, result.ThirdPartyCommandCount);
            Assert.Equal(result.CommandCount, result.NativeCommandCount + result.ThirdPartyCommandCount);
            Assert.Equal(result.ThirdPartyCommandCount, result.Commands.Count(command => CommandCategoryCatalog.Categorize(command) == "第三方命令"));
        }

        [Fact]
        public void CategoryRules()
        {
            var line = new CadCommandInfo { DisplayName = "直线", GlobalName = "LINE", Group = "ACAD", IsCoreCommand = true };
            // The self-test's cases.
            Assert.Equal("第三方命令", CommandCategoryCatalog.Categorize(new CadCommandInfo { GlobalName = "YX_Q", Group = "ACADMacros", IsCoreCommand = true }));
            Assert.Equal("第三方命令", CommandCategoryCatalog.Categorize(new CadCommandInfo { GlobalName = "SUN-017", Group = "LOCAL_RUNTIME" }));
            Assert.Equal("绘图", CommandCategoryCatalog.Categorize(line));
            Assert.Equal("标注与文字", CommandCategoryCatalog.Categorize(CadCommandCatalog.CreatePgpOnlyCommand("DIMALIGNED", "acad.pgp", isCoreCommand: true)));
            Assert.Equal("第三方命令", CommandCategoryCatalog.Categorize(CadCommandCatalog.CreatePgpOnlyCommand("YX_Q", "acad.pgp", isCoreCommand: false)));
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
            Assert.True(CommandCategoryCatalog.IsKnownThirdPartyCommandName("_yx_q"));
            Assert.False(CommandCategoryCatalog.IsKnownThirdPartyCommandName("LINE"));
            // The native filter keeps the plug-in's nine commands.
            Assert.Equal(9, CadCommandCatalog.SelectNativeCommands(PluginCommandCatalog.All).Count);
        }

        [Fact]
        public void ImportTemplateIsReadBack()
        {
            string path = Path.Combine(TestEnvironment.Root, "template.xlsx");
            CommandImportService.WriteTemplate(path);
            var empty = CommandImportService.Read(path);
            Assert.Empty(empty.Rows);
            Assert.Empty(empty.Errors);

            // Fill it as a user would: a full row, a row without its command, a blank row and a
            // row with only its command.
            using (var zip = new ZipArchive(File.Open(path, FileMode.Open), ZipArchiveMode.Update))
            {
                var entry = zip.GetEntry("xl/worksheets/sheet1.xml");
                string sheet;
                using (var reader = new StreamReader(entry.Open())) sheet = reader.ReadToEnd();
                entry.Delete();
                string rows = Row(2, "OF100", "偏移一百", "常用") + Row(3, "", "缺命令", "") + Row(4, "", "", "") + Row(5, "CIRCLE", "", "");
                using (var writer = new StreamWriter(zip.CreateEntry("xl/worksheets/sheet1.xml").Open()))
                    writer.Write(sheet.Replace("</row></sheetData>", "</row>" + rows + "</sheetData>"));
            }

            var filled = CommandImportService.Read(path);
            Assert.Equal(new[] { 2, 5 }, filled.Rows.Select(row => row.SourceRow));
            Assert.Equal(new[] { "偏移一百", "OF100", "常用" }, new[] { filled.Rows[0].Name, filled.Rows[0].CommandName, filled.Rows[0].Category });
            Assert.Equal(new[] { "CIRCLE", "CIRCLE", "" }, new[] { filled.Rows[1].Name, filled.Rows[1].CommandName, filled.Rows[1].Category });
            Assert.Equal(new[] { "第 3 行：缺少执行命令" }, filled.Errors);
        }

        private static string Row(int number, params string[] values)
        {
            return $"<row r=\"{number}\">" + string.Concat(values.Select((value, i) => value.Length == 0 ? "" :
                $"<c r=\"{(char)('A' + i)}{number}\" t=\"inlineStr\"><is><t>{value}</t></is></c>")) + "</row>";
        }
    }
}
