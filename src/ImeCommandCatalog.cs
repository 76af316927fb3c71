using System;
using System.Collections.Generic;
using System.Linq;

namespace CalriVik.AutoCADPlugin
{
    // The commands that want Chinese input. Names are compared whole, after Normalize.
    internal static class ImeCommandCatalog
    {
        public static IReadOnlyList<string> Recommended { get; } = new[]
        {
            "TEXT", "DTEXT", "MTEXT", "TEXTEDIT", "DDEDIT", "MTEDIT", "ATTDEF", "ATTEDIT", "EATTEDIT",
            "ATTIPEDIT", "MLEADER", "MLEADERCONTENTEDIT", "QLEADER", "LEADER", "TABLE", "TABLEDIT", "FIND"
        };

        // The stored commands that are not in the recommended list, in stored order.
        public static IEnumerable<string> CustomCommands(ImeSwitchConfig config)
        {
            var recommended = new HashSet<string>(Recommended, StringComparer.OrdinalIgnoreCase);
            return (config?.TextCommands ?? new List<string>()).Select(Normalize)
                .Where(command => command.Length > 0 && !recommended.Contains(command))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        // Drops the _ (global), . (undefined-safe) and - (command-line form) prefixes and a LISP
        // C: prefix, so "_.-C:MY-TEXT" becomes "MY-TEXT"; the result is upper case.
        public static string Normalize(string command)
        {
            string text = (command ?? "").Trim();
            while (text.Length > 0 && (text[0] == '_' || text[0] == '.' || text[0] == '-')) text = text.Substring(1);
            if (text.StartsWith("C:", StringComparison.OrdinalIgnoreCase)) text = text.Substring(2);
            return text.Trim().ToUpperInvariant();
        }

        // A list never set (null) means the recommended one; the command or any of its
        // equivalent names (PGP alias and target) must be listed.
        public static bool IsTextCommand(ImeSwitchConfig config, string command, IEnumerable<string> equivalentNames = null)
        {
            var listed = new HashSet<string>((config?.TextCommands ?? Recommended.ToList()).Select(Normalize), StringComparer.OrdinalIgnoreCase);
            return new[] { command }.Concat(equivalentNames ?? Enumerable.Empty<string>())
                .Select(Normalize).Any(name => name.Length > 0 && listed.Contains(name));
        }

        // The command a LISP expression calls: only a bare "(C:NAME)" or "C:NAME" counts.
        public static string ExtractLispCommand(string firstLine)
        {
            string text = (firstLine ?? "").Trim();
            if (text.StartsWith("(", StringComparison.Ordinal) && text.EndsWith(")", StringComparison.Ordinal))
                text = text.Substring(1, text.Length - 2).Trim();
            if (!text.StartsWith("C:", StringComparison.OrdinalIgnoreCase)) return "";
            string name = text.Substring(2).Trim();
            return name.Length == 0 || name.Any(ch => char.IsWhiteSpace(ch) || ch == '(' || ch == ')') ? "" : name.ToUpperInvariant();
        }
    }
}
