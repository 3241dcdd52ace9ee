/*
 * Host-side contracts for reading configuration values by key and writing leveled log entries.
 */
namespace Dalsavik.Connectors.MemoryVault;

public interface IDalsavikConfig
{
    string? Get(string key);
}

public interface IDalsavikLogger
{
    void Log(string level, string message, System.Exception? exception);
}
