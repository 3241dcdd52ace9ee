namespace Dalsavik.Runtime;

/// <summary>
/// Singleton in-memory flag controlling whether the Runtime executes jobs.
/// </summary>
public sealed class RuntimeAgentGate
{
    // Volatile so reads/writes participate in .NET memory-model visibility — no locks needed
    // because the reader and the writer can race harmlessly.
    private volatile bool _isPaused;

    /// <summary>
    /// A reader may see the old value briefly after Pause or Resume; the gate is advisory per
    /// check, not a barrier.
    /// </summary>
    public bool IsPaused => _isPaused;

    public void Pause()  => _isPaused = true;
    public void Resume() => _isPaused = false;
}
