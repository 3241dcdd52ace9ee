namespace MatterBridge.Core.Models;

/// <summary>
/// Decoded Matter message payload and transport metadata.
/// </summary>
public sealed record MatterDecodedMessage(
    uint SessionId,
    uint MessageCounter,
    ushort ExchangeId,
    uint ProtocolId,
    byte Opcode,
    byte PayloadFlags,
    uint? AckMessageCounter,
    byte SecurityFlags,
    ushort MessageFlags,
    ReadOnlyMemory<byte> Payload);
