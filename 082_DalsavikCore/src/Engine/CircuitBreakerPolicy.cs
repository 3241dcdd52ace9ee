/*
 * Circuit breaker settings, off by default, with a threshold of 5 and 30 open seconds.
 */
namespace Dalsavik.Core.Engine;

public class CircuitBreakerPolicy
{
    public bool Enabled { get; set; }
    public int FailureThreshold { get; set; } = 5;
    public int OpenDurationSeconds { get; set; } = 30;
}
