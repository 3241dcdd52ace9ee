namespace Dalsavik.Api.Models;

/// <summary>Body of POST /api/agents/{agentId}/commands.</summary>
public sealed class EnqueueAgentCommandRequest
{
    /// <summary>Cancel, Pause, Resume or Shutdown.</summary>
    public string CommandType { get; set; } = "";
    public string? Payload { get; set; }
}
