/*
 * Provides two IMemoryVaultLogger implementations: one discards every message, and one writes each
 * message to the console with a level prefix.
 */
namespace MemoryVault.Core.Implementations;

using MemoryVault.Core.Abstractions;

public sealed class NullMemoryVaultLogger : IMemoryVaultLogger
{
    /// <summary>
    /// The logger keeps no state, so a single shared instance serves every caller.
    /// </summary>
    public static NullMemoryVaultLogger Instance { get; } = new();

    public void Debug(string message)
    {
    }

    public void Info(string message)
    {
    }

    public void Warn(string message)
    {
    }

    public void Error(string message, Exception? exception = null)
    {
    }
}

public sealed class ConsoleMemoryVaultLogger : IMemoryVaultLogger
{
    public void Debug(string message) => Console.WriteLine("[DBG] " + message);
    public void Info(string message) => Console.WriteLine("[INF] " + message);
    public void Warn(string message) => Console.WriteLine("[WRN] " + message);
    /// <summary>
    /// Only the exception's message is appended; the stack trace and inner exceptions are not
    /// written.
    /// </summary>
    public void Error(string message, Exception? exception = null)
        => Console.WriteLine("[ERR] " + message + (exception == null ? "" : " :: " + exception.Message));
}
