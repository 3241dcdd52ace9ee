using System;

namespace Dalsavik.Core.Triggers;

/// <summary>Event payload delivered by a trigger to the runner.</summary>
public class TriggerEvent
{
    /// <summary>
    /// Generated per instance unless set. It also serves as TransitionRequest.IdempotencyKey.
    /// </summary>
    public string EventId { get; init; } = Guid.NewGuid().ToString("N");
    public string TriggerTypeId { get; init; } = string.Empty;
    public DateTime FiredAt { get; init; } = DateTime.UtcNow;
    public object? Payload { get; init; }
}
