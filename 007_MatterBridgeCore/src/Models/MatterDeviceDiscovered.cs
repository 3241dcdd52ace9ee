/*
 * A discovered Matter device record holds its service, host, address, port and optional TXT and
 * Thread data, and extension methods check or extract its connection details. The connectability
 * check is handed to a shared guard, and each getter throws InvalidOperationException naming the
 * instance when its value is missing.
 */
using System;
using System.Collections.Generic;

using System.Net;

using MatterBridge.Core.Models.Thread;
using MatterBridge.Core.Validation;

namespace MatterBridge.Core.Models;

public sealed record MatterDeviceDiscovered(
    string ServiceType,
    string InstanceName,
    string HostName,
    IPAddress Address,
    int Port,
    IReadOnlyDictionary<string, string>? TxtRecords = null,
    ThreadDeviceMetadata? ThreadMetadata = null);

public static class MatterDeviceDiscoveredExtensions
{
    public static bool IsConnectable(this MatterDeviceDiscovered device) => MatterGuard.IsConnectable(device);

    public static IPAddress GetRequiredAddress(this MatterDeviceDiscovered device)
    {
        ArgumentNullException.ThrowIfNull(device);

        if (device.Address is null)
        {
            throw new InvalidOperationException($"Device '{device.InstanceName}' has no resolved IP address.");
        }

        return device.Address;
    }

    public static int GetRequiredPort(this MatterDeviceDiscovered device)
    {
        ArgumentNullException.ThrowIfNull(device);

        // Zero and negative ports both count as unresolved, so a device with Port 0 throws here
        // instead of returning.
        if (device.Port <= 0)
        {
            throw new InvalidOperationException($"Device '{device.InstanceName}' has no resolved port.");
        }

        return device.Port;
    }
}
