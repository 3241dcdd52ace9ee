/*
 * Keeps on/off state for named Studio features in a settings store, with in-memory caches in front
 * of it. The first read of a key seeds it: a stored value is kept, and if none exists, evidence
 * such as registered devices, Zigbee options or demand can write "true". Enable and Disable write
 * the store and update the caches, and Enable completes a per-key TaskCompletionSource that
 * WaitUntilEnabledAsync callers await. Seeding is serialized per key by a semaphore and happens at
 * most once per key per instance.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalsavik.Api.Services.Zigbee;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Persistence;

namespace Dalsavik.Api.Services;

/// <summary>
/// Service-level Studio features: seed once from existing evidence, persist to the settings store,
/// and wake services via <see cref="WaitUntilEnabledAsync"/> without runtime toggle polling.
/// </summary>
public sealed class StudioFeatureService : IStudioFeatureService
{
    private readonly IStudioSettingsStore _store;
    private readonly IDeviceInstanceRegistry _devices;
    private readonly IRuntimeAgentRegistry _agents;
    private readonly IWorkflowRepository _workflows;
    private readonly Zigbee.Zigbee2MqttOptions _zigbeeOptions;
    private readonly ILogger<StudioFeatureService> _log;

    /// <summary>
    /// One single-slot semaphore per key, created on first use and kept afterwards, so two callers
    /// never seed the same key at once.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _seedLocks = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys already seeded, or set through EnableAsync or DisableAsync, in this instance; only a
    /// key's presence matters, and the byte value is unused.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _seededKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds only enabled keys; a key missing here may still be true in the store, so
    /// IsEnabledAsync reads the store on a miss.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _enabledCache = new(StringComparer.Ordinal);
    /// <summary>
    /// One shared completion source per key while a caller is waiting; EnableAsync and seeding
    /// complete it, and DisableAsync does not.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource> _waiters = new(StringComparer.Ordinal);

    public StudioFeatureService(
        IStudioSettingsStore store,
        IDeviceInstanceRegistry devices,
        IRuntimeAgentRegistry agents,
        IWorkflowRepository workflows,
        IOptions<Zigbee2MqttOptions> zigbeeOptions,
        ILogger<StudioFeatureService> log)
    {
        _store = store;
        _devices = devices;
        _agents = agents;
        _workflows = workflows;
        _zigbeeOptions = zigbeeOptions.Value;
        _log = log;
    }

    public async Task EnsureSeededAsync(CancellationToken ct = default)
    {
        await SeedKeyAsync("Features.DeviceHealth.Enabled", ct).ConfigureAwait(false);
        await SeedKeyAsync("Features.MqttBroker.DesiredRunning", ct).ConfigureAwait(false);
        await SeedKeyAsync("Features.ZigbeeHub.DesiredRunning", ct).ConfigureAwait(false);
    }

    public async Task<bool> IsEnabledAsync(string featureKey, CancellationToken ct = default)
    {
        await SeedKeyAsync(featureKey, ct).ConfigureAwait(false);

        // A cache hit returns without a store read; only DisableAsync removes the entry.
        if (_enabledCache.ContainsKey(featureKey))
            return true;

        // On a miss the store is read on every call, so a value set to true by other means is
        // picked up and cached here.
        var persisted = await _store.GetAsync(featureKey, ct).ConfigureAwait(false);
        if (IsTruthy(persisted))
        {
            _enabledCache[featureKey] = 1;
            return true;
        }

        return false;
    }

    public async Task EnableAsync(string featureKey, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(featureKey))
            return;

        // An already cached key skips the store write but still signals any registered waiter.
        if (_enabledCache.ContainsKey(featureKey))
        {
            SignalWaiters(featureKey);
            return;
        }

        await _store.SetAsync(featureKey, "true", ct).ConfigureAwait(false);
        _enabledCache[featureKey] = 1;
        _seededKeys[featureKey] = 1;
        _log.LogInformation("[StudioFeatures] Enabled '{Key}' (persisted).", featureKey);
        SignalWaiters(featureKey);
    }

    public async Task DisableAsync(string featureKey, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(featureKey))
            return;

        // Persisting "false" makes a later seed find a stored value and keep the feature off
        // instead of checking evidence. No waiter is released.
        await _store.SetAsync(featureKey, "false", ct).ConfigureAwait(false);
        _enabledCache.TryRemove(featureKey, out _);
        _seededKeys[featureKey] = 1;
        _log.LogInformation("[StudioFeatures] Disabled '{Key}' (persisted).", featureKey);
    }

    public async Task WaitUntilEnabledAsync(string featureKey, CancellationToken ct = default)
    {
        while (true)
        {
            if (await IsEnabledAsync(featureKey, ct).ConfigureAwait(false))
                return;

            // All waiters on a key share one source; RunContinuationsAsynchronously keeps the
            // signalling caller from running their continuations inline.
            var tcs = _waiters.GetOrAdd(featureKey, _ => new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously));

            // Re-check after registering waiter to avoid missing EnableAsync in a race.
            if (await IsEnabledAsync(featureKey, ct).ConfigureAwait(false))
                return;

            try
            {
                await tcs.Task.WaitAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                // A waiter removes the shared source only once it has completed, so other waiters
                // still await it. A waiter that arrives later then creates a fresh one, and the
                // loop re-checks state after every wake.
                if (tcs.Task.IsCompleted)
                    _waiters.TryRemove(new KeyValuePair<string, TaskCompletionSource>(featureKey, tcs));
            }
        }
    }

    private async Task SeedKeyAsync(string featureKey, CancellationToken ct)
    {
        if (_seededKeys.ContainsKey(featureKey))
            return;

        var gate = _seedLocks.GetOrAdd(featureKey, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again after the gate is acquired, because another caller may have finished
            // seeding while this one waited.
            if (_seededKeys.ContainsKey(featureKey))
                return;

            var existing = await _store.GetAsync(featureKey, ct).ConfigureAwait(false);
            // A stored value of any kind, "false" included, takes precedence over evidence and is
            // not rewritten.
            if (existing is not null)
            {
                if (IsTruthy(existing))
                    _enabledCache[featureKey] = 1;
                _seededKeys[featureKey] = 1;
                return;
            }

            var (eligible, reason) = await EvaluateEvidenceAsync(featureKey, ct).ConfigureAwait(false);
            if (eligible)
            {
                await _store.SetAsync(featureKey, "true", ct).ConfigureAwait(false);
                _enabledCache[featureKey] = 1;
                _log.LogInformation("[StudioFeatures] Seeded '{Key}'=true ({Reason}).", featureKey, reason);
                SignalWaiters(featureKey);
            }

            // Reached also when evidence is absent: nothing is written, but evidence is not
            // checked again for this key in this instance.
            _seededKeys[featureKey] = 1;
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<(bool Eligible, string Reason)> EvaluateEvidenceAsync(
        string featureKey,
        CancellationToken ct)
    {
        // Keys are compared exactly and case-sensitively; an unknown key yields (false, "") and so
        // is never seeded on.
        if (featureKey == "Features.DeviceHealth.Enabled")
        {
            var any = _devices.GetAll().Any(d =>
                d.DeviceInstanceId != DeviceInstance.Unbound.DeviceInstanceId);
            return (any, "registered devices");
        }

        if (featureKey == "Features.MqttBroker.DesiredRunning")
        {
            // Either Zigbee2Mqtt option alone is enough; otherwise ZigbeeDemandEvaluator is asked,
            // and for the broker it also receives the agent registry.
            if (_zigbeeOptions.StartEmbeddedBrokerAtStartup || _zigbeeOptions.AutoStart)
                return (true, "Zigbee2Mqtt AutoStart / StartEmbeddedBrokerAtStartup");

            var demand = await ZigbeeDemandEvaluator.HasMqttBrokerDemandAsync(
                _devices,
                _workflows,
                ct,
                _agents).ConfigureAwait(false);
            return demand
                ? (true, "MQTT/Zigbee/Z-Wave devices, active workflows, or agent-linked graphs")
                : (false, "");
        }

        if (featureKey == "Features.ZigbeeHub.DesiredRunning")
        {
            // Only AutoStart counts for the hub; StartEmbeddedBrokerAtStartup affects only the
            // broker key.
            if (_zigbeeOptions.AutoStart)
                return (true, "Zigbee2Mqtt AutoStart");

            var demand = await ZigbeeDemandEvaluator.HasDemandAsync(_devices, _workflows, ct).ConfigureAwait(false);
            return demand
                ? (true, "Zigbee devices or workflows with Zigbee nodes")
                : (false, "");
        }

        return (false, "");
    }

    private void SignalWaiters(string featureKey)
    {
        // Because TrySetResult is used, repeated signals do nothing further. With no registered
        // waiter nothing happens, and a later waiter relies on its own state check.
        if (_waiters.TryGetValue(featureKey, out var tcs))
            tcs.TrySetResult();
    }

    /// <summary>
    /// Example: "TRUE", "Yes" and "1" are true, while "0", "no", " true" with surrounding spaces,
    /// and null are false, since each match covers the whole string.
    /// </summary>
    private static bool IsTruthy(string? value)
        => !string.IsNullOrWhiteSpace(value)
           && (string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
               || value == "1"
               || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase));
}
