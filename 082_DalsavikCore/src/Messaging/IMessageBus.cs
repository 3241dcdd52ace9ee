/*
 * Topic-based message bus: publish a WorkflowMessage to a topic, stream a topic's messages, or
 * wait for the next one, by default up to 5,000 ms.
 */
namespace Dalsavik.Core.Messaging;

public interface IMessageBus
{
    Task                              PublishAsync(string topic, WorkflowMessage message, CancellationToken ct = default);
    IAsyncEnumerable<WorkflowMessage> SubscribeAsync(string topic, CancellationToken ct = default);
    Task<WorkflowMessage>             WaitForNextAsync(string topic, int timeoutMs = 5_000, CancellationToken ct = default);
    IReadOnlyList<string>             ActiveTopics { get; }
}
