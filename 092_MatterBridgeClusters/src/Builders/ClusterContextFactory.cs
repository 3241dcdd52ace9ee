/*
 * Builds a MatterMessageContext from a session id, message counter and exchange id, leaving every
 * other session, exchange and message field empty, zero or null and stamping the current UTC time.
 * The three-argument overload supplies the interaction-model protocol id and invoke-request
 * opcode, then forwards to the full overload.
 */
using MatterBridge.Core.Common;
using MatterBridge.Core.Models;

namespace MatterBridge.Clusters.Builders;

public static class ClusterContextFactory
{
    public static MatterMessageContext Create(
        uint sessionId,
        uint messageCounter,
        ushort exchangeId)
    {
        return Create(
            sessionId,
            messageCounter,
            exchangeId,
            MatterInteractionModel.ProtocolId,
            MatterInteractionModel.InvokeRequestOpcode);
    }

    public static MatterMessageContext Create(
        uint sessionId,
        uint messageCounter,
        ushort exchangeId,
        uint protocolId,
        byte opcode)
    {
        // The same messageCounter goes into both the session context and the exchange context, and
        // the exchange's boolean argument is fixed to true.
        return new MatterMessageContext(
            new MatterSessionContext(
                (ushort)sessionId,
                messageCounter,
                ReadOnlyMemory<byte>.Empty,
                0,
                0,
                null,
                null,
                null),
            new MatterExchangeContext(
                exchangeId,
                protocolId,
                opcode,
                messageCounter,
                true,
                0,
                null,
                null),
            null,
            DateTimeOffset.UtcNow,
            0,
            0,
            null);
    }
}
