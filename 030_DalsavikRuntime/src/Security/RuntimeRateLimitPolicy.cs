/*
 * Fixed agent-pairing limit of ten requests per five-minute window, matching TryAcquire's
 * maxRequests and window parameters.
 */
namespace Dalsavik.Runtime.Security;

public static class RuntimeRateLimitPolicy
{
   public static (int MaxRequests, TimeSpan Window) AgentPairing { get; } =
      (MaxRequests: 10, Window: TimeSpan.FromMinutes(5));
}
