namespace MatterBridge.Security.Crypto;

/// <summary>
/// Result of Pake1: our pA and the ephemeral private value X.
/// </summary>
public readonly record struct Spake2Round1(byte[] PA, byte[] XPrivate, ulong W0);
