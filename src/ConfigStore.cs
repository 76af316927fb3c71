/*
 * Loads, normalizes and saves the plugin's JSON configuration, one file per host product year
 * under the plugin data directory. Load and Save take the same lock. Load writes a default file
 * when none exists; otherwise it deserializes the file, and if the menus are not yet the single
 * "cad.global" wheel it backs the file up and rewrites it. Normalize is the shared pass that
 * bounds numbers, canonicalizes strings and collapses the stored menus into one wheel of at most
 * four rings; CreateDefault and Save also run it. SaveCore writes to a temporary file and then
 * swaps it into place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CalriVik.AutoCADPlugin
{
    internal static class ConfigStore
    {
        /// <summary>
        /// Lock shared by Load and Save so that reading, normalizing and rewriting the file never
        /// interleave within this process. SaveCore takes no lock of its own and is only called
        /// while this one is held.
        /// </summary>
        private static readonly Object Sync = new Object();
        public static String BaseDirectory { get { return PluginPaths.DataDirectory; } }
        /// <summary>
        /// Recomputed on every access, so each host product year gets its own file name, with no
        /// cached value.
        /// </summary>
        public static String ConfigPath { get { return Path.Combine(BaseDirectory, "autocad-" + CadHostInfo.ProductYear + ".json"); } }

        public static PluginConfig Load()
        {
            lock (Sync)
            {
                PluginPaths.MigrateLegacyRuntimeFiles();
                // A missing file is not an error: a normalized default is written straight away,
                // so the next Load reads it back instead of rebuilding it.
                if (!File.Exists(ConfigPath))
                {
                    PluginConfig created = CreateDefault();
                    SaveCore(created);
                    return created;
                }
                try
                {
                    // A file that deserializes to null falls back to the default, which then goes
                    // through the same checks and normalization below.
                    PluginConfig config = JsonCompat.Deserialize<PluginConfig>(File.ReadAllText(ConfigPath)) ?? CreateDefault();
                    // True unless Menus already holds exactly one entry under "cad.global".
                    // Normalize always leaves Menus in that shape, so once the rewritten file is
                    // saved, later loads skip the backup and the extra save.
                    Boolean needsMultiWheelMigration = config.Menus == null || !config.Menus.ContainsKey("cad.global") || config.Menus.Count != 1;
                    if (needsMultiWheelMigration)
                    {
                        String backupPath = ConfigPath + ".multi-wheel-backup.json";
                        // The backup is taken before Normalize discards the extra wheels. It is
                        // made only once and never overwritten, so it keeps the first
                        // pre-migration content.
                        if (!File.Exists(backupPath)) File.Copy(ConfigPath, backupPath, false);
                    }
                    Normalize(config);
                    // A file that needed no migration is normalized only in memory; the disk copy
                    // is left as it was until the next Save.
                    if (needsMultiWheelMigration) SaveCore(config);
                    return config;
                }
                catch (Exception exception)
                {
                    // Any failure in the try block lands here, including one from Normalize or
                    // SaveCore. The unreadable file is copied aside under a timestamp suffix, and
                    // a default is returned without being saved, so the original file stays in
                    // place.
                    Logger.Error("配置读取失败，已使用默认配置。", exception);
                    String backup = ConfigPath + ".broken-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                    // A failed backup copy, for example when a copy with the same suffix already
                    // exists, is ignored so that the fallback default is still returned.
                    try { File.Copy(ConfigPath, backup, false); } catch { }
                    return CreateDefault();
                }
            }
        }

        /// <summary>
        /// Normalize changes the caller's object in place, so after Save the caller holds the same
        /// bounded values that were written to disk.
        /// </summary>
        public static void Save(PluginConfig config) { lock (Sync) { Normalize(config); SaveCore(config); } }

        private static void SaveCore(PluginConfig config)
        {
            PluginPaths.EnsureRuntimeDirectories();
            // Content goes to a sibling ".tmp" file first and is then moved over the real path, so
            // a failed write leaves the previous config intact. The temporary name is fixed, which
            // relies on the lock to keep two writers apart.
            String temporaryPath = ConfigPath + ".tmp";
            File.WriteAllText(temporaryPath, JsonCompat.Serialize(config, true));
            RuntimeCompat.ReplaceFile(temporaryPath, ConfigPath);
        }
        /// <summary>
        /// Mutates config in place so that every field has a usable value. The order matters: sizes
        /// are fixed before the radii that depend on them, and collections are created before they
        /// are filtered.
        /// </summary>
        internal static void Normalize(PluginConfig config)
        {
            config.TriggerMode = TriggerModes.Normalize(config.TriggerMode);
            config.HoldDelayMs = RuntimeCompat.Clamp(config.HoldDelayMs, 100, 3000);
            config.MenuSizePx = RuntimeCompat.Clamp(config.MenuSizePx, 260, 900);
            // The upper bound comes from the menu size normalized just above. For 520 it is 520 /
            // 3 = 173 with integer division.
            config.CenterRadiusPx = RuntimeCompat.Clamp(config.CenterRadiusPx, 20, config.MenuSizePx / 3);
            config.FontSizePx = RuntimeCompat.Clamp(config.FontSizePx, 8, 28);
            config.FontFamily = NormalizeFontFamily(config.FontFamily, "宋体");
            config.TextEffect = TextEffects.Normalize(config.TextEffect);
            config.OpacityPercent = RuntimeCompat.Clamp(config.OpacityPercent, 20, 100);
            config.TextColor = NormalizeColor(config.TextColor, "#1E2935");
            // Both sub-objects must exist before their fields are read below; a file that omits
            // them gets fresh defaults.
            config.ImeSwitch ??= new ImeSwitchConfig();
            config.DrawingMerge ??= new DrawingMergeConfig();
            config.DrawingMerge.ArrangementGap = RuntimeCompat.Clamp(config.DrawingMerge.ArrangementGap, 0, 1000000);
            config.DrawingMerge.DrawingNumberFrameDistance = RuntimeCompat.Clamp(config.DrawingMerge.DrawingNumberFrameDistance, 0, 1000000);
            // Bounded with Math directly: 0 becomes 0.1 and 2000000 becomes 1000000.
            config.DrawingMerge.NumberTextHeight = Math.Max(0.1, Math.Min(1000000, config.DrawingMerge.NumberTextHeight));
            config.DrawingMerge.FrameLengthRatioPercent = Math.Max(0.01, Math.Min(100, config.DrawingMerge.FrameLengthRatioPercent));
            config.DrawingMerge.LastDirectory = (config.DrawingMerge.LastDirectory ?? "").Trim();
            config.DrawingMerge.FileType = NormalizeDrawingMergeFileType(config.DrawingMerge.FileType);
            config.DrawingMerge.ExpansionDrawingPosition = NormalizeDrawingMergeExpansionPosition(config.DrawingMerge.ExpansionDrawingPosition);
            config.DrawingMerge.InputBehavior = NormalizeDrawingMergeInputBehavior(config.DrawingMerge.InputBehavior);
            // The InputMethod IDs win when set, and the older Chinese IDs are used only as a
            // fallback. The result is then copied into all six fields, so the English and Chinese
            // pairs always end up identical.
            String inputLayoutId = String.IsNullOrWhiteSpace(config.ImeSwitch.InputMethodLayoutId) ? config.ImeSwitch.ChineseLayoutId : config.ImeSwitch.InputMethodLayoutId;
            String inputProfileId = String.IsNullOrWhiteSpace(config.ImeSwitch.InputMethodProfileId) ? config.ImeSwitch.ChineseProfileId : config.ImeSwitch.InputMethodProfileId;
            inputLayoutId = ImeNativeBridge.NormalizeLayoutId(inputLayoutId, "00000804");
            inputProfileId = (inputProfileId ?? "").Trim();
            config.ImeSwitch.InputMethodLayoutId = inputLayoutId;
            config.ImeSwitch.InputMethodProfileId = inputProfileId;
            config.ImeSwitch.EnglishLayoutId = inputLayoutId;
            config.ImeSwitch.ChineseLayoutId = inputLayoutId;
            config.ImeSwitch.EnglishProfileId = inputProfileId;
            config.ImeSwitch.ChineseProfileId = inputProfileId;
            // Forced off on every normalize, whatever the stored value was.
            config.ImeSwitch.RestoreOnShutdown = false;
            // A config whose flag was false has its command list emptied once; the flag is then
            // set true, so the same list is kept on later passes.
            if (!config.ImeSwitch.TextCommandsUseChinese) config.ImeSwitch.TextCommands = new List<String>();
            config.ImeSwitch.TextCommandsUseChinese = true;
            // Only a null list is replaced by the recommended commands; an empty list, including
            // one produced just above, stays empty.
            if (config.ImeSwitch.TextCommands == null) config.ImeSwitch.TextCommands = ImeCommandCatalog.Recommended.ToList();
            // Each command is normalized, then blanks and names rejected by IsSafeCommandName are
            // dropped. Duplicates are removed ignoring case, keeping the first spelling, and the
            // list is sorted ignoring case so that the saved order is stable.
            config.ImeSwitch.TextCommands = config.ImeSwitch.TextCommands
                .Select(ImeCommandCatalog.Normalize)
                .Where(command => command.Length > 0 && CadCommandCatalog.IsSafeCommandName(command))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(command => command, StringComparer.OrdinalIgnoreCase)
                .ToList();
            config.Menus ??= new Dictionary<String, SceneMenuConfig>(StringComparer.OrdinalIgnoreCase);
            config.CustomCommands ??= new List<CustomCommandConfig>();
            config.CommandCategories ??= new List<String>();
            config.CommandCategoryOverrides ??= new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
            config.CommandDisplayNameOverrides ??= new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
            // Collapses whatever wheels are stored into one. A fresh scene is created only when no
            // non-null wheel exists, for example when Menus is empty.
            SceneMenuConfig wheel = SelectSingleWheel(config.Menus) ?? CreateScene("cad.global");
            wheel.Key = "cad.global";
            wheel.BackgroundImagePath ??= "";
            wheel.BackgroundOpacityPercent = RuntimeCompat.Clamp(wheel.BackgroundOpacityPercent, 0, 100);
            // A size of zero or less means "use the global size". Any other value is bounded, so
            // the radius on the next line can be checked against the final size.
            wheel.MenuSizePx = wheel.MenuSizePx <= 0 ? config.MenuSizePx : RuntimeCompat.Clamp(wheel.MenuSizePx, 260, 900);
            wheel.CenterRadiusPx = wheel.CenterRadiusPx <= 0 ? config.CenterRadiusPx : RuntimeCompat.Clamp(wheel.CenterRadiusPx, 20, wheel.MenuSizePx / 3);
            wheel.Rings ??= new List<RingConfig>();
            if (wheel.Rings.Count == 0) wheel.Rings.Add(new RingConfig());
            // Only the first four rings are kept, and each is reindexed by its position, so
            // indices are always 0 to 3 with no gaps.
            wheel.Rings = wheel.Rings.Take(4).Select((ring, index) =>
            {
                ring.Index = index;
                ring.Slots = RuntimeCompat.Clamp(ring.Slots, 1, 32);
                ring.SizeWeight = RuntimeCompat.Clamp(ring.SizeWeight, 1, 12);
                ring.Items ??= new List<MenuItemConfig>();
                // Items need a non-blank Value and a slot inside the ring's bounded slot count.
                // When two items share a slot, the later one wins, and the result is sorted by
                // slot.
                ring.Items = ring.Items
                    .Where(item => item != null && item.Slot >= 0 && item.Slot < ring.Slots && !String.IsNullOrWhiteSpace(item.Value))
                    .Select(item =>
                    {
                        item.Label = (item.Label ?? "").Trim();
                        // Zero or less is stored as 0. Other sizes are bounded between 6 and 72.
                        item.FontSizePx = item.FontSizePx <= 0 ? 0 : RuntimeCompat.Clamp(item.FontSizePx, 6, 72);
                        item.FontFamily = NormalizeFontFamily(item.FontFamily, "");
                        item.TextEffect = String.IsNullOrWhiteSpace(item.TextEffect) ? "" : TextEffects.Normalize(item.TextEffect);
                        item.TextColor = NormalizeColor(item.TextColor, "");
                        return item;
                    })
                    .GroupBy(item => item.Slot)
                    .Select(group => group.Last())
                    .OrderBy(item => item.Slot)
                    .ToList();
                return ring;
            }).ToList();
            RingDiameterLayout.Normalize(wheel);
            // Replacing the dictionary drops every other key, which makes the check in Load false
            // on the next read.
            config.Menus = new Dictionary<String, SceneMenuConfig>(StringComparer.OrdinalIgnoreCase)
            {
                ["cad.global"] = wheel
            };
            // Commands without a command name are dropped. For duplicate Ids, compared ignoring
            // case, the last entry wins.
            config.CustomCommands = config.CustomCommands
                .Where(command => command != null && !String.IsNullOrWhiteSpace(command.CommandName))
                .GroupBy(command => command.Id, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.Last())
                .Select(command =>
                {
                    // The display name falls back to the raw command name because it is set before
                    // the command name is normalized on the next line.
                    command.Name = String.IsNullOrWhiteSpace(command.Name) ? command.CommandName : command.Name.Trim();
                    command.CommandName = CadCommandCatalog.NormalizeCommandName(command.CommandName);
                    command.Category = CommandCategoryCatalog.NormalizeName(command.Category);
                    if (command.Category.Length == 0) command.Category = "自定义命令";
                    command.IconPath ??= "";
                    command.Arguments ??= new List<String>();
                    return command;
                })
                .ToList();
            // User categories are merged with every category used by a custom command, plus the
            // default one. Blanks and built-in names are dropped, and duplicates are removed under
            // the current culture, ignoring case.
            config.CommandCategories = config.CommandCategories
                .Concat(config.CustomCommands.Select(command => command.Category))
                .Append("自定义命令")
                .Select(CommandCategoryCatalog.NormalizeName)
                .Where(name => name.Length > 0 && !CommandCategoryCatalog.IsBuiltIn(name))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // Keys are checked with IsSafeCommandName before normalization. Two keys that
            // normalize to the same name are merged, and the last value wins. Entries whose
            // normalized value is empty are removed.
            config.CommandCategoryOverrides = config.CommandCategoryOverrides
                .Where(pair => CadCommandCatalog.IsSafeCommandName(pair.Key))
                .Select(pair => new KeyValuePair<String, String>(CadCommandCatalog.NormalizeCommandName(pair.Key), CommandCategoryCatalog.NormalizeName(pair.Value)))
                .Where(pair => pair.Value.Length > 0)
                .GroupBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Last().Value, StringComparer.OrdinalIgnoreCase);
            config.CommandDisplayNameOverrides = config.CommandDisplayNameOverrides
                .Where(pair => CadCommandCatalog.IsSafeCommandName(pair.Key))
                .Select(pair => new KeyValuePair<String, String>(CadCommandCatalog.NormalizeCommandName(pair.Key), (pair.Value ?? "").Trim()))
                .Where(pair => pair.Value.Length > 0)
                .GroupBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Last().Value, StringComparer.OrdinalIgnoreCase);
        }

        private static String NormalizeFontFamily(String value, String fallback)
        {
            String normalized = (value ?? "").Trim();
            if (normalized.Length == 0) return fallback;
            // Names longer than 80 characters are cut to their first 80. Blank names return the
            // fallback, which is "" for items.
            return normalized.Length > 80 ? normalized.Substring(0, 80) : normalized;
        }

        private static String NormalizeDrawingMergeFileType(String value)
        {
            // A case-insensitive match returns the canonical casing, so "dxf" becomes "DXF".
            // Anything else, including null, becomes "DWG_DXF".
            if (String.Equals(value, "DWG", StringComparison.OrdinalIgnoreCase)) return "DWG";
            if (String.Equals(value, "DXF", StringComparison.OrdinalIgnoreCase)) return "DXF";
            return "DWG_DXF";
        }

        private static String NormalizeDrawingMergeExpansionPosition(String value)
        {
            if (String.Equals(value, "Above", StringComparison.OrdinalIgnoreCase)) return "Above";
            if (String.Equals(value, "Below", StringComparison.OrdinalIgnoreCase)) return "Below";
            return "Ignore";
        }

        private static String NormalizeDrawingMergeInputBehavior(String value)
        {
            if (String.Equals(value, "SelectImmediately", StringComparison.OrdinalIgnoreCase)) return "SelectImmediately";
            if (String.Equals(value, "SettingsOnly", StringComparison.OrdinalIgnoreCase)) return "SettingsOnly";
            return "SettingsThenSelect";
        }

        internal static PluginConfig CreateDefault()
        {
            // The indexer assignment writes into the Menus instance that PluginConfig already
            // holds rather than assigning a new dictionary. Normalize then fills in every other
            // field.
            PluginConfig config = new PluginConfig { Menus = { ["cad.global"] = CreateScene("cad.global") } };
            Normalize(config);
            return config;
        }

        /// <summary>
        /// Picks the base wheel in this order: "cad.global"; then "cad.model" if any of its rings
        /// has items; then the wheel with the most items in all rings, taking the first on ties.
        /// Every other wheel is merged into the chosen one, and an empty dictionary returns null.
        /// </summary>
        private static SceneMenuConfig SelectSingleWheel(Dictionary<String, SceneMenuConfig> menus)
        {
            if (menus.TryGetValue("cad.global", out SceneMenuConfig global) && global != null)
                return MergeLegacyWheels(global, menus.Values);

            if (menus.TryGetValue("cad.model", out SceneMenuConfig legacy) && legacy != null
                && legacy.Rings?.Any(ring => ring.Items?.Count > 0) == true)
                return MergeLegacyWheels(legacy, menus.Values);

            SceneMenuConfig best = menus.Values
                .Where(value => value != null)
                .OrderByDescending(value => value.Rings?.Sum(ring => ring.Items?.Count ?? 0) ?? 0)
                .FirstOrDefault();
            return best == null ? null : MergeLegacyWheels(best, menus.Values);
        }

        private static SceneMenuConfig MergeLegacyWheels(SceneMenuConfig target, IEnumerable<SceneMenuConfig> sources)
        {
            target.Rings ??= new List<RingConfig>();
            // The target is skipped by reference because it is also present in sources.
            foreach (SceneMenuConfig source in sources.Where(source => source != null && !ReferenceEquals(source, target)))
            {
                foreach (RingConfig sourceRing in source.Rings ?? new List<RingConfig>())
                {
                    // Rings are placed by their stored Index, not by list position. A source ring
                    // with Index 2 merged into a one-ring target first adds rings 1 and 2 with 8
                    // slots each.
                    if (sourceRing.Index < 0 || sourceRing.Index >= 4) continue;
                    while (target.Rings.Count <= sourceRing.Index) target.Rings.Add(new RingConfig { Index = target.Rings.Count, Slots = 8 });
                    RingConfig targetRing = target.Rings[sourceRing.Index];
                    targetRing.Slots = Math.Max(targetRing.Slots, sourceRing.Slots);
                    targetRing.Items ??= new List<MenuItemConfig>();
                    foreach (MenuItemConfig item in sourceRing.Items ?? new List<MenuItemConfig>())
                    {
                        // Items already in the target, and those from earlier sources, keep their
                        // slots; a later item is added only to a free slot.
                        if (targetRing.Items.All(existing => existing.Slot != item.Slot)) targetRing.Items.Add(item);
                    }
                }
            }
            return target;
        }

        private static SceneMenuConfig CreateScene(String key)
        {
            // Default wheel: size 520, centre radius 44, and a single enabled ring with 8 slots.
            return new SceneMenuConfig
            {
                Key = key,
                MenuSizePx = 520,
                CenterRadiusPx = 44,
                Rings = new List<RingConfig> { new RingConfig { Index = 0, Slots = 8, Enabled = true } }
            };
        }

        private static String NormalizeColor(String value, String fallback)
        {
            String normalized = (value ?? "").Trim();
            if (normalized.Length == 0) return fallback;
            try
            {
                // FromHtml accepts forms such as "red" or "#abc". The output is always "#RRGGBB"
                // without alpha, so these give "#FF0000" and "#AABBCC". Any parse exception
                // returns the fallback.
                System.Drawing.Color color = System.Drawing.ColorTranslator.FromHtml(normalized);
                return String.Format("#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
            }
            catch { return fallback; }
        }
    }

    /// <summary>
    /// One user-defined command as stored in the config file. Normalize drops entries with a blank
    /// CommandName and deduplicates by Id.
    /// </summary>
    internal sealed class CustomCommandConfig
    {
        /// <summary>
        /// A new 32-digit hex GUID for each instance, so newly created commands do not collide when
        /// Normalize groups them by Id.
        /// </summary>
        public String Id { get; set; } = Guid.NewGuid().ToString("N");
        public String Name { get; set; } = "自定义命令";
        public String CommandName { get; set; } = "";
        public String Category { get; set; } = "自定义命令";
        public List<String> Arguments { get; set; } = new List<String>();
        public String IconPath { get; set; } = "";
        public Boolean Silent { get; set; } = true;
        public Boolean ShowIconOnly { get; set; }
        public Boolean DisableDialogs { get; set; }
    }
}
