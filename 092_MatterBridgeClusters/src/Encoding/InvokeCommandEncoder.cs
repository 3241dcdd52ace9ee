/*
 * Wraps an invoke-request TLV payload into a full Matter message. It forces the exchange's
 * protocol id and opcode to the interaction-model invoke request and delegates framing to the
 * injected IMatterMessageCodec. Every cluster builder in this document ends by calling Encode with
 * its written payload slice.
 */
using MatterBridge.Core.Common;
using MatterBridge.Core.Models;
using MatterBridge.Protocol.Codecs;

namespace MatterBridge.Clusters.Encoding;

public sealed class InvokeCommandEncoder
{
    private readonly IMatterMessageCodec _codec;

    public InvokeCommandEncoder(IMatterMessageCodec codec)
    {
        ArgumentNullException.ThrowIfNull(codec);

        _codec = codec;
    }

    public byte[] Encode(
        MatterMessageContext context,
        ReadOnlySpan<byte> invokePayload)
    {
        Core.Validation.MatterGuard.AgainstNullMessageContext(
            context);

        // An empty payload throws; the builders always pass at least the framing, so this guards
        // direct callers.
        if (invokePayload.Length == 0)
        {
            throw new ArgumentException(
                "Invoke payload cannot be empty.",
                nameof(invokePayload));
        }

        // The protocol id and opcode are overwritten whatever the caller set, so values passed to
        // ClusterContextFactory's five-argument overload do not survive encoding through this
        // path.
        var exchange = context.Exchange with
        {
            ProtocolId = MatterInteractionModel.ProtocolId,
            Opcode = MatterInteractionModel.InvokeRequestOpcode
        };

        var messageContext = context with
        {
            Exchange = exchange
        };

        // The codec receives the adjusted copy by ref and returns the encoded bytes.
        return _codec.EncodeMessage(
            ref messageContext,
            invokePayload);
    }
}
