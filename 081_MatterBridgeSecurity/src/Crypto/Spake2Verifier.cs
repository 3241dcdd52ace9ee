namespace MatterBridge.Security.Crypto;

/// <summary>
/// Password-derived SPAKE2+ verifier value (w0 scalar, L = w1*G).
/// </summary>
public readonly record struct Spake2Verifier(ulong W0, byte[] W1, byte[] L);
