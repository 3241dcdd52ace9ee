/*
 * Encodes the two Thread commissioning invokes. Each method checks the context and its input,
 * writes a byte-string argument at context tag 0 with an optional breadcrumb at tag 1, and hands
 * the framed payload to InvokeCommandEncoder. The add/update payload uses a larger stack buffer
 * because it embeds the whole operational dataset.
 */
using MatterBridge.Clusters.Encoding;
using MatterBridge.Core.Common;
using MatterBridge.Core.Models;
using MatterBridge.Core.Models.Thread;
using MatterBridge.Tlv;
using MatterBridge.Tlv.Models;

namespace MatterBridge.Clusters.Builders;

/// <summary>
/// Builds Thread commands on cluster 0x31: 0x03 adds or updates a dataset, and 0x06 connects to a
/// network.
/// </summary>
public sealed class MatterThreadNetworkCommissioningBuilder : IMatterThreadNetworkCommissioningBuilder
{
    private readonly InvokeCommandEncoder _encoder;

    public MatterThreadNetworkCommissioningBuilder(
        InvokeCommandEncoder encoder)
    {
        ArgumentNullException.ThrowIfNull(encoder);

        _encoder = encoder;
    }

    public byte[] BuildAddOrUpdateThreadNetwork(
        MatterMessageContext context,
        ThreadCommissioningRequest request,
        ushort endpointId = 0)
    {
        Core.Validation.MatterGuard.AgainstNullMessageContext(
            context);

        ArgumentNullException.ThrowIfNull(request);

        // An empty dataset is rejected before any bytes are written; any non-empty dataset is
        // passed through unchanged.
        if (request.OperationalDatasetTlv.Length == 0)
        {
            throw new ArgumentException(
                "Operational dataset TLV cannot be empty.",
                nameof(request));
        }

        // The dataset bytes plus the invoke framing must all fit in 512 bytes.
        Span<byte> payloadBuffer = stackalloc byte[512];

        var payloadLength =
            MatterInvokeRequestBuilder.BuildInvokeRequestPayload(
                payloadBuffer,
                endpointId,
                MatterClusterIds.NetworkCommissioning,
                MatterNetworkCommissioningCommands.AddOrUpdateThreadNetwork,
                (ref TlvWriter writer) =>
                {
                    // The dataset is embedded as one opaque byte string; its inner TLV is not
                    // parsed or checked here.
                    writer.WriteByteString(
                        TlvTag.Context(0),
                        request.OperationalDatasetTlv);

                    // When Breadcrumb is null, tag 1 is left out entirely rather than written as
                    // zero.
                    if (request.Breadcrumb.HasValue)
                    {
                        writer.WriteContextUInt(
                            1,
                            (uint)request.Breadcrumb.Value);
                    }
                });

        return _encoder.Encode(
            context,
            payloadBuffer[..payloadLength]);
    }

    public byte[] BuildConnectThreadNetwork(
        MatterMessageContext context,
        byte[] networkId,
        ulong? breadcrumb = null,
        ushort endpointId = 0)
    {
        Core.Validation.MatterGuard.AgainstNullMessageContext(
            context);

        ArgumentNullException.ThrowIfNull(networkId);

        // A null id throws ArgumentNullException and an empty id throws ArgumentException, so only
        // ids with at least one byte get encoded.
        if (networkId.Length == 0)
        {
            throw new ArgumentException(
                "Network ID cannot be empty.",
                nameof(networkId));
        }

        // The network id plus framing must fit in 256 bytes.
        Span<byte> payloadBuffer = stackalloc byte[256];

        var payloadLength =
            MatterInvokeRequestBuilder.BuildInvokeRequestPayload(
                payloadBuffer,
                endpointId,
                MatterClusterIds.NetworkCommissioning,
                MatterNetworkCommissioningCommands.ConnectNetwork,
                (ref TlvWriter writer) =>
                {
                    writer.WriteByteString(
                        TlvTag.Context(0),
                        networkId);

                    // As with add/update, the breadcrumb field is written only when a value is
                    // supplied.
                    if (breadcrumb.HasValue)
                    {
                        writer.WriteContextUInt(
                            1,
                            (uint)breadcrumb.Value);
                    }
                });

        return _encoder.Encode(
            context,
            payloadBuffer[..payloadLength]);
    }
}
