using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalsavik.Core.Engine;

/// <summary>
/// Shared JSON options + helper for parsing wire-format Status fields on agent
/// heartbeat / register payloads.
///
/// Devices may send the status either as the enum name (<c>"status": "Idle"</c>)
/// or as its numeric ordinal (<c>"status": 1</c>). This file pins one set of
/// options used by every endpoint that consumes device payloads, plus a lenient
/// parser that accepts both forms (and falls back to Idle on anything
/// genuinely unparseable).
/// </summary>
public static class HeartbeatJson
{
    /// <summary>
    /// Singleton options shared by all device-facing endpoints. Property naming
    /// is camelCase to match the firmware; <see cref="AgentStatus"/> is
    /// configured to deserialise from "Idle"/"idle"/"IDLE" interchangeably,
    /// and to round-trip through the same string name when reserialised.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    /// <summary>
    /// Builds a fresh instance each call; Options holds the single shared one so converter caches
    /// are reused.
    /// </summary>
    public static JsonSerializerOptions CreateOptions() => new()
    {
        PropertyNamingPolicy      = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters =
        {
            new JsonStringEnumConverter()
        }
    };

    /// <summary>
    /// Lenient parser for agent status. Accepts:
    /// <list type="bullet">
    ///   <item><c>"Idle"</c>, <c>"idle"</c>, <c>"IDLE"</c>, <c>"Offline"</c>, etc. (case-insensitive names)</item>
    ///   <item><c>0</c>, <c>1</c>, <c>2</c> — underlying ordinal as a number or numeric string</item>
    /// </list>
    /// Anything else (typos, whitespace-only) collapses to <see cref="AgentStatus.Idle"/>
    /// so the agent is still listed in the registry — the caller logs the raw value so
    /// the operator can see what was sent and fix the firmware/script accordingly.
    /// </summary>
    public static AgentStatus ParseStatus(string? value)
    {
        // Null, empty and whitespace all map to Idle before any parsing is tried.
        if (string.IsNullOrWhiteSpace(value)) return AgentStatus.Idle;

        // TryParse also accepts numeric strings and comma lists of names, so IsDefined is needed
        // to reject an undefined value like "99".
        if (Enum.TryParse<AgentStatus>(value, ignoreCase: true, out var byName) && Enum.IsDefined(byName))
            return byName;

        // Reached only when the name path failed, for example a number outside the defined range,
        // which then also falls through to Idle.
        if (int.TryParse(value, out var byOrdinal) && Enum.IsDefined(typeof(AgentStatus), byOrdinal))
            return (AgentStatus)byOrdinal;

        // Unparseable input never throws; it degrades to Idle.
        return AgentStatus.Idle;
    }
}
