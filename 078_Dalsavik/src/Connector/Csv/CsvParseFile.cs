/*
 * Reads a local file named by the filePath setting and turns it into rows with CsvCodec, returning
 * them with their count. CsvShared also holds the delimiter lookup and the output schemas used by
 * the other CSV executors and contracts.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Connector.Csv;

/// <summary>csv.parseFile — parse a local CSV file into rows.</summary>
public sealed class CsvParseFileExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "csv";
    public override string CapabilityId => "parseFile";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device,
        Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var filePath      = node.Settings.GetValueOrDefault("filePath")?.ToString() ?? "";
        var hasHeaderRow  = TabularRowsHelper.ResolveHasHeaderRow(node.Settings);
        var delimiter     = CsvShared.ResolveDelimiter(node.Settings);

        // Path validation runs before the design-sample check, so an empty path fails even when
        // sampling.
        if (string.IsNullOrWhiteSpace(filePath))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "File Path is required.");

        // Design samples return an empty row set without touching the disk.
        if (ctx.ExecutionMode == ExecutionMode.DesignSample)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { ok = true, rows = Array.Empty<object>(), rowCount = 0, sampleMode = true });

        // Relative paths resolve against the process's current directory; the not-found message
        // shows the path as entered.
        var resolved = Path.GetFullPath(filePath);
        if (!File.Exists(resolved))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, $"File not found: {filePath}");

        try
        {
            // Read and parse errors, including an unreadable file, go to the catch below and
            // produce a generic message.
            var text = await File.ReadAllTextAsync(resolved, ct);
            List<Dictionary<string, object?>> rows = CsvCodec.Parse(text, delimiter, hasHeaderRow);
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { ok = true, rows, rowCount = rows.Count });
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[csv.parseFile] CSV parse failed for node '{NodeId}'.", node.NodeId);
            return FailUser(node, @"Unable to parse the CSV file. Check delimiter, headers, and file format.", ex);
        }
    }
}

internal static class CsvShared
{
    internal static char ResolveDelimiter(Dictionary<string, object> settings)
    {
        var raw = settings.GetValueOrDefault("delimiter")?.ToString();
        // Only the first character counts, so ";;" gives ';', and a missing or empty setting gives
        // a comma.
        return raw is { Length: > 0 } ? raw[0] : ',';
    }

    /// <summary>
    /// Describes the keys the executors put in their anonymous result objects; the contracts expose
    /// these as OutputsSchema.
    /// </summary>
    internal static readonly Dictionary<string, object> ParseOutputs = new()
    {
        ["ok"]       = "boolean — success flag",
        ["rows"]     = "object[] — parsed rows keyed by column name",
        ["rowCount"] = "number — number of data rows parsed",
    };
    internal static readonly Dictionary<string, object> GenerateOutputs = new()
    {
        ["ok"]      = "boolean — success flag",
        ["content"] = "string — CSV text",
    };
    internal static readonly Dictionary<string, object> WriteFileOutputs = new()
    {
        ["ok"]       = "boolean — success flag",
        ["filePath"] = "string — written file path",
    };
}
