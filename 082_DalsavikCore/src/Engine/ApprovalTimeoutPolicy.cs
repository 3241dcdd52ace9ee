/*
 * Settings for an approval wait: mode, timeout seconds, optional escalation target and abort
 * state.
 */
namespace Dalsavik.Core.Engine;

public class ApprovalTimeoutPolicy
{
    public ApprovalTimeoutMode Mode { get; set; }
    public int TimeoutSeconds { get; set; }
    public EscalationTarget? EscalationTarget { get; set; }
    public ApprovalTimeoutAbortState AbortState { get; set; }
}
