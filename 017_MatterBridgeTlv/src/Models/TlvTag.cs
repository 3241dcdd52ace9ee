namespace MatterBridge.Tlv.Models;

/// <summary>
/// Represents a Matter TLV tag.
/// </summary>
public readonly record struct TlvTag(TlvTagControl Control, uint Value)
{
    /// <summary>Anonymous TLV tag.</summary>
    public static TlvTag Anonymous => new(TlvTagControl.Anonymous, 0);

    /// <summary>Creates a context tag.</summary>
    public static TlvTag Context(byte value) => new(TlvTagControl.ContextSpecific, value);

    /// <summary>Creates a common-profile tag (2-byte tag number encoding).</summary>
    public static TlvTag CommonProfile(ushort value) => new(TlvTagControl.CommonProfile2Bytes, value);

    /// <summary>Creates an implicit-profile tag.</summary>
    public static TlvTag ImplicitProfile(uint value) => new(TlvTagControl.ImplicitProfile4Bytes, value);
}
