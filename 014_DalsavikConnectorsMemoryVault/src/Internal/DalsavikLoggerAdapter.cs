/*
 * Forwards MemoryVault log calls to the host logger, mapping each method to a lowercase level
 * name; only Error can carry an exception, and the others pass null.
 */
using MemoryVault.Core.Abstractions;

namespace Dalsavik.Connectors.MemoryVault.Internal;

internal sealed class DalsavikLoggerAdapter : IMemoryVaultLogger
{
    private readonly IDalsavikLogger _inner;
    public DalsavikLoggerAdapter(IDalsavikLogger inner) { _inner = inner; }
    public void Debug(string message) => _inner.Log("debug", message, null);
    public void Info(string message) => _inner.Log("info", message, null);
    public void Warn(string message) => _inner.Log("warn", message, null);
    public void Error(string message, System.Exception? exception = null) => _inner.Log("error", message, exception);
}
