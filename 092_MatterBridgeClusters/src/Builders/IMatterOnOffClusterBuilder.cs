/*
 * Contract for encoding the on, off and toggle commands of the on/off cluster. Each returns the
 * finished message bytes and targets endpoint 1 unless told otherwise.
 */
using MatterBridge.Core.Models;

namespace MatterBridge.Clusters.Builders;

public interface IMatterOnOffClusterBuilder
{
    byte[] BuildOnCommand(
        MatterMessageContext context,
        ushort endpointId = 1);

    byte[] BuildOffCommand(
        MatterMessageContext context,
        ushort endpointId = 1);

    byte[] BuildToggleCommand(
        MatterMessageContext context,
        ushort endpointId = 1);
}
