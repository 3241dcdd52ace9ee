namespace MatterBridge.Core.Models.Thread;

/// <summary>
/// Represents Thread Active Operational Dataset security policy fields.
/// </summary>
/// <param name="RotationTimeMinutes">The Thread key rotation time in minutes.</param>
/// <param name="OutOfBandFlags">The Thread security policy out-of-band flags.</param>
public sealed record ThreadSecurityPolicy(ushort RotationTimeMinutes, byte OutOfBandFlags);
