namespace CanBusBridge.Core.Logging;

/// <summary>
/// Logger implementation that discards all log entries.
/// </summary>
public sealed class NullCanBusLogger : ICanBusLogger
{
    /// <summary>
    /// Gets the singleton instance.
    /// </summary>
    public static NullCanBusLogger Instance { get; } = new();

    /// <inheritdoc />
    public void Log(CanBusLogEntry entry)
    {
    }
}
