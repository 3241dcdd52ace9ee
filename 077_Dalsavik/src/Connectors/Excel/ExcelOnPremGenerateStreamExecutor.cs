/*
 * Binds the "excel" connector's generate capability to the shared ExecuteGenerateAsync, behaving
 * like the "excelCloud" generate executor; the device and token go unused.
 */
using Dalsavik.Core.Connectors;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Excel
{
    public sealed class ExcelOnPremGenerateStreamExecutor : ExcelStreamExecutorBase
    {
        public override string ConnectorId => "excel";
        public override string CapabilityId => "generate";

        public override Task<StepOutcome> ExecuteAsync(
            NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
            => ExecuteGenerateAsync(node, ctx);
    }
}
