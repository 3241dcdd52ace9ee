/*
 * Holds the shared steps for parsing and generating CSV inside a pipeline. Settings and the
 * resolved pipeline input are read first, then design-sample mode returns an empty result early,
 * and only after that does CsvCodec do the work. Any exception is logged and turned into a
 * user-facing failure. The default ExecuteAsync parses, and generate executors override it to call
 * ExecuteGenerateAsync. Both methods run synchronously and wrap their results in completed tasks.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Csv;

/// <summary>Shared logic for CSV parse/generate over pipeline stream content.</summary>
public abstract class CsvStreamExecutorBase : CapabilityExecutor
{
    /// <inheritdoc />
    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, Core.Engine.ExecutionContext ctx, CancellationToken ct)
        => ExecuteParseAsync(node, ctx);

    protected Task<StepOutcome> ExecuteParseAsync(NodeInstance node, Core.Engine.ExecutionContext ctx)
    {
        var hasHeaderRow = TabularRowsHelper.ResolveHasHeaderRow(node.Settings);
        var delimiter    = CsvShared.ResolveDelimiter(node.Settings);
        // ResolveContent combines the content setting with the pipeline input; an empty result
        // fails just below.
        var text         = TabularRowsHelper.ResolveContent(node.Settings, ResolveInput(node, ctx));

        // The content check comes before the sample check, so a design sample with no content
        // still fails.
        if (string.IsNullOrEmpty(text))
            return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "No CSV content to parse (set Content or provide pipeline input)."));

        if (ctx.ExecutionMode == ExecutionMode.DesignSample)
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { ok = true, rows = Array.Empty<object>(), rowCount = 0, sampleMode = true }));

        try
        {
            // Codec errors are caught below; rowCount is the number of rows LinesToRows returned.
            List<Dictionary<string, object?>> rows = CsvCodec.Parse(text, delimiter, hasHeaderRow);
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { ok = true, rows, rowCount = rows.Count }));
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[{ConnectorId}.{CapabilityId}] CSV parse failed for node '{NodeId}'.",
                ConnectorId, CapabilityId, node.NodeId);
            return Task.FromResult(FailUser(node, @"Unable to parse the CSV content. Check delimiter, headers, and formatting.", ex));
        }
    }

    protected Task<StepOutcome> ExecuteGenerateAsync(NodeInstance node, Core.Engine.ExecutionContext ctx)
    {
        var headers   = TabularRowsHelper.ResolveHeaders(node.Settings);
        var delimiter = CsvShared.ResolveDelimiter(node.Settings);

        // Unlike parsing, generation returns the sample result before it looks at the input.
        if (ctx.ExecutionMode == ExecutionMode.DesignSample)
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { ok = true, content = "", sampleMode = true }));

        var rows = TabularRowsHelper.NormalizeRows(ResolveInput(node, ctx));
        // Empty input with a column order set is allowed and yields only the header line. Rows
        // without a column order take the first row's keys as columns.
        if (rows.Count == 0 && headers is null)
            return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "No rows to generate from (pipeline input is empty and Column Order is not set)."));

        try
        {
            var csv = CsvCodec.Generate(rows, headers, delimiter);
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { ok = true, content = csv }));
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[{ConnectorId}.{CapabilityId}] CSV generate failed for node '{NodeId}'.",
                ConnectorId, CapabilityId, node.NodeId);
            return Task.FromResult(FailUser(node, "Unable to generate the CSV file. Check row data and column order.", ex));
        }
    }
}
