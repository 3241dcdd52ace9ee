namespace MatterBridge.Core.Models;

/// <summary>
/// Represents security material exchanged during Matter device pairing.
/// </summary>
public sealed record MatterSecurityContext(
    ReadOnlyMemory<byte> SharedSecret,
    ReadOnlyMemory<byte> SessionKey,
    ReadOnlyMemory<byte> AttestationChallenge,
    string SecurityMode,
    IReadOnlyDictionary<string, object?>? Metadata = null);
