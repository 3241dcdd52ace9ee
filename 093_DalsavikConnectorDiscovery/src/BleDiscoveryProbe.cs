/*
 * Finds Bluetooth devices for a discovery session and reports each one through a callback.
 * ProbeAsync reads two on/off options and first emits the paired devices. Then, if the adapter is
 * available, it subscribes to the library's advertisement event and runs an LE scan until the
 * token is cancelled. Both paths go through a local Emit function that drops repeated discovery
 * keys, and both turn device ids into addresses with NormalizeAddress. While advertisement
 * scanning is on, ProbeAsync holds until cancellation even when Bluetooth is unavailable or the
 * scan fails.
 */
using System.Collections.Concurrent;
using InTheHand.Bluetooth;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Discovery;

namespace Dalsavik.Connector.Discovery;

/// <summary>
/// Discovers Bluetooth Low Energy peripherals (and already-paired devices)
/// via <see href="https://github.com/inthehand/32feet">InTheHand.Bluetooth</see>.
///
/// <para>
/// <b>Scan options (merge in from <see cref="DiscoveryOptions.ExtraOptions"/>):</b>
/// <list type="bullet">
///   <item><description><c>bluetooth.includePaired</c> (default: <c>true</c>) — enumerate
///         <see cref="Bluetooth.GetPairedDevicesAsync"/> first.</description></item>
///   <item><description><c>bluetooth.scanAdvertisements</c> (default: <c>true</c>) — start
///         <see cref="Bluetooth.RequestLEScanAsync"/> until the session is cancelled.</description></item>
/// </list>
/// </para>
///
/// <para>
/// Each unique device is surfaced once per session (keyed by discovery key).
/// </para>
/// </summary>
public sealed class BleDiscoveryProbe : IDiscoveryProbe, IDiscoveryProbeMetadata
{
    private readonly ILogger<BleDiscoveryProbe> _log;

    public BleDiscoveryProbe(ILogger<BleDiscoveryProbe> log)
    {
        _log = log;
    }

    /// <summary>
    /// Matches the Protocol value set on every device this probe emits.
    /// </summary>
    public string Protocol    => "bluetooth";
    public string DisplayName => "Bluetooth LE";
    public string Icon        => "📶";
    public string BadgeColor  => "bg-sky-100 text-sky-700";

    /// <summary>
    /// Both options are plain text fields; their values reach ProbeAsync through ExtraOptions and
    /// are read by ParseBool, whose fallback of true mirrors these "true" defaults.
    /// </summary>
    public IReadOnlyList<DiscoveryOptionDescriptor> SupportedOptions =>
    [
        new DiscoveryOptionDescriptor
        {
            Key         = "bluetooth.includePaired",
            Label       = "Include paired / known devices",
            Type        = "text",
            Default     = "true",
            Placeholder = "true | false"
        },
        new DiscoveryOptionDescriptor
        {
            Key         = "bluetooth.scanAdvertisements",
            Label       = "Scan BLE advertisements",
            Type        = "text",
            Default     = "true",
            Placeholder = "true | false"
        }
    ];

    public async Task ProbeAsync(
        DiscoveryOptions    options,
        Action<DiscoveredDevice> onFound,
        CancellationToken   ct)
    {
        var includePaired = ParseBool(
            options.ExtraOptions.GetValueOrDefault("bluetooth.includePaired"), fallback: true);
        var scanAdvertisements = ParseBool(
            options.ExtraOptions.GetValueOrDefault("bluetooth.scanAdvertisements"), fallback: true);

        // Records every discovery key already passed to onFound; the ignore-case comparer treats
        // keys differing only in letter case as one device, and the concurrent type lets Emit run
        // from the advertisement callback without a lock.
        var reported = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        void Emit(DiscoveredDevice device)
        {
            if (!reported.TryAdd(device.DiscoveryKey, 0))
                return;

            // A throwing callback is logged and swallowed; its key stays recorded, so that device
            // is not offered again in this session.
            try { onFound(device); }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "[BleDiscoveryProbe] onFound failed for {Key}.", device.DiscoveryKey);
            }
        }

        if (includePaired)
            await EnumeratePairedAsync(Emit, ct).ConfigureAwait(false);

        if (!scanAdvertisements)
        {
            _log.LogInformation("[BleDiscoveryProbe] Advertisement scan disabled by options.");
            return;
        }

        bool available;
        try
        {
            // Any exception from the availability check is handled the same as an adapter that
            // reports itself unavailable.
            available = await Bluetooth.GetAvailabilityAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[BleDiscoveryProbe] GetAvailabilityAsync failed.");
            available = false;
        }

        if (!available)
        {
            _log.LogWarning(
                "[BleDiscoveryProbe] Bluetooth LE is unavailable (radio off, no adapter, or permission denied). " +
                "Holding until session timeout so the UI does not finish instantly.");
            await WaitUntilCancelled(ct).ConfigureAwait(false);
            return;
        }

        void OnAdvertisement(object? _, BluetoothAdvertisingEvent args)
        {
            // Drops events that arrive after cancellation but before the handler is detached in
            // the finally block.
            if (ct.IsCancellationRequested) return;

            try
            {
                var addr = args.Device?.Id ?? args.Device?.Id;
                var normalized = NormalizeAddress(addr);
                if (string.IsNullOrWhiteSpace(normalized))
                    return;

                // The advertised name wins over the device's own name; if both are blank
                // FriendlyName stays null, whereas the paired path substitutes a generic label.
                var name = FirstNonEmpty(args.Name, args.Device?.Name);
                // An RSSI of 0 is reported as no signal strength on the device, while the metadata
                // still records it as "0".
                var rssi = (int)args.Rssi;

                var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["transport"] = "ble",
                    ["paired"]    = "false",
                    ["advertising"] = "true",
                    ["rssiDbm"]   = rssi.ToString(),
                };

                // Service UUIDs are added, comma-joined, only when the advertisement carries at
                // least one.
                if (args.Uuids is { Length: > 0 })
                    metadata["serviceUuids"] = string.Join(",", args.Uuids.Select(u => u.ToString()));

                Emit(new DiscoveredDevice
                {
                    DiscoveryKey         = $"ble:{normalized}",
                    Protocol             = "bluetooth",
                    Address              = normalized,
                    FriendlyName         = name,
                    SignalStrengthDbm    = rssi == 0 ? null : rssi,
                    SuggestedConnectorId = "bluetooth",
                    Metadata             = metadata
                });
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "[BleDiscoveryProbe] Failed to process advertisement.");
            }
        }

        // Held in a variable so the delegate subscribed below is the same one removed in finally.
        EventHandler<BluetoothAdvertisingEvent>? handler = OnAdvertisement;
        BluetoothLEScan? activeScan = null;

        try
        {
            Bluetooth.AdvertisementReceived += handler;

            activeScan = await Bluetooth.RequestLEScanAsync(new BluetoothLEScanOptions
            {
                AcceptAllAdvertisements = true,
                KeepRepeatedDevices     = true
            }).ConfigureAwait(false);

            _log.LogInformation(
                "[BleDiscoveryProbe] BLE advertisement scan started (InTheHand RequestLEScanAsync).");

            // WaitUntilCancelled swallows its own cancellation, so a normal session ends here and
            // falls through to finally.
            await WaitUntilCancelled(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Session timeout — expected.
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex,
                "[BleDiscoveryProbe] BLE scan failed. Is Bluetooth enabled?");
            // After a scan failure the probe still holds until cancellation, like the
            // unavailable-adapter path.
            if (!ct.IsCancellationRequested)
                await WaitUntilCancelled(ct).ConfigureAwait(false);
        }
        finally
        {
            // The handler is removed before the scan is stopped, so no further events reach Emit
            // through this subscription.
            try { Bluetooth.AdvertisementReceived -= handler; } catch { /* best effort */ }

            try
            {
                // activeScan is still null if RequestLEScanAsync threw, and the null-conditional
                // call then skips Stop.
                activeScan?.Stop();
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "[BleDiscoveryProbe] scan.Stop failed.");
            }

            _log.LogInformation(
                "[BleDiscoveryProbe] Scan finished. Unique devices reported: {Count}",
                reported.Count);
        }
    }

    private async Task EnumeratePairedAsync(
        Action<DiscoveredDevice> emit,
        CancellationToken ct)
    {
        try
        {
            var paired = await Bluetooth.GetPairedDevicesAsync().ConfigureAwait(false);
            foreach (var bt in paired)
            {
                // Cancellation here raises OperationCanceledException, which the when filter lets
                // through, so it propagates out of ProbeAsync instead of being logged.
                ct.ThrowIfCancellationRequested();
                var addr = NormalizeAddress(bt.Id);
                if (string.IsNullOrWhiteSpace(addr)) continue;

                // Blank names get a generic label, so paired entries always carry a FriendlyName.
                var name = string.IsNullOrWhiteSpace(bt.Name) ? "Bluetooth device" : bt.Name.Trim();

                emit(new DiscoveredDevice
                {
                    DiscoveryKey         = $"bt-paired:ble:{addr}",
                    Protocol             = "bluetooth",
                    Address              = addr,
                    FriendlyName         = name,
                    SuggestedConnectorId = "bluetooth",
                    Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["transport"] = "ble",
                        ["paired"]    = "true",
                        ["note"]      = "Paired BLE device."
                    }
                });
            }

            // Counts every paired device returned, including those skipped for having no usable
            // address.
            _log.LogInformation(
                "[BleDiscoveryProbe] Paired enumeration: {Count} device(s).", paired.Count);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex,
                "[BleDiscoveryProbe] Paired Bluetooth enumeration failed.");
        }
    }

    private static async Task WaitUntilCancelled(CancellationToken ct)
    {
        // Completes only when the token is cancelled; with a token that is already cancelled it
        // returns at once.
        try { await Task.Delay(Timeout.Infinite, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { /* expected */ }
    }

    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var v in values)
        {
            // Returns the first value that is not null, empty or whitespace, trimmed; later values
            // are not inspected.
            if (!string.IsNullOrWhiteSpace(v)) return v!.Trim();
        }
        return null;
    }

    /// <summary>
    /// Normalises a Bluetooth device Id to a colon-delimited MAC string built from its
    /// last twelve hex digits; ids with fewer hex digits are returned trimmed.
    /// </summary>
    private static string NormalizeAddress(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return string.Empty;

        // Keeps only hex characters and takes the last twelve, so "00-1a-7d-da-71-13" becomes
        // "00:1A:7D:DA:71:13"; an id with fewer hex digits, such as "dev-42" with four, is
        // returned unchanged apart from trimming.
        var hex = new string(id.Where(Uri.IsHexDigit).ToArray());
        if (hex.Length >= 12)
        {
            hex = hex[^12..].ToUpperInvariant();
            return string.Join(':', Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2)));
        }

        return id.Trim();
    }

    private static bool ParseBool(string? raw, bool fallback)
    {
        if (string.IsNullOrWhiteSpace(raw)) return fallback;
        // bool.TryParse accepts "true" and "false" in any case; the words below are matched
        // case-sensitively after trimming, so " on " gives true but "Yes" returns the fallback.
        if (bool.TryParse(raw, out var b)) return b;
        return raw.Trim() switch
        {
            "1" or "yes" or "on"  => true,
            "0" or "no"  or "off" => false,
            _ => fallback
        };
    }
}
