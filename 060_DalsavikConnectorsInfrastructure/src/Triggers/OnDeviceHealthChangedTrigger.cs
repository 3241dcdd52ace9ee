/*
 * Turns device health changes into a stream of trigger events. ListenAsync reads the two optional
 * filters from config once, then registers a callback with the device registry. That callback
 * drops non-matching events and queues the rest in a private channel. The async loop drains that
 * channel and yields one TriggerEvent per queued event until the cancellation token fires. When
 * the loop ends, the channel's writer is completed.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Triggers;
using System.Threading.Channels;

namespace Dalsavik.Connectors.Infrastructure.Triggers;

/// <summary>
/// Fires when a device instance transitions to a new health status.
/// Config fields:
///   deviceInstanceId  (optional) — which device to watch
///                                  omit to watch all devices
///   currentStatus     (optional) — only fire when transitioning INTO this status
///                                  (e.g. "Healthy", "Degraded", "Unreachable")
///                                  omit to fire on any transition
/// </summary>
public sealed class OnDeviceHealthChangedTrigger : ITrigger
{
    private readonly IDeviceInstanceRegistry _registry;

    public string TypeId => "on_device_health_changed";
    public string Title => "On Device Health Changed";
    public string Icon => "💡";
    public string Color => "#0ea5e9";
    public string Description => "Fires when a registered device transitions to a new health status.";

    public IEnumerable<SettingDefinition> Properties => new[]
    {
        new SettingDefinition
        {
            Name = "deviceInstanceId", Label = "Device Instance ID", Type = "text",
            Placeholder = "Leave empty to watch all devices", Required = false
        },
        new SettingDefinition
        {
            Name = "currentStatus", Label = "Trigger when status becomes", Type = "select",
            Options = new List<SettingOption>
            {
                new() { Value = "",            Label = "Any" },
                new() { Value = "Healthy",     Label = "Healthy" },
                new() { Value = "Degraded",    Label = "Degraded" },
                new() { Value = "Unreachable", Label = "Unreachable" },
                new() { Value = "Offline",     Label = "Offline" }
            },
            Required = false
        }
    };

    public OnDeviceHealthChangedTrigger(IDeviceInstanceRegistry registry) => _registry = registry;

    public async IAsyncEnumerable<TriggerEvent> ListenAsync(
        Dictionary<string, object> config,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default)
    {
        // Both a missing key and an empty value mean "no filter", because the checks below use
        // IsNullOrEmpty; this is why the "Any" option's empty value watches every status.
        var filterDeviceId = config.TryGetValue("deviceInstanceId", out var did) ? did?.ToString() : null;
        var filterCurrentStatus = config.TryGetValue("currentStatus", out var cs) ? cs?.ToString() : null;

        // Unbounded, so the callback's TryWrite is not refused for lack of capacity while the
        // channel is open; events wait here until the loop reads them.
        var channel = Channel.CreateUnbounded<DeviceHealthEvent>();

        _registry.OnHealthChanged(evt =>
        {
            // Runs on whatever thread the registry raises the event from, so it only filters and
            // enqueues, leaving the conversion to the reading loop.
            if (!string.IsNullOrEmpty(filterDeviceId) && evt.DeviceInstanceId != filterDeviceId) return;
            // An exact, case-sensitive string comparison against the status's ToString text; for
            // example, "degraded" would never match a Degraded event.
            if (!string.IsNullOrEmpty(filterCurrentStatus) &&
                evt.CurrentStatus.ToString() != filterCurrentStatus) return;
            channel.Writer.TryWrite(evt);
        });

        try
        {
            // When cancellationToken is cancelled, ReadAllAsync throws OperationCanceledException,
            // which ends the stream and runs the finally block.
            await foreach (var evt in channel.Reader.ReadAllAsync(cancellationToken))
            {
                yield return new TriggerEvent
                {
                    TriggerTypeId = TypeId,
                    Payload = new DeviceHealthTriggerPayload
                    {
                        DeviceInstanceId = evt.DeviceInstanceId,
                        DisplayName = evt.DisplayName,
                        PreviousStatus = evt.PreviousStatus.ToString(),
                        CurrentStatus = evt.CurrentStatus.ToString(),
                        Timestamp = evt.Timestamp,
                        Reason = evt.Reason
                    }
                };
            }
        }
        finally
        {
            // Once the listener ends, the callback's writes are rejected instead of queued.
            channel.Writer.TryComplete();
        }
    }
}
