/*
 * Four-level logging contract; only Error also takes an optional exception.
 */
namespace MemoryVault.Core.Abstractions;

/// <summary>
/// Structured logging surface.
/// </summary>
public interface IMemoryVaultLogger
{
    void Debug(string message);
    void Info(string message);
    void Warn(string message);
    void Error(string message, Exception? exception = null);
}
