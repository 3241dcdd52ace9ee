/*
 * Turns edge transitions on a GPIO pin into an asynchronous stream of trigger events. ListenAsync
 * reads the pin, edge, pull mode and debounce values from config. It then starts a background task
 * that opens the pin, registers an edge callback and waits. The callback debounces edges and
 * writes them into an unbounded channel, which the iterator drains and yields. Cancelling the
 * linked token source, either from the caller's token or when enumeration ends, stops the
 * background loop and completes the channel.
 */
using System.Device.Gpio;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Triggers;

namespace Dalsavik.Connector.Gpio;

/// <summary>
/// GPIO trigger plugin: fires when a pin transitions (rising/falling edge).
/// If the GPIO controller cannot be opened, the error is logged and the
/// trigger retries after a short back-off until cancelled.
/// </summary>
public sealed class GpioEdgeTrigger : ITrigger
{
    private readonly ILogger _log;

    /// <summary>
    /// The cast lets `??` fall back to NullLogger when no logger is injected, so _log is never
    /// null.
    /// </summary>
    public GpioEdgeTrigger(ILogger<GpioEdgeTrigger>? log = null) => _log = (ILogger?)log ?? NullLogger.Instance;

    public string TypeId => "GpioEdgeTrigger";
    public string Title => "GPIO Edge";
    public string Icon => "📟";
    public string Color => "#16a34a";
    public string Description => "Fires when a GPIO pin transitions (rising/falling edge).";

    public IEnumerable<SettingDefinition> Properties =>
    [
        new SettingDefinition
        {
            Name = "pin", Label = "GPIO Pin", Type = "number",
            Required = true, Placeholder = "17"
        },
        new SettingDefinition
        {
            Name = "edge", Label = "Edge", Type = "select",
            Required = true, DefaultValue = "Both",
            Options =
            [
                new SettingOption { Value = "Rising", Label = "Rising" },
                new SettingOption { Value = "Falling", Label = "Falling" },
                new SettingOption { Value = "Both", Label = "Rising or Falling" }
            ]
        },
        new SettingDefinition
        {
            Name = "pullMode", Label = "Pull Mode", Type = "select",
            DefaultValue = "None",
            Options =
            [
                new SettingOption { Value = "None", Label = "None" },
                new SettingOption { Value = "PullUp", Label = "Pull Up" },
                new SettingOption { Value = "PullDown", Label = "Pull Down" }
            ]
        },
        new SettingDefinition
        {
            Name = "debounceMs", Label = "Debounce (ms)", Type = "number",
            DefaultValue = "50"
        }
    ];

    public async IAsyncEnumerable<TriggerEvent> ListenAsync(
        Dictionary<string, object?> config,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default)
    {
        // A missing or non-integer pin ends the stream at once, before any channel or background
        // task exists.
        if (!int.TryParse(config.GetValueOrDefault("pin")?.ToString(), out var pin))
            yield break;

        var edge = config.GetValueOrDefault("edge")?.ToString() ?? "Both";
        var pullMode = config.GetValueOrDefault("pullMode")?.ToString() ?? "None";
        // A non-numeric value falls back to 50 ms; for example, "abc" gives 50.
        var debounceMs = int.TryParse(
            config.GetValueOrDefault("debounceMs")?.ToString(), out var db) ? db : 50;

        // Unbounded, so the callback's TryWrite is not refused for lack of space; events queue
        // until the consumer reads them.
        var channel = System.Threading.Channels.Channel.CreateUnbounded<TriggerEvent>();

        // Linked so the watch loop also stops when the consumer stops enumerating early.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Reassigning the parameter makes the background task, its delays and ReadAllAsync all
        // observe the linked token.
        cancellationToken = cts.Token;

        _ = Task.Run(async () =>
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                GpioController? controller = null;
                try
                {
                    controller = new GpioController();
                    // Any value other than PullUp or PullDown, including null defaults, opens the
                    // pin as plain input.
                    var mode = pullMode switch
                    {
                        "PullUp" => PinMode.InputPullUp,
                        "PullDown" => PinMode.InputPullDown,
                        _ => PinMode.Input
                    };
                    controller.OpenPin(pin, mode);

                    // Any edge value other than Rising or Falling, including "Both", subscribes to
                    // both transitions.
                    var eventType = edge switch
                    {
                        "Rising" => PinEventTypes.Rising,
                        "Falling" => PinEventTypes.Falling,
                        _ => PinEventTypes.Rising | PinEventTypes.Falling
                    };

                    // Debounce state lives inside one controller attempt, so it resets on every
                    // retry.
                    DateTimeOffset lastEventAt = DateTimeOffset.MinValue;
                    var sync = new object();

                    controller.RegisterCallbackForPinValueChangedEvent(
                        pin, eventType, (_, e) =>
                        {
                            var now = DateTimeOffset.UtcNow;
                            lock (sync)
                            {
                                // With debounceMs 50 and the last accepted edge at t=0, an edge at
                                // t=30 ms is dropped and one at t=60 ms is accepted and becomes
                                // the new reference. The first edge passes because the span from
                                // MinValue is huge.
                                if ((now - lastEventAt).TotalMilliseconds < debounceMs)
                                    return;
                                lastEventAt = now;
                            }

                            // Only a Rising change reports "Rising"; any other change type is
                            // reported as "Falling".
                            var eventName = e.ChangeType == PinEventTypes.Rising ? "Rising" : "Falling";
                            // The TryWrite result is ignored, so an event written after the
                            // channel is completed is dropped.
                            channel.Writer.TryWrite(new TriggerEvent
                            {
                                TriggerTypeId = TypeId,
                                Payload = new { pin, edge = eventName, timestamp = now.ToString("O") }
                            });
                        });

                    // Keep the controller alive while the token is not cancelled.
                    while (!cancellationToken.IsCancellationRequested)
                        await Task.Delay(500, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // The finally block still closes and disposes the controller before the loop
                    // exits.
                    break;
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex,
                        "[GpioEdgeTrigger] GPIO loop error on pin {Pin} — retrying in 2s.", pin);
                    // Back off before retrying so we don't spin on rapid errors.
                    try { await Task.Delay(2000, cancellationToken); }
                    catch (OperationCanceledException) { break; }
                }
                finally
                {
                    if (controller is not null)
                    {
                        // A ClosePin failure is logged at debug level and does not prevent
                        // Dispose.
                        try { controller.ClosePin(pin); }
                        catch (Exception ex)
                        {
                            _log.LogDebug(ex,
                                "[GpioEdgeTrigger] ClosePin({Pin}) failed (best effort).", pin);
                        }
                        controller.Dispose();
                    }
                }
            }
            // Completing the writer lets ReadAllAsync finish, so the consumer's await foreach
            // ends.
            channel.Writer.TryComplete();
        }, cancellationToken);

        try
        {
            await foreach (var e in channel.Reader.ReadAllAsync(cancellationToken))
                yield return e;
        }
        finally
        {
            // Runs on normal completion, on exceptions and on an early break by the consumer, so
            // the background loop is signalled in each case.
            cts.Cancel();
            cts.Dispose();
        }
    }
}
