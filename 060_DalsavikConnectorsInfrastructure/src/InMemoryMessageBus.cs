/*
 * Delivers messages within the process by giving each subscriber its own unbounded channel, kept
 * in a per-topic list in _topicChannels. Publishing copies the topic's list under _lock and writes
 * the same message instance into every channel in the copy. Both SubscribeAsync and
 * WaitForNextAsync register a channel, read from it, and in a finally block unregister and
 * complete it. _lock guards every change to the per-topic lists, and Dispose completes all
 * channels so that open readers finish.
 */
using Dalsavik.Core.Messaging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dalsavik.Connectors.Infrastructure;

public sealed class InMemoryMessageBus : IMessageBus, IDisposable
{
    private static readonly ILogger _log = NullLogger.Instance;

    private readonly ConcurrentDictionary<string, List<Channel<WorkflowMessage>>> _topicChannels = new();
    private readonly object _lock = new();

    public Task PublishAsync(string topic, WorkflowMessage message, CancellationToken ct = default)
    {
        // The one instance goes to all subscribers, so the topic is set once before the fan-out.
        message.Topic = topic;

        List<Channel<WorkflowMessage>> snapshot;
        lock (_lock)
        {
            // A topic with no subscribers drops the message; nothing is buffered for later
            // subscribers.
            if (!_topicChannels.TryGetValue(topic, out var channels) || channels.Count == 0)
                return Task.CompletedTask;

            // Writing to a copy outside the lock lets subscribers join or leave during the fan-out
            // without changing the list being enumerated.
            snapshot = channels.ToList();
        }

        foreach (var ch in snapshot)
            ch.Writer.TryWrite(message);

        return Task.CompletedTask;
    }

    public async IAsyncEnumerable<WorkflowMessage> SubscribeAsync(
        string topic,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Iterator code runs on the first MoveNextAsync, so messages published before enumeration
        // starts are missed.
        var channel = CreateSubscriberChannel(topic);
        try
        {
            await foreach (var message in channel.Reader.ReadAllAsync(ct))
                yield return message;
        }
        finally
        {
            // Runs on cancellation, on break or on disposing the enumerator, so channels of
            // abandoned subscribers don't keep receiving.
            RemoveSubscriberChannel(topic, channel);
        }
    }

    public async Task<WorkflowMessage?> WaitForNextAsync(
        string topic,
        int timeoutMs = 5000,
        CancellationToken ct = default)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // With the default of 5000, the read gives up after five seconds or earlier if ct is
        // canceled, and the method then returns null.
        cts.CancelAfter(timeoutMs);
        var channel = CreateSubscriberChannel(topic);
        try
        {
            return await channel.Reader.ReadAsync(cts.Token);
        }
        catch (OperationCanceledException ex)
        {
            _log.LogDebug(
                ex,
                "[InMemoryMessageBus] WaitForNext timed out or canceled for topic '{Topic}'.",
                topic);
            return null;
        }
        finally
        {
            // The channel lives for one message only; anything published after it returns is not
            // kept.
            RemoveSubscriberChannel(topic, channel);
        }
    }

    public IReadOnlyList<string> ActiveTopics
    {
        get { lock (_lock) return _topicChannels.Keys.ToList(); }
    }

    private Channel<WorkflowMessage> CreateSubscriberChannel(string topic)
    {
        var channel = Channel.CreateUnbounded<WorkflowMessage>();
        lock (_lock)
        {
            if (!_topicChannels.TryGetValue(topic, out var channels))
                _topicChannels[topic] = channels = [];

            channels.Add(channel);
        }
        return channel;
    }

    private void RemoveSubscriberChannel(string topic, Channel<WorkflowMessage> ch)
    {
        lock (_lock)
        {
            if (_topicChannels.TryGetValue(topic, out var channels))
            {
                channels.Remove(ch);
                // Empty topics are dropped, so ActiveTopics lists only topics that currently have
                // a subscriber.
                if (channels.Count == 0)
                    _topicChannels.TryRemove(topic, out _);
            }
        }
        // Completing the writer ends any reader still waiting and makes later publishes to a stale
        // copy fail quietly.
        ch.Writer.TryComplete();
    }

    public void Dispose()
    {
        lock (_lock)
        {
            foreach (var channels in _topicChannels.Values)
                foreach (var ch in channels)
                    ch.Writer.TryComplete();
            _topicChannels.Clear();
        }
    }
}
