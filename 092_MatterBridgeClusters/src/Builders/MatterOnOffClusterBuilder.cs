/*
 * Encodes the on, off and toggle commands of the on/off cluster. The three public methods differ
 * only in the command id they pass to one private helper. That helper frames an argument-less
 * invoke request in a stack buffer and hands the written bytes to InvokeCommandEncoder.
 */
using MatterBridge.Clusters.Encoding;
using MatterBridge.Core.Common;
using MatterBridge.Core.Models;
using MatterBridge.Tlv;
using MatterBridge.Tlv.Models;

namespace MatterBridge.Clusters.Builders;

public sealed class MatterOnOffClusterBuilder : IMatterOnOffClusterBuilder
{
    /// <summary>
    /// These ids are written at context tag 2 of the command structure; note that off is 0x00 and
    /// on is 0x01.
    /// </summary>
    private const uint OnCommandId = 0x01;
    private const uint OffCommandId = 0x00;
    private const uint ToggleCommandId = 0x02;

    private readonly InvokeCommandEncoder _encoder;

    public MatterOnOffClusterBuilder(
        InvokeCommandEncoder encoder)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        _encoder = encoder;
    }

    public byte[] BuildOnCommand(
        MatterMessageContext context,
        ushort endpointId = 1)
    {
        return BuildCommand(
            context,
            endpointId,
            OnCommandId);
    }

    public byte[] BuildOffCommand(
        MatterMessageContext context,
        ushort endpointId = 1)
    {
        return BuildCommand(
            context,
            endpointId,
            OffCommandId);
    }

    public byte[] BuildToggleCommand(
        MatterMessageContext context,
        ushort endpointId = 1)
    {
        return BuildCommand(
            context,
            endpointId,
            ToggleCommandId);
    }

    /// <summary>
    /// Shared by all three commands. No argument writer is passed, so each payload carries an empty
    /// argument structure.
    /// </summary>
    private byte[] BuildCommand(
        MatterMessageContext context,
        ushort endpointId,
        uint commandId)
    {
        Core.Validation.MatterGuard.AgainstNullMessageContext(context);

        // The framing holds only the ids and an empty argument structure, so the buffer here is 96
        // bytes, smaller than the other builders use.
        Span<byte> payloadBuffer = stackalloc byte[96];

        var payloadLength =
            MatterInvokeRequestBuilder.BuildInvokeRequestPayload(
                payloadBuffer,
                endpointId,
                MatterClusterIds.OnOff,
                commandId);

        return _encoder.Encode(
            context,
            payloadBuffer[..payloadLength]);
    }
}
