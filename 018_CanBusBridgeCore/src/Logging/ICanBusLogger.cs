namespace CanBusBridge.Core.Logging;

/// <summary>
/// Defines the logging contract used by CanBusBridge.Core.
/// </summary>
public interface ICanBusLogger
{
    /// <summary>
    /// Writes a log entry.
    /// </summary>
    /// <param name="entry">Structured log entry.</param>
    void Log(CanBusLogEntry entry);
}
