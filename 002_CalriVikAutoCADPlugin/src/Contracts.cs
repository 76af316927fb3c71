using Autodesk.AutoCAD.ApplicationServices;

namespace CalriVik.AutoCADPlugin
{
    internal static class TextEffects
    {
        public const string None = "none";
        public const string Shadow = "shadow";
        public const string Outline = "outline";
        public const string WordArt = "word-art";

        public static readonly System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<string, string>> All =
            new[]
            {
                new System.Collections.Generic.KeyValuePair<string, string>(None, "无特效（默认）"),
                new System.Collections.Generic.KeyValuePair<string, string>(Shadow, "阴影"),
                new System.Collections.Generic.KeyValuePair<string, string>(Outline, "描边"),
                new System.Collections.Generic.KeyValuePair<string, string>(WordArt, "艺术字"),
            };

        /// <summary>
        /// Matching is trimmed and case-insensitive; null, empty or unknown text all fall back to
        /// None, so stored settings always map to one of the four constants.
        /// </summary>
        public static string Normalize(string value)
        {
            string key = (value ?? "").Trim().ToLowerInvariant();
            return key == Shadow ? Shadow : key == Outline ? Outline : key == WordArt ? WordArt : None;
        }

        /// <summary>
        /// Extra drawing margin per effect, for example 3 for word art, so effect strokes are not
        /// clipped at the text bounds; unknown values give 0.
        /// </summary>
        public static float OverflowPadding(string value)
        {
            return Normalize(value) switch { Shadow => 2f, Outline => 2f, WordArt => 3f, _ => 0f };
        }
    }

    internal static class TriggerModes
    {
        /// <summary>
        /// Keys compare case-insensitively, so "Right-Hold" is found, but Normalize returns the
        /// trimmed input with its casing intact rather than the canonical constant.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> Names = new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["right-hold"] = "右键长按",
            ["middle-hold"] = "中键长按",
            ["shift-right-hold"] = "Shift + 右键长按",
            ["alt-right-hold"] = "Alt + 右键长按",
            ["ctrl-right-hold"] = "Ctrl + 右键长按",
        };

        public const string RightHold = "right-hold";
        public const string MiddleHold = "middle-hold";
        public const string ShiftRightHold = "shift-right-hold";
        public const string AltRightHold = "alt-right-hold";
        public const string CtrlRightHold = "ctrl-right-hold";
        public static System.Collections.Generic.IReadOnlyDictionary<string, string> All => Names;
        public static string Normalize(string value)
        {
            string trimmed = (value ?? "").Trim();
            // Any unrecognised or empty mode falls back to Shift plus right-button hold, the same
            // default Display uses.
            return Names.ContainsKey(trimmed) ? trimmed : ShiftRightHold;
        }

        /// <summary>
        /// Display does no trimming, unlike Normalize, so a value with surrounding spaces shows the
        /// default label.
        /// </summary>
        public static string Display(string value) => Names.TryGetValue(value ?? "", out string text) ? text : Names[ShiftRightHold];
    }

    internal static class ActionKinds
    {
        public const string CadCommand = "cad-command";
        public const string CustomCommand = "custom-command";
    }

    internal interface ICadPluginApplication
    {
        void Initialize();
        void Terminate();
        void ShowWheel();
        void ShowSettings();
        void ShowImeSettings();
        void ToggleImeSwitch();
        void RefreshCommands();
        void RestoreLocalCommands();
        void RepairMenu();
        void ScheduleStartupMenuRepair();
        void RunSelfTest();
    }
}
