/*
 * Derives Thread capability flags and border router details from DNS-SD browse results. The
 * service type decides MeshCoP or OpenThread status. TXT keys supply the commissioning byte,
 * discriminator, network name and extended PAN ID. The two boolean helpers reparse capabilities on
 * every call.
 */
using System.Globalization;
using MatterBridge.Core.Models;
using MatterBridge.Core.Models.Thread;

namespace MatterBridge.Discovery.Thread;

/// <summary>
/// Parses MeshCoP / Matter TXT records from DNS-SD browse results.
/// </summary>
public static class ThreadMatterTxtParser
{
    /// <summary>
    /// Extracts Thread capability flags from MatterDeviceDiscovered TXT records.
    /// </summary>
    public static ThreadDeviceCapabilities ParseCapabilities(MatterDeviceDiscovered device)
    {
        IReadOnlyDictionary<string, string> txt = device.TxtRecords;
        // This is a case-insensitive substring test, so a longer service type that contains these
        // names also counts.
        bool isMeshcop = device.ServiceType.Contains("_meshcop._udp", StringComparison.OrdinalIgnoreCase) ||
                         device.ServiceType.Contains("_openthread._udp", StringComparison.OrdinalIgnoreCase);

        byte? commissioningMode = null;
        ushort? longDiscriminator = null;
        string? networkName = null;
        ulong? extendedPanId = null;

        if (txt is not null)
        {
            // Uppercase T is checked before lowercase t. A value that is not a whole number from 0
            // to 255 leaves the flag null.
            if (txt.TryGetValue("T", out string? t) || txt.TryGetValue("t", out t))
            {
                if (byte.TryParse(t, out byte mode))
                {
                    commissioningMode = mode;
                }
            }

            // D must fit an unsigned 16-bit value, so "3840" parses, while "70000" or "-1" leaves
            // the discriminator null.
            if (txt.TryGetValue("D", out string? d) &&
                ushort.TryParse(d, NumberStyles.Integer, CultureInfo.InvariantCulture, out ushort disc))
            {
                longDiscriminator = disc;
            }

            if (txt.TryGetValue("nn", out string? nn))
            {
                networkName = nn;
            }

            if (txt.TryGetValue("xp", out string? xp))
            {
                extendedPanId = ParseHexUlong(xp);
            }
        }

        // SupportsThread becomes true when T is 1 or the service is MeshCoP or OpenThread. The
        // border router flag depends on service type alone, so a _matterc._udp record with T=1
        // supports Thread but is not a border router advertisement.
        bool isBorderRouter = commissioningMode is 1 || isMeshcop;

        return new ThreadDeviceCapabilities(
            SupportsThread: isBorderRouter || isMeshcop,
            IsBorderRouterAdvertisement: isMeshcop,
            IsMeshCoPService: isMeshcop,
            LongDiscriminator: longDiscriminator,
            ThreadTxtFlag: commissioningMode,
            NetworkName: networkName,
            ExtendedPanId: extendedPanId);
    }

    /// <summary>
    /// Returns border router info when the discovered record is a MeshCoP/OpenThread router.
    /// </summary>
    public static ThreadBorderRouterInfo? ToBorderRouterInfo(MatterDeviceDiscovered device)
    {
        // This uses the same service-type test as ParseCapabilities, so a non-null result here
        // matches IsBorderRouterAdvertisement.
        if (!device.ServiceType.Contains("_meshcop._udp", StringComparison.OrdinalIgnoreCase) &&
            !device.ServiceType.Contains("_openthread._udp", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return new ThreadBorderRouterInfo(
            ServiceInstance: device.InstanceName,
            HostName: device.HostName,
            Address: device.Address,
            Port: device.Port,
            TxtRecords: device.TxtRecords);
    }

    public static bool IsThreadCapable(MatterDeviceDiscovered device) =>
        ParseCapabilities(device).SupportsThread;

    public static bool IsBorderRouterAdvertisement(MatterDeviceDiscovered device) =>
        ParseCapabilities(device).IsBorderRouterAdvertisement;

    private static ulong? ParseHexUlong(string hex)
    {
        hex = hex.Trim();
        // HexNumber parsing rejects a 0x prefix, so it is stripped first. "0xDEAD" gives 57005,
        // and more than sixteen digits overflow and give null.
        if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            hex = hex[2..];
        }

        return ulong.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong value)
            ? value
            : null;
    }
}
