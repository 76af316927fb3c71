/*
 * Builds a read-only list of AutoCAD commands and caches it under one lock. The sources are the
 * main CUIX named by MENUNAME, the partial CUIX files it lists, the active acad.pgp alias file and
 * PluginCommandCatalog.All. ReadCommandSnapshot resolves the file paths and turns each menu macro
 * into a CadCommandInfo. It parses the alias file into an alias→command map and its inverse, and
 * merges entries by global name, keeping the best display name. It then attaches aliases and adds
 * PGP-only entries for alias targets that no menu defines. GetAll and RestoreNativeCommands
 * replace the snapshot, while IsCommandDefined, GetEquivalentCommandNames and GetPgpAliases read
 * the cached state, so they find nothing until a snapshot has been read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Customization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Windows;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;


namespace CalriVik.AutoCADPlugin {
    internal sealed class CadCommandCatalog {
        // This snapshot reads the current AutoCAD main CUIX plus already-loaded
        // partial CUIX files. It does not touch the user's menu, toolbar, or CUIX layout.
        internal const bool StartupIncludesLoadedPartialCuiFiles = true;
        // Explicitly read-only. Restoring commands must never modify the user's CUIX.
        internal const bool LocalCommandRestoreIsReadOnly = true;

        /// <summary>
        /// Matches an optional leading + or -, a letter, then letters, digits, _ or -. It is
        /// anchored only at the start, so "LINE;" yields LINE. IsSafeCommandName also requires the
        /// match to cover the whole text.
        /// </summary>
        private static readonly Regex CommandToken = new Regex("^(?<name>[+-]?[A-Za-z][A-Za-z0-9_-]*)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Reads "alias, *command" lines: the alias runs up to a comma, semicolon or whitespace, an
        /// optional * before the command is dropped, and the command stops at the next comma,
        /// semicolon or whitespace. For example, "C,  *CIRCLE" gives alias C and command CIRCLE.
        /// </summary>
        private static readonly Regex PgpAliasPattern = new Regex("^\\s*(?<alias>[^;,\\s]+)\\s*,\\s*\\*?(?<command>[^,;\\s]+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Resolved once by reflection; when the type or method is not found it is null and
        /// IsCoreCommand returns false for every name.
        /// </summary>
        private static readonly MethodInfo CoreCommandMethod = ResolveInternalUtilsMethod("IsCoreCommand");

        /// <summary>
        /// Guards _cached and both alias maps; CuiPath, PgpPath, SourcePaths and RefreshedAt are
        /// assigned inside the lock but most of them are read without it.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Stays empty until the first read; GetAll treats an empty list as not loaded, so a
        /// snapshot that found no commands is read again on every call.
        /// </summary>
        private IReadOnlyList<CadCommandInfo> _cached = Array.Empty<CadCommandInfo>();
        /// <summary>
        /// Replaced as a whole by each snapshot and not changed afterwards, so a reader holding the
        /// lock sees one consistent pair of maps.
        /// </summary>
        private IReadOnlyDictionary<string, string> _commandsByAlias = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private IReadOnlyDictionary<string, IReadOnlyList<string>> _aliasesByCommand = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);

        public string CuiPath { get; private set; } = "";
        public string PgpPath { get; private set; } = "";
        public IReadOnlyList<string> SourcePaths { get; private set; } = Array.Empty<string>();
        /// <summary>
        /// Counts distinct aliases, not the commands they point to.
        /// </summary>
        public int PgpAliasCount { get { lock (_sync) return _commandsByAlias.Count; } }
        public DateTime RefreshedAt { get; private set; }
        /// <summary>
        /// RefreshedAt is set only after a read succeeds, so a read that throws leaves IsLoaded as
        /// it was.
        /// </summary>
        public bool IsLoaded { get { lock (_sync) return RefreshedAt != default(DateTime); } }

        /// <summary>
        /// Returns the cached list unless forceRefresh is set or the cache is empty. The read runs
        /// under the lock, so concurrent callers wait instead of reading twice. A
        /// FileNotFoundException for a missing main CUIX reaches the caller.
        /// </summary>
        public IReadOnlyList<CadCommandInfo> GetAll(bool forceRefresh = false) {
            lock (_sync) {
                if (!forceRefresh && _cached.Count > 0) return _cached;
                _cached = ReadCommandSnapshot(includeLoadedPartials: true);
                RefreshedAt = DateTime.Now;
                return _cached;
            }
        }

        /// <summary>
        /// Re-reads the files on every call and writes nothing back. Entries are counted as native
        /// by IsNativeOrPluginCommand, and all the rest count as third-party, so the two counts
        /// always add up to CommandCount.
        /// </summary>
        public LocalCommandRestoreResult RestoreNativeCommands() {
            lock (_sync) {
                _cached = ReadCommandSnapshot(includeLoadedPartials: true);
                RefreshedAt = DateTime.Now;
                int nativeCount = _cached.Count(IsNativeOrPluginCommand);
                return new LocalCommandRestoreResult {
                    Commands = _cached,
                    CommandCount = _cached.Count,
                    NativeCommandCount = nativeCount,
                    ThirdPartyCommandCount = _cached.Count - nativeCount
                };
            }
        }

        /// <summary>
        /// Compares only the global names in the cached snapshot, not aliases; it returns false
        /// before any snapshot has been read.
        /// </summary>
        public bool IsCommandDefined(string name) {
            name = NormalizeCommandName(name);
            if (name.Length == 0) return false;
            lock (_sync) return _cached.Any(item => item.GlobalName.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// With C→CIRCLE and CI→CIRCLE, "c" becomes C, which adds CIRCLE and then its aliases C and
        /// CI; "circle" adds C and CI directly. A name that is not in either map returns only its
        /// normalized form. The result follows HashSet order, not a sorted one.
        /// </summary>
        public IReadOnlyList<string> GetEquivalentCommandNames(string commandName) {
            string name = NormalizeCommandName(commandName);
            if (name.Length == 0) return Array.Empty<string>();
            lock (_sync) {
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { name };
                if (_commandsByAlias.TryGetValue(name, out string target)) {
                    names.Add(target);
                    if (_aliasesByCommand.TryGetValue(target, out IReadOnlyList<string> targetAliases)) foreach (string alias in targetAliases) names.Add(alias);
                }
                if (_aliasesByCommand.TryGetValue(name, out IReadOnlyList<string> aliases)) foreach (string alias in aliases) names.Add(alias);
                return names.ToArray();
            }
        }

        /// <summary>
        /// Returns a new dictionary, so a later refresh does not change what the caller holds.
        /// </summary>
        public IReadOnlyDictionary<string, string> GetPgpAliases() {
            lock (_sync) return _commandsByAlias.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Both callers hold _sync, which this needs because it replaces the alias maps and the
        /// path properties.
        /// </summary>
        private IReadOnlyList<CadCommandInfo> ReadCommandSnapshot(bool includeLoadedPartials) {
            CuiPath = ResolveMainCuiPath();
            // Throwing here leaves the previous snapshot and alias maps untouched, since nothing
            // has been replaced yet.
            if (CuiPath.Length == 0 || !File.Exists(CuiPath)) throw new FileNotFoundException("找不到当前 AutoCAD 使用的主 CUIX 文件。", CuiPath);

            var mainSection = new CustomizationSection(CuiPath);
            var commands = ReadAutoCadMenuGroup(mainSection, CuiPath, coreOnly: false);
            var sources = new List<string>();
            sources.Add(CuiPath);
            // With includeLoadedPartials false, only the main CUIX is read. Comparing against
            // sources ignoring case means a partial listed twice, or one that resolves to the main
            // CUIX, is read once. A partial that fails to load is logged, skipped and left out of
            // SourcePaths.
            for (int i = 0; includeLoadedPartials && i < mainSection.PartialCuiFiles.Count; i++) {
                string partialPath = ResolveMenuFilePath(mainSection.PartialCuiFiles[i], CuiPath);
                if (partialPath.Length == 0 || sources.Contains(partialPath, StringComparer.OrdinalIgnoreCase)) continue;
                try {
                    var partialSection = new CustomizationSection(partialPath);
                    commands.AddRange(ReadAutoCadMenuGroup(partialSection, partialPath, coreOnly: false));
                    sources.Add(partialPath);
                } catch (Exception ex) {
                    Logger.Trace("跳过无法读取的已加载局部 CUIX：" + partialPath + "；" + ex.Message);
                }
            }

            SourcePaths = sources.ToArray();
            PgpPath = ResolveActivePgpPath(CuiPath);
            // An empty map when no acad.pgp is found or it cannot be read, so every later alias
            // lookup simply finds nothing.
            _commandsByAlias = ReadPgpAliases(PgpPath);
            // Inverts alias→command into command→aliases, so each command maps to its distinct
            // aliases sorted ordinally ignoring case. For example, C→CIRCLE and CI→CIRCLE become
            // CIRCLE→[C, CI]. This must run after _commandsByAlias is replaced, or AttachAliases
            // would use the previous snapshot.
            _aliasesByCommand = _commandsByAlias.GroupBy(pair => pair.Value, pair => pair.Key, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => (IReadOnlyList<string>)group.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(alias => alias, StringComparer.OrdinalIgnoreCase).ToArray(), StringComparer.OrdinalIgnoreCase);

            // Entries with an empty global name, such as macros that begin with $ or (, are
            // dropped. Each group of same-named entries collapses to one through
            // SelectBestLocalizedCandidate, and AttachAliases then upper-cases the name and adds
            // its aliases.
            var merged = commands
                .Concat(PluginCommandCatalog.All)
                .Where(item => item.GlobalName.Length > 0)
                .GroupBy(item => item.GlobalName, StringComparer.OrdinalIgnoreCase)
                .Select(SelectBestLocalizedCandidate)
                .Select(AttachAliases)
                .ToList();

            // An alias target that no menu or plugin entry defines still gets an entry, so a
            // command reachable only through acad.pgp appears in the list.
            foreach (string target in _aliasesByCommand.Keys) {
                if (!merged.Any(item => item.GlobalName.Equals(target, StringComparison.OrdinalIgnoreCase)))
                    merged.Add(AttachAliases(CreatePgpOnlyCommand(target, PgpPath, IsCoreCommand(target))));
            }

            // Sorted by display name in the current culture, with the global name breaking ties.
            return merged
                .OrderBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(item => item.GlobalName, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Walks every macro of every macro group in the section's own menu group. A MenuMacro
        /// holding several Macros yields several entries sharing its ElementID. With coreOnly set,
        /// non-core macros are skipped.
        /// </summary>
        private static List<CadCommandInfo> ReadAutoCadMenuGroup(CustomizationSection section, string sourcePath, bool coreOnly) {
            var commands = new List<CadCommandInfo>();
            foreach (MacroGroup group in section.MenuGroup.MacroGroups) {
                foreach (MenuMacro item in group.MenuMacros) {
                    foreach (Macro macro in item.Macros) {
                        string globalName = ExtractGlobalName(macro.CLICommand, macro.Command);
                        bool core = globalName.Length > 0 && IsCoreCommand(globalName);
                        if (coreOnly && !core) continue;

                        // When ElementID is blank, the Id is composed from menu group, macro
                        // group, macro name and global name.
                        commands.Add(new CadCommandInfo {
                            Id = string.IsNullOrWhiteSpace(item.ElementID) ? section.MenuGroupName + ":" + group.Name + ":" + macro.Name + ":" + globalName : item.ElementID,
                            DisplayName = CleanDisplayName(macro.Name, globalName),
                            GlobalName = globalName,
                            Macro = macro.Command ?? "",
                            Help = macro.HelpString ?? "",
                            Group = section.MenuGroupName,
                            SourcePath = sourcePath,
                            IsCoreCommand = core
                        });
                    }
                }
            }
            return commands;
        }

        /// <summary>
        /// Builds a new entry instead of changing the given one, with the global name normalized
        /// and the aliases taken from _aliasesByCommand, or none.
        /// </summary>
        private CadCommandInfo AttachAliases(CadCommandInfo command) {
            string normalized = NormalizeCommandName(command.GlobalName);
            IReadOnlyList<string> aliases = _aliasesByCommand.TryGetValue(normalized, out IReadOnlyList<string> value) ? value : Array.Empty<string>();
            return new CadCommandInfo {
                Id = command.Id,
                DisplayName = command.DisplayName,
                GlobalName = normalized,
                Macro = command.Macro,
                Help = command.Help,
                Group = command.Group,
                SourcePath = command.SourcePath,
                Aliases = aliases,
                IsCoreCommand = command.IsCoreCommand
            };
        }

        /// <summary>
        /// MENUNAME may lack the extension, so .cuix is appended. A path that exists relative to
        /// the current directory is used as is; otherwise FindFile is tried. On null or an
        /// exception the bare name comes back, and ReadCommandSnapshot rejects it unless it exists.
        /// </summary>
        private static string ResolveMainCuiPath() {
            string menuName = Convert.ToString(AcApp.GetSystemVariable("MENUNAME"))?.Trim() ?? "";
            if (menuName.Length == 0) return "";
            if (!menuName.EndsWith(".cuix", StringComparison.OrdinalIgnoreCase)) menuName += ".cuix";
            if (File.Exists(menuName)) return Path.GetFullPath(menuName);
            try { return HostApplicationServices.Current.FindFile(menuName, HostApplicationServices.WorkingDatabase, FindFileHint.Default) ?? menuName; } catch { return menuName; }
        }

        /// <summary>
        /// Quotes and environment variables are removed first. A rooted path is tried as is; a
        /// relative one is tried next to the main CUIX and then under each support path, with
        /// FindFile as the last resort. Returns "" when nothing exists, and the caller skips that.
        /// </summary>
        private static string ResolveMenuFilePath(string value, string mainCuiPath) {
            string text = Environment.ExpandEnvironmentVariables((value ?? "").Trim().Trim('"'));
            if (text.Length == 0) return "";
            var candidates = new List<string>();
            if (Path.IsPathRooted(text)) candidates.Add(text);
            else {
                candidates.Add(Path.Combine(Path.GetDirectoryName(mainCuiPath) ?? "", text));
                foreach (string support in CadHostInfo.GetSupportSearchPaths()) candidates.Add(Path.Combine(support, text));
            }
            foreach (string candidate in candidates) if (File.Exists(candidate)) return Path.GetFullPath(candidate);
            try {
                string found = HostApplicationServices.Current.FindFile(text, HostApplicationServices.WorkingDatabase, FindFileHint.Default);
                return !string.IsNullOrWhiteSpace(found) && File.Exists(found) ? Path.GetFullPath(found) : "";
            } catch { return ""; }
        }

        /// <summary>
        /// Lookup order: FindFile, then the roamable root's Support folder, the roamable root
        /// itself, each support path and the main CUIX folder. The first file that exists wins, and
        /// "" is returned when none does.
        /// </summary>
        private static string ResolveActivePgpPath(string mainCuiPath) {
            try {
                string found = HostApplicationServices.Current.FindFile("acad.pgp", HostApplicationServices.WorkingDatabase, FindFileHint.Default);
                if (!string.IsNullOrWhiteSpace(found) && File.Exists(found)) return Path.GetFullPath(found);
            } catch { }

            var candidates = new List<string>();
            try {
                string roaming = Convert.ToString(CadHostInfo.GetSystemVariable("ROAMABLEROOTPREFIX"))?.Trim() ?? "";
                if (roaming.Length > 0) { candidates.Add(Path.Combine(roaming, "Support", "acad.pgp")); candidates.Add(Path.Combine(roaming, "acad.pgp")); }
            } catch { }
            candidates.AddRange(CadHostInfo.GetSupportSearchPaths().Select(path => Path.Combine(path, "acad.pgp")));
            candidates.Add(Path.Combine(Path.GetDirectoryName(mainCuiPath) ?? "", "acad.pgp"));
            string selected = candidates.FirstOrDefault(File.Exists);
            return selected == null ? "" : Path.GetFullPath(selected);
        }

        /// <summary>
        /// The file is opened with sharing that lets others read, write or delete it. A read error
        /// is logged, and the aliases read before it are kept.
        /// </summary>
        private static IReadOnlyDictionary<string, string> ReadPgpAliases(string path) {
            var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return aliases;
            try {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                using (var reader = new StreamReader(stream, detectEncodingFromByteOrderMarks: true)) {
                    string line;
                    while ((line = reader.ReadLine()) != null) {
                        if (line.TrimStart().StartsWith(";", StringComparison.Ordinal)) continue;
                        var match = PgpAliasPattern.Match(line);
                        if (!match.Success) continue;
                        string alias = NormalizeCommandName(match.Groups["alias"].Value);
                        string command = NormalizeCommandName(match.Groups["command"].Value);
                        if (alias.Length == 0 || command.Length == 0) continue;
                        // A later line for the same alias overwrites an earlier one, ignoring
                        // case.
                        aliases[alias] = command;
                    }
                }
            } catch (Exception ex) { Logger.Error("读取当前 AutoCAD PGP 快捷命令失败：" + path, ex); }
            return aliases;
        }

        /// <summary>
        /// Display name, global name and macro are all the target name. Targets prefixed YX_ get
        /// the YANXIU group and the rest get PGP.
        /// </summary>
        internal static CadCommandInfo CreatePgpOnlyCommand(string target, string sourcePath, bool isCoreCommand) {
            target = NormalizeCommandName(target);
            return new CadCommandInfo {
                Id = "PGP:" + target,
                DisplayName = target,
                GlobalName = target,
                Macro = target,
                Help = "当前 PGP 快捷键",
                Group = target.StartsWith("YX_", StringComparison.OrdinalIgnoreCase) ? "YANXIU" : "PGP",
                SourcePath = sourcePath ?? "",
                IsCoreCommand = isCoreCommand
            };
        }

        /// <summary>
        /// Prefers the CLI command when, after normalizing, it is only letters, digits, +, - or _.
        /// Otherwise the macro is parsed: leading ^C and ^P are dropped, macros starting with $, (,
        /// ; or another ^ code give "", and leading ', . and _ are stripped before the first token
        /// is taken. For example, "^C^C_.LINE;" becomes "_.LINE;", then "LINE;", then LINE.
        /// </summary>
        private static string ExtractGlobalName(string cliCommand, string macro) {
            string cli = NormalizeCommandName(cliCommand);
            if (LooksLikeCommandName(cli)) return cli;

            string text = (macro ?? "").Trim();
            while (text.StartsWith("^C", StringComparison.OrdinalIgnoreCase) || text.StartsWith("^P", StringComparison.OrdinalIgnoreCase)) text = text.Substring(2).TrimStart();
            if (text.Length == 0 || text[0] == '$' || text[0] == '(' || text[0] == ';' || text[0] == '^') return "";
            while (text.Length > 0 && (text[0] == '\'' || text[0] == '.' || text[0] == '_')) text = text.Substring(1);
            Match match = CommandToken.Match(text);
            return match.Success ? NormalizeCommandName(match.Groups["name"].Value) : "";
        }

        internal static string NormalizeCommandName(string value) {
            string text = (value ?? "").Trim();
            while (text.Length > 0 && (text[0] == '\'' || text[0] == '_' || text[0] == '.')) text = text.Substring(1);
            int separator = text.IndexOfAny(new[] { ' ', '\t', '\r', '\n', ';' });
            if (separator >= 0) text = text.Substring(0, separator);
            return text.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// "-LAYER" passes; "LINE;" fails because the token does not cover the semicolon.
        /// </summary>
        internal static bool IsSafeCommandName(string value) {
            string text = (value ?? "").Trim();
            Match match = CommandToken.Match(text);
            return match.Success && match.Length == text.Length;
        }

        /// <summary>
        /// char.IsLetterOrDigit accepts any Unicode letter, and + or - may appear anywhere, not
        /// only first.
        /// </summary>
        private static bool LooksLikeCommandName(string name) {
            return name.Length > 0 && name.All(ch => char.IsLetterOrDigit(ch) || ch == '+' || ch == '-' || ch == '_');
        }

        /// <summary>
        /// Drops &amp; access-key markers and turns ASCII or full-width commas into " · ". An empty
        /// name falls back to the global name.
        /// </summary>
        private static string CleanDisplayName(string name, string globalName) {
            string text = (name ?? "").Replace("&", "").Trim();
            return text.Length == 0 ? globalName : Regex.Replace(text, "\\s*[,，]\\s*", " · ");
        }

        /// <summary>
        /// Highest quality comes first, then the shortest display name, then culture order. First
        /// never throws here, because each caller passes a non-empty GroupBy group.
        /// </summary>
        internal static CadCommandInfo SelectBestLocalizedCandidate(IEnumerable<CadCommandInfo> candidates) {
            return candidates
                .OrderByDescending(GetDisplayNameQuality)
                .ThenBy(item => item.DisplayName.Length)
                .ThenBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .First();
        }

        /// <summary>
        /// Null input gives an empty result. Native entries are merged and sorted as in the
        /// snapshot, but no aliases are attached.
        /// </summary>
        internal static IReadOnlyList<CadCommandInfo> SelectNativeCommands(IEnumerable<CadCommandInfo> commands) {
            return (commands ?? Array.Empty<CadCommandInfo>())
                .Where(IsNativeOrPluginCommand)
                .Where(command => command.GlobalName.Length > 0)
                .GroupBy(command => command.GlobalName, StringComparer.OrdinalIgnoreCase)
                .Select(SelectBestLocalizedCandidate)
                .OrderBy(command => command.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(command => command.GlobalName, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// The XYCADMENU group always counts as native; any other entry must be core and have no
        /// known third-party identity in CommandCategoryCatalog.
        /// </summary>
        internal static bool IsNativeOrPluginCommand(CadCommandInfo command) {
            if (command == null) return false;
            if (command.Group.Equals("XYCADMENU", StringComparison.OrdinalIgnoreCase)) return true;
            return command.IsCoreCommand && !CommandCategoryCatalog.HasKnownThirdPartyIdentity(command);
        }

        /// <summary>
        /// For example, a CJK display name of one character (+200) whose macro "^C^C_circle" is
        /// bare CIRCLE (+80) scores 280. A display name "CIRCLE" with the same macro scores 80 + 10
        /// − 80 = 10.
        /// </summary>
        internal static int GetDisplayNameQuality(CadCommandInfo item) {
            string displayName = item?.DisplayName?.Trim() ?? "";
            string globalName = item?.GlobalName?.Trim() ?? "";
            string help = item?.Help?.Trim() ?? "";
            int score = 0;
            if (ContainsCjk(displayName)) score += 200;
            if (ContainsCjk(help)) score += 25;
            if (IsBareCommandMacro(item?.Macro, globalName)) score += 80;
            if (displayName.Length >= 2 && displayName.Length <= 32) score += 10;
            if (displayName.Equals(globalName, StringComparison.OrdinalIgnoreCase)) score -= 80;
            // These markers lose 120, matching the labels ShouldReplaceStoredDisplayName treats as
            // replaceable.
            if (displayName.IndexOf("TABLET", StringComparison.OrdinalIgnoreCase) >= 0 ||
                displayName.IndexOf("^C", StringComparison.OrdinalIgnoreCase) >= 0 ||
                displayName.StartsWith("TB_", StringComparison.OrdinalIgnoreCase) ||
                displayName.StartsWith("ID_", StringComparison.OrdinalIgnoreCase)) score -= 120;
            return score;
        }

        /// <summary>
        /// True for an empty label, for a label that normalizes to the command name (so "_line"
        /// matches LINE), or for one carrying the penalized markers.
        /// </summary>
        internal static bool ShouldReplaceStoredDisplayName(string label, string globalName) {
            string text = (label ?? "").Trim();
            string normalized = NormalizeCommandName(globalName);
            if (text.Length == 0) return true;
            if (NormalizeCommandName(text).Equals(normalized, StringComparison.OrdinalIgnoreCase)) return true;
            return text.IndexOf("TABLET", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   text.IndexOf("^C", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   text.StartsWith("TB_", StringComparison.OrdinalIgnoreCase) ||
                   text.StartsWith("ID_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 0x3400–0x9FFF spans CJK Extension A and the CJK Unified Ideographs block.
        /// </summary>
        private static bool ContainsCjk(string value) { return (value ?? "").Any(ch => ch >= 0x3400 && ch <= 0x9FFF); }

        /// <summary>
        /// True only when, after cancels and prefixes, the macro is the command followed by nothing
        /// or by semicolons. "^C^C_LINE;;" is true; "^C^C_LINE 0,0" is false.
        /// </summary>
        private static bool IsBareCommandMacro(string macro, string globalName) {
            string text = (macro ?? "").Trim();
            while (text.StartsWith("^C", StringComparison.OrdinalIgnoreCase) || text.StartsWith("^P", StringComparison.OrdinalIgnoreCase)) text = text.Substring(2).TrimStart();
            while (text.Length > 0 && (text[0] == '\'' || text[0] == '.' || text[0] == '_')) text = text.Substring(1);
            Match match = CommandToken.Match(text);
            if (!match.Success || !NormalizeCommandName(match.Groups["name"].Value).Equals(globalName, StringComparison.OrdinalIgnoreCase)) return false;
            string rest = text.Substring(match.Length).Trim();
            return rest.Length == 0 || rest.All(ch => ch == ';');
        }

        /// <summary>
        /// Names CommandCategoryCatalog marks as third-party are never core, whatever the reflected
        /// call would say. An exception from that call counts as not core.
        /// </summary>
        private static bool IsCoreCommand(string name) {
            if (CommandCategoryCatalog.IsKnownThirdPartyCommandName(name)) return false;
            try {
                return CoreCommandMethod != null && (bool)CoreCommandMethod.Invoke(null, new object[] { name });
            } catch { return false; }
        }

        /// <summary>
        /// The type is looked up by its assembly-qualified name without throwing. The method must
        /// be static and take one string, public or not.
        /// </summary>
        private static MethodInfo ResolveInternalUtilsMethod(string name) {
            Type type = Type.GetType("Autodesk.AutoCAD.Internal.Utils, AcMgd", throwOnError: false);
            return type?.GetMethod(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic, null, new[] { typeof(string) }, null);
        }
    }

    /// <summary>
    /// As filled by RestoreNativeCommands, NativeCommandCount plus ThirdPartyCommandCount equals
    /// CommandCount.
    /// </summary>
    internal sealed class LocalCommandRestoreResult {
        public int CommandCount { get; init; }
        public int NativeCommandCount { get; init; }
        public int ThirdPartyCommandCount { get; init; }
        public IReadOnlyList<CadCommandInfo> Commands { get; init; } = Array.Empty<CadCommandInfo>();
    }
}
