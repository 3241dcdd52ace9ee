using MatterBridge.Core.Models;
using MatterBridge.Discovery.Bridges;

namespace MatterBridge.Discovery.Mdns;

/// <summary>
/// Merges the TXT records from the optional SRP resolver and Thread metadata provider into each
/// discovered device; records already seen over mDNS keep their values.
/// </summary>
public sealed class DeviceDiscoveryEnricher
{
    private readonly MatterDiscoveryOptions _options;

    public DeviceDiscoveryEnricher(MatterDiscoveryOptions options)
    {
        _options = options;
    }

    public async Task<List<MatterDeviceDiscovered>> EnrichAsync(List<MatterDeviceDiscovered> devices, CancellationToken cancellationToken)
    {
        // With neither source configured, the input list itself is returned, not a copy.
        if (_options.SrpResolver is null && _options.ThreadMetadataProvider is null)
        {
            return devices;
        }

        var result = new List<MatterDeviceDiscovered>(devices.Count);
        foreach (var device in devices)
        {
            // Keys compare case-insensitively, so a later source replaces a key that differs only
            // in case.
            var txt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (_options.SrpResolver is not null)
            {
                Merge(txt, await _options.SrpResolver.ResolveTxtRecordsAsync(device, cancellationToken).ConfigureAwait(false));
            }

            // Thread metadata is looked up by host name, so a device without one gets only SRP and
            // mDNS records.
            if (_options.ThreadMetadataProvider is not null && !string.IsNullOrWhiteSpace(device.HostName))
            {
                Merge(txt, await _options.ThreadMetadataProvider.GetMetadataAsync(device.HostName, cancellationToken).ConfigureAwait(false));
            }

            // This merge runs last, so the device's own mDNS TXT values override SRP and Thread
            // values for the same key.
            Merge(txt, device.TxtRecords);
            result.Add(device with { TxtRecords = txt });
        }

        return result;
    }

    private static void Merge(Dictionary<string, string> target, IReadOnlyDictionary<string, string>? source)
    {
        if (source is null)
        {
            return;
        }

        foreach (var (key, value) in source)
        {
            target[key] = value;
        }
    }
}
