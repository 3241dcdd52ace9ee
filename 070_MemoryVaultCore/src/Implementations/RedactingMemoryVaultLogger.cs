using MemoryVault.Core.Abstractions;

namespace MemoryVault.Core.Implementations;

/// <summary>Masks identifiers in every message before it reaches the wrapped logger.</summary>
public sealed class RedactingMemoryVaultLogger(IMemoryVaultLogger inner) : IMemoryVaultLogger
{
    public void Debug(string message) => inner.Debug(SensitiveDataProtector.RedactForLog(message));
    public void Info(string message) => inner.Info(SensitiveDataProtector.RedactForLog(message));
    public void Warn(string message) => inner.Warn(SensitiveDataProtector.RedactForLog(message));
    public void Error(string message, Exception? exception = null) => inner.Error(SensitiveDataProtector.RedactForLog(message), exception);
}
