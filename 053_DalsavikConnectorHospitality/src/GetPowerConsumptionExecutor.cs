/*
 * Reads the current power of one energy meter over its local HTTP API and returns power, voltage
 * and current with the channel and a UTC timestamp. The brand setting picks the URL path, while
 * the host and channel come from their own settings. Dry run returns fixed sample values before
 * the address is checked.
 */
using Microsoft.Extensions.Logging;
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Hospitality;

public sealed class GetPowerConsumptionExecutor : CapabilityExecutor
{
    public override string ConnectorId => "energyMeter";
    public override string CapabilityId => "getPowerConsumption";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        var meterBrand = settings.GetValueOrDefault("meterBrand")?.ToString() ?? "shelly";
        var deviceAddress = settings.GetValueOrDefault("deviceAddress")?.ToString() ?? "";
        var protocol = settings.GetValueOrDefault("protocol")?.ToString();
        // A missing or non-numeric channel becomes 0; the output carries it back as a string.
        var channel = int.TryParse(settings.GetValueOrDefault("channel")?.ToString(), out var ch) ? ch : 0;

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new
                {
                    power = 1250.5,
                    voltage = 230.0,
                    current = 5.4,
                    channel = channel.ToString(),
                    timestamp = DateTime.UtcNow.ToString("O"),
                    ok = true,
                    dryRun = true,
                    connected = true
                });
        }

        if (string.IsNullOrWhiteSpace(deviceAddress))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Device address is required.");

        try
        {
            // Brand matching is exact and case-sensitive, and any unrecognised brand falls back to
            // the first path. Host meter1 on channel 1 thus gives the /emeter/1 path on that host.
            // The second brand's path ignores channel.
            var url = meterBrand switch
            {
                "shelly" => $"http://{deviceAddress}/emeter/{channel}",
                "sonoff" => $"http://{deviceAddress}/api/power",
                _ => $"http://{deviceAddress}/emeter/{channel}"
            };

            using var http = HospitalityHttp.Create(15);
            using var resp = await http.GetAsync(url, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);

            if (!resp.IsSuccessStatusCode)
                return FailHttp(node, resp.StatusCode, body, HttpUserMessage(resp.StatusCode, "read power consumption"));

            var doc = JsonSerializer.Deserialize<JsonElement>(body);

            // A missing power field yields 0.0, while a missing voltage or current yields null. A
            // present field that is not a number throws, as does a body that is not a JSON object;
            // both end in the catch.
            var power = doc.TryGetProperty("power", out var p) ? p.GetDouble() : 0.0;
            var voltage = doc.TryGetProperty("voltage", out var v) ? v.GetDouble() : (double?)null;
            var current = doc.TryGetProperty("current", out var c) ? c.GetDouble() : (double?)null;

            // The timestamp is taken locally when the response is handled, not from the meter, in
            // round-trip "O" format.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new
                {
                    power,
                    voltage,
                    current,
                    channel = channel.ToString(),
                    timestamp = DateTime.UtcNow.ToString("O"),
                    ok = true
                });
        }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to read power data. Check meter connection and settings.",
                ex, LogLevel.Warning);
        }
    }
}
