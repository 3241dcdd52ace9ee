/*
 * Reads the local .xlsx file named by the node's filePath setting, turns it into row dictionaries
 * through ExcelCodec.ParseXlsx, and returns ok, rows and rowCount. The checks run in a fixed
 * order: a blank path fails first, then a dry run returns an empty result without touching the
 * disk, then a missing file fails, and only after that is the file read. Any exception raised
 * while reading or parsing is logged and returned as a user-facing failure.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using ExecutionModeEnum = Dalsavik.Core.Engine.ExecutionMode;

namespace Dalsavik.Connector.Excel;

/// <summary>
/// Parses a local .xlsx file (first worksheet, row 1 optional as headers). Settings: filePath; hasHeaderRow (default true).
/// </summary>
public sealed class ExcelParseFileExecutor : CapabilityExecutor
{
    public override string ConnectorId => "excel";
    public override string CapabilityId => "parseFile";

    public override async System.Threading.Tasks.Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        Dalsavik.Core.Engine.ExecutionContext ctx, System.Threading.CancellationToken ct)
    {
        var filePath = node.Settings.GetValueOrDefault("filePath")?.ToString() ?? "";
        // Only the exact string "false" turns header handling off, so a missing setting counts as
        // true.
        var hasHeaderRow = TabularRowsHelper.ResolveHasHeaderRow(node.Settings);
        if (string.IsNullOrWhiteSpace(filePath))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "File Path is required.");

        // This runs before the path is resolved or checked, so a dry run succeeds even when the
        // file does not exist.
        if (ctx.ExecutionMode == ExecutionModeEnum.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { ok = true, rows = System.Array.Empty<object>(), rowCount = 0, dryRun = true });

        // A relative path is resolved against the process's current directory, but the not-found
        // message still shows the path as the user entered it.
        var fullPath = System.IO.Path.GetFullPath(filePath);
        if (!System.IO.File.Exists(fullPath))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, $"File not found: {filePath}");

        try
        {
            // The cancellation token is passed through, so a cancelled read raises an exception,
            // which the catch-all below also handles.
            var bytes = await System.IO.File.ReadAllBytesAsync(fullPath, ct);
            var rows = ExcelCodec.ParseXlsx(bytes, hasHeaderRow);
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { ok = true, rows, rowCount = rows.Count });
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[excel.parseFile] Excel parse failed for node '{NodeId}'.", node.NodeId);
            return FailUser(node,
                "Unable to parse the Excel file. Check that the file is a valid .xlsx workbook.",
                ex, LogLevel.Warning);
        }
    }
}
