using System;
using System.Collections.Generic;

namespace CalriVik.AutoCADPlugin {
    /// <summary>
    /// One command of the catalog, read from a CUIX macro, a PGP target or the plug-in itself.
    /// </summary>
    internal sealed class CadCommandInfo {
        public string Id { get; init; } = "";
        public string DisplayName { get; init; } = "";
        public string GlobalName { get; init; } = "";
        public string Macro { get; init; } = "";
        public string Help { get; init; } = "";
        public string Group { get; init; } = "";
        public string SourcePath { get; init; } = "";
        public IReadOnlyList<string> Aliases { get; init; } = Array.Empty<string>();
        public bool IsCoreCommand { get; init; }

        /// <summary>
        /// The wheel sends a catalog command by its global name, so it can be called directly when
        /// that name is a single command token.
        /// </summary>
        public bool CanCallDirectly => CadCommandCatalog.IsSafeCommandName(GlobalName);
    }
}
