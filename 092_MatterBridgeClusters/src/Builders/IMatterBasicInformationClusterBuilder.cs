/*
 * Contract for encoding a read-vendor-name invoke message, on endpoint 0 by default.
 */
using MatterBridge.Core.Models;

namespace MatterBridge.Clusters.Builders;

public interface IMatterBasicInformationClusterBuilder
{
    byte[] BuildReadVendorNameCommand(
        MatterMessageContext context,
        ushort endpointId = 0);
}
