using System;

namespace CalriVik.AutoCADPlugin
{
    /// <summary>
    /// Windows 7 (NT 6.1) draws a layered window that has both a colour key and a whole-window
    /// alpha unreliably, so there the wheel keeps only the colour key.
    /// </summary>
    internal static class RadialWindowCompatibility
    {
        public static bool UseLegacySafeRenderer { get; } =
            Environment.OSVersion.Platform == PlatformID.Win32NT && RequiresLegacySafeRenderer(Environment.OSVersion.Version);

        public static bool RequiresLegacySafeRenderer(Version version)
        {
            return version != null && version.Major == 6 && version.Minor == 1;
        }
    }
}
