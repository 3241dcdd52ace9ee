namespace Dalsavik.Core.Engine;

/// <summary>A log line a runtime agent ships with its heartbeat.</summary>
public class AgentLogLine
{
    public DateTime Timestamp { get; set; }
    public string Level { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? Source { get; set; }
    public string? ServiceId { get; set; }
    public string? JobId { get; set; }
}

/// <summary>An activity event as an agent reports it.</summary>
public class AgentActivityEvent
{
    public string EventType { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Severity { get; set; } = "info";
    public DateTime Timestamp { get; set; }
    public long? CommandId { get; set; }
    public string? JobId { get; set; }
}

/// <summary>An activity event as the server stores it.</summary>
public class AgentActivityEntry
{
    public long Id { get; set; }
    public string AgentId { get; set; } = string.Empty;
    public string EventType { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Severity { get; set; } = "info";
    public DateTime Timestamp { get; set; }
    public long? CommandId { get; set; }
    public string? JobId { get; set; }
}

public static class AgentActivityEventTypes
{
    public const string CommandQueued = "CommandQueued";
}

/// <summary>A command queued for a runtime agent, picked up with its next heartbeat.</summary>
public class AgentCommand
{
    public long Id { get; set; }
    public string AgentId { get; set; } = string.Empty;
    public string CommandType { get; set; } = string.Empty;
    public string? Payload { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedByUserId { get; set; }
    public DateTime? PickedUpAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public bool? Success { get; set; }
    public string? ResultMessage { get; set; }
}

/// <summary>Marker for the host's device health monitor.</summary>
public interface IDeviceHealthMonitor
{
}

public static class BearerAuthHelper
{
    /// <summary>Returns the token of an "Authorization: Bearer x" header, or null.</summary>
    public static string? TryExtractBearerToken(string? authorizationHeader)
    {
        if (string.IsNullOrWhiteSpace(authorizationHeader)) return null;
        const string prefix = "Bearer ";
        if (!authorizationHeader.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
        var token = authorizationHeader[prefix.Length..].Trim();
        return token.Length == 0 ? null : token;
    }
}
