namespace MatterBridge.Tlv.Models;

/// <summary>
/// Matter TLV element type bit values.
/// </summary>
public enum TlvElementType : byte
{
    /// <summary>
    /// Values match the low four bits of the control byte that GetElementType extracts.
    /// </summary>
    SignedInt = 0x00,
    UnsignedInt = 0x01,
    Boolean = 0x02,
    Utf8String = 0x03,
    ByteString = 0x04,
    Null = 0x05,
    Structure = 0x06,
    Array = 0x07,
    List = 0x08,
    /// <summary>
    /// Marks the close of the innermost open Structure, Array or List.
    /// </summary>
    EndOfContainer = 0x0F
}
