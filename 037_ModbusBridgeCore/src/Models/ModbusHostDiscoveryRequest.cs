namespace ModbusBridge.Core.Models;

/// <summary>
/// Discover Modbus TCP hosts by probing a list of IP addresses or scanning a CIDR subnet.
/// </summary>
public sealed record ModbusHostDiscoveryRequest
{
    /// <summary>IPv4 addresses or hostnames to probe.</summary>
    public IReadOnlyList<string>? Hosts { get; init; }

    public string? SubnetCidr { get; init; }

    public int Port { get; init; } = 502;

    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>After a host responds to TCP, probe Modbus slave unit IDs.</summary>
    public bool ProbeSlavesAfterHostFound { get; init; }

    /// <summary>
    /// Both slave scan bounds are inclusive byte unit IDs; the validator does not check their
    /// order.
    /// </summary>
    public byte SlaveScanStart { get; init; } = 1;

    public byte SlaveScanEnd { get; init; } = 32;

    public int MaxParallelProbes { get; init; } = 32;

    /// <summary>Maximum hosts expanded from a CIDR range per request.</summary>
    public int MaxHosts { get; init; } = 256;
}
