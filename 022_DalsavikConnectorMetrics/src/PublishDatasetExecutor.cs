/*
 * Stores a named JSON array dataset. It resolves the name and the rows setting against the step
 * input, picks the row text, and checks that it parses as an array. It then upserts the text under
 * the trimmed name, or returns it unchanged in dry run.
 */
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Metrics;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Metrics;

public sealed class PublishDatasetExecutor : CapabilityExecutor
{
    private readonly IMetricStore _metrics;

    public PublishDatasetExecutor(IMetricStore metrics) => _metrics = metrics;

    public override string ConnectorId => "metrics";
    public override string CapabilityId => "publishDataset";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var input = ResolveInput(node, ctx);
        // Settings are resolved with the step input passed along, so templated values can draw on
        // it.
        var name = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("name")?.ToString(), input, ctx, ct);
        var rowsRaw = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("rowsJson")?.ToString(), input, ctx, ct);

        if (string.IsNullOrWhiteSpace(name))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Dataset name is required.");

        string json;
        // A non-blank rowsJson wins. Null input gives an empty array, string input is taken as
        // JSON text as it is, and any other object is serialized. For example, blank rowsJson with
        // a list of two objects as input gives "[{...},{...}]".
        if (!string.IsNullOrWhiteSpace(rowsRaw))
            json = rowsRaw!;
        else if (input is null)
            json = "[]";
        else if (input is string str)
            json = str;
        else
            json = JsonSerializer.Serialize(input);

        if (!IsJsonArray(json))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Dataset must be a JSON array.");

        // Dry run validates and echoes the rows but writes nothing to the store.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { dataset = name, rows = json, dryRun = true });

        // The store key is the trimmed name, while the step output reports the name untrimmed.
        await _metrics.UpsertDatasetAsync(name.Trim(), json, ct).ConfigureAwait(false);
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { dataset = name, published = true });
    }

    /// <summary>
    /// Any parse failure, such as plain text or truncated JSON, counts as not an array instead of
    /// throwing.
    /// </summary>
    private static bool IsJsonArray(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Array;
        }
        catch
        {
            return false;
        }
    }
}
