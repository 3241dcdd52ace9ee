/*
 * Turns Matter discovery results into flat string metadata under "thread." keys. The instance
 * method ignores TXT data and returns only the host name and a fixed note. The static FromDevice
 * parses capabilities from TXT records and adds channel and PAN fields from any ThreadMetadata
 * already on the device.
 */
using MatterBridge.Core.Models;
using MatterBridge.Core.Models.Thread;

namespace MatterBridge.Discovery.Thread;

/// <summary>
/// Parses Matter/Thread TXT records (_matterc._udp, _meshcop._udp) into ThreadMetadata.
/// </summary>
public class MatterThreadTxtMetadataProvider : IThreadMetadataProvider
{
    public ValueTask<IReadOnlyDictionary<string, string>> GetMetadataAsync(string hostName, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var metadata = new Dictionary<string, string>
        {
            ["thread.host"] = hostName,
            ["thread.note"] = "Use MatterDiscoveryOptions.EnableThreadDiscovery for full ThreadMetadata on devices.",
        };

        return ValueTask.FromResult<IReadOnlyDictionary<string, string>>(metadata);
    }

    public static IReadOnlyDictionary<string, string> FromDevice(MatterDeviceDiscovered device)
    {
        ThreadDeviceCapabilities capabilities = ThreadMatterTxtParser.ParseCapabilities(device);
        // Keys here compare case-insensitively, unlike the default comparer in GetMetadataAsync.
        // The three flag keys are always present, written as "1" or "0".
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["thread.host"] = device.HostName,
            ["thread.supported"] = capabilities.SupportsThread ? "1" : "0",
            ["thread.borderRouter"] = capabilities.IsBorderRouterAdvertisement ? "1" : "0",
        };

        if (capabilities.LongDiscriminator.HasValue)
        {
            metadata["thread.discriminator"] = capabilities.LongDiscriminator.Value.ToString();
        }

        if (!string.IsNullOrWhiteSpace(capabilities.NetworkName))
        {
            metadata["thread.networkName"] = capabilities.NetworkName;
        }

        if (capabilities.ExtendedPanId.HasValue)
        {
            // X16 pads to sixteen uppercase hex digits, so 0xABCD becomes "000000000000ABCD". The
            // PAN ID below uses four digits.
            metadata["thread.extendedPanId"] = capabilities.ExtendedPanId.Value.ToString("X16");
        }

        // These two keys appear only when an attached active dataset carries the value; otherwise
        // they are simply absent.
        if (device.ThreadMetadata?.ActiveDataset?.Channel is { } ch)
        {
            metadata["thread.active.channel"] = ch.ToString();
        }

        if (device.ThreadMetadata?.ActiveDataset?.PanId is { } pan)
        {
            metadata["thread.active.panId"] = pan.ToString("X4");
        }

        return metadata;
    }
}
