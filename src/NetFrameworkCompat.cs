using System;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// net48 lacks the marker type that C# needs for init accessors and records.
    /// </summary>
    internal static class IsExternalInit
    {
    }
}

namespace CalriVik.AutoCADPlugin
{
    /// <summary>
    /// net48 has no string.Contains(string, StringComparison); the plug-in calls it in that form.
    /// </summary>
    internal static class StringCompatExtensions
    {
        public static bool Contains(this string text, string value, StringComparison comparison)
        {
            return text.IndexOf(value, comparison) >= 0;
        }
    }
}
