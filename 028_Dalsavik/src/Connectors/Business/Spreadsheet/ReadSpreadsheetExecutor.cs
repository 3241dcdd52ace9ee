/*
 * Reads a CSV or XLSX file named in a node's settings and returns its rows as dictionaries keyed
 * by column name, together with the column list and a sheet name. ExecuteAsync reads the settings,
 * returns fixed sample data in safe mode, checks the path, then picks a reader through
 * ResolveFormat. ReadCsv splits lines with ParseCsvLine, while ReadXlsx opens the workbook as a
 * zip archive, loads shared strings, finds a worksheet part and turns its XML into a jagged string
 * matrix. Both readers apply skipRows, the header choice and maxRows the same way and store empty
 * cells as null.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Business.Spreadsheet;

/// <summary>
/// Spreadsheet Read Executor
/// </summary>
public sealed class ReadSpreadsheetExecutor : CapabilityExecutor
{
    public override string ConnectorId => "spreadsheet";
    public override string CapabilityId => "readSpreadsheet";

    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        var filePath = settings.GetValueOrDefault("filePath")?.ToString() ?? "";
        var fileFormat = settings.GetValueOrDefault("fileFormat")?.ToString() ?? "auto";
        var sheetName = settings.GetValueOrDefault("sheetName")?.ToString() ?? "";
        // Headers stay on unless the setting's text is exactly "false"; a missing value, "False"
        // or anything else keeps them.
        var hasHeaders = settings.GetValueOrDefault("hasHeaders")?.ToString() != "false";
        // A missing or unparsable maxRows falls back to 10000, and skipRows falls back to 0.
        var maxRows = int.TryParse(settings.GetValueOrDefault("maxRows")?.ToString(), out var mr) ? mr : 10000;
        var skipRows = int.TryParse(settings.GetValueOrDefault("skipRows")?.ToString(), out var sr) ? sr : 0;

        // Safe mode returns before the path is checked, so it succeeds with two sample rows and
        // SafeModeSkipped set, even when filePath is empty.
        if (ctx.ExecutionMode == ExecutionMode.SafeMode)
        {
            return Task.FromResult(StepOutcome.Ok(
                node.NodeId,
                node.NodeType,
                node.Label,
                new
                {
                    Rows = new[]
                    {
                        new Dictionary<string, object?> { ["Column1"] = "Value1", ["Column2"] = "Value2" },
                        new Dictionary<string, object?> { ["Column1"] = "Value3", ["Column2"] = "Value4" },
                    },
                    RowCount = 2,
                    Columns = new[] { "Column1", "Column2" },
                    SheetName = "Sheet1",
                    Success = true,
                    SafeModeSkipped = true,
                }));
        }

        if (string.IsNullOrWhiteSpace(filePath))
            return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "File path is required."));

        // A relative path resolves against the process's current directory, but the not-found
        // message shows the path as the user gave it.
        var fullPath = Path.GetFullPath(filePath);
        if (!File.Exists(fullPath))
            return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, $"File not found: {filePath}"));

        try
        {
            var resolvedFormat = ResolveFormat(fileFormat, fullPath);

            List<Dictionary<string, object?>> rows;
            string[] columns;
            string usedSheet;

            if (resolvedFormat == "csv")
            {
                (rows, columns, usedSheet) = ReadCsv(fullPath, hasHeaders, maxRows, skipRows);
            }
            else
            {
                (rows, columns, usedSheet) = ReadXlsx(fullPath, sheetName, hasHeaders, maxRows, skipRows);
            }

            var result = new
            {
                Rows = rows,
                RowCount = rows.Count,
                Columns = columns,
                SheetName = usedSheet,
                Success = true,
            };

            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, result));
        }
        catch (Exception ex)
        {
            // Any exception from reading or parsing, such as an invalid zip or malformed XML,
            // becomes a failed step logged at Warning level.
            return Task.FromResult(FailUser(node, "Unable to read the spreadsheet. Check the file path, format, and permissions.", ex, LogLevel.Warning));
        }
    }

    /// <summary>
    /// An explicit "csv" or "xlsx" wins; any other value picks csv only for a .csv extension in any
    /// case. For example, "auto" with "data.CSV" gives csv, and "auto" with "data.txt" gives xlsx.
    /// </summary>
    internal static string ResolveFormat(string format, string path) => format switch
    {
        "csv" => "csv",
        "xlsx" => "xlsx",
        _ when path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) => "csv",
        _ => "xlsx",
    };

    internal static (List<Dictionary<string, object?>> Rows, string[] Columns, string UsedSheet) ReadCsv(
        string path, bool hasHeaders, int maxRows, int skipRows)
    {
        // The whole file is read into memory, even when maxRows is small.
        var allLines = System.IO.File.ReadAllLines(path, Encoding.UTF8);
        var lineIndex = skipRows;

        string[] columns;
        // The header is the first line after skipRows lines. Blank lines count toward skipRows
        // because blanks are dropped only in the data loop.
        if (hasHeaders && lineIndex < allLines.Length)
        {
            columns = ParseCsvLine(allLines[lineIndex]);
            lineIndex++;
        }
        else
        {
            var firstLine = lineIndex < allLines.Length ? ParseCsvLine(allLines[lineIndex]) : [];
            // Without headers, the first line only sets the column count and is not consumed, so
            // it is read again as the first data row.
            columns = Enumerable.Range(1, firstLine.Length).Select(i => $"Column{i}").ToArray();
        }

        var rows = new List<Dictionary<string, object?>>();
        for (var i = lineIndex; i < allLines.Length && rows.Count < maxRows; i++)
        {
            if (string.IsNullOrWhiteSpace(allLines[i]))
                continue;
            var cells = ParseCsvLine(allLines[i]);
            var row = new Dictionary<string, object?>();
            // Extra cells past the header count are dropped and missing ones become null.
            // Duplicate header names overwrite each other: headers "a,a" with "1,2" give {a: "2"}.
            for (var c = 0; c < columns.Length; c++)
                row[columns[c]] = c < cells.Length ? (string.IsNullOrEmpty(cells[c]) ? null : (object)cells[c]) : null;
            rows.Add(row);
        }

        return (rows, columns, "CSV");
    }

    /// <summary>
    /// A quote toggles quoted mode, a doubled quote inside quotes yields one quote, and commas
    /// inside quotes stay in the field. For example, a, "b,""c""" parses to a and b,"c", each
    /// trimmed.
    /// </summary>
    internal static string[] ParseCsvLine(string line)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        var inQuote = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (inQuote)
            {
                if (ch == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                    else inQuote = false;
                }
                else current.Append(ch);
            }
            else if (ch == '"') inQuote = true;
            else if (ch == ',') { fields.Add(current.ToString().Trim()); current.Clear(); }
            else current.Append(ch);
        }
        // The last field is always added, so an empty line gives one empty field and a trailing
        // comma gives a trailing empty field.
        fields.Add(current.ToString().Trim());
        return fields.ToArray();
    }

    internal static (List<Dictionary<string, object?>> Rows, string[] Columns, string UsedSheet) ReadXlsx(
        string path, string sheetName, bool hasHeaders, int maxRows, int skipRows)
    {
        using var archive = System.IO.Compression.ZipFile.OpenRead(path);

        var sharedStrings = ReadSharedStrings(archive);
        var sheetEntry = FindSheet(archive, sheetName);
        // The reported name comes from the part path, so "xl/worksheets/sheet2.xml" becomes
        // "sheet2". When no part is found, "Sheet1" is reported with no rows.
        var usedSheetName = sheetEntry?.Name.Replace("xl/worksheets/", "").Replace(".xml", "") ?? "Sheet1";

        if (sheetEntry == null)
            return (new List<Dictionary<string, object?>>(), [], usedSheetName);

        using var stream = sheetEntry.Open();
        var matrix = ParseSheetXml(stream, sharedStrings);

        var lineIndex = skipRows;
        string[] columns;
        if (hasHeaders && lineIndex < matrix.Count)
        {
            columns = matrix[lineIndex];
            lineIndex++;
        }
        else
        {
            // Without headers, the column count comes from the first row after skipRows; longer
            // later rows lose their extra cells.
            var colCount = lineIndex < matrix.Count ? matrix[lineIndex].Length : 0;
            columns = Enumerable.Range(1, colCount).Select(i => $"Column{i}").ToArray();
        }

        var rows = new List<Dictionary<string, object?>>();
        // Unlike the CSV reader, empty rows are kept here; every row element in the sheet becomes
        // a result row.
        for (var r = lineIndex; r < matrix.Count && rows.Count < maxRows; r++)
        {
            var cells = matrix[r];
            var row = new Dictionary<string, object?>();
            for (var c = 0; c < columns.Length; c++)
                row[columns[c]] = c < cells.Length ? (string.IsNullOrEmpty(cells[c]) ? null : (object)cells[c]) : null;
            rows.Add(row);
        }

        return (rows, columns, usedSheetName);
    }

    private static List<string> ReadSharedStrings(System.IO.Compression.ZipArchive archive)
    {
        var entry = archive.GetEntry("xl/sharedStrings.xml");
        if (entry == null) return new List<string>();

        using var stream = entry.Open();
        var doc = System.Xml.Linq.XDocument.Load(stream);
        // The namespace is taken from the root element so the element lookups match whatever
        // namespace the document declares.
        var ns = doc.Root?.Name.Namespace ?? (System.Xml.Linq.XNamespace)"";
        // A string split into several text runs is concatenated, and list positions match the
        // shared-string indexes that cells refer to.
        return doc.Descendants(ns + "si")
                  .Select(si => string.Concat(si.Descendants(ns + "t").Select(t => t.Value)))
                  .ToList();
    }

    private static System.IO.Compression.ZipArchiveEntry? FindSheet(System.IO.Compression.ZipArchive archive, string sheetName)
    {
        if (!string.IsNullOrEmpty(sheetName))
        {
            // The setting is matched against the part file name, such as "sheet2", and falls back
            // to sheet1.xml when no such part exists.
            var named = archive.GetEntry($"xl/worksheets/{sheetName}.xml");
            if (named != null) return named;
        }
        return archive.GetEntry("xl/worksheets/sheet1.xml");
    }

    private static List<string[]> ParseSheetXml(Stream stream, List<string> sharedStrings)
    {
        var doc = System.Xml.Linq.XDocument.Load(stream);
        var ns = doc.Root?.Name.Namespace ?? (System.Xml.Linq.XNamespace)"";
        var rows = new List<string[]>();

        foreach (var rowEl in doc.Descendants(ns + "row"))
        {
            var cells = rowEl.Elements(ns + "c").ToList();
            var maxCol = 0;
            var cellDict = new Dictionary<int, string>();

            foreach (var cell in cells)
            {
                // A missing cell reference gives an empty string, which maps to column index 0.
                var col = CellRefToColumnIndex(cell.Attribute("r")?.Value ?? "");
                if (col > maxCol) maxCol = col;

                var cellType = cell.Attribute("t")?.Value ?? "";
                var valueEl  = cell.Element(ns + "v");
                var rawVal   = valueEl?.Value ?? "";

                // Type "s" looks up a shared string. A non-numeric or out-of-range index, like
                // every other cell type, keeps the raw text, and a cell without a value element
                // gives an empty string.
                if (cellType == "s" && int.TryParse(rawVal, out var ssIdx) && ssIdx < sharedStrings.Count)
                    cellDict[col] = sharedStrings[ssIdx];
                else
                    cellDict[col] = rawVal;
            }

            // The array is sized by the highest column seen, so skipped columns stay null. Cells
            // A1 and C1 give length 3 with index 1 null, and a row with no cells gives one null
            // entry.
            var arr = new string[maxCol + 1];
            foreach (var kv in cellDict)
                arr[kv.Key] = kv.Value;
            rows.Add(arr);
        }

        return rows;
    }

    /// <summary>
    /// Leading uppercase letters are read as base 26 and made zero-based. For "AB12", A gives 1,
    /// then 1*26+2 = 28, and the result is 27. Reading stops at the first character outside A to Z.
    /// </summary>
    private static int CellRefToColumnIndex(string cellRef)
    {
        var col = 0;
        foreach (var ch in cellRef)
        {
            if (ch < 'A' || ch > 'Z') break;
            col = col * 26 + (ch - 'A' + 1);
        }
        return Math.Max(0, col - 1);
    }
}
