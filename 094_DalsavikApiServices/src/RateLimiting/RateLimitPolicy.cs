/*
 * Holds fixed pairs of maximum requests and window length, in the order
 * InProcessRateLimiter.TryAcquire takes them as its last two arguments.
 */
namespace Dalsavik.Api.Services.RateLimiting;

/// <summary>
/// Named rate-limit policies: (maxRequests, window).
/// </summary>
public static class RateLimitPolicy
{
    /// <summary>
    /// Login admits 10 requests in any 5-minute span. An 11th request inside that span is refused
    /// until the oldest timestamp is more than 5 minutes old.
    /// </summary>
    public static (int Max, TimeSpan Window) Login           { get; } = (10,  TimeSpan.FromMinutes(5));
    public static (int Max, TimeSpan Window) WorkflowRun     { get; } = (20,  TimeSpan.FromMinutes(1));
    public static (int Max, TimeSpan Window) WorkflowApprove { get; } = (30,  TimeSpan.FromMinutes(1));
    public static (int Max, TimeSpan Window) WorkflowArm     { get; } = (20,  TimeSpan.FromMinutes(1));
    public static (int Max, TimeSpan Window) Webhook         { get; } = (60,  TimeSpan.FromMinutes(1));
    public static (int Max, TimeSpan Window) AgentHeartbeat  { get; } = (10,  TimeSpan.FromMinutes(1));
    public static (int Max, TimeSpan Window) ShareAccess     { get; } = (30,  TimeSpan.FromMinutes(1));
    public static (int Max, TimeSpan Window) ShareTrigger    { get; } = (10,  TimeSpan.FromMinutes(1));
}
