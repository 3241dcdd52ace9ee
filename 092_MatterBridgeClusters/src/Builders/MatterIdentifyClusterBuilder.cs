/*
 * Encodes the identify command, which carries a single argument: the identify time in seconds. The
 * argument is written through a lambda into the invoke-request payload, and the resulting bytes go
 * to InvokeCommandEncoder for message framing.
 */
using MatterBridge.Clusters.Encoding;
using MatterBridge.Core.Common;
using MatterBridge.Core.Models;
using MatterBridge.Tlv;
using MatterBridge.Tlv.Models;

namespace MatterBridge.Clusters.Builders;

public sealed class MatterIdentifyClusterBuilder :
    IMatterIdentifyClusterBuilder
{
    /// <summary>
    /// Command id placed at context tag 2 of the command structure.
    /// </summary>
    private const uint IdentifyCommandId = 0x00;

    private readonly InvokeCommandEncoder _encoder;

    public MatterIdentifyClusterBuilder(
        InvokeCommandEncoder encoder)
    {
        ArgumentNullException.ThrowIfNull(encoder);

        _encoder = encoder;
    }

    public byte[] BuildIdentifyCommand(
        MatterMessageContext context,
        uint identifyTimeSeconds,
        ushort endpointId = 1)
    {
        Core.Validation.MatterGuard.AgainstNullMessageContext(
            context);

        // The framing and the single unsigned argument must fit in 128 bytes.
        Span<byte> payloadBuffer = stackalloc byte[128];

        // The lambda writes identifyTimeSeconds at context tag 0 of the argument structure. For
        // example, 10 yields one unsigned field holding 10, and 0 is written the same way; it is
        // not treated as an absent argument.
        var payloadLength =
            MatterInvokeRequestBuilder.BuildInvokeRequestPayload(
                payloadBuffer,
                endpointId,
                MatterClusterIds.Identify,
                IdentifyCommandId,
                (ref TlvWriter writer) =>
                    writer.WriteContextUInt(
                        0,
                        identifyTimeSeconds));

        return _encoder.Encode(
            context,
            payloadBuffer[..payloadLength]);
    }
}
