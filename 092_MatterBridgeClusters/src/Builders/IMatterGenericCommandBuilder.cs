/*
 * Contract for encoding an invoke message to any endpoint, cluster and command, with arguments
 * written by a TLV callback.
 */
using MatterBridge.Core.Models;
using MatterBridge.Tlv;

namespace MatterBridge.Clusters.Builders;

public interface IMatterGenericCommandBuilder
{
    byte[] BuildInvokeCommand(
        MatterMessageContext context,
        ushort endpointId,
        uint clusterId,
        uint commandId,
        TlvPayloadWriter payloadWriter);
}
