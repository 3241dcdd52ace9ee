using System.Net;
using MatterBridge.Core.Models.Workflow;
using MatterBridge.Discovery.Bridges;
using MatterBridge.Integration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Discovery;

/// <summary>
/// Matter heartbeat over mDNS: each sync browses the device's service type and records a
/// heartbeat when the device still advertises (matched by instance name, else by address and port).
/// </summary>
public sealed class MatterReachabilityAdapter : HeartbeatAdapterBase
{
    private readonly string? _address;
    private readonly int _port;
    private readonly string? _instanceName;
    private readonly string _serviceType;
    private readonly int _mdnsPort;
    private readonly int _intervalSeconds;
    private readonly MatterBridgeComponents _components;
    private readonly ILogger<MatterReachabilityAdapter> _log;

    public override string DeviceInstanceId { get; }
    public override string ProtocolType => "Matter";
    public override int ExpectedIntervalSeconds => _intervalSeconds;

    public MatterReachabilityAdapter(
        string deviceInstanceId,
        Dictionary<string, object?> config,
        ILogger<MatterReachabilityAdapter>? logger = null)
    {
        DeviceInstanceId = deviceInstanceId;
        _log = logger ?? NullLogger<MatterReachabilityAdapter>.Instance;
        // Each setting reads the heartbeat-prefixed key first and falls back to the plain key.
        _address = GetStr(config, "heartbeat:matter:address") ?? GetStr(config, "address");
        // The port falls back from heartbeat:matter:port to port, then to 5540.
        _port = GetInt(config, "heartbeat:matter:port", GetInt(config, "port", 5540));
        _instanceName = GetStr(config, "heartbeat:matter:instanceName") ?? GetStr(config, "instanceName");
        _serviceType = GetStr(config, "heartbeat:matter:serviceType") ?? GetStr(config, "serviceType") ?? "_matterc._udp.local";
        // Optional: a non-standard mDNS port (test networks); 5353 otherwise.
        _mdnsPort = GetInt(config, "heartbeat:matter:mdnsPort", 5353);
        // A missing or unparseable interval gives 150 seconds.
        _intervalSeconds = GetInt(config, "heartbeat:intervalSeconds", 150);
        // Thread discovery is on only when the setting parses as true; a missing or malformed
        // value leaves it off.
        _components = new MatterBridgeComponents(new MatterDiscoveryOptions
        {
            EnableThreadDiscovery = bool.TryParse(GetStr(config, "heartbeat:matter:enableThreadDiscovery"), out var t) && t,
        });
    }

    public async Task SyncReachabilityAsync(CancellationToken ct)
    {
        try
        {
            // Each sync browses for two seconds and queries only the configured service type.
            var found = await _components.Discovery.DiscoverDevicesAsync(new MatterDiscoveryRequest
            {
                MdnsMulticastAddress = IPAddress.Parse("224.0.0.251"),
                MdnsPort = _mdnsPort,
                Timeout = TimeSpan.FromSeconds(2),
                ServiceQueries = [_serviceType],
            }, ct).ConfigureAwait(false);

            // When an instance name is configured, it decides, matching as a case-insensitive
            // prefix. Otherwise the address text and the port must both equal the configured
            // values.
            bool seen = found.Any(d => _instanceName is not null
                ? d.InstanceName.StartsWith(_instanceName, StringComparison.OrdinalIgnoreCase)
                : d.Address?.ToString() == _address && d.Port == _port);
            if (seen)
            {
                RecordHeartbeat(DateTime.UtcNow);
            }

            _log.LogDebug("[MatterAdapter] Device {Id} advertised={Seen}.", DeviceInstanceId, seen);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Caller cancellation propagates. Any other failure is only logged at debug level, and
            // no heartbeat is recorded for this sync.
            throw;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[MatterAdapter] mDNS check failed for device {Id}.", DeviceInstanceId);
        }
    }

    /// <summary>
    /// Whitespace-only values count as missing; other values are trimmed.
    /// </summary>
    private static string? GetStr(Dictionary<string, object?> cfg, string key)
        => cfg.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v?.ToString()) ? v!.ToString()!.Trim() : null;

    /// <summary>
    /// A missing or unparseable value gives the default.
    /// </summary>
    private static int GetInt(Dictionary<string, object?> cfg, string key, int def)
        => int.TryParse(GetStr(cfg, key), out var i) ? i : def;
}
