/*
 * Holds the parse and generate logic shared by the Excel executors, so subclasses only supply
 * ConnectorId and CapabilityId and, for generation, redirect ExecuteAsync. Parsing resolves the
 * header flag and content from node settings and pipeline input, decodes base64, and hands the
 * bytes to ExcelCodec.ParseXlsx. Generation normalises the input rows and passes them, with
 * optional headers, to ExcelCodec.GenerateXlsxBase64. In Simulate mode both return placeholder
 * success payloads marked simulated. Errors become failed StepOutcomes rather than thrown
 * exceptions, and a warning is logged through the inherited Logger.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Connector.Excel;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Excel
{
    public abstract class ExcelStreamExecutorBase : CapabilityExecutor
    {
        /// <summary>
        /// The default route is parsing, so each generate executor must override this or it would
        /// parse instead.
        /// </summary>
        public override Task<StepOutcome> ExecuteAsync(
            NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
            => ExecuteParseAsync(node, ctx);

        protected Task<StepOutcome> ExecuteParseAsync(NodeInstance node, ExecutionContext ctx)
        {
            bool hasHeader = TabularRowsHelper.ResolveHasHeaderRow(node.Settings);
            var content = TabularRowsHelper.ResolveContent(node.Settings, ResolveInput(node, ctx));

            // This check runs before the Simulate branch, so a simulated run with no content still
            // fails.
            if (string.IsNullOrEmpty(content))
            {
                return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    "No Excel content to parse (set base64 Content or provide pipeline input)."));
            }

            if (ctx.ExecutionMode == ExecutionMode.Simulate)
            {
                return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                    new { success = true, rows = Array.Empty<object>(), count = 0, simulated = true }));
            }

            try
            {
                // A malformed string throws FormatException here and gets a base64-specific
                // message below; any failure inside ParseXlsx falls to the general handler.
                var bytes = Convert.FromBase64String(content);
                var rows = ExcelCodec.ParseXlsx(bytes, hasHeader);
                return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                    new { success = true, rows, count = rows.Count }));
            }
            catch (FormatException ex)
            {
                Logger.LogWarning(ex,
                    "[{ConnectorId}.{CapabilityId}] Excel parse base64 decode failed for node '{NodeId}'.",
                    ConnectorId, CapabilityId, node.NodeId);
                return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    "Content is not valid base64 (.xlsx expects base64-encoded bytes)."));
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex,
                    "[{ConnectorId}.{CapabilityId}] Excel parse failed for node '{NodeId}'.",
                    ConnectorId, CapabilityId, node.NodeId);
                return Task.FromResult(FailUser(node,
                    "Unable to parse the Excel file. Check that the content is valid base64-encoded .xlsx data.",
                    ex, LogLevel.Warning, null));
            }
        }

        protected Task<StepOutcome> ExecuteGenerateAsync(NodeInstance node, ExecutionContext ctx)
        {
            string[]? headers = TabularRowsHelper.ResolveHeaders(node.Settings);

            // Simulation returns before rows are read, so it succeeds even when the input and
            // Column Order are both empty, and it returns an empty content string.
            if (ctx.ExecutionMode == ExecutionMode.Simulate)
            {
                return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                    new { success = true, content = "", simulated = true }));
            }

            var rows = TabularRowsHelper.NormalizeRows(ResolveInput(node, ctx));
            // Both must be missing for the step to fail: when headers are set, an empty row list
            // still goes to the codec.
            if (rows.Count == 0 && headers is null)
            {
                return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    "No rows to generate from (pipeline input is empty and Column Order is not set)."));
            }

            try
            {
                var base64 = ExcelCodec.GenerateXlsxBase64(rows, headers);
                return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                    new { success = true, content = base64 }));
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex,
                    "[{ConnectorId}.{CapabilityId}] Excel generate failed for node '{NodeId}'.",
                    ConnectorId, CapabilityId, node.NodeId);
                return Task.FromResult(FailUser(node,
                    "Unable to generate the Excel file. Check row data and column order.",
                    ex, LogLevel.Warning, null));
            }
        }
    }
}
