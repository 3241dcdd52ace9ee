/*
 * Filters the rows of a CSV or Excel sheet, read through the ReadSpreadsheetExecutor helpers, and
 * keeps rows whose chosen column equals a given value. The filter column and value come from
 * settings, and a pipeline JSON object fills in either one when its setting is empty. Demo mode
 * returns a made-up single row before any checks. Read or parse failures become a generic
 * warning-level user failure.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connectors.Business.Spreadsheet;

/// <summary>
/// Executes <c>spreadsheet.querySpreadsheet</c>: filter records from an Excel or CSV file
/// based on column values.
/// </summary>
public sealed class QuerySpreadsheetExecutor : CapabilityExecutor
{
    /// <inheritdoc />
    public override string ConnectorId => "spreadsheet";

    /// <inheritdoc />
    public override string CapabilityId => "querySpreadsheet";

    /// <inheritdoc />
    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        var filePath = settings.GetValueOrDefault("filePath")?.ToString() ?? "";
        // "auto" is passed to ResolveFormat together with the full path to choose between the CSV
        // and Excel readers.
        var format = settings.GetValueOrDefault("fileFormat")?.ToString() ?? "auto";
        var sheetName = settings.GetValueOrDefault("sheetName")?.ToString() ?? "";
        var filterColumn = settings.GetValueOrDefault("filterColumn")?.ToString() ?? "";
        var filterValue = settings.GetValueOrDefault("filterValue")?.ToString() ?? "";
        var dataIn = ResolveInput(node, ctx);

        // Allow filter from pipeline input
        if (dataIn is System.Text.Json.JsonElement je && je.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            // Settings take priority, and input properties only fill empty ones. Each input
            // property must be a JSON string for GetString to read it.
            if (string.IsNullOrEmpty(filterColumn) && je.TryGetProperty("filterColumn", out var fc))
                filterColumn = fc.GetString() ?? filterColumn;
            if (string.IsNullOrEmpty(filterValue) && je.TryGetProperty("filterValue", out var fv))
                filterValue = fv.GetString() ?? filterValue;
        }

        if (ctx.ExecutionMode == ExecutionMode.Demo)
        {
            // The demo row echoes the filter column, which may be "". If that column is "data",
            // the second initializer overwrites it with "sample".
            var demoRow = new Dictionary<string, object?> { [filterColumn] = filterValue, ["data"] = "sample" };
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                results = new[] { demoRow },
                matchCount = 1,
                totalRows = 10,
                simulated = true,
                demoMode = true,
            }));
        }

        if (string.IsNullOrWhiteSpace(filePath))
        {
            return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "File path is required."));
        }

        // An empty filter value is allowed, and it then matches cells that hold an empty string.
        if (string.IsNullOrWhiteSpace(filterColumn))
        {
            return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Filter column is required."));
        }

        var fullPath = Path.GetFullPath(filePath);
        if (!File.Exists(fullPath))
        {
            return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"File not found: {filePath}"));
        }

        try
        {
            List<Dictionary<string, object?>> rows;
            var detectedFormat = ReadSpreadsheetExecutor.ResolveFormat(format, fullPath);

            if (detectedFormat == "csv")
            {
                // Only the row list in Item1 of the returned tuple is used.
                rows = ReadSpreadsheetExecutor.ReadCsv(fullPath, true, int.MaxValue, 0).Item1;
            }
            else
            {
                rows = ReadSpreadsheetExecutor.ReadXlsx(fullPath, sheetName, true, int.MaxValue, 0).Item1;
            }

            // Only the exact string "true" selects ordinal matching; anything else, including a
            // boolean whose text is "True", ignores case.
            var comparison = settings.GetValueOrDefault("caseSensitive")?.ToString() == "true"
                ? StringComparison.Ordinal
                : StringComparison.OrdinalIgnoreCase;

            var filtered = rows.Where(r =>
            {
                // Rows that lack the column or hold a non-string value there never match.
                if (r.TryGetValue(filterColumn, out var val) && val is string str)
                {
                    return str.Equals(filterValue, comparison);
                }
                return false;
            }).ToList();

            // totalRows counts every row read, and matchCount counts only the rows that passed the
            // filter.
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                results = filtered,
                matchCount = filtered.Count,
                totalRows = rows.Count,
                simulated = false,
            }));
        }
        catch (Exception ex)
        {
            // File-read and parse exceptions are logged at warning level, and the user sees a
            // generic message.
            return Task.FromResult(FailUser(node,
                "Unable to query the spreadsheet. Check the file path and filter column.",
                ex,
                LogLevel.Warning));
        }
    }
}
