/*
 * Decides from a graph's JSON whether to bring up only the MQTT broker or the whole Zigbee stack,
 * and does that work in background tasks that the caller does not await. EnsureStartedForGraph
 * checks broker demand first, then Zigbee demand, then the process manager's status. Only when
 * Zigbee is wanted and the child is neither running, starting nor running externally does it mark
 * the hub desired and start the full stack. Both background paths persist feature flags before
 * starting anything, and they log exceptions instead of throwing them.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Api.Data;
using Dalsavik.Core.Persistence;

namespace Dalsavik.Api.Services.Zigbee;

/// <summary>
/// Read-only hub snapshot for Studio diagnostics.
/// </summary>
public sealed record ZigbeeDiagnosticsResult(
    string HubState,
    bool PairingActive,
    int? PairingSecondsLeft,
    ZigbeeTechnicalInfo Technical,
    int? DeviceCount = null);

public sealed record ZigbeeTechnicalInfo(
    string? AdapterType,
    int? Channel,
    string? Version);

/// <summary>Result of removing a device.</summary>
public sealed record DeviceRemoveResult(bool Success, string? Error);

public sealed class ZigbeeHubEnsureService
{
    private readonly Zigbee2MqttProcessManager _processManager;
    private readonly EmbeddedMqttBrokerService _broker;
    private readonly Dalsavik.Core.Engine.IStudioFeatureService _features;
    private readonly ILogger<ZigbeeHubEnsureService> _log;

    public ZigbeeHubEnsureService(
        Zigbee2MqttProcessManager processManager,
        EmbeddedMqttBrokerService broker,
        Dalsavik.Core.Engine.IStudioFeatureService features,
        ILogger<ZigbeeHubEnsureService> log)
    {
        _processManager = processManager;
        _broker = broker;
        _features = features;
        _log = log;
    }

    /// <summary>Called at execute when the graph has Zigbee/MQTT nodes but the hub is off or degraded.</summary>
    public void EnsureStartedForGraph(string? graphJson)
    {
        // With no broker demand in the graph the method does nothing at all, even when the hub is
        // off.
        if (!ZigbeeDemandEvaluator.GraphLooksLikeMqttBrokerDemand(graphJson))
            return;

        if (!ZigbeeDemandEvaluator.GraphLooksLikeZigbee(graphJson))
        {
            // MQTT-only canvas — do not start Z2M.
            _ = EnsureMqttOnlyAsync();
            return;
        }

        // Zigbee2MQTT is already up or coming up, so a second launch is skipped, but the broker is
        // still ensured in case it is the part that is down.
        if (_processManager.Status is Zigbee2MqttStatus.Running
            or Zigbee2MqttStatus.Starting
            or Zigbee2MqttStatus.RunningExternal)
        {
            _ = EnsureMqttOnlyAsync();
            return;
        }

        // The desired state is set synchronously before the background start, so it stays set even
        // if that start later fails.
        _processManager.MarkDesiredRunning();
        // The task is discarded because StartZigbeeStackAsync catches and logs its own exceptions.
        _ = StartZigbeeStackAsync();
    }

    private async Task EnsureMqttOnlyAsync()
    {
        try
        {
            // The flag is stored before the broker start, so the request to run is recorded even
            // when the start then fails.
            await _features.EnableAsync("Features.MqttBroker.DesiredRunning").ConfigureAwait(false);
            await _broker.StartWithRetryAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[ZigbeeHub] MQTT ensure failed (best effort).");
        }
    }

    private async Task StartZigbeeStackAsync()
    {
        try
        {
            _log.LogInformation("[ZigbeeHub] Zigbee demand appeared mid-session — starting hub for Studio/agents...");
            // Both flags are written first, then the broker is started, and only after that is
            // Zigbee2MQTT launched. No token is available on this detached path, so the start
            // cannot be cancelled.
            await _features.EnableAsync("Features.MqttBroker.DesiredRunning").ConfigureAwait(false);
            await _features.EnableAsync("Features.ZigbeeHub.DesiredRunning").ConfigureAwait(false);
            await _broker.StartWithRetryAsync().ConfigureAwait(false);
            await _processManager.StartAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[ZigbeeHub] Background start failed — watchdog will retry if demand remains.");
        }
    }
}
