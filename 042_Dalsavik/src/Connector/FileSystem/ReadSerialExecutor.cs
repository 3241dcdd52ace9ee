using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.FileSystem;

/// <summary>Legacy filesystem.readSerial: an RS-232 read through <see cref="SerialBusClientHelper"/>.</summary>
public sealed class ReadSerialExecutor : CapabilityExecutor
{
    public override string ConnectorId => "filesystem";
    public override string CapabilityId => "readSerial";

    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance? device,
        ExecutionContext ctx, CancellationToken ct) =>
        SerialBusClientHelper.ExecuteAsync(this, node, ctx, ct, "rs232");
}
