/*
 * Encodes the read-vendor-name command. It builds an invoke-request TLV payload with no arguments
 * in a stack buffer, then hands the written bytes to the shared InvokeCommandEncoder, which wraps
 * them into a full message.
 */
using MatterBridge.Clusters.Encoding;
using MatterBridge.Core.Common;
using MatterBridge.Core.Models;
using MatterBridge.Tlv;
using MatterBridge.Tlv.Models;

namespace MatterBridge.Clusters.Builders;

public sealed class MatterBasicInformationClusterBuilder : IMatterBasicInformationClusterBuilder
{
    /// <summary>
    /// Sent as the command id on the BasicInformation cluster; because no argument writer is given,
    /// the argument structure stays empty.
    /// </summary>
    private const uint ReadVendorNameCommandId = 0x01;

    private readonly InvokeCommandEncoder _encoder;

    public MatterBasicInformationClusterBuilder(InvokeCommandEncoder encoder)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        _encoder = encoder;
    }

    public byte[] BuildReadVendorNameCommand(
        MatterMessageContext context,
        ushort endpointId = 0)
    {
        Core.Validation.MatterGuard.AgainstNullMessageContext(context);

        // The whole framed payload must fit in these 128 bytes.
        Span<byte> payloadBuffer = stackalloc byte[128];

        var payloadLength =
            MatterInvokeRequestBuilder.BuildInvokeRequestPayload(
                payloadBuffer,
                endpointId,
                MatterClusterIds.BasicInformation,
                ReadVendorNameCommandId,
                argumentWriter: null);

        // Slicing to payloadLength passes only the bytes the writer produced, so the unused tail
        // of the buffer never reaches the encoder.
        return _encoder.Encode(
            context,
            payloadBuffer[..payloadLength]);
    }
}
