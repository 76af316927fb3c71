/*
 * Maps the configured text-effect string to one of four canonical values and gives each effect's
 * extra drawing margin; the padding lookup calls Normalize, so both agree on what counts as
 * unknown.
 */
using System.Collections.Generic;

namespace CalriVik.AutoCADPlugin;

// 文字特效。
// 配置值:
//   none      = 无特效(默认)
//   shadow    = 阴影
//   outline   = 描边
//   word-art  = 艺术字
// 无效值一律按 none 处理,保证旧配置文件向后兼容。
internal static class TextEffects
{
    /// <summary>
    /// These strings are both the stored config values and the switch patterns below, so changing
    /// one changes what old config files resolve to.
    /// </summary>
    public const string None = "none";
    public const string Shadow = "shadow";
    public const string Outline = "outline";
    public const string WordArt = "word-art";

    // 规范化:任何未知/非法值都回退为 none(旧的无此字段的配置亦然)。
    public static string Normalize(string? value)
    {
        // The value is trimmed and lower-cased before matching, so " Shadow " or "OUTLINE" still
        // resolve; null becomes an empty string, which matches no case and yields None.
        return (value ?? "").Trim().ToLowerInvariant() switch
        {
            Shadow => Shadow,
            Outline => Outline,
            WordArt => WordArt,
            _ => None
        };
    }

    // 特效比纯文字外扩更多(阴影偏移 / 描边环 / 艺术字加粗),留画布余量防被截断。
    // 无特效时为 0 → 绘制区完全不变。
    public static float OverflowPadding(string? value)
    {
        // Because Normalize runs first, "Word-Art" resolves to word-art and gets 3, while any
        // unrecognized value gets 0.
        return Normalize(value) switch
        {
            Shadow => 2F,
            Outline => 2F,
            WordArt => 3F,
            _ => 0F
        };
    }

    // (配置值, 中文标签) —— 供下拉框使用。
    public static readonly System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<string, string>> All = new[]
    {
        new System.Collections.Generic.KeyValuePair<string, string>(None, "无特效（默认）"),
        new System.Collections.Generic.KeyValuePair<string, string>(Shadow, "阴影"),
        new System.Collections.Generic.KeyValuePair<string, string>(Outline, "描边"),
        new System.Collections.Generic.KeyValuePair<string, string>(WordArt, "艺术字"),
    };
}
