/*
 * Contract for encoding an identify invoke that carries a time in seconds, on endpoint 1 by
 * default.
 */
using MatterBridge.Core.Models;

namespace MatterBridge.Clusters.Builders;

public interface IMatterIdentifyClusterBuilder
{
    byte[] BuildIdentifyCommand(
        MatterMessageContext context,
        uint identifyTimeSeconds,
        ushort endpointId = 1);
}
