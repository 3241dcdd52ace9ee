namespace CanBusBridge.Core.Logging;

/// <summary>
/// Logger implementation that forwards log entries to a delegate.
/// </summary>
public sealed class DelegateCanBusLogger : ICanBusLogger
{
    /// <summary>
    /// Every entry goes to this one delegate, so whatever it does with an entry, including
    /// throwing, reaches the caller of Log.
    /// </summary>
    private readonly Action<CanBusLogEntry> _write;

    /// <summary>
    /// Initializes a new instance of the <see cref="DelegateCanBusLogger"/> class.
    /// </summary>
    /// <param name="write">Delegate used to persist or forward log entries.</param>
    public DelegateCanBusLogger(Action<CanBusLogEntry> write)
    {
        // No null check is made here; a null delegate only fails later, on the first Log call.
        _write = write;
    }

    /// <inheritdoc />
    public void Log(CanBusLogEntry entry)
    {
        _write(entry);
    }
}
