/*
 * Feeds demo traffic into a simulated CAN interface until the host stops. ExecuteAsync resets the
 * interface and then runs three timer loops at the same time. They inject RPM, speed and door
 * frames every 50, 100 and 500 ms. The loops share captured local counters, and the speed loop
 * toggles the door bit that the door loop sends.
 */
using CanBusBridge.Protocol.Frames;
using CanBusBridge.Transport.Simulation;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Connectors.CanBus;

/// <summary>
/// Injects a small amount of demo traffic on a simulated CAN interface.
/// </summary>
public sealed class CanBusSimulatorHostedService : BackgroundService
{
    private CanBusConnectorOptions _options;
    private ILogger<CanBusSimulatorHostedService> _logger;

    public CanBusSimulatorHostedService(
        CanBusConnectorOptions options,
        ILogger<CanBusSimulatorHostedService> logger)
    {
        _options = options;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A blank option falls back to vcan0; other values are trimmed.
        string iface = string.IsNullOrWhiteSpace(_options.SimulatedInterface)
            ? "vcan0"
            : _options.SimulatedInterface.Trim();

        SimulatedCanSocketAdapter.Reset(iface);
        _logger.LogInformation(
            "[CanBusSimulator] Injecting demo frames on {Interface} (ForceSimulation={ForceSimulation}).",
            iface,
            _options.ForceSimulation);

        // RPM climbs 50 per tick from 800 to the 6000 cap in 104 ticks, about 5.2 seconds.
        ushort rpm = 800;
        byte speed = 0;
        byte doors = 0b00000000;

        using PeriodicTimer rpmTimer = new(TimeSpan.FromMilliseconds(50));
        using PeriodicTimer speedTimer = new(TimeSpan.FromMilliseconds(100));
        using PeriodicTimer doorTimer = new(TimeSpan.FromMilliseconds(500));

        Task rpmPump = PumpAsync(rpmTimer, stoppingToken, () =>
        {
            rpm = (ushort)Math.Min(6000, rpm + 50);
            // The byte order follows the machine, so on little-endian 800 (0x0320) becomes [0x20,
            // 0x03].
            byte[] data = BitConverter.GetBytes(rpm);
            Inject(iface, 0x180u, data);
        });

        Task speedPump = PumpAsync(speedTimer, stoppingToken, () =>
        {
            // The door bit flips at speed 20, 40 and so on. Once speed holds at the 180 cap, a
            // multiple of 20, it flips on every tick.
            speed = (byte)Math.Min(180, speed + 1);
            Inject(iface, 0x200u, [speed]);
            if (speed % 20 == 0)
            {
                doors ^= 0b00000001;
            }
        });

        Task doorPump = PumpAsync(doorTimer, stoppingToken, () =>
        {
            Inject(iface, 0x300u, [doors]);
        });

        // Each pump returns on shutdown, so this completes when the host stops.
        await Task.WhenAll(rpmPump, speedPump, doorPump).ConfigureAwait(false);
    }

    private static async Task PumpAsync(PeriodicTimer timer, CancellationToken ct, Action tick)
    {
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                tick();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Host shutdown.
        }
    }

    private static void Inject(string iface, uint id, byte[] data)
    {
        SimulatedCanSocketAdapter.InjectFrame(
            iface,
            new RawCanFrame
            {
                Id = id,
                Data = data,
            });
    }
}
