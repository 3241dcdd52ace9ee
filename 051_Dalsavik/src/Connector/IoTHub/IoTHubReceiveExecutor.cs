/*
 * Answers the iothub receive capability with a failure on every call: it logs a warning naming the
 * node and returns a failed StepOutcome telling the user to read device-to-cloud messages from an
 * Event Hub-compatible endpoint. It reads no settings, opens no connection and ignores the
 * cancellation token.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.IoTHub;

public sealed class IoTHubReceiveExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "iothub";
    public override string CapabilityId => "receive";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        Logger.LogWarning("[iothub.receive] IoT Hub D2C receive is not supported for node '{NodeId}'.", node.NodeId);
        return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
            "IoT Hub D2C receive via ServiceClient is not supported in SDK v2+. " +
            "Use an EventHub-compatible endpoint to read device-to-cloud messages."));
    }
}
