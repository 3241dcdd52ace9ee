/*
 * Builds a MatterLogEntry stamped with the current UTC time and hands it to a logger. Each helper
 * extends a nullable logger and uses a null-conditional call, so calling one on a null logger does
 * nothing. Callers can therefore hold an optional logger without null checks.
 */
using System;
using System.Collections.Generic;

namespace MatterBridge.Core.Logging;

public static class MatterLoggerExtensions
{
    public static void Trace(this IMatterLogger? logger, string category, string message, IReadOnlyDictionary<string, object>? state = null)
    {
        logger?.Log(new MatterLogEntry(DateTimeOffset.UtcNow, MatterLogLevel.Trace, message, Category: category, State: state));
    }

    public static void Debug(this IMatterLogger? logger, string category, string message, IReadOnlyDictionary<string, object>? state = null)
    {
        logger?.Log(new MatterLogEntry(DateTimeOffset.UtcNow, MatterLogLevel.Debug, message, Category: category, State: state));
    }

    public static void Information(this IMatterLogger? logger, string category, string message, IReadOnlyDictionary<string, object>? state = null)
    {
        logger?.Log(new MatterLogEntry(DateTimeOffset.UtcNow, MatterLogLevel.Information, message, Category: category, State: state));
    }

    /// <summary>
    /// Takes state before exception, while Error takes them the other way round, so positional
    /// calls must follow each method's own order.
    /// </summary>
    public static void Warning(this IMatterLogger? logger, string category, string message, IReadOnlyDictionary<string, object>? state = null, Exception? exception = null)
    {
        logger?.Log(new MatterLogEntry(DateTimeOffset.UtcNow, MatterLogLevel.Warning, message, exception, category, state));
    }

    /// <summary>
    /// The exception and category are passed positionally, matching the record's parameter order.
    /// </summary>
    public static void Error(this IMatterLogger? logger, string category, string message, Exception? exception = null, IReadOnlyDictionary<string, object>? state = null)
    {
        logger?.Log(new MatterLogEntry(DateTimeOffset.UtcNow, MatterLogLevel.Error, message, exception, category, state));
    }
}
