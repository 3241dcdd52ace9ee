namespace Dalsavik.Core.Engine;

public sealed class EscalationEvent
{
    public string WorkflowName { get; init; } = string.Empty;
    public int WorkflowId { get; init; }
    public string RunId { get; init; } = string.Empty;
    public string NodeId { get; init; } = string.Empty;
    public string RealWorldEffectSummary { get; init; } = string.Empty;
    public int ElapsedWaitSeconds { get; init; }
    public int TimeoutSeconds { get; init; }
    /// <summary>
    /// Null until assigned; callers must set it.
    /// </summary>
    public EscalationTarget Target { get; init; } = null!;
    public DateTime EscalatedAt { get; init; } = DateTime.UtcNow;
}

public sealed class EscalationTarget
{
    public EscalationTargetKind Kind { get; set; } = EscalationTargetKind.Role;
    public string Value { get; set; } = string.Empty;

    /// <summary>Optional label shown in Studio; user chips store username in Value and a human label here.</summary>
    public string? DisplayName { get; set; }

    /// <summary>UI label — human name when the target is a resolved user chip.</summary>
    public string Label => !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName! : Value;

    /// <summary>
    /// Kind:Value form, e.g. "Role:ops"; DisplayName is not included.
    /// </summary>
    public override string ToString() => $"{Kind}:{Value}";
}
