/*
 * Data shapes for routing incoming events: an ingress event from an agent, the router's outcome,
 * an HTTP-sourced route rule and a file-watch route. Router results are built through four factory
 * methods, each setting Status and only the fields that status uses.
 */
namespace Dalsavik.Core.Events;

public sealed class AgentIngressEvent
{
    /// <summary>
    /// Source and Type are required, so every object initializer must set both; all other fields
    /// are optional.
    /// </summary>
    public required IngressSource Source { get; init; }
    public required string Type { get; init; }
    public int? WorkflowId { get; init; }
    public string? WorkflowName { get; init; }
    public string? RunId { get; init; }
    public string? EventName { get; init; }
    public string? CorrelationId { get; init; }
    public string? MqttTopic { get; init; }
    public string? FilePath { get; init; }
    public object? Payload { get; init; }
}

public sealed class EventRouterResult
{
    public required EventRouterStatus Status { get; init; }
    public string? RunId { get; init; }
    public string? Action { get; init; }
    public string? Message { get; init; }

    /// <summary>
    /// Accepted carries the action taken and, optionally, a run id; Message stays null, while the
    /// other three factories set only Message.
    /// </summary>
    public static EventRouterResult Accepted(string action, string? runId = null) =>
        new() { Status = EventRouterStatus.Accepted, Action = action, RunId = runId };

    public static EventRouterResult Rejected(string message) =>
        new() { Status = EventRouterStatus.Rejected, Message = message };

    public static EventRouterResult NotMatched(string message) =>
        new() { Status = EventRouterStatus.NotMatched, Message = message };

    public static EventRouterResult Conflict(string message) =>
        new() { Status = EventRouterStatus.Conflict, Message = message };
}

public sealed class EventRouteRule
{
    /// <summary>
    /// A rule that omits Source is treated as "http".
    /// </summary>
    public string Source { get; init; } = "http";
    public string? Type { get; init; }
    public int? WorkflowId { get; init; }
    public string? WorkflowName { get; init; }
}

public sealed class FileWatchRoute
{
    public string Path { get; init; } = "";
    public string? Filter { get; init; }
    /// <summary>
    /// Type has no real default; the null-forgiving initializer leaves it null unless the caller
    /// sets it.
    /// </summary>
    public string Type { get; init; } = null!;
    public int? WorkflowId { get; init; }
    public string? WorkflowName { get; init; }
    public bool IncludeSubdirectories { get; init; }
}
