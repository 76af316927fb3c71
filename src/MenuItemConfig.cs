
namespace CalriVik.AutoCADPlugin
{
    internal sealed class MenuItemConfig
    {
        public string Label { get; set; } = "";
        public string Kind { get; set; } = "cad-command";
        public string Value { get; set; } = "";
        public int Slot { get; set; }
        public string FontFamily { get; set; } = "";
        public string TextEffect { get; set; } = "";
        public string TextColor { get; set; } = "";
        public int FontSizePx { get; set; }
        /// <summary>
        /// Null means the bold setting was not given, which is kept distinct from an explicit
        /// false.
        /// </summary>
        public bool? FontBold { get; set; }
    }
}
