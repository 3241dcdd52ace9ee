namespace Dalsavik.Api.Models;

/// <summary>Metadata updated during lifecycle transitions (all optional).</summary>
public sealed class LifecycleTransitionRequest
{
    public DateTime? ValidatedAt { get; set; }
    public string? SafetyConfirmationRef { get; set; }
    /// <summary>
    /// These are carried as raw JSON strings, and nothing here parses or checks them.
    /// </summary>
    public string? ExecutionPolicyJson { get; set; }
    public string? TriggerConfigJson { get; set; }
}
