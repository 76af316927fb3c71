/*
 * Writes and reads the batch-import spreadsheet as a bare Office Open XML package, using a ZIP
 * archive and LINQ to XML. WriteTemplate emits the five parts that a one-sheet workbook needs,
 * with the Header titles in the first row. Read opens the same sheet path, resolves shared-string
 * and inline cells to text, checks that the first stored row equals Header, and turns every later
 * row into either a CommandImportRow or an error line. Header is shared by both methods, so a
 * freshly written template always passes Read's check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace CalriVik.AutoCADPlugin {
    /// <summary>
    /// One accepted data row; SourceRow is the row's r attribute, or 0 when the row has none.
    /// </summary>
    internal sealed class CommandImportRow {
        public int SourceRow { get; init; }
        public string Name { get; init; } = "";
        public string CommandName { get; init; } = "";
        public string Category { get; init; } = "";
    }

    /// <summary>
    /// Both lists come from one Read; a file can give rows and errors together, because a bad row
    /// is only reported and skipped.
    /// </summary>
    internal sealed class CommandImportResult {
        public IReadOnlyList<CommandImportRow> Rows { get; init; } = Array.Empty<CommandImportRow>();
        public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
    }

    /// <summary>
    /// The fixed batch-import template (批量导入CAD快捷键模板.xlsx): one worksheet whose first row
    /// holds the three column titles; each later row is a command, a description and a category.
    /// </summary>
    internal static class CommandImportService {
        private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string SheetPath = "xl/worksheets/sheet1.xml";
        /// <summary>
        /// Order matters: after trimming, cells A1, B1 and C1 must equal these exactly, and
        /// WriteTemplate writes them in the same order.
        /// </summary>
        internal static readonly string[] Header = { "执行命令", "功能描述", "归属分类" };

        public static void WriteTemplate(string path) {
            const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            const string pkg = "http://schemas.openxmlformats.org/package/2006/";
            const string ct = "application/vnd.openxmlformats-officedocument.spreadsheetml.";
            // Header cells are inline strings, so the package needs no sharedStrings part; i = 0,
            // 1, 2 gives the references A1, B1, C1.
            string cells = string.Concat(Header.Select((title, i) => $"<c r=\"{(char)('A' + i)}1\" t=\"inlineStr\"><is><t>{title}</t></is></c>"));
            var parts = new Dictionary<string, string> {
                ["[Content_Types].xml"] = $"<Types xmlns=\"{pkg}content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"{ct}sheet.main+xml\"/><Override PartName=\"/{SheetPath}\" ContentType=\"{ct}worksheet+xml\"/></Types>",
                ["_rels/.rels"] = $"<Relationships xmlns=\"{pkg}relationships\"><Relationship Id=\"rId1\" Type=\"{rel}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>",
                ["xl/workbook.xml"] = $"<workbook xmlns=\"{Main}\" xmlns:r=\"{rel}\"><sheets><sheet name=\"命令\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
                ["xl/_rels/workbook.xml.rels"] = $"<Relationships xmlns=\"{pkg}relationships\"><Relationship Id=\"rId1\" Type=\"{rel}/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>",
                [SheetPath] = $"<worksheet xmlns=\"{Main}\"><sheetData><row r=\"1\">{cells}</row></sheetData></worksheet>"
            };
            // FileMode.Create overwrites an existing file at the path.
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create)) {
                foreach (var part in parts) {
                    // In create mode only one entry may be open for writing, so each writer is
                    // disposed before the next entry is made; UTF8Encoding(false) puts no
                    // byte-order mark ahead of the XML declaration.
                    using (var writer = new StreamWriter(zip.CreateEntry(part.Key).Open(), new UTF8Encoding(false)))
                        writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + part.Value);
                }
            }
        }

        /// <summary>
        /// Blank rows are skipped; a row missing its command is reported in Errors. A file whose
        /// first row is not the template's titles is refused. The file may be open in Excel.
        /// </summary>
        public static CommandImportResult Read(string path) {
            // ReadWrite and Delete sharing is what lets the file stay open in Excel; the archive
            // takes ownership of the stream and closes it on dispose.
            using (var zip = new ZipArchive(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), ZipArchiveMode.Read)) {
                var sharedEntry = zip.GetEntry("xl/sharedStrings.xml");
                // A shared-string cell refers to a string by its position in this list; a workbook
                // with only inline or numeric cells has no sharedStrings part and gets an empty
                // list.
                var shared = sharedEntry == null ? new List<string>() : LoadXml(sharedEntry).Root.Elements(Main + "si").Select(Text).ToList();
                var sheetEntry = zip.GetEntry(SheetPath) ?? throw new InvalidDataException("文件不是固定的批量导入模板：找不到工作表。");
                var rows = new List<CommandImportRow>();
                var errors = new List<string>();
                bool headerSeen = false;
                // Rows are taken in document order, so the header check applies to the first
                // stored row, whatever its r number.
                foreach (var row in LoadXml(sheetEntry).Descendants(Main + "row")) {
                    // Only columns A to C are kept; a cell absent from the row leaves its slot
                    // null.
                    var values = new string[3];
                    int column = 0;
                    foreach (var cell in row.Elements(Main + "c")) {
                        // A cell without a reference follows the one before it.
                        column = cell.Attribute("r") == null ? column : ColumnIndex((string)cell.Attribute("r"));
                        if (column < 3) values[column] = CellText(cell, shared).Trim();
                        column++;
                    }
                    int rowNumber = (int?)row.Attribute("r") ?? 0;
                    if (!headerSeen) {
                        // Reordered titles, extra text, or a missing title cell (null) fail the
                        // comparison and stop the whole read with an exception.
                        if (!values.SequenceEqual(Header)) throw new InvalidDataException("文件不是固定的批量导入模板：第一行应为“" + string.Join("、", Header) + "”。");
                        headerSeen = true;
                        continue;
                    }
                    // A row whose first three cells are all empty or absent is skipped without any
                    // message.
                    if (values.All(string.IsNullOrEmpty)) continue;
                    // The command is required; an empty description falls back to the command name.
                    if (string.IsNullOrEmpty(values[0])) { errors.Add($"第 {rowNumber} 行：缺少执行命令"); continue; }
                    // Example: cells "LINE", empty, "Draw" give Name "LINE", CommandName "LINE",
                    // Category "Draw"; a missing category cell gives "".
                    rows.Add(new CommandImportRow { SourceRow = rowNumber, Name = string.IsNullOrEmpty(values[1]) ? values[0] : values[1], CommandName = values[0], Category = values[2] ?? "" });
                }
                // Reached only when the sheet has no row elements at all.
                if (!headerSeen) throw new InvalidDataException("文件不是固定的批量导入模板：第一行为空。");
                return new CommandImportResult { Rows = rows, Errors = errors };
            }
        }

        private static XDocument LoadXml(ZipArchiveEntry entry) {
            using (var stream = entry.Open()) return XDocument.Load(stream);
        }

        /// <summary>
        /// Joins every t element below the element, so rich text split into several runs comes back
        /// as one string.
        /// </summary>
        private static string Text(XElement element) {
            return string.Concat(element.Descendants(Main + "t").Select(t => t.Value));
        }

        /// <summary>
        /// Type s looks up a shared string by index, and an index at or past the end of the list
        /// falls back to the raw v text. Other cell types return the v text, and a cell without v
        /// gives "".
        /// </summary>
        private static string CellText(XElement cell, List<string> shared) {
            string type = (string)cell.Attribute("t");
            string value = (string)cell.Element(Main + "v") ?? "";
            if (type == "inlineStr") return Text(cell);
            return type == "s" && int.TryParse(value, out int index) && index < shared.Count ? shared[index] : value;
        }

        /// <summary>"B7" gives 1.</summary>
        private static int ColumnIndex(string reference) {
            // Base-26 letters, upper-cased first: "AA3" gives 1 * 26 + 1 = 27, and subtracting 1
            // gives 26.
            int column = 0;
            foreach (char ch in reference.TakeWhile(char.IsLetter)) column = column * 26 + char.ToUpperInvariant(ch) - 'A' + 1;
            return column - 1;
        }
    }
}
