/*
 * Immutable result of one read: element type, tag, the value bytes (empty for containers and null)
 * and TotalLength, the encoded size including control byte and tag.
 */
namespace MatterBridge.Tlv.Models;

/// <summary>
/// Represents a Matter TLV element.
/// </summary>
public readonly struct TlvElement
{
    public TlvElement(TlvElementType elementType, TlvTag tag, ReadOnlyMemory<byte> value, int totalLength)
    {
        ElementType = elementType;
        Tag = tag;
        Value = value;
        TotalLength = totalLength;
    }

    public TlvElementType ElementType { get; }

    public TlvTag Tag { get; }

    public ReadOnlyMemory<byte> Value { get; }

    public int TotalLength { get; }
}
