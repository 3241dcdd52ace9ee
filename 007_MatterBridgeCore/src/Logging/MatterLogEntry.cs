/*
 * Immutable log record; the exception, category and state fields are optional and default to null.
 */
namespace MatterBridge.Core.Logging;

using System;
using System.Collections.Generic;

public sealed record MatterLogEntry(
    DateTimeOffset Timestamp,
    MatterLogLevel Level,
    string Message,
    Exception? Exception = null,
    string? Category = null,
    IReadOnlyDictionary<string, object>? State = null);
