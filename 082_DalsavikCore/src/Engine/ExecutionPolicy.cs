using Dalsavik.Core.Persistence;

namespace Dalsavik.Core.Engine;

/// <summary>
/// Per-workflow execution policy — retry, breaker, SLA — together with the mode and
/// the owning user / workspace the policy belongs to.
/// </summary>
public class ExecutionPolicy
{
    /// <summary>
    /// Mode, owner and workspace let the same policy shape be looked up per run kind and per owner.
    /// </summary>
    public ExecutionMode Mode { get; set; }
    public string? OwnerUserId { get; set; }
    public string? OwnerWorkspaceId { get; set; }

    /// <summary>
    /// Defaults give a usable retry and breaker policy even when none is configured.
    /// </summary>
    public RetryPolicy Retry { get; set; } = new();
    public CircuitBreakerPolicy CircuitBreaker { get; set; } = new();

    /// <summary>
    /// Workflow-level SLA for human approval gates. Default leaves an approval pending forever
    /// (operator-decides), so any existing workflow that responds to "leave approvals open
    /// until someone acts" keeps that behaviour. See <see cref="ApprovalTimeoutPolicy"/>.
    /// </summary>
    public ApprovalTimeoutPolicy ApprovalTimeout { get; set; } = new();
}
