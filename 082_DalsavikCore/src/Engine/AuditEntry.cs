namespace Dalsavik.Core.Engine;

/// <summary>One line of a run's audit log.</summary>
public class AuditEntry
{
    public string NodeId { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public bool IsError { get; set; }
    public string OperatorId { get; set; } = string.Empty;
    public string OperatorRole { get; set; } = string.Empty;
    /// <summary>
    /// Timestamp is default(DateTime) until a caller sets it; this class does not fix its kind.
    /// </summary>
    public DateTime Timestamp { get; set; }
}
