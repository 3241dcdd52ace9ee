/*
 * Thin wrappers that log a caught exception, or a decision, with a bracketed component tag.
 * Passing detail replaces the fixed suffix with the detail text.
 */
using Microsoft.Extensions.Logging;

namespace Dalsavik.Core.Logging;

/// <summary>Structured helpers for non-fatal diagnostics (replaces bare catch-and-continue).</summary>
public static class DiagnosticLog
{
    public static void DebugCatch(ILogger logger, Exception ex, string component, string phase, string? detail = null)
    {
        // Detail is passed as a template argument rather than spliced into the template, so braces
        // inside it are not read as placeholders.
        if (detail == null)
            logger.LogDebug(ex, "[{Component}] {Phase} — non-fatal", component, phase);
        else
            logger.LogDebug(ex, "[{Component}] {Phase} — {Detail}", component, phase, detail);
    }

    /// <summary>
    /// Warning level; the message contains "failed" whether or not detail is given.
    /// </summary>
    public static void WarnCatch(ILogger logger, Exception ex, string component, string phase, string? detail = null)
    {
        if (detail == null)
            logger.LogWarning(ex, "[{Component}] {Phase} failed", component, phase);
        else
            logger.LogWarning(ex, "[{Component}] {Phase} failed — {Detail}", component, phase, detail);
    }

    public static void ErrorCatch(ILogger logger, Exception ex, string component, string phase, string? detail = null)
    {
        if (detail == null)
            logger.LogError(ex, "[{Component}] {Phase} error", component, phase);
        else
            logger.LogError(ex, "[{Component}] {Phase} error — {Detail}", component, phase, detail);
    }

    /// <summary>
    /// No exception argument: this records a choice that was made, not a failure.
    /// </summary>
    public static void DebugDecision(ILogger logger, string component, string decision, string? detail = null)
    {
        if (detail == null)
            logger.LogDebug("[{Component}] {Decision}", component, decision);
        else
            logger.LogDebug("[{Component}] {Decision} — {Detail}", component, decision, detail);
    }
}
