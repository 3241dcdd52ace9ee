/*
 * Extracts the endpoint, cluster, command and status byte from an invoke-response TLV payload.
 * TryParse walks the top-level structure looking for a list at context tag 2, then reads the first
 * structure inside it field by field through ParseInvokeStructure. Fields not found keep the value
 * zero, so a list with no structure still produces a successful result filled with zeros.
 */
using System.Buffers.Binary;

using MatterBridge.Tlv;
using MatterBridge.Tlv.Models;

namespace MatterBridge.Clusters.Decoding;

/// <summary>
/// Flat summary of one response entry; a zero in any field can mean either that the field was
/// absent or that its value really was zero.
/// </summary>
public readonly record struct InvokeResponseInfo(
    ushort EndpointId,
    uint ClusterId,
    uint CommandId,
    byte StatusCode);

public static class MatterInvokeResponseParser
{
    public static bool TryParse(
        ReadOnlySpan<byte> invokeResponsePayload,
        out InvokeResponseInfo response)
    {
        // Assigned first so that every false return leaves response at its default.
        response = default;

        // The span is copied into an array because the reader is constructed from an array.
        var reader =
            new TlvReader(
                invokeResponsePayload.ToArray());

        TlvElement outerStructure = default;

        // Fails only when the payload is empty or unreadable, or when it does not start with a
        // structure; everything after that point ends in true.
        if (!reader.TryRead(out outerStructure) ||
            outerStructure.ElementType != TlvElementType.Structure)
        {
            return false;
        }

        // These defaults survive into the result whenever no tag-2 list or no matching field is
        // found.
        ushort endpointId = 0;
        uint clusterId = 0;
        uint commandId = 0;
        byte statusCode = 0;

        TlvElement tag = default;
        TlvElement invokeResponseList = default;

        // The loop stops at the end of the outer structure or when no further element can be read.
        while (
            reader.TryRead(out tag) &&
            tag.ElementType != TlvElementType.EndOfContainer)
        {
            // Only lists are looked at; other top-level elements are skipped whole.
            if (tag.ElementType != TlvElementType.List)
            {
                reader.SkipCurrentElement();

                continue;
            }

            // Only a list with context tag 2 is entered; a list with any other tag is skipped like
            // the other elements.
            if (tag.Tag.Control == TlvTagControl.ContextSpecific &&
                tag.Tag.Value == 2)
            {
                // Failing to enter the matching list is the only failure after the outer structure
                // has been accepted.
                if (!reader.EnterContainer())
                {
                    return false;
                }

                // Only the first element of the list is inspected, and only when that element is a
                // structure.
                if (reader.TryRead(
                        out invokeResponseList) &&
                    invokeResponseList.ElementType ==
                        TlvElementType.Structure)
                {
                    ParseInvokeStructure(
                        ref reader,
                        ref endpointId,
                        ref clusterId,
                        ref commandId,
                        ref statusCode);
                }

                // Leaves the list and returns to the outer structure so the loop can go on. A
                // later tag-2 list would be parsed again and overwrite the values.
                reader.ExitContainer();
            }
            else
            {
                reader.SkipCurrentElement();
            }
        }

        // Built from whatever was collected, which may be all zeros.
        response =
            new InvokeResponseInfo(
                endpointId,
                clusterId,
                commandId,
                statusCode);

        return true;
    }

    /// <summary>
    /// Reads fields from the current structure until its end-of-container. The results are written
    /// back through ref parameters, so values the structure lacks are left untouched.
    /// </summary>
    private static void ParseInvokeStructure(
        ref TlvReader reader,
        ref ushort endpointId,
        ref uint clusterId,
        ref uint commandId,
        ref byte statusCode)
    {
        TlvElement element = default;

        while (
            reader.TryRead(out element) &&
            element.ElementType != TlvElementType.EndOfContainer)
        {
            // Fields with anonymous or profile tags are skipped whole, nested containers included.
            if (element.Tag.Control !=
                TlvTagControl.ContextSpecific)
            {
                reader.SkipCurrentElement();

                continue;
            }

            // Context tags 0 to 3 map to endpoint, cluster, command and status; any other context
            // tag is skipped.
            switch (element.Tag.Value)
            {
                case 0:
                    endpointId =
                        (ushort)ReadUInt(element);

                    break;

                case 1:
                    clusterId =
                        ReadUInt(element);

                    break;

                case 2:
                    commandId =
                        ReadUInt(element);

                    break;

                // The status takes the first raw value byte, and 0 when the value is empty.
                case 3:
                    statusCode =
                        element.Value.Length > 0
                            ? element.Value.Span[0]
                            : (byte)0;

                    break;

                // Unknown tags are skipped so that nested content does not get mistaken for fields
                // of this structure.
                default:
                    reader.SkipCurrentElement();

                    break;
            }
        }
    }

    /// <summary>
    /// Decodes an unsigned value from its little-endian bytes, chosen by width: for example, 2
    /// bytes 0x34 0x12 give 0x1234. Any width other than 1, 2, 4 or 8 yields 0.
    /// </summary>
    private static uint ReadUInt(
        TlvElement element)
    {
        return element.Value.Span.Length switch
        {
            1 => element.Value.Span[0],
            2 =>
                BinaryPrimitives.ReadUInt16LittleEndian(
                    element.Value.Span),
            4 =>
                BinaryPrimitives.ReadUInt32LittleEndian(
                    element.Value.Span),
            8 =>
                (uint)BinaryPrimitives.ReadUInt64LittleEndian(
                    element.Value.Span),
            _ => 0
        };
    }
}
