/*
 * Contract for encoding two Thread commissioning commands: one stores an operational dataset taken
 * from a request, and one connects to a network by its id with an optional breadcrumb. Both
 * default to endpoint 0.
 */
using MatterBridge.Core.Models;
using MatterBridge.Core.Models.Thread;

namespace MatterBridge.Clusters.Builders;

public interface IMatterThreadNetworkCommissioningBuilder
{
    byte[] BuildAddOrUpdateThreadNetwork(
        MatterMessageContext context,
        ThreadCommissioningRequest request,
        ushort endpointId = 0);

    byte[] BuildConnectThreadNetwork(
        MatterMessageContext context,
        byte[] networkId,
        ulong? breadcrumb = null,
        ushort endpointId = 0);
}
