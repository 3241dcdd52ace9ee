using ModbusBridge.Core.Models;
using ModbusBridge.Integration;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Discovery;

namespace Dalsavik.Connector.Discovery;

/// <summary>
/// Finds Modbus TCP servers: TCP connect to each host (modbus.hosts, else modbus.subnet or the
/// HTTP subnet), then an FC03 probe per unit id in modbus.unitIdStart..modbus.unitIdEnd.
/// </summary>
public sealed class ModbusDiscoveryProbe : IDiscoveryProbe, IDiscoveryProbeMetadata
{
    private readonly ILogger<ModbusDiscoveryProbe> _log;

    public ModbusDiscoveryProbe(ILogger<ModbusDiscoveryProbe> log) => _log = log;

    public string Protocol => "modbus";
    public string DisplayName => "Modbus TCP";
    public string Icon => "🏭";
    public string BadgeColor => "bg-orange-100 text-orange-700";

    public IReadOnlyList<DiscoveryOptionDescriptor> SupportedOptions => new[]
    {
        new DiscoveryOptionDescriptor { Key = "modbus.hosts", Label = "Hosts (comma-separated)", Type = "text", Placeholder = "192.168.1.10, 192.168.1.11" },
        new DiscoveryOptionDescriptor { Key = "modbus.subnet", Label = "Subnet (CIDR /24)", Type = "text", Placeholder = "192.168.1.0/24" },
        new DiscoveryOptionDescriptor { Key = "modbus.port", Label = "Port", Type = "number", Default = "502" },
        new DiscoveryOptionDescriptor { Key = "modbus.unitIdStart", Label = "First unit id", Type = "number", Default = "1" },
        new DiscoveryOptionDescriptor { Key = "modbus.unitIdEnd", Label = "Last unit id", Type = "number", Default = "4" },
    };

    public async Task ProbeAsync(DiscoveryOptions options, Action<DiscoveredDevice> onFound, CancellationToken ct)
    {
        var extras = options.ExtraOptions;
        var hosts = (extras.GetValueOrDefault("modbus.hosts") ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // An explicit host list wins. The subnet (modbus.subnet, or the fallback ResolveSubnet
        // picks) is expanded only when no hosts are given.
        if (hosts.Count == 0)
            hosts.AddRange(DiscoverySubnetHelper.ExpandHosts(DiscoverySubnetHelper.ResolveSubnet(options, "modbus.subnet") ?? string.Empty));
        // With no hosts and no subnet there is nothing to scan, so the probe reports no devices.
        if (hosts.Count == 0)
        {
            _log.LogInformation("[ModbusProbe] No hosts or subnet given; skipping.");
            return;
        }

        // A missing or non-numeric port falls back to 502.
        int port = ParseInt(extras.GetValueOrDefault("modbus.port"), 502);
        // Unit ids are clamped to 0..247 before the byte cast. For example, 300 becomes 247
        // instead of wrapping to 44.
        var found = await new ModbusBridgeComponents().Discovery.DiscoverHostsAsync(new ModbusHostDiscoveryRequest
        {
            Hosts = hosts,
            Port = port,
            ConnectTimeout = TimeSpan.FromSeconds(1),
            ProbeSlavesAfterHostFound = true,
            SlaveScanStart = (byte)Math.Clamp(ParseInt(extras.GetValueOrDefault("modbus.unitIdStart"), 1), 0, 247),
            SlaveScanEnd = (byte)Math.Clamp(ParseInt(extras.GetValueOrDefault("modbus.unitIdEnd"), 4), 0, 247),
            MaxHosts = 4096,
        }, ct).ConfigureAwait(false);

        foreach (var host in found)
        {
            ct.ThrowIfCancellationRequested();
            var metadata = new Dictionary<string, string>
            {
                ["port"] = host.Port.ToString(),
                ["connectTimeMs"] = host.ConnectTimeMs.ToString(),
                ["respondingUnitIds"] = string.Join(",", host.RespondingUnitIds),
            };
            // The first responding unit id becomes the suggested unitId. With no responders the
            // key is left out and respondingUnitIds is an empty string.
            if (host.RespondingUnitIds.Count > 0)
                metadata["unitId"] = host.RespondingUnitIds[0].ToString();

            // The key is host and port only, so several unit ids on one server give a single
            // device.
            onFound(new DiscoveredDevice
            {
                DiscoveryKey = $"modbus:{host.Host}:{host.Port}",
                Protocol = "modbus",
                Address = host.Host,
                FriendlyName = $"Modbus TCP @ {host.Host}:{host.Port}",
                SuggestedConnectorId = "modbusTcp",
                Metadata = metadata,
            });
        }

        _log.LogInformation("[ModbusProbe] Found {Count} Modbus TCP host(s).", found.Count);
    }

    private static int ParseInt(string? raw, int fallback) => int.TryParse(raw, out var n) ? n : fallback;
}
