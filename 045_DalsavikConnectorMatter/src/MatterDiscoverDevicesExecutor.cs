/*
 * Runs Matter DNS-SD discovery for a workflow node and holds the setting parsers shared by the
 * Matter executors. ExecuteAsync reads the node's settings, validates the multicast address and
 * decides whether Thread discovery is on. It then builds a MatterBridgeComponents and a
 * MatterDiscoveryRequest, and either returns an empty preview result or awaits discovery and
 * flattens each device into an anonymous object. MatterExecutorHelpers turns loosely typed setting
 * values into ints, bools, string lists, addresses, ports and payload bytes, falling back to
 * defaults instead of throwing, except for hex payloads.
 */
using System.Net;
using MatterBridge.Core.Models;
using MatterBridge.Core.Models.Workflow;
using MatterBridge.Discovery.Srp;
using MatterBridge.Discovery.Thread;
using MatterBridge.Integration;
using MatterBridge.Discovery.Bridges;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Matter;

public sealed class MatterDiscoverDevicesExecutor : CapabilityExecutor
{
    public override string ConnectorId => "matter";
    public override string CapabilityId => "discoverDevices";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        var settings = node.Settings;
        var timeoutMs = MatterExecutorHelpers.ParseInt(settings, "timeoutMs", 5000);
        var mdnsPort = MatterExecutorHelpers.ParseInt(settings, "mdnsPort", 5353);
        // The fallback applies only when the key is missing or its value is null; an empty string
        // reaches TryParse, fails and returns the error below.
        var mdnsAddress = settings.GetValueOrDefault("mdnsMulticastAddress")?.ToString() ?? "224.0.0.251";

        // Validation runs before the preview check, so a bad address fails a preview run too.
        if (!IPAddress.TryParse(mdnsAddress, out var mdnsMulticastAddress))
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Invalid mDNS multicast address. Use a valid IPv4 address (for example 224.0.0.251).");
        }

        var enableThreadDiscovery = MatterExecutorHelpers.ParseBool(settings, "enableThreadDiscovery");
        var threadBaseUrl = settings.GetValueOrDefault("otbrBaseUrl")?.ToString();
        OtBorderRouterRestOptions? otbRestOptions = null;
        // A non-blank border router URL forces Thread discovery on even when the toggle is false
        // or missing, and that in turn attaches the SRP TXT resolver.
        if (!string.IsNullOrWhiteSpace(threadBaseUrl))
        {
            otbRestOptions = new OtBorderRouterRestOptions { BaseUrl = threadBaseUrl };
            enableThreadDiscovery = true;
        }

        var components = new MatterBridgeComponents(
            discoveryOptions: new MatterDiscoveryOptions
            {
                EnableThreadDiscovery = enableThreadDiscovery,
                SrpResolver = enableThreadDiscovery ? new ThreadSrpTxtResolver() : null,
                OtBorderRouterRest = otbRestOptions
            });

        var request = new MatterDiscoveryRequest
        {
            MdnsMulticastAddress = mdnsMulticastAddress,
            MdnsPort = mdnsPort,
            Timeout = TimeSpan.FromMilliseconds(Math.Max(timeoutMs, 250)),
            MulticastJoinAddresses = MatterExecutorHelpers.ParseCsv(settings, "multicastJoinAddresses")
                ?.Select(x => IPAddress.TryParse(x, out var ip) ? ip : null)
                .Where(x => x is not null)
                .Cast<IPAddress>()
                .ToArray(),
            ServiceQueries = MatterExecutorHelpers.ParseCsv(settings, "serviceQueries")
        };

        // Preview returns a fixed empty result without any network traffic, although the
        // components and request above are still built.
        if (ctx.ExecutionMode == Dalsavik.Core.Engine.ExecutionMode.Preview)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                count = 0,
                devices = Array.Empty<object>(),
                preview = true
            });
        }

        try
        {
            var discovered = await components.Discovery.DiscoverDevicesAsync(request, ct);
            // Null TXT records become an empty dictionary and a null address stays null, so every
            // device object has the same fields.
            var output = discovered.Select(d => new
            {
                serviceType = d.ServiceType,
                instanceName = d.InstanceName,
                hostName = d.HostName,
                address = d.Address?.ToString(),
                port = d.Port,
                txtRecords = d.TxtRecords ?? new Dictionary<string, string>(),
                isThreadCapable = d.IsThreadCapable(),
                isThreadBorderRouter = d.IsThreadBorderRouter(),
                requiresBorderRouterPath = d.RequiresBorderRouterPath()
            }).ToArray();

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                count = output.Length,
                devices = output
            });
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only cancellations not requested through ct reach this clause and are reported as a
            // timeout; a cancellation through ct fails the filter and falls to the general catch
            // below.
            Logger.LogWarning("[matter.discoverDevices] Discovery timed out after {TimeoutMs}ms for node '{NodeId}'.", timeoutMs, node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Matter device discovery timed out. Try increasing timeoutMs or check network connectivity.");
        }
        catch (Exception ex)
        {
            // All other failures become a generic user message, with the exception and Warning
            // level handed to FailUser.
            return FailUser(node,
                "Matter device discovery failed. Check network settings, mDNS configuration, and timeout.",
                ex,
                LogLevel.Warning);
        }
    }
}

internal static class MatterExecutorHelpers
{
    /// <summary>
    /// Returns null when the key is missing or its value is null, otherwise the value's ToString,
    /// so a boxed 5000 and the string "5000" read the same.
    /// </summary>
    public static string? GetString(IDictionary<string, object> settings, string key) =>
        settings.TryGetValue(key, out var value) ? value?.ToString() : null;

    /// <summary>
    /// Invariant culture keeps parsing independent of the machine locale; "5,000", "abc" or a
    /// missing key all yield the fallback.
    /// </summary>
    public static int ParseInt(IDictionary<string, object> settings, string key, int fallback) =>
        int.TryParse(GetString(settings, key), System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;

    /// <summary>
    /// The node setting wins over the device configuration, which wins over the fallback. For
    /// example, port "abc" in settings with 5541 in the device configuration resolves to 5541.
    /// </summary>
    public static int ResolvePort(IDictionary<string, object> settings, IReadOnlyDictionary<string, object> deviceConfiguration, int fallback = 5540)
    {
        var portStr = GetString(settings, "port");
        if (!string.IsNullOrWhiteSpace(portStr) && int.TryParse(portStr, System.Globalization.CultureInfo.InvariantCulture, out var portSetting))
            return portSetting;
        if (deviceConfiguration.TryGetValue("port", out var objPort) && int.TryParse(objPort?.ToString(), System.Globalization.CultureInfo.InvariantCulture, out var portDevice))
            return portDevice;
        return fallback;
    }

    public static string? ResolveAddress(IDictionary<string, object> settings, IReadOnlyDictionary<string, object> deviceConfiguration)
    {
        // Only a missing or null setting defers to the device configuration; an empty-string
        // setting is returned as it is.
        return GetString(settings, "address") ?? (deviceConfiguration.TryGetValue("address", out var obj) ? obj?.ToString() : null);
    }

    /// <summary>
    /// bool.TryParse accepts true or false in any letter case; "1" or "yes" give the fallback.
    /// </summary>
    public static bool ParseBool(IDictionary<string, object> settings, string key, bool fallback = false) =>
        bool.TryParse(GetString(settings, key), out var value) ? value : fallback;

    /// <summary>
    /// Returns null, not an empty list, for a missing or blank value. Entries are trimmed and empty
    /// ones removed, so " a, ,b " gives ["a", "b"].
    /// </summary>
    public static IReadOnlyList<string>? ParseCsv(IDictionary<string, object> settings, string key)
    {
        var value = GetString(settings, key);
        if (string.IsNullOrWhiteSpace(value))
            return null;

        return value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToArray();
    }

    /// <summary>
    /// Removes 0x or 0X, spaces, dashes and colons anywhere in the string, so "0xAB CD" becomes
    /// "ABCD" and then the two bytes AB and CD. Any non-hex character left over makes FromHexString
    /// throw a FormatException.
    /// </summary>
    public static byte[] ParseHexPayload(string hex)
    {
        var cleaned = hex.Replace("0x", "", StringComparison.OrdinalIgnoreCase)
            .Replace(" ", "", StringComparison.OrdinalIgnoreCase)
            .Replace("-", "", StringComparison.OrdinalIgnoreCase)
            .Replace(":", "", StringComparison.OrdinalIgnoreCase);

        // These checks run after cleaning, so input made only of separators counts as empty, and
        // an odd length such as "ABC" is rejected before conversion.
        if (cleaned.Length == 0)
            throw new FormatException("payloadHex cannot be empty.");
        if ((cleaned.Length & 1) != 0)
            throw new FormatException("payloadHex must have an even number of hex characters.");

        return Convert.FromHexString(cleaned);
    }
}
