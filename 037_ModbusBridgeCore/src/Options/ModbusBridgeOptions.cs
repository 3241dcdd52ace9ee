/*
 * Bridge settings: simulation switch, default port 502, two-second connect and request timeouts,
 * and at most 32 parallel probes.
 */
namespace ModbusBridge.Core.Options;

public sealed class ModbusBridgeOptions
{
    public bool ForceSimulation { get; init; }

    public int DefaultPort { get; init; } = 502;

    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(2);

    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(2);

    public int MaxParallelProbes { get; init; } = 32;
}
