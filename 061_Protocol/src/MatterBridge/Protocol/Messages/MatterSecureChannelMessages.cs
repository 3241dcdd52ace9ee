/*
 * Holds flag, session id and opcode constants for the message layers. The packet header codec
 * reads MatterPacketMessageFlags, MatterPacketSecurityFlags and MatterSessionIds, so changing them
 * changes the wire format. Several flag types share meanings at different bit positions, such as a
 * vendor id at 0x01 here and 0x10 in the exchange header flags. A value from one therefore cannot
 * stand in for another.
 */
using System;

namespace MatterBridge.Protocol.Messages;

[Flags]
public enum MatterMessageHeaderFlags : ushort
{
    None = 0,
    SourceNodeId = 0x0004,
    DestinationNodeId = 0x0008,
    DestinationGroupId = 0x0010,
    Reserved = 0x0020,
    SecuredExtension = 0x0040,
    SessionPresent = 0x0080,
    SessionTypeMask = 0x0300,
    SessionTypeUnicast = 0x0000,
    SessionTypeGroup = 0x0100,
    SessionTypeSecureUnicast = 0x0200,
    SessionTypeSecureGroup = 0x0300,
    MessageCounter = 0x0400,
    SourceNodeId64 = 0x0800,
    DestinationNodeId64 = 0x1000,
    AckMessageCounter = 0x2000,
    Secured = 0x4000,
    VersionMask = 0x0003,
}

[Flags]
public enum MatterExchangeFlags : byte
{
    None = 0x00,
    Initiator = 0x01,
    IsAck = 0x02,
    NeedsAck = 0x04,
    Reliable = 0x08,
    IsFragment = 0x10,
    SecureSession = 0x20,
    TxnReport = 0x40,
    ExchangeFlagMask = 0x0F,
}

public static class MatterSessionIds
{
    public const ushort Unsecured = 0;
}

[Flags]
public enum MatterPayloadHeaderFlags : byte
{
    None = 0x00,
    VendorIdPresent = 0x01,
    AckMessage = 0x02,
    SecuredExtension = 0x04,
    ExchangeFlagsMask = 0xF0,
}

/// <summary>
/// The version sits in the high nibble, source node id presence at 0x04 and destination size in the
/// low two bits. So 0x15 reads as version 1, source present and an 8-byte destination node.
/// </summary>
public static class MatterPacketMessageFlags
{
    public const byte VersionShift = 4;
    public const byte VersionMask = 0xF0;
    public const byte SourceNodeIdPresent = 0x04;
    public const byte DestinationSizeMask = 0x03;
    public const byte DestinationSizeNone = 0x00;
    public const byte DestinationSizeNodeId64 = 0x01;
    public const byte DestinationSizeGroupId16 = 0x02;
}

/// <summary>
/// The low two bits hold the session type; any nonzero type makes IsEncrypted treat the packet as
/// secured whatever its session id.
/// </summary>
public static class MatterPacketSecurityFlags
{
    public const byte SessionTypeMask = 0x03;
    public const byte SessionTypeUnicast = 0x00;
    public const byte SessionTypeGroup = 0x01;
    public const byte PrivacyFlag = 0x80;
    public const byte ControlFlag = 0x40;
    public const byte ExtensionsFlag = 0x20;
}

/// <summary>
/// Opcodes for protocol id 0: a standalone ack, PBKDF and PAKE handshake steps at 0x20–0x25, and
/// Sigma steps at 0x30–0x32 matching MatterCaseProtocolOpcodes.
/// </summary>
public static class MatterSecureChannelProtocol
{
    public const ushort ProtocolId = 0x0000;
    public const byte MrpStandaloneAckOpcode = 0x10;

    public const byte PbkdfParamRequestOpcode = 0x20;
    public const byte PbkdfParamResponseOpcode = 0x21;
    public const byte PasePake1Opcode = 0x22;
    public const byte PasePake2Opcode = 0x23;
    public const byte PasePake3Opcode = 0x24;
    public const byte PaseFinishOpcode = 0x25;

    public const byte Sigma1Opcode = 0x30;
    public const byte Sigma2Opcode = 0x31;
    public const byte Sigma3Opcode = 0x32;
}

public static class MatterCaseProtocolOpcodes
{
    public const byte Sigma1 = 0x30;
    public const byte Sigma2 = 0x31;
    public const byte Sigma3 = 0x32;
}
