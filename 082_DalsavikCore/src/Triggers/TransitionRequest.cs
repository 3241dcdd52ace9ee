using System;

namespace Dalsavik.Core.Triggers;

/// <summary>Request to run a workflow in response to a trigger event.</summary>
public sealed class TransitionRequest
{
    public int WorkflowId { get; init; }
    /// <summary>
    /// IdempotencyKey is this event's EventId, so requests built from the same event share it while
    /// their RequestId differs.
    /// </summary>
    public required TriggerEvent OriginEvent { get; init; }

    /// <summary>Correlation id for tracing; generated if omitted.</summary>
    public string RequestId { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>Idempotency key to deduplicate duplicate trigger deliveries.</summary>
    public string IdempotencyKey => OriginEvent.EventId;

    public DateTime RequestedAt { get; init; } = DateTime.UtcNow;
}
