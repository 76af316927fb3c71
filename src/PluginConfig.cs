/*
 * Holds the plug-in's settings as plain mutable classes whose property initialisers set the
 * defaults, so a freshly constructed object is already a usable configuration. PluginConfig is the
 * root. It nests IME and drawing-merge settings and a map of wheels; each wheel lists rings, and
 * each ring lists its menu items. When a wheel, ring or item leaves a size at zero, or a font or
 * colour blank, the radial menu control uses the global values held here instead.
 */
using System;
using System.Collections.Generic;

namespace CalriVik.AutoCADPlugin
{
    // The settings file model. JsonCompat (JavaScriptSerializer) writes and reads these public
    // properties; ConfigStore.Normalize clamps them and fills what a file left out.
    internal sealed class PluginConfig
    {
        public String TriggerMode { get; set; } = TriggerModes.ShiftRightHold;
        public Int32 HoldDelayMs { get; set; } = 300;
        /// <summary>
        /// Wheel diameter in logical pixels. The radial menu takes the wheel's own positive size,
        /// or else this value, and clamps the result to 260..900.
        /// </summary>
        public Int32 MenuSizePx { get; set; } = 520;
        /// <summary>
        /// Radius of the cancel circle. The radial menu clamps it to 20..(effective size / 3); for
        /// example 200 with a 520 wheel becomes 173, and 44 stays 44.
        /// </summary>
        public Int32 CenterRadiusPx { get; set; } = 44;
        public Int32 FontSizePx { get; set; } = 14;
        /// <summary>
        /// Fallback face for labels and the centre text when an item names none. If a family cannot
        /// be created, the control tries this same face and then a generic sans-serif.
        /// </summary>
        public String FontFamily { get; set; } = "宋体";
        public Boolean FontBold { get; set; }
        public String TextEffect { get; set; } = TextEffects.None;
        public Int32 OpacityPercent { get; set; } = 100;
        /// <summary>
        /// An HTML-style colour string. A blank or unparsable value is drawn in the wheel's
        /// built-in dark text colour.
        /// </summary>
        public String TextColor { get; set; } = "#1E2935";
        public Boolean ExpandSearchCommandTree { get; set; } = true;
        public ImeSwitchConfig ImeSwitch { get; set; } = new ImeSwitchConfig();
        public DrawingMergeConfig DrawingMerge { get; set; } = new DrawingMergeConfig();
        /// <summary>
        /// For this instance, keys compare without regard to case, so two keys that differ only in
        /// case name the same wheel.
        /// </summary>
        public Dictionary<String, SceneMenuConfig> Menus { get; set; } = new Dictionary<String, SceneMenuConfig>(StringComparer.OrdinalIgnoreCase);
        public List<CustomCommandConfig> CustomCommands { get; set; } = new List<CustomCommandConfig>();
        public List<String> CommandCategories { get; set; } = new List<String>();
        public Dictionary<String, String> CommandCategoryOverrides { get; set; } = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<String, String> CommandDisplayNameOverrides { get; set; } = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
    }

    // One wheel. Zero MenuSizePx / CenterRadiusPx means "use the global value".
    internal sealed class SceneMenuConfig
    {
        public String Key { get; set; } = "";
        public Int32 MenuSizePx { get; set; }
        public Int32 CenterRadiusPx { get; set; }
        public String BackgroundImagePath { get; set; } = "";
        /// <summary>
        /// Applied as an image alpha of value/100 after clamping to 0..100. Zero or below skips the
        /// image and leaves the plain white disc.
        /// </summary>
        public Int32 BackgroundOpacityPercent { get; set; } = 100;
        public List<RingConfig> Rings { get; set; } = new List<RingConfig>();
    }

    // One ring of the wheel. Zero DiameterPx means "spaced by SizeWeight".
    internal sealed class RingConfig
    {
        /// <summary>
        /// Enabled rings are laid out from the centre outward in ascending Index, and hit tests,
        /// selection and item lookup all match on this value, so each ring of a wheel needs its own
        /// Index.
        /// </summary>
        public Int32 Index { get; set; }
        /// <summary>
        /// Each slot spans 360 / Slots degrees, starting at the top and running clockwise; eight
        /// slots give 45° each.
        /// </summary>
        public Int32 Slots { get; set; } = 8;
        public Boolean Enabled { get; set; } = true;
        /// <summary>
        /// When rings share the band between the centre circle and the edge, values below 1 count
        /// as 1.
        /// </summary>
        public Int32 SizeWeight { get; set; } = 1;
        /// <summary>
        /// A diameter at the logical menu size, scaled to the drawn wheel and capped at its edge.
        /// The outermost enabled ring always reaches the edge whatever this says.
        /// </summary>
        public Int32 DiameterPx { get; set; }
        public List<MenuItemConfig> Items { get; set; } = new List<MenuItemConfig>();
    }

    // IME auto-switch settings. The English/Chinese pairs are the older fields that Normalize
    // folds into the one InputMethod pair. A null TextCommands means "never set": Normalize
    // gives it the recommended list.
    internal sealed class ImeSwitchConfig
    {
        public Boolean Enabled { get; set; } = true;
        public Boolean DirectInputUsesEnglish { get; set; } = true;
        public Boolean TextCommandsUseChinese { get; set; } = true;
        public Boolean OtherCommandsUseEnglish { get; set; } = true;
        public Boolean CommandEndUsesEnglish { get; set; } = true;
        public Boolean DocumentActivatedUsesEnglish { get; set; } = true;
        public Boolean ShowErrorReport { get; set; }
        public Boolean RestoreOnShutdown { get; set; }
        public String InputMethodLayoutId { get; set; } = "";
        public String InputMethodProfileId { get; set; } = "";
        public String EnglishLayoutId { get; set; } = "";
        public String ChineseLayoutId { get; set; } = "";
        public String EnglishProfileId { get; set; } = "";
        public String ChineseProfileId { get; set; } = "";
        public List<String> TextCommands { get; set; }
    }

    // Settings kept for the drawing-merge tool.
    internal sealed class DrawingMergeConfig
    {
        public Int32 ArrangementGap { get; set; } = 1000;
        public Int32 DrawingNumberFrameDistance { get; set; } = 500;
        public Double NumberTextHeight { get; set; } = 350;
        public Double FrameLengthRatioPercent { get; set; } = 10;
        public String LastDirectory { get; set; } = "";
        public String FileType { get; set; } = "DWG_DXF";
        public String ExpansionDrawingPosition { get; set; } = "Ignore";
        public String InputBehavior { get; set; } = "SettingsThenSelect";
    }
}
