using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Dalsavik.Runtime;

/// <summary>
/// The agent's persistent identity, loaded from <c>identity.json</c> alongside
/// <c>appsettings.json</c>. If the file does not exist, a new random identity
/// is generated and written on first start — subsequent starts reuse the same
/// AgentId so it is stable in the Control Plane registry.
/// </summary>
public sealed class AgentIdentity
{
    public string AgentId { get; private init; } = string.Empty;
    public string DisplayName { get; private init; } = string.Empty;

    /// <summary>
    /// Private so instances only come from Load, which guarantees a non-blank AgentId.
    /// </summary>
    private AgentIdentity() { }

    /// <summary>
    /// Logger used only when <c>Load</c> has to emit a diagnostic about malformed
    /// identity files. Defaults to a no-op logger.
    /// The fallback to "generate fresh identity" path is intentional —
    /// a corrupt <c>identity.json</c> must not block agent startup.
    /// </summary>
    private static readonly ILogger _log = NullLogger.Instance;

    /// <summary>
    /// Case-insensitive read with camelCase write means files written here round-trip, and
    /// hand-edited PascalCase keys still load.
    /// </summary>
    private static readonly JsonSerializerOptions _opts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>
    /// Loads the identity from <paramref name="filePath"/>.
    /// Creates a new random AgentId and writes the file if it does not exist
    /// or cannot be parsed.
    /// </summary>
    public static AgentIdentity Load(string filePath)
    {
        // Only a file that parses and has a non-blank AgentId is reused; a missing file, a JSON
        // null or a blank AgentId all fall through to generating and overwriting a fresh identity.
        if (File.Exists(filePath))
        {
            try
            {
                // Only JsonException is caught here, so an unreadable file (permissions, IO
                // failure) propagates out of Load instead of replacing the identity.
                var json = File.ReadAllText(filePath);
                var raw  = JsonSerializer.Deserialize<IdentityFile>(json, _opts);
                if (raw is not null && !string.IsNullOrWhiteSpace(raw.AgentId))
                {
                    return new AgentIdentity
                    {
                        AgentId     = raw.AgentId,
                        DisplayName = string.IsNullOrWhiteSpace(raw.DisplayName)
                            ? Environment.MachineName
                            : raw.DisplayName,
                    };
                }
            }
            catch (JsonException ex)
            {
                // File exists but its contents are unparseable. Fall through to
                // "generate fresh" but log it. File-system errors are not
                // swallowed — they bubble up so the host startup fails fast.
                _log.LogDebug(ex,
                    "[AgentIdentity] Identity file malformed — generating new identity.");
            }
        }

        // Generate new identity
        var identity = new AgentIdentity
        {
            AgentId     = $"agent-{Guid.NewGuid():N}",
            DisplayName = Environment.MachineName,
        };

        // Persist so the same AgentId survives restarts
        try
        {
            // A blank DisplayName in the file is replaced with the machine name at load time but
            // is not written back.
            var raw = new IdentityFile { AgentId = identity.AgentId, DisplayName = identity.DisplayName };
            File.WriteAllText(filePath, JsonSerializer.Serialize(raw, _opts));
        }
        catch (Exception ex)
        {
            // Non-fatal — AgentId will change on next restart, but the agent can still run.
            _log.LogDebug(ex,
                "[AgentIdentity] Could not persist identity file (non-fatal).");
        }

        return identity;
    }

    /// <summary>
    /// Separate mutable DTO so the public type keeps init-only properties while the serializer can
    /// still set values.
    /// </summary>
    private sealed class IdentityFile
    {
        public string AgentId     { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
    }
}
