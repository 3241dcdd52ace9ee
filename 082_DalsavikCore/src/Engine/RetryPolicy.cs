/*
 * Plain retry settings, defaulting to three attempts, 5 to 60 second delays and exponential
 * backoff on.
 */
namespace Dalsavik.Core.Engine;

public class RetryPolicy
{
    public int MaxAttempts { get; set; } = 3;
    public int BaseDelaySeconds { get; set; } = 5;
    public int MaxDelaySeconds { get; set; } = 60;
    public bool ExponentialBackoff { get; set; } = true;
}
