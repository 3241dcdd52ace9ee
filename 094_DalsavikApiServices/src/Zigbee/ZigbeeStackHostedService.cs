/*
 * Runs once at host start and picks one of three outcomes: nothing, the broker only, or the broker
 * plus Zigbee2MQTT. The choice comes from the AutoStart option, two persisted feature flags, and
 * demand computed from the device registry and workflows. Every path that launches Zigbee2MQTT
 * starts the broker first. It then polls the loopback MQTT port for up to 15 seconds before
 * calling the process manager's StartAsync, and failures there are logged rather than thrown.
 * StopAsync stops the child only when its status is Running.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalsavik.Api.Data;
using Dalsavik.Core.Persistence;

namespace Dalsavik.Api.Services.Zigbee;

/// <summary>
/// Starts the managed MQTT broker and Zigbee2MQTT child on app boot when demand exists.
/// </summary>
public sealed class ZigbeeStackHostedService : IHostedService
{
    private readonly ILogger<ZigbeeStackHostedService> _log;
    private readonly Zigbee2MqttProcessManager _processManager;
    private readonly EmbeddedMqttBrokerService _broker;
    private readonly Zigbee2MqttOptions _options;
    private readonly Dalsavik.Core.Engine.IDeviceInstanceRegistry _devices;
    private readonly IWorkflowRepository _workflows;
    private readonly Dalsavik.Core.Engine.IStudioFeatureService _features;

    public ZigbeeStackHostedService(
        ILogger<ZigbeeStackHostedService> logger,
        Zigbee2MqttProcessManager processManager,
        EmbeddedMqttBrokerService broker,
        IOptions<Zigbee2MqttOptions> options,
        Dalsavik.Core.Engine.IDeviceInstanceRegistry devices,
        IWorkflowRepository workflows,
        Dalsavik.Core.Engine.IStudioFeatureService features)
    {
        _log = logger;
        _processManager = processManager;
        _broker = broker;
        _options = options.Value;
        _devices = devices;
        _workflows = workflows;
        _features = features;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // AutoStart overrides both flags and the demand check. It writes both flags and starts the
        // full stack unconditionally.
        if (_options.AutoStart)
        {
            _processManager.MarkDesiredRunning();
            await _features.EnableAsync("Features.MqttBroker.DesiredRunning", cancellationToken).ConfigureAwait(false);
            await _features.EnableAsync("Features.ZigbeeHub.DesiredRunning", cancellationToken).ConfigureAwait(false);
            await _broker.StartWithRetryAsync(cancellationToken).ConfigureAwait(false);
            _log.LogInformation("[ZigbeeStack] AutoStart is enabled. Starting Zigbee2MQTT...");
            await StartHubWhenBrokerReadyAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        // All three inputs are read before any branching. The Zigbee flag is checked first, then
        // the MQTT flag, then demand.
        var mqttDesired = await _features
            .IsEnabledAsync("Features.MqttBroker.DesiredRunning", cancellationToken)
            .ConfigureAwait(false);
        var zigbeeDesired = await _features
            .IsEnabledAsync("Features.ZigbeeHub.DesiredRunning", cancellationToken)
            .ConfigureAwait(false);
        var zigbeeDemand = await ZigbeeDemandEvaluator
            .HasDemandAsync(_devices, _workflows, cancellationToken)
            .ConfigureAwait(false);

        // Revive from explicit user enable.
        if (zigbeeDesired)
        {
            // The Zigbee flag wins regardless of demand or the MQTT flag, and it also turns the
            // MQTT flag on, since the hub is started only after the broker.
            await _features.EnableAsync("Features.MqttBroker.DesiredRunning", cancellationToken).ConfigureAwait(false);
            await _broker.StartWithRetryAsync(cancellationToken).ConfigureAwait(false);
            _processManager.MarkDesiredRunning();
            _log.LogInformation("[ZigbeeStack] Zigbee hub enabled in Settings — starting Zigbee2MQTT...");
            await StartHubWhenBrokerReadyAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        // With both flags off nothing is started, even when demand exists. The only difference
        // between the two cases is the log message.
        if (!mqttDesired)
        {
            if (zigbeeDemand)
                _log.LogInformation(
                    "[ZigbeeStack] Zigbee demand present but MQTT/Zigbee is disabled in Services — skipping auto-start.");
            else
                _log.LogInformation(
                    "[ZigbeeStack] No Zigbee demand at startup (AutoStart=false). Hub will start from Discovery, Services, or when demand appears.");
            return;
        }

        // From here on the MQTT flag is on and the Zigbee flag is off, so the broker starts
        // whether or not there is demand.
        await _broker.StartWithRetryAsync(cancellationToken).ConfigureAwait(false);

        if (!zigbeeDemand)
        {
            _log.LogInformation(
                "[ZigbeeStack] MQTT enabled without Zigbee hub flag — broker only (Z2M stays stopped).");
            return;
        }

        // Demand promotes the Zigbee flag to a persisted value, so the next boot takes the
        // zigbeeDesired branch. Example: MQTT on, Zigbee off, demand true leads to broker start,
        // flag write, then hub start.
        await _features.EnableAsync("Features.ZigbeeHub.DesiredRunning", cancellationToken).ConfigureAwait(false);
        _processManager.MarkDesiredRunning();
        _log.LogInformation("[ZigbeeStack] Zigbee demand + MQTT enabled — starting hub for Studio/runtime agents...");
        await StartHubWhenBrokerReadyAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task StartHubWhenBrokerReadyAsync(CancellationToken cancellationToken)
    {
        // A false result means no connection succeeded within the timeout. Cancellation is not
        // caught here, so it propagates out of StartAsync.
        if (!await WaitForBrokerAsync(_options.MqttPort, TimeSpan.FromSeconds(15), cancellationToken))
        {
            _log.LogWarning(
                "[ZigbeeStack] MQTT broker did not become ready within 15s. " +
                "DesiredRunning is set — watchdog will start Zigbee2MQTT when the broker recovers.");
            return;
        }

        try
        {
            // A false return is not an exception, so status and LastError are logged to show why
            // the start did not happen.
            var started = await _processManager.StartAsync(cancellationToken);
            if (started)
                _log.LogInformation("[ZigbeeStack] Zigbee2MQTT started successfully. Full Zigbee stack is operational.");
            else
                _log.LogWarning("[ZigbeeStack] Zigbee2MQTT could not start. Status={Status} Error={Error}",
                    _processManager.Status, _processManager.LastError);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[ZigbeeStack] Zigbee2MQTT startup threw — continuing without managed Z2M.");
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // A child in the Starting or RunningExternal status is left alone at shutdown.
        if (_processManager.Status == Zigbee2MqttStatus.Running)
        {
            _log.LogInformation("[ZigbeeStack] Shutting down managed Zigbee2MQTT...");
            await _processManager.StopAsync();
        }
    }

    /// <summary>
    /// Readiness means only that a TCP connect to the loopback port succeeds, and each attempt uses
    /// a fresh client that is disposed right away. Failed attempts are spaced 300 ms apart, so fast
    /// refusals give roughly 50 tries in 15 seconds. The last try may begin just before the
    /// deadline and run past it.
    /// </summary>
    private async Task<bool> WaitForBrokerAsync(int port, TimeSpan timeout, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.Elapsed < timeout)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                using var tcp = new System.Net.Sockets.TcpClient();
                await tcp.ConnectAsync(System.Net.IPAddress.Loopback, port, ct);
                return true;
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "[ZigbeeStack] MQTT port {Port} not ready yet — retrying.", port);
                // A failed or cancelled connect lands in this catch, and this delay then throws on
                // cancellation, which ends the loop.
                await Task.Delay(300, ct);
            }
        }
        return false;
    }
}
