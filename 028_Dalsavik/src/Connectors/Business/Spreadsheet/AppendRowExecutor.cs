/*
 * Appends one row, given as a JSON object, to a CSV file. The row comes from the rowData setting,
 * or from pipeline input when that setting is empty. Demo mode returns a fixed fake result before
 * any validation. Otherwise the JSON is flattened into a string dictionary and written by
 * AppendCsvRow, which widens the header line when the row brings new keys. Any non-CSV target
 * throws NotSupportedException, which is caught and reported as a user-facing failure like every
 * other exception.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connectors.Business.Spreadsheet;

/// <summary>
/// Executes <c>spreadsheet.appendRow</c>: append a single row to an existing Excel or CSV file.
/// </summary>
public sealed class AppendRowExecutor : CapabilityExecutor
{
    /// <inheritdoc />
    public override string ConnectorId => "spreadsheet";

    /// <inheritdoc />
    public override string CapabilityId => "appendRow";

    /// <inheritdoc />
    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        var filePath = settings.GetValueOrDefault("filePath")?.ToString() ?? "";
        var format = settings.GetValueOrDefault("fileFormat")?.ToString() ?? "csv";
        var rowData = settings.GetValueOrDefault("rowData")?.ToString() ?? "";

        // If settings rowData is empty, try to get from pipeline input
        var input = ResolveInput(node, ctx);
        // Pipeline input is used only when the rowData setting is empty. An object JsonElement
        // keeps its raw text, and anything else is serialized; a non-object result is later
        // rejected by the object check.
        if (string.IsNullOrEmpty(rowData) && input != null)
        {
            if (input is System.Text.Json.JsonElement je && je.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                rowData = je.GetRawText();
            }
            else
            {
                rowData = System.Text.Json.JsonSerializer.Serialize(input);
            }
        }

        // This returns before the path and row checks, so demo mode succeeds even with an empty
        // path and always reports 10 rows.
        if (ctx.ExecutionMode == ExecutionMode.Demo)
        {
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                file = filePath,
                rowsAppended = 10,
                simulated = true,
                demoMode = true,
            }));
        }

        if (string.IsNullOrWhiteSpace(filePath))
        {
            return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "File path is required."));
        }

        if (string.IsNullOrWhiteSpace(rowData))
        {
            return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Row data is required (from settings or pipeline)."));
        }

        try
        {
            // A relative path resolves against the process's current directory, and missing parent
            // directories are created before writing.
            var resolvedPath = Path.GetFullPath(filePath);
            var dir = Path.GetDirectoryName(resolvedPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Parse row data as JSON object
            using var doc = System.Text.Json.JsonDocument.Parse(rowData);
            var root = doc.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Row data must be a JSON object."));
            }

            var row = new Dictionary<string, string?>();
            foreach (var prop in root.EnumerateObject())
            {
                // Strings keep their text, numbers and booleans take their JSON text, and nested
                // objects or arrays stay as raw JSON. JSON null becomes null, which is later
                // written as an empty field.
                row[prop.Name] = prop.Value.ValueKind == System.Text.Json.JsonValueKind.Null ? null : prop.Value.ToString();
            }

            int appended;
            // The format test is case-sensitive, but the extension test is not. For example,
            // format "xlsx" with path "out.CSV" still takes the CSV branch.
            if (format == "csv" || resolvedPath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            {
                appended = AppendCsvRow(resolvedPath, row);
            }
            else
            {
                appended = AppendXlsxNotSupported(resolvedPath, row);
            }

            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                file = resolvedPath,
                rowsAppended = appended,
                simulated = false,
            }));
        }
        catch (Exception ex)
        {
            // JSON parse errors, IO errors and the NotSupportedException for Excel all end here
            // with the same generic message.
            return Task.FromResult(FailUser(node,
                "Unable to append a row. Check the file path and column mapping.",
                ex,
                LogLevel.Warning));
        }
    }

    /// <summary>
    /// Returns the number of data rows after the append, assuming one header line. For example, a
    /// file holding a header and 3 rows has 4 lines, so existingRows is 3 and the result is 4.
    /// </summary>
    private static int AppendCsvRow(string path, Dictionary<string, string?> row)
    {
        var fileExists = File.Exists(path);
        var headers = row.Keys.ToList();
        var existingRows = 0;
        var writeHeader = !fileExists;

        if (fileExists)
        {
            var lines = File.ReadAllLines(path);
            // Every line after the first counts as a row, whatever it contains.
            existingRows = Math.Max(0, lines.Length - 1); // Exclude header

            // Check if we need to expand headers
            if (lines.Length > 0)
            {
                var existingHeaders = ReadSpreadsheetExecutor.ParseCsvLine(lines[0]);
                foreach (var h in row.Keys.Where(c => !existingHeaders.Contains(c)))
                {
                    headers.Add(h);
                }
                // Existing columns keep their order, and new keys follow in row order; Except
                // drops keys that are already present. For example, header "a,b" and row keys b,c
                // give "a,b,c".
                var mergedHeaders = new List<string>();
                mergedHeaders.AddRange(existingHeaders);
                mergedHeaders.AddRange(headers.Except(existingHeaders));
                headers = mergedHeaders;
                // The file is rewritten, without a BOM, only when new columns were added.
                if (headers.Count > existingHeaders.Count())
                {
                    lines[0] = string.Join(",", headers.Select(WriteSpreadsheetExecutor.EscapeCsvField));
                    File.WriteAllLines(path, lines, new UTF8Encoding(false));
                }
            }
            else
            {
                // An existing but empty file gets a header built from the row's keys.
                writeHeader = true;
            }
        }

        // Append new row
        var csv = new StringBuilder();
        // The header line is written here when the file is new or empty. A widened header replaces
        // the first line above, so older lines keep their shorter field count.
        if (writeHeader)
        {
            csv.AppendLine(string.Join(",", headers.Select(WriteSpreadsheetExecutor.EscapeCsvField)));
        }
        // Fields follow the merged header order, and columns the row lacks are left empty. For
        // example, headers a,b,c and row {c:1} give ",,1".
        csv.AppendLine(string.Join(",", headers.Select(c => WriteSpreadsheetExecutor.EscapeCsvField(row.TryGetValue(c, out var v) ? v ?? "" : ""))));
        File.AppendAllText(path, csv.ToString(), Encoding.UTF8);

        return existingRows + 1;
    }

    /// <summary>
    /// Always throws; appending to Excel (.xlsx) files is not supported.
    /// </summary>
    private static int AppendXlsxNotSupported(string _path, Dictionary<string, string?> _row)
    {
        throw new NotSupportedException(
            "Appending to Excel (.xlsx) files is not supported. " +
            "Use CSV format for append operations, or use writeSpreadsheet to overwrite the entire file.");
    }
}
