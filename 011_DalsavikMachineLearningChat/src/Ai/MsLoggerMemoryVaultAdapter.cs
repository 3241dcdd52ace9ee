/*
 * Adapts MemoryVault's logger interface to Microsoft.Extensions.Logging by forwarding each call to
 * one wrapped ILogger at the matching level.
 */
using MemoryVault.Core.Abstractions;
using Microsoft.Extensions.Logging;

namespace Dalsavik.MachineLearning.Chat.Ai;

/// <summary>Bridges MemoryVault background logger to <see cref="ILogger"/>.</summary>
internal sealed class MsLoggerMemoryVaultAdapter : IMemoryVaultLogger
{
    private readonly ILogger _logger;
    public MsLoggerMemoryVaultAdapter(ILogger logger) => _logger = logger;

    /// <summary>
    /// Passing the text as a {Message} argument rather than as the template stops braces in
    /// messages from being parsed as placeholders.
    /// </summary>
    public void Debug(string message) => _logger.LogDebug("{Message}", message);
    public void Info(string message) => _logger.LogInformation("{Message}", message);
    public void Warn(string message) => _logger.LogWarning("{Message}", message);
    public void Error(string message, Exception? exception = null) =>
        _logger.LogError(exception, "{Message}", message);
}
