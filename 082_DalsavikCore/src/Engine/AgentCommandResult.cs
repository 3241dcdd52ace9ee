namespace Dalsavik.Core.Engine;

/// <summary>Result reported by an agent after leasing a command.</summary>
public sealed class AgentCommandResult
{
    /// <summary>
    /// Identifies the leased command this result reports on.
    /// </summary>
    public long CommandId { get; set; }
    public bool Success { get; set; }
    /// <summary>Result JSON on success, error message on failure.</summary>
    public string? Message { get; set; }
}
