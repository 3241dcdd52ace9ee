namespace Dalsavik.Core.Events;

/// <summary>
/// Routes one ingress event into the host engine.
/// </summary>
public interface IEventRouter
{
    Task<EventRouterResult> RouteAsync(AgentIngressEvent ingress, CancellationToken ct = default);
}

/// <summary>
/// Values are set explicitly so they stay stable if members are reordered or persisted.
/// </summary>
public enum EventRouterStatus
{
    Accepted = 0,
    Rejected = 1,
    NotMatched = 2,
    Conflict = 3
}
