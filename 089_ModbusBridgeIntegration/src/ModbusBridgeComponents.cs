using ModbusBridge.Core.Options;
using ModbusBridge.Discovery.Bridges;

namespace ModbusBridge.Integration;

/// <summary>
/// Composition root that wires ModbusBridge's toolkit components into a single
/// container.
/// </summary>
public sealed class ModbusBridgeComponents
{
    public ModbusBridgeComponents(ModbusBridgeOptions? options = null)
    {
        // A null argument falls back to default options, so Options is never null and Discovery
        // always gets the same instance.
        Options = options ?? new ModbusBridgeOptions();
        // Runs after Options is assigned, so discovery reads the resolved settings.
        Discovery = new ModbusDiscoveryBridge(Options);
    }

    public ModbusBridgeOptions Options { get; }
    public IModbusDiscoveryBridge Discovery { get; }
}
