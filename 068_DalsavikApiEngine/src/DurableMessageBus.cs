namespace Dalsavik.Api.Engine;

using Microsoft.Extensions.Logging;
using Dalsavik.Api.Data;
using Dalsavik.Core.Messaging;

/// <summary>
/// Decorator that wraps an InMemoryMessageBus with SQLite persistence via SqliteMessageOutbox.
///
/// On PublishAsync: writes to the outbox, publishes to the in-memory bus, then marks the
/// row as delivered. If the process crashes between publish and mark, ReplayUndeliveredAsync
/// will re-deliver the message on next startup — ensuring at-least-once delivery.
///
/// Subscribe is delegated unchanged to the inner in-memory bus.
/// ReplayUndeliveredAsync should be called once at startup before any adapters or workflows
/// begin publishing new messages.
/// </summary>
public sealed class DurableMessageBus : IMessageBus, IDisposable
{
    private readonly Dalsavik.Connectors.Infrastructure.InMemoryMessageBus _inner;
    private readonly SqliteMessageOutbox _outbox;
    private readonly ILogger<DurableMessageBus> _logger;

    public DurableMessageBus(
        Dalsavik.Connectors.Infrastructure.InMemoryMessageBus inner,
        SqliteMessageOutbox outbox,
        ILogger<DurableMessageBus> logger)
    {
        _inner  = inner;
        _outbox = outbox;
        _logger = logger;
    }

    public async Task PublishAsync(string topic, WorkflowMessage message, CancellationToken ct = default)
    {
        // A null rowId means no outbox row exists. The message is still published but has no
        // record to replay after a restart.
        var rowId = _outbox.TryWrite(topic, message);
        await _inner.PublishAsync(topic, message, ct);

        // The row is marked delivered only after the awaited in-memory publish has completed.
        if (rowId.HasValue)
            _outbox.TryMarkDelivered(rowId.Value);
    }

    public IAsyncEnumerable<WorkflowMessage> SubscribeAsync(string topic, CancellationToken ct = default)
        => _inner.SubscribeAsync(topic, ct);

    public Task<WorkflowMessage> WaitForNextAsync(string topic, int timeoutMs = 5000, CancellationToken ct = default)
        => _inner.WaitForNextAsync(topic, timeoutMs, ct);

    public IReadOnlyList<string> ActiveTopics => _inner.ActiveTopics;

    /// <summary>
    /// Replays messages that were written to the outbox but never marked delivered
    /// (e.g. due to a crash). Each re-delivered message goes through the in-memory bus
    /// normally, so all active subscribers receive it.
    /// Call this once at application startup, before adapters begin producing new messages.
    /// </summary>
    public async Task ReplayUndeliveredAsync(CancellationToken ct = default)
    {
        var undelivered = _outbox.GetUndelivered();
        if (undelivered.Count == 0)
            return;

        _logger.LogInformation(
            "DurableMessageBus: replaying {Count} undelivered message(s) from outbox.",
            undelivered.Count);

        // A row is marked only after its awaited publish succeeds. Failed rows stay undelivered
        // for the next startup replay.
        foreach (var (rowId, topic, message) in undelivered)
        {
            // Cancellation stops between messages, so rows not yet reached stay undelivered.
            if (ct.IsCancellationRequested) break;
            try
            {
                await _inner.PublishAsync(topic, message, ct);
                _outbox.TryMarkDelivered(rowId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "DurableMessageBus: failed to replay message {MessageId}.",
                    message.MessageId);
            }
        }
    }

    /// <summary>
    /// Only the inner bus is disposed; the outbox is not disposed here.
    /// </summary>
    public void Dispose() => _inner.Dispose();
}
