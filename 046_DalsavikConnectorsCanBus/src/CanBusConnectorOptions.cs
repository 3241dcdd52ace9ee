/*
 * Switches for simulation, plus the interface name used when simulating.
 */
namespace Dalsavik.Connectors.CanBus;

public sealed class CanBusConnectorOptions
{
    public bool ForceSimulation { get; set; }
    public bool EnableSimulator { get; set; }
    public string SimulatedInterface { get; set; } = "vcan0";
}
