/*
 * Keeps circuit records in a process-wide concurrent dictionary keyed by workflow id and circuit
 * key, creating each record as Closed with zero failures on first lookup; nothing here removes
 * them.
 */
using System.Collections.Concurrent;

namespace Dalsavik.Connector.CircuitBreaker;

internal enum CircuitState { Closed, Open, HalfOpen }

internal sealed class CircuitBreakerRecord
{
    public CircuitState State { get; set; }
    public int FailureCount { get; set; }
    public DateTimeOffset? OpenedAt { get; set; }
}

internal static class CircuitBreakerStore
{
    private static readonly ConcurrentDictionary<string, CircuitBreakerRecord> Records = new();

    public static string BuildKey(int workflowId, string key) => $"{workflowId}:{key}";

    public static CircuitBreakerRecord Get(string storeKey) =>
        Records.GetOrAdd(storeKey, _ => new CircuitBreakerRecord());
}
