namespace MatterBridge.Security.Crypto;

/// <summary>
/// Result of Pake2: the peer's pB and the raw shared secret Z.
/// </summary>
public readonly record struct Spake2Round2(byte[] PB, byte[] YPrivate, byte[] SharedSecret);
