using Dalsavik.Core.Engine;

namespace Dalsavik.Core.Connectors;

/// <summary>
/// Resolved per node type; ConnectorId and CapabilityId identify the executor.
/// </summary>
public interface ICapabilityExecutor
{
    string ConnectorId { get; }
    string CapabilityId { get; }

    Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        Engine.ExecutionContext context,
        CancellationToken ct);
}
