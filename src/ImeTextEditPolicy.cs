using System;
using System.Collections.Generic;
using System.Linq;

namespace CalriVik.AutoCADPlugin
{
    // Editing existing text follows its content: CJK text wants Chinese, ASCII and numbers English.
    internal static class ImeTextEditPolicy
    {
        private static readonly HashSet<string> ExistingTextEditCommands = new HashSet<string>(
            new[] { "DDEDIT", "TEXTEDIT", "MTEDIT", "MLEADERCONTENTEDIT", "ATTEDIT", "EATTEDIT", "ATTIPEDIT", "TABLEDIT" },
            StringComparer.OrdinalIgnoreCase);

        public static bool IsExistingTextEditCommand(string command)
        {
            return ExistingTextEditCommands.Contains(ImeCommandCatalog.Normalize(command));
        }

        public static bool? PreferChineseForExistingContents(params string[] contents)
        {
            return PreferChineseForExistingContents((IEnumerable<string>)contents);
        }

        // True when any text holds a CJK character, false when there are only letters, digits and
        // signs, null when nothing was given.
        public static bool? PreferChineseForExistingContents(IEnumerable<string> contents)
        {
            string text = string.Concat((contents ?? Enumerable.Empty<string>()).Where(item => item != null));
            if (text.Any(IsCjk)) return true;
            return text.Any(ch => !char.IsWhiteSpace(ch)) ? false : null;
        }

        private static bool IsCjk(char ch)
        {
            return (ch >= '\u3000' && ch <= '\u303F') || (ch >= '\u3400' && ch <= '\u4DBF') ||
                (ch >= '\u4E00' && ch <= '\u9FFF') || (ch >= '\uF900' && ch <= '\uFAFF') || (ch >= '\uFF00' && ch <= '\uFFEF');
        }
    }
}
