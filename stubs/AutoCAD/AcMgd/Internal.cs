// Stand-in for AutoCAD: the commands the stand-in host knows as built in.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Internal
{
    public static class Utils
    {
        internal static readonly HashSet<string> BuiltInCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "LINE", "PLINE", "CIRCLE", "ARC", "RECTANG", "TEXT", "MTEXT", "TEXTEDIT", "DDEDIT", "MTEDIT", "ATTEDIT",
            "DIMLINEAR", "DIMALIGNED", "DIMRADIUS", "COPY", "MOVE", "ERASE", "OFFSET", "TRIM", "EXTEND", "FILLET",
            "MIRROR", "ROTATE", "SCALE", "HATCH", "LAYER", "REGEN", "ZOOM", "PAN", "UNDO", "QSAVE", "NETLOAD", "QUIT"
        };

        /// <summary>True when the name (prefixes _ . ' allowed) is one of the host's built-in commands.</summary>
        public static bool IsCoreCommand(string globalName)
        {
            return BuiltInCommands.Contains((globalName ?? "").Trim().TrimStart('_', '.', '\''));
        }
    }
}
