using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Barcode;

/// <summary>
/// The barcode.barcodeScanTrigger node as a step: passes the scan that started the run
/// ({ barcode, scannedAt, port }) on to the next nodes.
/// </summary>
public sealed class BarcodeScanTriggerNodeExecutor : CapabilityExecutor
{
    public override string ConnectorId => "barcode";
    public override string CapabilityId => "barcodeScanTrigger";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance? device, ExecutionContext context, CancellationToken ct)
    {
        var payload = context.TriggerPayload ?? new { Timestamp = DateTime.UtcNow, Source = "barcode" };
        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, payload));
    }
}
