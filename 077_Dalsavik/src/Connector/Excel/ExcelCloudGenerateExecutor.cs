/*
 * Runs the cloud connector's generate capability by handing the node and context to the shared
 * ExecuteGenerateAsync; the device and cancellation token go unused.
 */
using Dalsavik.Connectors.Excel;
using Dalsavik.Core.Connectors;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Excel;

public sealed class ExcelCloudGenerateExecutor : ExcelStreamExecutorBase
{
    public override string ConnectorId => "excelCloud";
    public override string CapabilityId => "generate";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
        => ExecuteGenerateAsync(node, ctx);
}
