/*
 * Network-commissioning command identifiers. They are declared out of numeric order, so only the
 * values matter, not their position.
 */
namespace MatterBridge.Core.Common;

public static class MatterNetworkCommissioningCommands
{
    public const uint ScanNetworks = 0x00;
    public const uint ConnectNetwork = 0x06;
    public const uint RemoveNetwork = 0x04;
    public const uint ReorderNetwork = 0x08;
    public const uint AddOrUpdateWiFiNetwork = 0x02;
    public const uint AddOrUpdateThreadNetwork = 0x03;
}
