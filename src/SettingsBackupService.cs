/*
 * Saves the plugin configuration as a JSON backup envelope with the global menu's background image
 * embedded as Base64, and reads such files back into a configuration. Export normalizes the
 * configuration, embeds the image named by the "cad.global" menu, writes the JSON to a temporary
 * file and then swaps it into place. Import takes either a marked envelope or bare configuration
 * JSON. For an envelope it writes any embedded image into the data directory and points the global
 * menu at that copy. Automatic backup paths are built from a filtered reason plus a timestamp to
 * the second.
 */
using System;
using System.IO;
using System.Linq;

namespace CalriVik.AutoCADPlugin
{
    /// <summary>
    /// Portable settings envelope. The background image is embedded so a restore
    /// does not rely on an absolute path from another computer.
    /// </summary>
    internal static class SettingsBackupService
    {
        private const string BackupFormat = "XY-CAD-H-SettingsBackup";
        /// <summary>
        /// Limit is 31,457,280 bytes; export checks it on the image file and import on the decoded
        /// bytes.
        /// </summary>
        private const int MaximumEmbeddedImageBytes = 30 * 1024 * 1024;

        public static void Export(string path, PluginConfig config)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("备份路径不能为空。", "path");
            // Normalizing before the document is built means the serialized Config is the
            // normalized one; Import normalizes again after reading.
            ConfigStore.Normalize(config);
            SettingsBackupDocument document = new SettingsBackupDocument
            {
                PluginVersion = "2.2.0.45",
                ExportedAt = DateTimeOffset.Now.ToString("O"),
                Config = config
            };
            // Without a "cad.global" menu the path is empty and no image is embedded.
            string backgroundPath = config.Menus.TryGetValue("cad.global", out SceneMenuConfig global)
                ? global.BackgroundImagePath
                : "";
            // A path pointing at a missing file is skipped without error, so only an oversized
            // image stops the export.
            if (!string.IsNullOrWhiteSpace(backgroundPath) && File.Exists(backgroundPath))
            {
                FileInfo backgroundFile = new FileInfo(backgroundPath);
                if (backgroundFile.Length > MaximumEmbeddedImageBytes)
                    throw new InvalidDataException("背景图片超过 30 MB，请压缩图片后再导出设置备份。");
                document.BackgroundFileName = Path.GetFileName(backgroundPath);
                document.BackgroundImageBase64 = Convert.ToBase64String(File.ReadAllBytes(backgroundPath));
            }

            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);
            // The full JSON goes to a sibling ".tmp" file first, which RuntimeCompat.ReplaceFile
            // then moves over the target path.
            string tempPath = path + ".tmp";
            File.WriteAllText(tempPath, JsonCompat.Serialize(document, true));
            RuntimeCompat.ReplaceFile(tempPath, path);
        }

        public static PluginConfig Import(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("找不到设置备份文件。", path);
            string text = File.ReadAllText(path);
            // The limit counts characters (104,857,600) and is checked only after the whole file
            // is in memory.
            if (text.Length > 100 * 1024 * 1024)
                throw new InvalidDataException("设置备份文件过大，无法导入。");

            PluginConfig config;
            SettingsBackupDocument envelope = JsonCompat.Deserialize<SettingsBackupDocument>(text);
            // Text lacking the format marker, or with a null Config, is parsed as a plain
            // PluginConfig, so no background image is restored for it.
            if (envelope?.Format == BackupFormat && envelope.Config != null)
            {
                config = envelope.Config;
                RestoreBackground(envelope, config);
            }
            else
            {
                config = JsonCompat.Deserialize<PluginConfig>(text)
                    ?? throw new InvalidDataException("备份文件中没有有效设置。");
            }
            ConfigStore.Normalize(config);
            return config;
        }

        public static string CreateAutomaticBackupPath(string reason)
        {
            string directory = Path.Combine(PluginPaths.DataDirectory, "Backups");
            Directory.CreateDirectory(directory);
            // Only letters, digits and '-' survive: "pre import!" becomes "preimport", and null or
            // "!!" fall back to "auto". Two calls with the same reason in the same second return
            // the same path.
            string safeReason = new string((reason ?? "auto")
                .Where(ch => char.IsLetterOrDigit(ch) || ch == '-')
                .ToArray());
            if (safeReason.Length == 0)
                safeReason = "auto";
            return Path.Combine(directory, string.Format(
                "{0}-{1:yyyyMMdd-HHmmss}.xylpbackup",
                safeReason,
                DateTime.Now));
        }

        private static void RestoreBackground(SettingsBackupDocument document, PluginConfig config)
        {
            // With no embedded image the configuration keeps whatever background path it was saved
            // with.
            if (string.IsNullOrWhiteSpace(document.BackgroundImageBase64))
                return;
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(document.BackgroundImageBase64);
            }
            catch (FormatException ex)
            {
                throw new InvalidDataException("备份中的背景图片数据无效。", ex);
            }
            if (bytes.Length > MaximumEmbeddedImageBytes)
                throw new InvalidDataException("备份中的背景图片超过 30 MB，无法恢复。");

            // The stored name only picks the extension: "A.JPG" gives ".jpg", while "photo.webp"
            // or no name gives ".png".
            string extension = Path.GetExtension(document.BackgroundFileName ?? "").ToLowerInvariant();
            if (extension != ".png" && extension != ".jpg" && extension != ".jpeg"
                && extension != ".bmp" && extension != ".gif")
            {
                extension = ".png";
            }
            string backgroundDirectory = Path.Combine(PluginPaths.DataDirectory, "Backgrounds");
            Directory.CreateDirectory(backgroundDirectory);
            string target = Path.Combine(backgroundDirectory, string.Format(
                "backup-background-{0:yyyyMMdd-HHmmss}{1}", DateTime.Now, extension));
            // The image is written even when no "cad.global" menu exists; in that case nothing is
            // repointed to it.
            File.WriteAllBytes(target, bytes);
            if (config.Menus.TryGetValue("cad.global", out SceneMenuConfig global))
                global.BackgroundImagePath = target;
        }

        private sealed class SettingsBackupDocument
        {
            public string Format { get; set; } = BackupFormat;
            public int FormatVersion { get; set; } = 1;
            public string PluginVersion { get; set; } = "";
            public string ExportedAt { get; set; } = "";
            public PluginConfig Config { get; set; }
            public string BackgroundFileName { get; set; } = "";
            public string BackgroundImageBase64 { get; set; } = "";
        }
    }
}
