/*
 * Describes a connector type. Subclasses supply its id, display fields and capability contracts,
 * and cloud-only execution stays off unless a subclass overrides the flag.
 */
namespace Dalsavik.Core.Connectors;

public abstract class DeviceConnectorDefinition
{
    public abstract string ConnectorId { get; }
    public abstract string DisplayName { get; }
    public abstract string Icon { get; }
    public abstract string Color { get; }
    public abstract string Description { get; }
    public abstract IReadOnlyList<CapabilityContract> Capabilities { get; }

    /// <summary>True when cloud-only continuation is supported.</summary>
    public virtual bool SupportsCloudExecution => false;
}
