using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dalsavik.Connector.Discovery;
using Dalsavik.Connector.Tuya;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Notifications;
using Dalsavik.Api.Engine.Heartbeat;

namespace Dalsavik.Api.Engine;

/// <summary>
/// Background service that monitors registered device instances for health.
///
/// Monitoring strategy (in priority order):
///   1. Heartbeat adapters — when a heartbeat adapter is registered for a device
///      instance (populated from its configuration's "heartbeat:type" key), the
///      monitor defers entirely to the adapters' evaluated health.
///   2. HTTP probe (fallback) — for devices without a heartbeat adapter, a short
///      timeout GET request is issued to the device's configured endpoint
///      (keys: "healthEndpoint", "health_endpoint", "address" or "host" in the instance Configuration dict).
///      If the device responds with a 2xx status, health is Healthy; any other status is Degraded,
///      and a timeout or request failure is Unhealthy.
///      Devices without a probe endpoint are set to Healthy while their status is still Unknown.
///
/// Health state changes are persisted through IDeviceInstanceRegistry.UpdateHealth()
/// and published as IExecutionNotifier events (DeviceHealthChangedAsync) so that
/// connected dashboards are notified.
///
/// Poll interval is read from configuration: "DeviceHealthMonitor:PollIntervalSeconds"
/// (default: 30 seconds).
/// Probe timeout is read from: "DeviceHealthMonitor:ProbeTimeoutSeconds"
/// (default: 5 seconds).
/// </summary>
public class DeviceHealthMonitor : BackgroundService, IDeviceHealthMonitor
{
    /// <summary>
    /// Registration and lookup of heartbeat adapters per device instance; provisioning adds to it,
    /// evaluation reads from it.
    /// </summary>
    private readonly IDeviceInstanceRegistry _registry;
    private readonly IHeartbeatAdapterRegistry _adapters;
    private readonly IWorkflowNotifier _notifier;
    private readonly TuyaConnectionManager _tuyaConnectionManager;
    private readonly IStudioFeatureService _features;
    private readonly ILogger<DeviceHealthMonitor> _logger;
    private readonly TimeSpan _pollInterval;
    private readonly TimeSpan _probeTimeout;

    /// <summary>
    /// Device IDs for which heartbeat adapters have already been provisioned during
    /// the current service session. Prevents duplicate registrations when the monitor
    /// encounters a device instance on successive poll cycles.
    /// </summary>
    private readonly HashSet<string> _provisioned = new();

    public DeviceHealthMonitor(
        IDeviceInstanceRegistry registry,
        IHeartbeatAdapterRegistry adapters,
        IWorkflowNotifier notifier,
        TuyaConnectionManager tuyaConnectionManager,
        IStudioFeatureService features,
        ILogger<DeviceHealthMonitor> logger,
        IConfiguration config)
    {
        _registry = registry;
        _adapters = adapters;
        _notifier = notifier;
        _tuyaConnectionManager = tuyaConnectionManager;
        _features = features;
        _logger = logger;

        // Seconds are read as an int. A value of 0 gives TimeSpan.Zero, so Task.Delay returns at
        // once and poll cycles run back to back.
        var intervalSecs = config.GetValue<int>("DeviceHealthMonitor:PollIntervalSeconds", 30);
        _pollInterval = TimeSpan.FromSeconds(intervalSecs);

        var timeoutSecs = config.GetValue<int>("DeviceHealthMonitor:ProbeTimeoutSeconds", 5);
        _probeTimeout = TimeSpan.FromSeconds(timeoutSecs);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // The flag is checked before every cycle. While it is off, the loop blocks in
                // WaitUntilEnabledAsync instead of polling.
                if (!await _features.IsEnabledAsync("Features.DeviceHealth.Enabled", stoppingToken)
                    .ConfigureAwait(false))
                {
                    _logger.LogInformation("DeviceHealthMonitor idle until enabled (first device or Settings).");
                    await _features.WaitUntilEnabledAsync("Features.DeviceHealth.Enabled", stoppingToken)
                        .ConfigureAwait(false);
                    // The wait can end because of shutdown rather than enablement, so the token is
                    // checked again before polling.
                    if (stoppingToken.IsCancellationRequested)
                        break;

                    _logger.LogInformation(
                        "DeviceHealthMonitor started (poll: {Poll}s, probe timeout: {Timeout}s).",
                        _pollInterval.TotalSeconds, _probeTimeout.TotalSeconds);
                }

                try
                {
                    await PollAllDevicesAsync(stoppingToken);
                }
                catch (OperationCanceledException ex) when (stoppingToken.IsCancellationRequested)
                {
                    _logger.LogDebug(ex, "DeviceHealthMonitor: poll cancelled during shutdown.");
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "DeviceHealthMonitor: unhandled error during poll cycle.");
                }

                // The flag is checked again after a poll. If it was turned off, the delay is
                // skipped and the loop goes back to the top, where the wait above takes over.
                if (!await _features.IsEnabledAsync("Features.DeviceHealth.Enabled", stoppingToken)
                    .ConfigureAwait(false))
                {
                    _logger.LogInformation("DeviceHealthMonitor paused (disabled in Settings).");
                    continue;
                }

                try
                {
                    // Delay cancellation only happens on shutdown, so it always ends the loop.
                    await Task.Delay(_pollInterval, stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException ex)
                {
                    _logger.LogDebug(ex, "DeviceHealthMonitor: poll delay cancelled during shutdown.");
                    break;
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Normal shutdown.
        }

        _logger.LogInformation("DeviceHealthMonitor stopped.");
    }

    private async Task PollAllDevicesAsync(CancellationToken ct)
    {
        // One timestamp is taken per cycle, so every device's heartbeat age is measured against
        // the same instant.
        var now = DateTime.UtcNow;
        var devices = _registry.GetAll();

        foreach (var device in devices)
        {
            // The Unbound sentinel instance is never provisioned, evaluated or probed.
            if (device.DeviceInstanceId == DeviceInstance.Unbound.DeviceInstanceId)
                continue;

            ct.ThrowIfCancellationRequested();

            // Provision heartbeat adapters once per device instance (idempotent across poll cycles).
            if (_provisioned.Add(device.DeviceInstanceId))
            {
                ProvisionAdapters(device);
            }

            try
            {
                await EvaluateDeviceAsync(device, now, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "DeviceHealthMonitor: evaluation for '{Id}' threw unexpectedly.",
                    device.DeviceInstanceId);

                // A throwing evaluation is recorded as Unhealthy with the exception message, and
                // the loop moves on to the next device. Only a non-null event from UpdateHealth is
                // published.
                var evt = _registry.UpdateHealth(device.DeviceInstanceId, DeviceHealthStatus.Unhealthy,
                    "Evaluation error: " + ex.Message);
                if (evt is not null)
                    await PublishEventAsync(evt);
            }
        }
    }

    private async Task EvaluateDeviceAsync(DeviceInstance device, DateTime now, CancellationToken ct)
    {
        // Priority 1: Delegate to all registered heartbeat adapters for this device.
        // When multiple protocol properties are configured (e.g. both MQTT and Serial),
        // collect all adapter signals and aggregate using worst-severity logic.
        var deviceAdapters = _adapters.GetAdapters(device.DeviceInstanceId);
        if (deviceAdapters.Count > 0)
        {
            // Adapters that pull state from their connection are synced first, so EvaluateHealth
            // below sees current values.
            foreach (var a in deviceAdapters)
            {
                if (a is TuyaHeartbeatAdapter ta)
                    ta.SyncHeartbeat();
                if (a is MatterReachabilityAdapter ma)
                    await ma.SyncReachabilityAsync(ct).ConfigureAwait(false);
                if (a is CanBusReachabilityAdapter ca)
                    await ca.SyncReachabilityAsync(ct).ConfigureAwait(false);
                if (a is ModbusReachabilityAdapter ma2)
                    await ma2.SyncReachabilityAsync(ct).ConfigureAwait(false);
            }

            // Status and reason are both computed from the same `now` so the two agree.
            var newStatus = AggregateAdapterHealth(deviceAdapters, now);
            var reason    = BuildHeartbeatReason(deviceAdapters, now);

            var evt = _registry.UpdateHealth(device.DeviceInstanceId, newStatus, reason);
            if (evt is not null)
                await PublishEventAsync(evt);
            return;
        }

        // Priority 2: HTTP probe fallback.
        await ProbeDeviceAsync(device, ct);
    }

    /// <summary>
    /// Aggregates health across all registered heartbeat adapters for a device instance.
    /// Worst-severity wins: Offline > Unhealthy > Degraded > Unknown > Healthy.
    /// </summary>
    private static DeviceHealthStatus AggregateAdapterHealth(
        IReadOnlyList<IHeartbeatAdapter> deviceAdapters, DateTime now)
    {
        // The caller guarantees at least one adapter. Starting from Healthy, adapters reporting
        // Healthy, Degraded and Unknown aggregate to Degraded.
        var worst = DeviceHealthStatus.Healthy;
        foreach (var adapter in deviceAdapters)
        {
            var status = adapter.EvaluateHealth(now);
            // A strict comparison keeps the first status seen among statuses of equal severity.
            if (Severity(status) > Severity(worst))
                worst = status;
        }
        return worst;
    }

    /// <summary>
    /// Maps a <see cref="DeviceHealthStatus"/> value to a relative severity integer
    /// for worst-severity aggregation. Unknown is intentionally less severe than
    /// Degraded or Unhealthy so that a known-bad state overrides "not yet measured."
    /// </summary>
    private static int Severity(DeviceHealthStatus s) => s switch
    {
        DeviceHealthStatus.Healthy   => 0,
        DeviceHealthStatus.Unknown   => 1,
        DeviceHealthStatus.Degraded  => 2,
        DeviceHealthStatus.Unhealthy => 3,
        DeviceHealthStatus.Offline   => 4,
        _                            => 1
    };

    /// <summary>
    /// With one adapter, an age of 47.9s is shown as "47s ago" because the int cast truncates
    /// toward zero.
    /// </summary>
    private static string BuildHeartbeatReason(
        IReadOnlyList<IHeartbeatAdapter> deviceAdapters, DateTime now)
    {
        if (deviceAdapters.Count == 1)
        {
            var a = deviceAdapters[0];
            if (a is HeartbeatAdapterBase hb && hb.LastHeartbeatAt.HasValue)
                return $"Last heartbeat {(int)(now - hb.LastHeartbeatAt.Value).TotalSeconds}s ago via {a.ProtocolType}.";
            return $"No heartbeat received yet via {a.ProtocolType}.";
        }

        // With several adapters the result looks like "mqtt: 12s ago; serial: no signal". Adapters
        // not deriving from HeartbeatAdapterBase always show "no signal".
        return string.Join("; ", deviceAdapters.Select(a =>
        {
            if (a is HeartbeatAdapterBase hb && hb.LastHeartbeatAt.HasValue)
                return $"{a.ProtocolType}: {(int)(now - hb.LastHeartbeatAt.Value).TotalSeconds}s ago";
            return $"{a.ProtocolType}: no signal";
        }));
    }

    /// <summary>
    /// Checks the device's configuration dict for known heartbeat type keys
    /// (e.g. "heartbeat:type": "mqtt") and registers the appropriate adapter instance.
    /// Called once per device per service session via the _provisioned guard.
    /// </summary>
    private void ProvisionAdapters(DeviceInstance device)
    {
        var cfg = device.Configuration;
        // A missing key, a null value and whitespace all end provisioning without adding any
        // adapter.
        var heartbeatType = (cfg.TryGetValue("heartbeat:type", out var v) ? v?.ToString() : null)
                            ?? string.Empty;

        if (string.IsNullOrWhiteSpace(heartbeatType))
            return;

        // The value is a comma list, so "mqtt, Serial" provisions two adapters. Entries are
        // trimmed and compared case-insensitively, and a repeated entry is registered twice.
        foreach (var protocol in heartbeatType.Split(',',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (protocol.ToLowerInvariant())
            {
                case "mqtt":
                    var mqttAdapter = new MqttHeartbeatAdapter(device.DeviceInstanceId, cfg);
                    _adapters.Register(mqttAdapter);
                    // The returned task is not awaited here.
                    mqttAdapter.StartAsync();
                    _logger.LogInformation(
                        "DeviceHealthMonitor: MQTT heartbeat adapter provisioned for '{Id}'.",
                        device.DeviceInstanceId);
                    break;

                case "zigbee":
                    var zigbeeAdapter = new ZigbeeAvailabilityAdapter(device.DeviceInstanceId, cfg);
                    _adapters.Register(zigbeeAdapter);
                    zigbeeAdapter.StartAsync();
                    _logger.LogInformation(
                        "DeviceHealthMonitor: Zigbee availability adapter provisioned for '{Id}'.",
                        device.DeviceInstanceId);
                    break;

                case "zwave":
                    var zWaveAdapter = new ZWaveAvailabilityAdapter(device.DeviceInstanceId, cfg);
                    _adapters.Register(zWaveAdapter);
                    zWaveAdapter.StartAsync();
                    _logger.LogInformation(
                        "DeviceHealthMonitor: Z-Wave availability adapter provisioned for '{Id}'.",
                        device.DeviceInstanceId);
                    break;

                case "http":
                    var httpAdapter = new HttpHeartbeatAdapter(device.DeviceInstanceId, cfg);
                    _adapters.Register(httpAdapter);
                    _logger.LogInformation(
                        "DeviceHealthMonitor: HTTP heartbeat adapter provisioned for '{Id}'.",
                        device.DeviceInstanceId);
                    break;

                case "serial":
                    var serialAdapter = new SerialHeartbeatAdapter(device.DeviceInstanceId, cfg);
                    // Serial and Tuya adapters are started before they are registered; MQTT,
                    // Zigbee and Z-Wave are registered first and then started.
                    serialAdapter.Start();
                    _adapters.Register(serialAdapter);
                    _logger.LogInformation(
                        "DeviceHealthMonitor: Serial heartbeat adapter provisioned for '{Id}'.",
                        device.DeviceInstanceId);
                    break;

                case "tuya":
                    var tuyaAdapter = new TuyaHeartbeatAdapter(
                        device.DeviceInstanceId, cfg, _tuyaConnectionManager);
                    tuyaAdapter.Start();
                    _adapters.Register(tuyaAdapter);
                    _logger.LogInformation(
                        "DeviceHealthMonitor: Tuya heartbeat adapter provisioned for '{Id}'.",
                        device.DeviceInstanceId);
                    break;

                case "matter":
                    var matterAdapter = new MatterReachabilityAdapter(device.DeviceInstanceId, cfg);
                    _adapters.Register(matterAdapter);
                    _logger.LogInformation(
                        "DeviceHealthMonitor: Matter reachability adapter provisioned for '{Id}'.",
                        device.DeviceInstanceId);
                    break;

                case "canbus":
                    var canAdapter = new CanBusReachabilityAdapter(device.DeviceInstanceId, cfg);
                    _adapters.Register(canAdapter);
                    _logger.LogInformation(
                        "DeviceHealthMonitor: CAN Bus reachability adapter provisioned for '{Id}'.",
                        device.DeviceInstanceId);
                    break;

                case "modbus":
                    var modbusAdapter = new ModbusReachabilityAdapter(device.DeviceInstanceId, cfg);
                    _adapters.Register(modbusAdapter);
                    _logger.LogInformation(
                        "DeviceHealthMonitor: Modbus TCP reachability adapter provisioned for '{Id}'.",
                        device.DeviceInstanceId);
                    break;

                default:
                    _logger.LogWarning(
                        "DeviceHealthMonitor: unknown heartbeat protocol '{P}' for device '{Id}'.",
                        protocol, device.DeviceInstanceId);
                    break;
            }
        }
    }

    protected virtual async Task ProbeDeviceAsync(DeviceInstance device, CancellationToken ct)
    {
        var endpoint = GetProbeEndpoint(device);
        if (endpoint is null)
        {
            // No probe endpoint configured — only initialise to Healthy if still Unknown.
            // Do not regress a device that was manually set to Unhealthy/Degraded.
            if (device.HealthStatus == DeviceHealthStatus.Unknown)
            {
                var evt = _registry.UpdateHealth(device.DeviceInstanceId, DeviceHealthStatus.Healthy,
                    "No heartbeat adapter or probe endpoint; assumed healthy.");
                if (evt is not null)
                    await PublishEventAsync(evt);
            }
            return;
        }

        DeviceHealthStatus newStatus;
        string? reason;

        try
        {
            // The linked source ends the request either on shutdown or after _probeTimeout,
            // whichever comes first.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(_probeTimeout);
            // The handler is shared across probes, so disposeHandler: false keeps it alive when
            // this client is disposed.
            using var http = new HttpClient(SharedHttpHandler.Instance, disposeHandler: false);
            using var response = await http.GetAsync(endpoint, cts.Token);
            // Any non-2xx reply means the device answered, so it counts as Degraded, and the
            // reason records the code, e.g. "HTTP 503".
            newStatus = response.IsSuccessStatusCode ? DeviceHealthStatus.Healthy : DeviceHealthStatus.Degraded;
            reason    = response.IsSuccessStatusCode ? null : $"HTTP {(int)response.StatusCode}";
        }
        catch (OperationCanceledException ex)
        {
            _logger.LogDebug(ex, "DeviceHealthMonitor: HTTP probe timed out for device {DeviceId}.",
                device.DeviceInstanceId);
            newStatus = DeviceHealthStatus.Unhealthy;
            reason    = $"Probe timed out after {_probeTimeout.TotalSeconds}s.";
        }
        catch (HttpRequestException ex)
        {
            // Connection failures such as refused connections or DNS errors count as Unhealthy,
            // with the exception text as the reason.
            newStatus = DeviceHealthStatus.Unhealthy;
            reason    = ex.Message;
        }

        var evt2 = _registry.UpdateHealth(device.DeviceInstanceId, newStatus, reason);
        if (evt2 is not null)
            await PublishEventAsync(evt2);
    }

    private static string? GetProbeEndpoint(DeviceInstance device)
    {
        foreach (var key in new[] { "healthEndpoint", "health_endpoint", "address", "host" })
        {
            if (device.Configuration.TryGetValue(key, out var val))
            {
                var url = val?.ToString(); // a JSON-registered configuration holds JsonElement values
                if (!string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url, UriKind.Absolute, out var uri))
                {
                    if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                        return url;
                }
            }
        }

        return null;
    }

    private async Task PublishEventAsync(DeviceHealthEvent evt)
    {
        _logger.LogInformation(
            "DeviceHealthMonitor: device '{Id}' {Prev} -> {Curr}. Reason: {Reason}",
            evt.DeviceInstanceId, evt.PreviousStatus, evt.CurrentStatus, evt.Reason ?? "none");

        // Notifier failures are logged and swallowed so that one failed publish does not abort the
        // rest of the poll cycle.
        try
        {
            await _notifier.DeviceHealthChangedAsync(evt);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "DeviceHealthMonitor: failed to publish notification for '{Id}'.",
                evt.DeviceInstanceId);
        }
    }
}
