using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace CalriVik.AutoCADPlugin.Tests
{
    // The config file is one path for the whole test run, so these tests share one collection.
    [Collection("config-file")]
    public class ConfigStoreTests
    {
        private static SceneMenuConfig Wheel(params int[] slots)
        {
            return new SceneMenuConfig
            {
                Rings = new List<RingConfig> { new RingConfig { Items = slots.Select(slot => new MenuItemConfig { Slot = slot, Value = "LINE" + slot }).ToList() } }
            };
        }

        [Fact]
        public void LoadCreatesReadsMigratesAndSaveRoundTrips()
        {
            string path = ConfigStore.ConfigPath;
            Assert.StartsWith(TestEnvironment.Root, path);
            if (File.Exists(path)) File.Delete(path);

            // First run: the default file is created.
            PluginConfig created = ConfigStore.Load();
            Assert.True(File.Exists(path));
            Assert.Equal(new[] { "cad.global" }, created.Menus.Keys);

            // Save writes what Load reads back.
            created.HoldDelayMs = 850;
            created.TriggerMode = TriggerModes.MiddleHold;
            created.Menus["cad.global"].Rings[0].Items.Add(new MenuItemConfig { Slot = 2, Value = "CIRCLE", Label = "圆" });
            ConfigStore.Save(created);
            string saved = File.ReadAllText(path);
            PluginConfig read = ConfigStore.Load();
            Assert.Equal(850, read.HoldDelayMs);
            Assert.Equal("CIRCLE", read.Menus["cad.global"].Rings[0].Items.Single().Value);
            Assert.Equal(saved, JsonCompat.Serialize(read));
            Assert.Equal(saved, File.ReadAllText(path));

            // An old multi-wheel file is migrated to the one global wheel and its first backup kept.
            string backup = path + ".multi-wheel-backup.json";
            if (File.Exists(backup)) File.Delete(backup);
            var old = new PluginConfig();
            old.Menus["cad.model"] = Wheel(0);
            old.Menus["cad.layout"] = Wheel(0, 1);
            string oldText = JsonCompat.Serialize(old);
            File.WriteAllText(path, oldText);
            PluginConfig migrated = ConfigStore.Load();
            Assert.Equal(new[] { "cad.global" }, migrated.Menus.Keys);
            Assert.Equal(new[] { 0, 1 }, migrated.Menus["cad.global"].Rings[0].Items.Select(item => item.Slot));
            Assert.Equal(oldText, File.ReadAllText(backup));
            Assert.Equal(JsonCompat.Serialize(migrated), File.ReadAllText(path));
            File.WriteAllText(path, JsonCompat.Serialize(new PluginConfig()));
            ConfigStore.Load();
            Assert.Equal(oldText, File.ReadAllText(backup));
        }

        [Fact]
        public void BackupExportsAndImportsWithBackground()
        {
            PluginConfig config = ConfigStore.CreateDefault();
            string image = Path.Combine(TestEnvironment.Root, "wheel.png");
            File.WriteAllBytes(image, new byte[] { 137, 80, 78, 71, 1, 2, 3 });
            config.Menus["cad.global"].BackgroundImagePath = image;
            config.CustomCommands.Add(new CustomCommandConfig { Name = "偏移", CommandName = "OFFSET", Arguments = new List<string> { "10" } });
            string file = Path.Combine(TestEnvironment.Root, "settings.xylpbackup");

            SettingsBackupService.Export(file, config);
            File.Delete(image);
            PluginConfig imported = SettingsBackupService.Import(file);

            Assert.Equal("OFFSET", imported.CustomCommands.Single().CommandName);
            Assert.Equal(new[] { "10" }, imported.CustomCommands.Single().Arguments);
            string restored = imported.Menus["cad.global"].BackgroundImagePath;
            Assert.StartsWith(Path.Combine(PluginPaths.DataDirectory, "Backgrounds"), restored);
            Assert.Equal(new byte[] { 137, 80, 78, 71, 1, 2, 3 }, File.ReadAllBytes(restored));
            // A plain settings file is imported too.
            File.WriteAllText(file, JsonCompat.Serialize(new PluginConfig { HoldDelayMs = 700 }));
            Assert.Equal(700, SettingsBackupService.Import(file).HoldDelayMs);
        }

        [Fact]
        public void NormalizeClamps()
        {
            var config = new PluginConfig { HoldDelayMs = 5, MenuSizePx = 2000, CenterRadiusPx = 500, FontSizePx = 1, OpacityPercent = 0 };
            var ring = new RingConfig
            {
                Slots = 99,
                Items = new List<MenuItemConfig>
                {
                    new MenuItemConfig { Slot = 3, Value = "LINE", FontSizePx = 100 },
                    new MenuItemConfig { Slot = 40, Value = "ARC" },
                    new MenuItemConfig { Slot = 4, Value = " " }
                }
            };
            config.Menus["cad.global"] = new SceneMenuConfig { MenuSizePx = 100, CenterRadiusPx = 10, Rings = new List<RingConfig> { ring, new RingConfig(), new RingConfig(), new RingConfig(), new RingConfig() } };
            ConfigStore.Normalize(config);
            Assert.Equal(new[] { 100, 900, 300, 8, 20 }, new[] { config.HoldDelayMs, config.MenuSizePx, config.CenterRadiusPx, config.FontSizePx, config.OpacityPercent });
            SceneMenuConfig wheel = config.Menus["cad.global"];
            Assert.Equal(new[] { 260, 20 }, new[] { wheel.MenuSizePx, wheel.CenterRadiusPx });
            Assert.Equal(4, wheel.Rings.Count);
            Assert.Equal(32, wheel.Rings[0].Slots);
            Assert.Equal(72, wheel.Rings[0].Items.Single().FontSizePx);
            // Ring diameters rise outward and the outermost ring spans the wheel.
            int[] diameters = wheel.Rings.Select(item => item.DiameterPx).ToArray();
            Assert.Equal(diameters.OrderBy(value => value), diameters);
            Assert.Equal(260, diameters.Last());
        }

        [Fact]
        public void NormalizeFallsBack()
        {
            var config = new PluginConfig { TriggerMode = "wheel", TextEffect = "glow", TextColor = "no colour", FontFamily = " ", ImeSwitch = null, DrawingMerge = null };
            config.CustomCommands.Add(new CustomCommandConfig { Name = " ", CommandName = "_offset", Category = " " });
            config.CustomCommands.Add(new CustomCommandConfig { CommandName = " " });
            ConfigStore.Normalize(config);
            Assert.Equal(TriggerModes.ShiftRightHold, config.TriggerMode);
            Assert.Equal(TextEffects.None, config.TextEffect);
            Assert.Equal("#1E2935", config.TextColor);
            Assert.Equal("宋体", config.FontFamily);
            Assert.Equal("00000804", config.ImeSwitch.InputMethodLayoutId);
            Assert.Equal("DWG_DXF", config.DrawingMerge.FileType);
            CustomCommandConfig command = config.CustomCommands.Single();
            Assert.Equal(new[] { "_offset", "OFFSET", "自定义命令" }, new[] { command.Name, command.CommandName, command.Category });
            Assert.Contains("自定义命令", config.CommandCategories);
            config.TextColor = "Red";
            ConfigStore.Normalize(config);
            Assert.Equal("#FF0000", config.TextColor);
        }

        [Fact]
        public void NormalizeKeepsOneWheel()
        {
            var config = new PluginConfig();
            config.Menus["cad.layout"] = Wheel(0, 1, 2);
            config.Menus["cad.model"] = Wheel(0);
            config.Menus["cad.model"].Rings[0].Items[0].Value = "MODEL";
            ConfigStore.Normalize(config);
            // The model wheel wins its slot; the others only fill free slots.
            SceneMenuConfig wheel = Assert.Single(config.Menus).Value;
            Assert.Equal("cad.global", wheel.Key);
            Assert.Equal(new[] { "MODEL", "LINE1", "LINE2" }, wheel.Rings[0].Items.Select(item => item.Value));
        }

        [Fact]
        public void NormalizeTextCommandLists()
        {
            // The self-test checks an empty list and an old English list.
            var unset = new PluginConfig { ImeSwitch = new ImeSwitchConfig { TextCommands = null } };
            ConfigStore.Normalize(unset);
            Assert.NotEmpty(unset.ImeSwitch.TextCommands);
            Assert.All(unset.ImeSwitch.TextCommands, command => Assert.Contains(command, ImeCommandCatalog.Recommended, StringComparer.OrdinalIgnoreCase));

            var listed = new PluginConfig { ImeSwitch = new ImeSwitchConfig { TextCommands = new List<string> { "_mtext", "MTEXT", "中文", "dtext" } } };
            ConfigStore.Normalize(listed);
            Assert.Equal(new[] { "DTEXT", "MTEXT" }, listed.ImeSwitch.TextCommands);
        }
    }
}
