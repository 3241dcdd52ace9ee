namespace MatterBridge.Tlv.Models;

/// <summary>
/// Matter TLV tag control modes.
/// </summary>
public enum TlvTagControl : byte
{
    /// <summary>
    /// Values match the three high bits of the control byte; the tag byte length follows from each
    /// mode.
    /// </summary>
    Anonymous = 0x00,
    ContextSpecific = 0x01,
    CommonProfile2Bytes = 0x02,
    CommonProfile4Bytes = 0x03,
    FullyQualified6Bytes = 0x04,
    FullyQualified8Bytes = 0x05,
    ImplicitProfile2Bytes = 0x06,
    ImplicitProfile4Bytes = 0x07
}
