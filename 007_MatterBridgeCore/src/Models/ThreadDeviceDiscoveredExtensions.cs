/*
 * Extension helpers that classify a discovered device by its optional Thread metadata and service
 * type, and expose that metadata and its datasets; null metadata makes the checks false and the
 * getters null.
 */
using MatterBridge.Core.Models;
using MatterBridge.Core.Models.Thread;

namespace MatterBridge.Core.Models;

public static class ThreadDeviceDiscoveredExtensions
{
    public static bool IsThreadCapable(this MatterDeviceDiscovered device)
        => device.ThreadMetadata?.Capabilities.SupportsThread == true;

    /// <summary>
    /// The case-insensitive service type check lets a device without metadata still count as a
    /// border router.
    /// </summary>
    public static bool IsThreadBorderRouter(this MatterDeviceDiscovered device)
        => device.ThreadMetadata?.Capabilities.IsBorderRouterAdvertisement == true
           || device.ServiceType.Contains("_meshcop._udp", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True only for Thread-capable devices that are not border routers themselves.
    /// </summary>
    public static bool RequiresBorderRouterPath(this MatterDeviceDiscovered device)
        => device.IsThreadCapable() && !device.IsThreadBorderRouter();

    public static ThreadDeviceMetadata? GetThreadMetadata(this MatterDeviceDiscovered device)
        => device.ThreadMetadata;

    public static ThreadOperationalDataset? GetActiveThreadDataset(this MatterDeviceDiscovered device)
        => device.ThreadMetadata?.ActiveDataset;

    public static ThreadOperationalDataset? GetPendingThreadDataset(this MatterDeviceDiscovered device)
        => device.ThreadMetadata?.PendingDataset;
}
