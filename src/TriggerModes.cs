/*
 * Validates the hotkey trigger-mode string and maps it to a Chinese display label, falling back to
 * the Shift + right-hold mode for anything unrecognized.
 */
using System;
using System.Collections.Generic;

namespace CalriVik.AutoCADPlugin;

// 呼出热键触发方式;未知值回退为 Shift + 右键长按。
internal static class TriggerModes
{
    public const string RightHold = "right-hold";
    public const string MiddleHold = "middle-hold";
    public const string ShiftRightHold = "shift-right-hold";
    public const string AltRightHold = "alt-right-hold";
    public const string CtrlRightHold = "ctrl-right-hold";

    /// <summary>
    /// The case-insensitive comparer makes both lookups ignore letter case.
    /// </summary>
    private static readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["right-hold"] = "右键长按",
        ["middle-hold"] = "中键长按",
        ["shift-right-hold"] = "Shift + 右键长按",
        ["alt-right-hold"] = "Alt + 右键长按",
        ["ctrl-right-hold"] = "Ctrl + 右键长按"
    };

    public static System.Collections.Generic.IReadOnlyDictionary<string, string> All => Names;

    public static string Normalize(string? value)
    {
        var trimmed = (value ?? "").Trim();
        // The trimmed input is returned with the caller's own casing, so " Right-Hold " yields
        // "Right-Hold" rather than the constant.
        return Names.ContainsKey(trimmed) ? trimmed : ShiftRightHold;
    }

    public static string Display(string? value)
    {
        // Unlike Normalize, no trimming happens here, so " right-hold " falls back to the Shift
        // label.
        return Names.TryGetValue(value ?? "", out var name) ? name : Names[ShiftRightHold];
    }
}

/// <summary>
/// Action-type identifiers, with no normalization or display mapping of their own.
/// </summary>
internal static class ActionKinds
{
    public const string CadCommand = "cad-command";
    public const string CustomCommand = "custom-command";
}
