/*
 * Runs device discovery sessions. StartAsync records a session with its own cancellation source,
 * launches the protocol probes in the background and returns at once. The mapper enriches each
 * reported device with a profile and firmware adapter id; the device is then added once per
 * discovery key and pushed to the notifier. When all probes end, the session is marked Completed,
 * Cancelled or Failed and a final update is sent. StopAsync only signals cancellation, and the
 * entry stays in the map, so GetSession still returns it.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Discovery;

namespace Dalsavik.Api.Engine.Discovery;

/// <summary>Concrete device discovery engine with pluggable probes and in-memory sessions.</summary>
public sealed class DiscoveryEngine : IDiscoveryEngine
{
    private readonly IEnumerable<IDiscoveryProbe> _probes;
    private readonly IDiscoveryNotifier _notifier;
    private readonly IDeviceProfileMapper _profileMapper;
    private readonly ILogger<DiscoveryEngine> _logger;
    /// <summary>
    /// Shared between request threads and background probe tasks, so every access goes through
    /// _lock.
    /// </summary>
    private readonly Dictionary<string, (DiscoverySession Session, CancellationTokenSource Cts)> _sessions = new();
    private readonly object _lock = new();

    public DiscoveryEngine(IEnumerable<IDiscoveryProbe> probes, IDiscoveryNotifier notifier,
        IDeviceProfileMapper profileMapper, ILogger<DiscoveryEngine> logger)
    {
        _probes = probes;
        _notifier = notifier;
        _profileMapper = profileMapper;
        _logger = logger;
    }

    public Task<DiscoverySession> StartAsync(DiscoveryOptions options, CancellationToken ct = default)
    {
        // An empty protocol list in the options means every registered probe's protocol.
        var session = new DiscoverySession
        {
            Protocols = options.Protocols.Count > 0
                ? options.Protocols
                : _probes.Select(p => p.Protocol).ToList()
        };

        // Linked to the caller's token, so either cancelling that token or calling StopAsync ends
        // the session.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        lock (_lock) _sessions[session.SessionId] = (session, cts);

        // Not awaited: probes keep running after this call returns, and their errors are caught
        // inside RunProbesAsync rather than surfacing here.
        _ = RunProbesAsync(session, options, cts.Token);

        _logger.LogInformation("Discovery session {Id} started. Protocols: {P}",
            session.SessionId, string.Join(", ", session.Protocols));

        return Task.FromResult(session);
    }

    public Task StopAsync(string sessionId)
    {
        lock (_lock)
        {
            // Unknown ids are ignored, and cancelling an already-cancelled session has no further
            // effect.
            if (!_sessions.TryGetValue(sessionId, out var entry)) return Task.CompletedTask;
            entry.Cts.Cancel();
        }
        return Task.CompletedTask;
    }

    public DiscoverySession? GetSession(string sessionId)
    {
        lock (_lock) return _sessions.TryGetValue(sessionId, out var e) ? e.Session : null;
    }

    private async Task RunProbesAsync(DiscoverySession session, DiscoveryOptions options, CancellationToken ct)
    {
        // Requested protocols with no matching probe are skipped, and matching ignores case.
        var activeProbes = _probes
            .Where(p => session.Protocols.Contains(p.Protocol, StringComparer.OrdinalIgnoreCase))
            .ToList();

        // Each probe gets the requested timeout (at least 5 s) plus 15 s of slack: 3 s gives 20 s,
        // and 30 s gives 45 s.
        var probeBudget = TimeSpan.FromSeconds(Math.Max(options.TimeoutSeconds, 5) + 15);
        var probeTasks = activeProbes.Select(probe => RunSingleProbeAsync(probe, options, device =>
        {
            var profile = _profileMapper.TryMap(device);
            var adapterId = _profileMapper.TryDetectAdapterId(device);

            // Printers found over mDNS/SSDP are flagged as requiring setup.
            var metadata = device.Metadata;
            // Only these two printer profiles found over mdns or ssdp get requiresSetup=true, and
            // a requiresSetup value the probe already set is kept.
            if (profile?.ProfileId is "generic_printer" or "aviation_printer"
                    && device.Protocol is "mdns" or "ssdp"
                    && !device.Metadata.ContainsKey("requiresSetup"))
            {
                // A copy is made so the probe's own metadata dictionary is left unchanged.
                metadata = new Dictionary<string, string>(device.Metadata)
                {
                    ["requiresSetup"] = "true",
                };
            }

            // A new device is built only when something changed, and otherwise the probe's
            // instance is stored as is. The reference comparison on metadata detects the printer
            // copy made above.
            var enriched = profile != null || adapterId != null || !ReferenceEquals(metadata, device.Metadata)
                ? new DiscoveredDevice
                {
                    DiscoveryKey = device.DiscoveryKey,
                    Protocol = device.Protocol,
                    Address = device.Address,
                    FriendlyName = device.FriendlyName,
                    SignalStrengthDbm = device.SignalStrengthDbm,
                    Metadata = metadata,
                    DiscoveredAt = device.DiscoveredAt,
                    SuggestedConnectorId = device.SuggestedConnectorId,
                    ProfileId = profile?.ProfileId ?? device.ProfileId,
                    SuggestedFirmwareAdapterId = adapterId ?? device.SuggestedFirmwareAdapterId,
                }
                : device;
            // Probes may report concurrently, so adds to the shared device map are serialised by
            // locking on the map itself.
            lock (session.Devices)
            {
                if (!session.Devices.TryAdd(enriched.DiscoveryKey, enriched))
                    return; // Duplicate key from a noisy probe — already recorded.
            }
            _logger.LogDebug("Discovery [{Id}] found {Key}", session.SessionId, enriched.DiscoveryKey);
            // Notification is fire-and-forget, so a slow notifier does not hold up the probe
            // callback.
            _ = _notifier.DeviceDiscoveredAsync(session.SessionId, enriched);
        }, ct, probeBudget));

        try
        {
            await Task.WhenAll(probeTasks);
            // RunSingleProbeAsync swallows per-probe cancellation, so WhenAll finishes normally
            // after Stop; this check turns that case into the Cancelled state.
            ct.ThrowIfCancellationRequested();
            session.State = DiscoverySessionState.Completed;
            session.StoppedAt = DateTime.UtcNow;
        }
        catch (OperationCanceledException ex)
        {
            _logger.LogDebug(ex, "Discovery session {Id} cancelled.", session.SessionId);
            session.State = DiscoverySessionState.Cancelled;
            session.StoppedAt = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            session.State = DiscoverySessionState.Failed;
            session.StoppedAt = DateTime.UtcNow;
            session.Error = ex.Message;
            _logger.LogError(ex, "Discovery session {Id} failed.", session.SessionId);
        }

        // Runs for every outcome, so clients always receive the final session state.
        await _notifier.DiscoverySessionUpdatedAsync(session);
        _logger.LogInformation("Discovery session {Id} finished. State: {State}. Devices found: {Count}",
            session.SessionId, session.State, session.Devices.Count);
    }

    /// <summary>
    /// Runs one probe in isolation so its failures stop neither sibling probes nor the session.
    /// <paramref name="probeBudget"/> caps the whole probe; <paramref name="stopCt"/> is the operator's Stop
    /// signal. When a probe exceeds its budget it is abandoned with whatever it reported so far.
    /// </summary>
    private async Task RunSingleProbeAsync(IDiscoveryProbe probe, DiscoveryOptions options,
        Action<DiscoveredDevice> onFound, CancellationToken stopCt, TimeSpan probeBudget)
    {
        // The budget timer starts here, so it covers the whole probe call.
        using var budgetCts = new CancellationTokenSource(probeBudget);
        // Either the operator's stop or the budget cancels the probe. The catch filters below tell
        // them apart by checking stopCt first, so Stop wins when both have fired.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(stopCt, budgetCts.Token);
        try
        {
            await probe.ProbeAsync(options, onFound, linkedCts.Token);
        }
        catch (OperationCanceledException ex) when (stopCt.IsCancellationRequested)
        {
            // The operator pressed Stop. The session is finishing — there is nothing to recover.
            _logger.LogDebug(ex, "Discovery probe '{Protocol}' stopped by operator.", probe.Protocol);
        }
        catch (OperationCanceledException ex)
        {
            // Only the budget fired: the probe ran out of time. Keep whatever it found and let the
            // session complete.
            _logger.LogDebug(ex, "Discovery probe '{Protocol}' timed out after {Seconds}s.",
                probe.Protocol, probeBudget.TotalSeconds);
        }
        catch (Exception ex)
        {
            // Isolate failures so one misbehaving probe cannot abort the whole session or prevent
            // other probes from reporting devices.
            _logger.LogWarning(ex, "Discovery probe '{Protocol}' failed and was skipped.", probe.Protocol);
        }
    }
}
