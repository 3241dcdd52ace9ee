/*
 * Lets callers invoke any cluster command. The TlvPayloadWriter callback runs while the writer is
 * inside the command's argument structure, so whatever it writes becomes the arguments. The
 * builder frames the request in a stack buffer and passes the written bytes to
 * InvokeCommandEncoder.
 */
using MatterBridge.Clusters.Encoding;
using MatterBridge.Core.Models;
using MatterBridge.Tlv;
using MatterBridge.Tlv.Models;

namespace MatterBridge.Clusters.Builders;

/// <summary>
/// The writer is passed by ref so that the fields the callback writes, and the position it
/// advances, stay in the builder's writer.
/// </summary>
public delegate void TlvPayloadWriter(ref TlvWriter writer);

public sealed class MatterGenericCommandBuilder : IMatterGenericCommandBuilder
{
    private readonly InvokeCommandEncoder _encoder;

    public MatterGenericCommandBuilder(InvokeCommandEncoder encoder)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        _encoder = encoder;
    }

    public byte[] BuildInvokeCommand(
        MatterMessageContext context,
        ushort endpointId,
        uint clusterId,
        uint commandId,
        TlvPayloadWriter payloadWriter)
    {
        // The delegate is required here, unlike in the shared payload builder; a command with no
        // arguments needs a callback that writes nothing.
        ArgumentNullException.ThrowIfNull(payloadWriter);

        Core.Validation.MatterGuard.AgainstNullMessageContext(context);

        // Framing plus everything the callback writes must fit in 256 bytes.
        Span<byte> payloadBuffer = stackalloc byte[256];

        var payloadLength =
            MatterInvokeRequestBuilder.BuildInvokeRequestPayload(
                payloadBuffer,
                endpointId,
                clusterId,
                commandId,
                payloadWriter);

        return _encoder.Encode(
            context,
            payloadBuffer[..payloadLength]);
    }
}
