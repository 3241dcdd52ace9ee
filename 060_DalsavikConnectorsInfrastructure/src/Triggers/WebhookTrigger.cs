using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Triggers;

namespace Dalsavik.Connectors.Infrastructure.Triggers;

/// <summary>
/// Fires when an HTTP POST arrives at /api/webhooks/{token}.
/// The token is registered on activation and unregistered on cancellation.
/// </summary>
public class WebhookTrigger : ITrigger, IWebhookDispatcher
{
    public string TypeId => "WebhookTrigger";
    public string Title => "Webhook";
    public string Icon => "🌐";
    public string Color => "#0284c7";
    public string Description => "Fires when an HTTP POST arrives at /api/webhooks/{token}.";

    public IEnumerable<SettingDefinition> Properties =>
    [
        new()
        {
            Name        = "token",
            Label       = "Webhook Token",
            Type        = "text",
            Required    = true,
            Placeholder = "my-secret-token"
        },
        new()
        {
            Name         = "method",
            Label        = "Allowed Method",
            Type         = "select",
            DefaultValue = "POST",
            Options      =
            [
                new() { Value = "POST", Label = "POST" },
                new() { Value = "GET",  Label = "GET"  },
                new() { Value = "ANY",  Label = "ANY"  }
            ]
        }
    ];

    private readonly Dictionary<string, Channel<object?>> _channels = new();
    private readonly object _lock = new();

    public async IAsyncEnumerable<TriggerEvent> ListenAsync(
        Dictionary<string, object?> config,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var token = config.GetValueOrDefault("token")?.ToString();
        if (string.IsNullOrWhiteSpace(token))
            throw new ArgumentException("WebhookTrigger requires a non-empty 'token'.");

        // Unbounded, so payloads queue without limit while the consumer is busy and writes never
        // wait.
        var channel = Channel.CreateUnbounded<object?>();

        // Registering under the lock replaces any channel already stored for this token, so a
        // second listener with the same token takes over from the first.
        lock (_lock)
            _channels[token] = channel;

        try
        {
            // Cancellation ends this loop by throwing, which still runs the finally block.
            await foreach (var payload in channel.Reader.ReadAllAsync(cancellationToken))
            {
                yield return new TriggerEvent
                {
                    Payload       = payload,
                    TriggerTypeId = TypeId
                };
            }
        }
        finally
        {
            // The token is removed (if it still maps to this channel) before the channel is
            // completed, so new dispatches stop finding this channel first.
            lock (_lock)
            {
                if (_channels.TryGetValue(token, out var current) && ReferenceEquals(current, channel))
                    _channels.Remove(token);
            }
            channel.Writer.TryComplete();
        }
    }

    /// <summary>Dispatches an incoming payload to the listener registered for the token.</summary>
    public bool Dispatch(string token, object? payload)
    {
        Channel<object?>? channel;
        lock (_lock) _channels.TryGetValue(token, out channel);
        if (channel is null) return false;
        // On an unbounded channel TryWrite fails only after completion; its result is ignored, so
        // true means a listener was found, not that the payload was queued.
        channel.Writer.TryWrite(payload);
        return true;
    }

    /// <summary>Returns the set of currently active tokens.</summary>
    public IReadOnlyList<string> ActiveTokens()
    {
        // Copies the keys inside the lock, so callers get a snapshot they can enumerate without
        // holding it.
        lock (_lock) return _channels.Keys.ToList();
    }
}
