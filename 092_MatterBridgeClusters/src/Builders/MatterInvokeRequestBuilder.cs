/*
 * Writes the TLV body of an invoke request into a caller-supplied span and returns how many bytes
 * were written. Each cluster builder in this document calls it with its own stack buffer and then
 * encodes the written slice.
 */
using MatterBridge.Tlv;
using MatterBridge.Tlv.Models;

namespace MatterBridge.Clusters.Builders;

internal static class MatterInvokeRequestBuilder
{
    public static int BuildInvokeRequestPayload(
        Span<byte> destination,
        ushort endpointId,
        uint clusterId,
        uint commandId,
        TlvPayloadWriter? argumentWriter = null)
    {
        var writer = new TlvWriter(destination);

        // Outer anonymous structure that wraps the whole request.
        writer.BeginStructure();

        // Context tags 0 and 1 are always written as false; no caller can change them.
        writer.WriteBoolean(
            TlvTag.Context(0),
            false);

        writer.WriteBoolean(
            TlvTag.Context(1),
            false);

        // The list carries context tag 2, matching where the parser looks for the response list.
        writer.BeginList(TlvTag.Context(2));

        // Holds a single command entry; only one command is ever placed in the list.
        writer.BeginStructure();

        // Endpoint, cluster and command ids take context tags 0, 1 and 2, the same tags the
        // response parser reads them from.
        writer.WriteContextUInt(0, endpointId);

        writer.WriteContextUInt(1, clusterId);

        writer.WriteContextUInt(2, commandId);

        // Anonymous argument structure. It is opened even when there are no arguments, so a
        // command without arguments still carries an empty structure.
        writer.BeginStructure();

        if (argumentWriter is not null)
        {
            argumentWriter(ref writer);
        }

        // The four closing calls unwind, in order, the argument structure, the command structure,
        // the list and the outer structure; dropping one would leave the payload unbalanced.
        writer.EndStructure();

        writer.EndStructure();

        writer.EndStructure();

        writer.EndStructure();

        // The caller slices its buffer to this count before encoding.
        return writer.WrittenCount;
    }
}
