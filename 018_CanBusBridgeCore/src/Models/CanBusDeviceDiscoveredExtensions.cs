namespace CanBusBridge.Core.Models;

/// <summary>Helpers for <see cref="CanBusDeviceDiscovered"/>.</summary>
public static class CanBusDeviceDiscoveredExtensions
{
    /// <summary>Returns true when the device was seen within the idle window.</summary>
    public static bool IsActive(this CanBusDeviceDiscovered device, TimeSpan maxIdle) =>
        DateTimeOffset.UtcNow - device.LastSeen <= maxIdle;

    /// <summary>Stable key for interface + CAN ID combination.</summary>
    public static string GetDeviceKey(this CanBusDeviceDiscovered device) =>
        $"{device.InterfaceName}|{(device.IsExtended ? "ext" : "std")}|0x{device.CanId:X}";
}
