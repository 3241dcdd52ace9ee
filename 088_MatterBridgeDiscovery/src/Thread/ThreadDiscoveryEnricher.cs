/*
 * Attaches ThreadDeviceMetadata to discovered devices. Capabilities come from TXT parsing. The
 * border router is the device itself when it advertises MeshCoP or OpenThread; otherwise it is a
 * router from the same batch with a matching host name or address. When both a gateway and a
 * router exist, the active and pending datasets are fetched and parsed. Any dataset still missing
 * falls back to hex in the device's own TXT records.
 */
using MatterBridge.Core.Models;
using MatterBridge.Core.Models.Thread;

namespace MatterBridge.Discovery.Thread;

/// <summary>
/// Builds <see cref="ThreadDeviceMetadata"/> from mDNS discovery and optional border router dataset fetch.
/// </summary>
public sealed class ThreadDiscoveryEnricher
{
    private readonly IThreadOperationalDatasetParser _datasetParser;
    private readonly IThreadBorderRouterGateway? _borderRouterGateway;

    public ThreadDiscoveryEnricher(
        IThreadOperationalDatasetParser? datasetParser = null,
        IThreadBorderRouterGateway? borderRouterGateway = null)
    {
        _datasetParser = datasetParser ?? new ThreadOperationalDatasetParser();
        // With no gateway, nothing is fetched, and only inline TXT datasets can fill the metadata.
        _borderRouterGateway = borderRouterGateway;
    }

    public async Task<MatterDeviceDiscovered> EnrichAsync(
        MatterDeviceDiscovered device,
        IReadOnlyList<MatterDeviceDiscovered> borderRouters,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        ThreadDeviceCapabilities capabilities = ThreadMatterTxtParser.ParseCapabilities(device);
        ThreadBorderRouterInfo? borderRouter = ThreadMatterTxtParser.ToBorderRouterInfo(device)
            ?? FindAssociatedBorderRouter(device, borderRouters);

        ThreadOperationalDataset? active = null;
        ThreadOperationalDataset? pending = null;

        if (borderRouter is not null && _borderRouterGateway is not null)
        {
            ReadOnlyMemory<byte> activeTlv = await _borderRouterGateway
                .GetActiveOperationalDatasetTlvAsync(borderRouter, cancellationToken)
                .ConfigureAwait(false);
            // An empty TLV skips parsing. A failed parse resets the value to null, so the TXT
            // fallback below runs whatever the parser wrote to its out argument.
            if (!activeTlv.IsEmpty && !_datasetParser.TryParseActive(activeTlv.Span, out active))
            {
                active = null;
            }

            // The pending fetch starts only after the active one finishes. A gateway exception in
            // either fetch aborts the whole enrichment.
            ReadOnlyMemory<byte> pendingTlv = await _borderRouterGateway
                .GetPendingOperationalDatasetTlvAsync(borderRouter, cancellationToken)
                .ConfigureAwait(false);
            if (!pendingTlv.IsEmpty && !_datasetParser.TryParsePending(pendingTlv.Span, out pending))
            {
                pending = null;
            }
        }

        // A gateway result takes precedence; the inline TXT hex is parsed only when the gateway
        // produced nothing usable.
        active ??= TryParseInlineActiveFromTxt(device);
        pending ??= TryParseInlinePendingFromTxt(device);

        var metadata = new ThreadDeviceMetadata(
            Capabilities: capabilities,
            ActiveDataset: active,
            PendingDataset: pending,
            AssociatedBorderRouter: borderRouter);

        return device with { ThreadMetadata = metadata };
    }

    public async Task<List<MatterDeviceDiscovered>> EnrichAllAsync(
        IReadOnlyList<MatterDeviceDiscovered> devices,
        CancellationToken cancellationToken)
    {
        // Routers are chosen by service type from this same batch, so a device can only pair with
        // a router discovered alongside it. The list is built once and shared by every EnrichAsync
        // call.
        List<MatterDeviceDiscovered> borderRouters = devices.Where(ThreadMatterTxtParser.IsBorderRouterAdvertisement).ToList();
        var result = new List<MatterDeviceDiscovered>(devices.Count);

        // The loop runs in sequence, so output keeps input order.
        foreach (MatterDeviceDiscovered device in devices)
        {
            cancellationToken.ThrowIfCancellationRequested();
            result.Add(await EnrichAsync(device, borderRouters, cancellationToken).ConfigureAwait(false));
        }

        return result;
    }

    private ThreadOperationalDataset? TryParseInlineActiveFromTxt(MatterDeviceDiscovered device)
    {
        if (device.TxtRecords?.TryGetValue("activeDataset", out string? hex) == true &&
            TryParseHexDataset(hex, isActive: true, out ThreadOperationalDataset? dataset))
        {
            return dataset;
        }

        return null;
    }

    private ThreadOperationalDataset? TryParseInlinePendingFromTxt(MatterDeviceDiscovered device)
    {
        if (device.TxtRecords?.TryGetValue("pendingDataset", out string? hex) == true &&
            TryParseHexDataset(hex, isActive: false, out ThreadOperationalDataset? dataset))
        {
            return dataset;
        }

        return null;
    }

    private bool TryParseHexDataset(string hex, bool isActive, out ThreadOperationalDataset? dataset)
    {
        dataset = null;

        try
        {
            // Only colons are stripped. Odd-length or non-hex input throws a FormatException and
            // becomes false, which leaves that dataset null.
            byte[] tlv = Convert.FromHexString(hex.Replace(":", string.Empty, StringComparison.Ordinal));
            return isActive
                ? _datasetParser.TryParseActive(tlv, out dataset)
                : _datasetParser.TryParsePending(tlv, out dataset);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static ThreadBorderRouterInfo? FindAssociatedBorderRouter(
        MatterDeviceDiscovered device,
        IReadOnlyList<MatterDeviceDiscovered> borderRouters)
    {
        if (borderRouters is null || borderRouters.Count == 0)
        {
            return null;
        }

        // The first match wins. Host names compare case-insensitively, and addresses are compared
        // only when both sides have one, so a device with a null address can still match by host
        // name.
        MatterDeviceDiscovered? match = borderRouters.FirstOrDefault(br =>
            string.Equals(br.HostName, device.HostName, StringComparison.OrdinalIgnoreCase) ||
            (device.Address is not null && br.Address is not null && device.Address.Equals(br.Address)));

        return match is null ? null : ThreadMatterTxtParser.ToBorderRouterInfo(match);
    }
}
