using System.Net.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MQTTnet;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Notifications;
using Dalsavik.Connector.Discovery;

namespace Dalsavik.Runtime;

/// <summary>
/// Background service that periodically evaluates the health status of all registered
/// device instances and notifies subscribers when status changes.
///
/// Per-run device health model — three probing strategies, applied in priority order:
///
///   1. Heartbeat adapters (if the device has registered IHeartbeatAdapters — MQTT, HTTP,
///      Matter, CAN Bus, Modbus — their EvaluateHealth() results are aggregated).
///   2. HTTP endpoint probe (if the device Configuration contains a "health:endpoint" key).
///      The probe is a lightweight GET request to the configured URL. On 2xx → Healthy;
///      timeout or connection failure → Unreachable; non-2xx → Error.
///   3. Passive mode (no adapter, no endpoint) — the device status is left unchanged.
///
/// Heartbeat adapters are provisioned from each device's Configuration on its first poll;
/// every device instance is re-evaluated on every poll.
///
/// Notification: IWorkflowNotifier.DeviceHealthChangedAsync is called whenever the
/// computed status differs from the registry's current HealthStatus value.
/// </summary>
public sealed class RuntimeDeviceHealthMonitor : BackgroundService, IDeviceHealthMonitor
{
    private readonly IDeviceInstanceRegistry                                      _registry;
    private readonly IHeartbeatAdapterRegistry                                    _adapters;
    private readonly IWorkflowNotifier                                            _notifier;
    private readonly ILogger<RuntimeDeviceHealthMonitor>                          _log;
    private readonly TimeSpan                                                     _pollInterval;
    private readonly TimeSpan                                                     _probeTimeout;
    private readonly HttpClient                                                   _http;
    /// <summary>
    /// Ids of devices already provisioned. It is only touched from the sequential poll loop, so it
    /// needs no locking.
    /// </summary>
    private readonly HashSet<string>                                              _provisioned = new();

    public RuntimeDeviceHealthMonitor(
        IDeviceInstanceRegistry           registry,
        IHeartbeatAdapterRegistry         adapters,
        IWorkflowNotifier                 notifier,
        ILogger<RuntimeDeviceHealthMonitor> log,
        Microsoft.Extensions.Configuration.IConfiguration config)
    {
        _registry     = registry;
        _adapters     = adapters;
        _notifier     = notifier;
        _log          = log;
        // Defaults are 30 s poll and 5 s probe. Both are read once at construction, so config
        // changes need a restart.
        _pollInterval = TimeSpan.FromSeconds(config.GetValue<int>("DeviceHealthMonitor:PollIntervalSeconds",    30));
        _probeTimeout = TimeSpan.FromSeconds(config.GetValue<int>("DeviceHealthMonitor:ProbeTimeoutSeconds",     5));

        // This client is shared by the endpoint probes and the HTTP heartbeat adapters. Its
        // Timeout matches the probe timeout, so a slow response surfaces as a cancellation.
        _http = new HttpClient { Timeout = _probeTimeout };
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _log.LogInformation(
            "RuntimeDeviceHealthMonitor started (poll: {Poll}s, probe timeout: {Timeout}s).",
            _pollInterval.TotalSeconds, _probeTimeout.TotalSeconds);

        // The wait starts only after a poll finishes. A 4 s poll plus a 30 s interval puts 34 s
        // between poll starts.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await PollAllDevicesAsync(stoppingToken);
            }
            catch (OperationCanceledException ex) when (stoppingToken.IsCancellationRequested)
            {
                // This catch only applies while stopping. Any other cancellation falls to the
                // general catch, and the loop keeps going.
                _log.LogDebug(ex, "[DeviceHealth] Poll cancelled during shutdown.");
                break;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and the service keeps running. The next poll retries
                // every device from the start.
                _log.LogError(ex, "RuntimeDeviceHealthMonitor: unhandled error.");
            }

            // Cancelling the delay is the normal shutdown path and ends the loop.
            try { await Task.Delay(_pollInterval, stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException ex) { _log.LogDebug(ex, "[DeviceHealth] Poll delay cancelled during shutdown."); break; }
        }

        // Disposed only after the loop exits, because HTTP heartbeat adapters were handed this
        // same client.
        _http.Dispose();
        _log.LogInformation("RuntimeDeviceHealthMonitor stopped.");
    }

    // ── Poll cycle ───────────────────────────────────────────────────────────

    private async Task PollAllDevicesAsync(CancellationToken ct)
    {
        var devices = _registry.GetAll();

        foreach (var device in devices)
        {
            // Skip the synthetic unbound sentinel instance
            if (device.DeviceInstanceId == DeviceInstance.Unbound.DeviceInstanceId) continue;

            // Provision adapters from device Configuration if not already done.
            // The heartbeat config lives in the device's Configuration dictionary, and we
            // instantiate the appropriate IHeartbeatAdapter on the first poll for each device.
            if (!_provisioned.Contains(device.DeviceInstanceId))
            {
                // The id is marked before provisioning, so each device is provisioned at most once
                // per service lifetime. That holds even if provisioning registers nothing or
                // throws. Configuration edits after the first poll are not picked up.
                _provisioned.Add(device.DeviceInstanceId);
                ProvisionAdapters(device);
            }

            // Read after provisioning, so adapters registered just above count in this same poll.
            var heartbeatAdapters = _adapters.GetAdapters(device.DeviceInstanceId);
            foreach (var adapter in heartbeatAdapters)
            {
                // Reachability adapters refresh their state here before EvaluateHealth reads it.
                // Devices are handled one at a time, so a slow sync delays every later device.
                if (adapter is MatterReachabilityAdapter matterAdapter)
                    await matterAdapter.SyncReachabilityAsync(ct).ConfigureAwait(false);
                if (adapter is CanBusReachabilityAdapter canAdapter)
                    await canAdapter.SyncReachabilityAsync(ct).ConfigureAwait(false);
                if (adapter is ModbusReachabilityAdapter modbusAdapter)
                    await modbusAdapter.SyncReachabilityAsync(ct).ConfigureAwait(false);
            }

            DeviceHealthStatus newStatus;
            string?            reason;

            // Adapters take precedence. When any adapter exists, "health:endpoint" is ignored.
            if (heartbeatAdapters.Count > 0)
            {
                // Strategy 1: all registered heartbeat adapters
                (newStatus, reason) = AggregateAdapterHealth(heartbeatAdapters);
            }
            else if (device.Configuration.TryGetValue("health:endpoint", out var ep)
                     && !string.IsNullOrWhiteSpace(ep?.ToString()))
            {
                // Strategy 2: HTTP endpoint probe from device Configuration
                (newStatus, reason) = await ProbeHttpAsync(ep.ToString()!, ct);
            }
            else
            {
                // Strategy 3: passive — no adapter provisioned and no health endpoint.
                // Device status is left unchanged.
                continue;
            }

            // Compared against the snapshot from GetAll. Subscribers are only notified on an
            // actual change.
            if (newStatus != device.HealthStatus)
            {
                var previous = device.HealthStatus;
                // The registry is updated before notifying, so subscribers reading it see the new
                // status.
                _registry.UpdateHealth(device.DeviceInstanceId, newStatus, reason);

                await _notifier.DeviceHealthChangedAsync(new DeviceHealthEvent
                {
                    DeviceInstanceId = device.DeviceInstanceId,
                    DisplayName      = device.DisplayName,
                    PreviousStatus   = previous,
                    CurrentStatus    = newStatus,
                    Reason           = reason
                });

                _log.LogInformation(
                    "Device '{Id}' health changed: {Previous} → {New}. Reason: {Reason}",
                    device.DeviceInstanceId, previous, newStatus, reason);
            }
        }
    }

    /// <summary>
    /// Instantiates and registers heartbeat adapters from the device's Configuration
    /// dictionary.
    ///
    /// Configuration keys consumed:
    ///   "heartbeat:type"       — adapter type(s), comma-separated: mqtt, http, serial, matter, canbus, modbus
    ///   "heartbeat:mqtt:*"     — MQTT broker spec
    ///   "heartbeat:http:*"     — HTTP heartbeat endpoint
    /// </summary>
    private void ProvisionAdapters(DeviceInstance device)
    {
        // With no "heartbeat:type" key, no adapter is registered. The device then uses the
        // endpoint probe or passive mode.
        if (!device.Configuration.TryGetValue("heartbeat:type", out var typeValue)) return;

        // "mqtt, Modbus" yields "mqtt" and " Modbus", which are trimmed and lowercased below.
        // Unknown types are skipped silently. A repeated type registers a second adapter.
        var types = (typeValue?.ToString())?.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    ?? Array.Empty<string>();

        foreach (var type in types)
        {
            switch (type.Trim().ToLowerInvariant())
            {
                case "mqtt":   TryProvisionMqttAdapter(device);   break;
                case "http":   TryProvisionHttpAdapter(device);   break;
                case "serial": _log.LogDebug("Device '{Id}': serial heartbeat adapter not provisioned in runtime. " +
                                             "Device health will fall back to HTTP probe or passive mode.", device.DeviceInstanceId); break;
                case "matter": TryProvisionMatterAdapter(device); break;
                case "canbus": TryProvisionCanBusAdapter(device); break;
                case "modbus": TryProvisionModbusAdapter(device); break;
            }
        }
    }

    private void TryProvisionMatterAdapter(DeviceInstance device)
    {
        // Copied with case-insensitive keys, so adapters find keys whatever casing the export
        // used.
        var config = device.Configuration.ToDictionary(
            kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        var adapter = new MatterReachabilityAdapter(device.DeviceInstanceId, config);
        _adapters.Register(adapter);
        _log.LogDebug("Provisioned Matter reachability adapter for device '{Id}'.", device.DeviceInstanceId);
    }

    private void TryProvisionCanBusAdapter(DeviceInstance device)
    {
        var config = device.Configuration.ToDictionary(
            kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        var adapter = new CanBusReachabilityAdapter(device.DeviceInstanceId, config);
        _adapters.Register(adapter);
        _log.LogDebug("Provisioned CAN Bus reachability adapter for device '{Id}'.", device.DeviceInstanceId);
    }

    private void TryProvisionModbusAdapter(DeviceInstance device)
    {
        var config = device.Configuration.ToDictionary(
            kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        var adapter = new ModbusReachabilityAdapter(device.DeviceInstanceId, config);
        _adapters.Register(adapter);
        _log.LogDebug("Provisioned Modbus TCP reachability adapter for device '{Id}'.", device.DeviceInstanceId);
    }

    private void TryProvisionMqttAdapter(DeviceInstance device)
    {
        // Expected keys: heartbeat:mqtt:host, heartbeat:mqtt:port, heartbeat:mqtt:topic
        if (!device.Configuration.TryGetValue("heartbeat:mqtt:host", out var hostObj)) return;
        var host = hostObj?.ToString();
        if (string.IsNullOrWhiteSpace(host)) return;

        // If the port key is missing or unparsable, the standard MQTT port 1883 is kept.
        int port = 1883;
        if (device.Configuration.TryGetValue("heartbeat:mqtt:port", out var portObj) &&
            int.TryParse(portObj?.ToString(), out var p)) port = p;

        // A topic key that is present but null also falls back to the per-device default topic.
        var topic = device.Configuration.TryGetValue("heartbeat:mqtt:topic", out var topicObj)
            ? topicObj?.ToString() ?? $"devices/{device.DeviceInstanceId}/heartbeat"
            : $"devices/{device.DeviceInstanceId}/heartbeat";

        // "heartbeat:intervalSeconds" is shared by adapter types. MQTT defaults to 15 s here and
        // HTTP to 60 s.
        int intervalSec = 15;
        if (device.Configuration.TryGetValue("heartbeat:intervalSeconds", out var ivObj) &&
            int.TryParse(ivObj?.ToString(), out var iv)) intervalSec = iv;

        var adapter = new RuntimeMqttHeartbeatAdapter(device.DeviceInstanceId, host, port, topic, intervalSec, _log);
        _adapters.Register(adapter);
        _log.LogDebug("Provisioned MQTT heartbeat adapter for device '{Id}' (broker={Host}:{Port} topic={Topic}).",
            device.DeviceInstanceId, host, port, topic);
    }

    private void TryProvisionHttpAdapter(DeviceInstance device)
    {
        if (!device.Configuration.TryGetValue("heartbeat:http:url", out var urlObj)) return;
        var url = urlObj?.ToString();
        if (string.IsNullOrWhiteSpace(url)) return;

        int intervalSec = 60;
        if (device.Configuration.TryGetValue("heartbeat:intervalSeconds", out var ivObj) &&
            int.TryParse(ivObj?.ToString(), out var iv)) intervalSec = iv;

        var adapter = new RuntimeHttpHeartbeatAdapter(device.DeviceInstanceId, url, _http, intervalSec);
        _adapters.Register(adapter);
        _log.LogDebug("Provisioned HTTP heartbeat adapter for device '{Id}' (url={Url}).",
            device.DeviceInstanceId, url);
    }

    /// <summary>
    /// Derives an aggregate <see cref="DeviceHealthStatus"/> from one or more heartbeat
    /// adapters. Returns the highest status value reported across all adapters, starting
    /// from Healthy.
    /// </summary>
    private static (DeviceHealthStatus status, string? reason) AggregateAdapterHealth(
        IReadOnlyList<IHeartbeatAdapter> adapters)
    {
        // Relies on enum order, where a higher value means worse health. If all adapters are
        // Healthy, the reason stays null. On a tie, the first adapter's reason is kept.
        var worstStatus = DeviceHealthStatus.Healthy;
        string? worstReason = null;

        foreach (var a in adapters)
        {
            // Each adapter is evaluated against its own current time rather than one shared
            // timestamp.
            var health = a.EvaluateHealth(DateTime.UtcNow);
            if (health > worstStatus)
            {
                worstStatus = health;
                worstReason = $"{a.ProtocolType}: {health}";
            }
        }

        return (worstStatus, worstReason);
    }

    /// <summary>
    /// Probes an HTTP endpoint to determine device reachability.
    /// </summary>
    private async Task<(DeviceHealthStatus, string?)> ProbeHttpAsync(string endpoint, CancellationToken ct)
    {
        try
        {
            // Linked to the shutdown token, so either shutdown or the timeout cancels the request.
            // Both land in the cancellation catch below.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(_probeTimeout);

            var response = await _http.GetAsync(endpoint, cts.Token);

            return response.IsSuccessStatusCode
                ? (DeviceHealthStatus.Healthy, null)
                : (DeviceHealthStatus.Error, $"HTTP probe returned {(int)response.StatusCode}");
        }
        catch (OperationCanceledException ex)
        {
            _log.LogDebug(ex, "[DeviceHealth] HTTP probe timed out for endpoint {Endpoint}.", endpoint);
            // Any cancellation, whatever its cause, is reported as Unreachable.
            return (DeviceHealthStatus.Unreachable, "HTTP probe timed out.");
        }
        catch (Exception ex)
        {
            // Failures such as DNS errors, refused connections or invalid URLs map to Unreachable
            // with the exception message.
            return (DeviceHealthStatus.Unreachable, $"HTTP probe failed: {ex.Message}");
        }
    }
}

// ─────────────────────────────────────────────────────────────────────────────
// Runtime heartbeat adapters — provisioned from device Configuration at poll time
// ─────────────────────────────────────────────────────────────────────────────

/// <summary>
/// Subscribes to an MQTT topic for heartbeat messages. Records each message as a heartbeat
/// and delegates health evaluation to the base class staleness rules.
/// </summary>
internal sealed class RuntimeMqttHeartbeatAdapter : HeartbeatAdapterBase
{
    private readonly string _brokerHost;
    private readonly int    _brokerPort;
    private readonly string _topic;
    private IMqttClient?    _client;
    private readonly Microsoft.Extensions.Logging.ILogger _log;

    public override string DeviceInstanceId { get; }
    public override string ProtocolType      => "mqtt";
    public override int    ExpectedIntervalSeconds { get; }

    public RuntimeMqttHeartbeatAdapter(
        string deviceInstanceId, string brokerHost, int brokerPort,
        string topic, int intervalSeconds,
        Microsoft.Extensions.Logging.ILogger log)
    {
        DeviceInstanceId         = deviceInstanceId;
        _brokerHost              = brokerHost;
        _brokerPort              = brokerPort;
        _topic                   = topic;
        ExpectedIntervalSeconds  = intervalSeconds;
        _log                     = log;

        // Fire-and-forget background connection
        _ = ConnectAsync();
    }

    private async Task ConnectAsync()
    {
        try
        {
            var factory = new MqttClientFactory();
            _client = factory.CreateMqttClient();

            _client.ApplicationMessageReceivedAsync += _ =>
            {
                // Any message on the topic counts as a heartbeat; the payload is not read.
                RecordHeartbeat(DateTime.UtcNow);
                return Task.CompletedTask;
            };

            var options = new MqttClientOptionsBuilder()
                .WithTcpServer(_brokerHost, _brokerPort)
                .WithClientId($"dalsavik-runtime-hb-{DeviceInstanceId}")
                .WithCleanSession()
                .Build();

            // Not tied to service shutdown; the connect runs to completion or failure on its own.
            await _client.ConnectAsync(options, CancellationToken.None);
            await _client.SubscribeAsync(_topic);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[RuntimeMqttHb] MQTT connect failed for device {Id}; health will be Unknown.", DeviceInstanceId);
        }
    }
}

/// <summary>
/// HTTP heartbeat adapter that records a heartbeat whenever a successful probe is reported.
/// </summary>
internal sealed class RuntimeHttpHeartbeatAdapter : HeartbeatAdapterBase
{
    public override string DeviceInstanceId         { get; }
    public override string ProtocolType             => "http";
    public override int    ExpectedIntervalSeconds  { get; }

    public RuntimeHttpHeartbeatAdapter(string deviceInstanceId, string url,
                                       HttpClient http, int intervalSeconds)
    {
        DeviceInstanceId        = deviceInstanceId;
        ExpectedIntervalSeconds = intervalSeconds;
    }

    /// <summary>Records a heartbeat for a successful HTTP probe response.</summary>
    public void RecordSuccess() => RecordHeartbeat(DateTime.UtcNow);
}
