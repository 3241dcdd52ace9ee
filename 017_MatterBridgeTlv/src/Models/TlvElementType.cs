namespace MatterBridge.Tlv.Models;

/// <summary>
/// Matter TLV element type bit values.
/// </summary>
public enum TlvElementType : byte
{
    /// <summary>
    /// Values match the low five bits of the control byte that GetElementType extracts, with the
    /// size field of integers, strings and booleans cleared.
    /// </summary>
    SignedInt = 0x00,
    UnsignedInt = 0x04,
    Boolean = 0x08,
    Utf8String = 0x0C,
    ByteString = 0x10,
    Null = 0x14,
    Structure = 0x15,
    Array = 0x16,
    List = 0x17,
    /// <summary>
    /// Marks the close of the innermost open Structure, Array or List.
    /// </summary>
    EndOfContainer = 0x18
}
