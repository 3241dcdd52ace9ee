namespace MatterBridge.Core.Models;

/// <summary>
/// Represents runtime PASE session state.
/// </summary>
public sealed record MatterSessionContext(
    ushort SessionId,
    uint MessageCounter,
    ReadOnlyMemory<byte> SessionKey,
    ulong PeerNodeId = 0,
    ulong LocalNodeId = 0,
    DateTimeOffset? CreatedAt = null,
    DateTimeOffset? ExpiresAt = null,
    IReadOnlyDictionary<string, object?>? Metadata = null);
