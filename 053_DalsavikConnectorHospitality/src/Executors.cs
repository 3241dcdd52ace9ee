/*
 * Reads hospitality devices (energy meters plus motion, smoke and water-leak sensors) over HTTP
 * and turns their JSON into workflow step outcomes. Each executor reads its options from the
 * node's settings and returns fixed sample data when the context runs in mock mode. Otherwise it
 * builds a device URL, issues one GET through a short-lived client from HospitalityHttp, and maps
 * known JSON properties onto an output object. Error statuses go through FailHttp, while
 * exceptions thrown during the request or parsing become user-facing failures via FailUser. The
 * threshold check can skip the device call when an upstream step already supplies a power reading.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using System.Text.Json;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Hospitality;

/// <summary>
/// Reads a meter's cumulative energy counter and reports it scaled and rounded, keyed to the
/// energyMeter connector's getTotalEnergy capability.
/// </summary>
public sealed class GetTotalEnergyExecutor : CapabilityExecutor
{
    public override string ConnectorId => "energyMeter";
    public override string CapabilityId => "getTotalEnergy";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance? device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        var brand = settings.GetValueOrDefault("meterBrand")?.ToString() ?? "shelly";
        var ip = settings.GetValueOrDefault("deviceAddress")?.ToString() ?? "";
        var protocol = settings.GetValueOrDefault("protocol")?.ToString();
        // A missing or non-numeric channel becomes 0, and periodHours only shapes the mock output.
        var channel = int.TryParse(settings.GetValueOrDefault("channel")?.ToString(), out var ch) ? ch : 0;
        var periodHours = int.TryParse(settings.GetValueOrDefault("periodHours")?.ToString(), out var ph) ? ph : 0;

        // Mock mode returns before the address is validated, so a mock run works with empty
        // settings.
        if (ctx.ExecutionMode == ExecutionMode.Mock)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                totalEnergy = 1542.7,
                energy = periodHours > 0 ? 12.3 : (double?)null,
                periodStart = periodHours > 0 ? DateTime.UtcNow.AddHours(-periodHours).ToString("O") : null,
                periodEnd = periodHours > 0 ? DateTime.UtcNow.ToString("O") : null,
                periodHours = periodHours > 0 ? 1025.0 : (double?)null,
                channel = channel.ToString(),
                success = true,
                mock = true
            });
        }

        if (string.IsNullOrWhiteSpace(ip)) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Device address is required.");

        try
        {
            // Unknown brands fall back to the same per-channel emeter path used for shelly.
            var url = brand switch
            {
                "shelly" => $"http://{ip}/emeter/{channel}",
                "sonoff" => $"http://{ip}/api/energy",
                _ => $"http://{ip}/emeter/{channel}"
            };

            using var http = HospitalityHttp.Create();
            using var resp = await http.GetAsync(url, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            // The body is read before the status check so the device's error text can be handed to
            // FailHttp.
            if (!resp.IsSuccessStatusCode) return FailHttp(node, resp.StatusCode, body, HttpUserMessage(resp.StatusCode, "read total energy"));

            var json = JsonSerializer.Deserialize<JsonElement>(body);
            // A missing "total" counts as 0, and a non-numeric value makes GetDouble throw, which
            // ends in the FailUser branch.
            var total = (json.TryGetProperty("total", out var t) ? t.GetDouble() : 0);
            // For example, a total of 150000 gives 2.5, which is then rounded to two decimals.
            var kWh = total / 60000.0;
            // A live read never fills the period fields, so they stay null here.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                totalEnergy = Math.Round(kWh, 2),
                energy = (double?)null,
                periodStart = (string?)null,
                periodEnd = (string?)null,
                periodHours = (double?)null,
                channel = channel.ToString(),
                success = true
            });
        }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to read energy data. Check meter connection and settings.", ex);
        }
    }
}

/// <summary>
/// Passes a pipeline only when measured power exceeds a threshold, taking power from upstream input
/// when present and from the meter otherwise.
/// </summary>
public sealed class CheckPowerThresholdExecutor : CapabilityExecutor
{
    public override string ConnectorId => "energyMeter";
    public override string CapabilityId => "checkPowerThreshold";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance? device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        var ip = settings.GetValueOrDefault("deviceAddress")?.ToString() ?? "";
        var brand = settings.GetValueOrDefault("meterBrand")?.ToString() ?? "shelly";
        var channel = int.TryParse(settings.GetValueOrDefault("channel")?.ToString(), out var ch) ? ch : 0;
        // Invariant culture makes "5000.5" parse the same on any server locale, and an absent or
        // unparsable value falls back to 5000.
        var threshold = double.TryParse(settings.GetValueOrDefault("threshold")?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var th) ? th : 5000.0;

        double? power = null;
        // Only an object input with a numeric "power" property counts; any other input leaves
        // power null and forces a device read.
        var input = ResolveInput(node, ctx);
        if (input is JsonElement je && je.ValueKind == JsonValueKind.Object && je.TryGetProperty("power", out var pp) && pp.TryGetDouble(out var pw))
            power = pw;

        // Mock mode compares 5500 against the configured threshold but returns Ok either way, so a
        // threshold of 6000 yields passed=false without blocking.
        if (ctx.ExecutionMode == ExecutionMode.Mock) {
            var mockW = 5500.0;
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                passed = mockW > threshold,
                power = mockW,
                threshold,
                monthlyPeak = 5,
                success = true,
                mock = true
            });
        }

        // The address is required only when no pipeline power arrived.
        if (power is null)
        {
            if (string.IsNullOrWhiteSpace(ip)) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Device address is required when power is not provided via pipeline input.");
            try
            {
                var url = brand == "shelly" ? $"http://{ip}/emeter/{channel}" : $"http://{ip}/emeter/{channel}";
                using var http = HospitalityHttp.Create();
                using var resp = await http.GetAsync(url, ct);
                var body = await resp.Content.ReadAsStringAsync(ct);
                if (!resp.IsSuccessStatusCode) return FailHttp(node, resp.StatusCode, body, HttpUserMessage(resp.StatusCode, "read power for threshold check"));
                var json = JsonSerializer.Deserialize<JsonElement>(body);
                // A reply without "power" is treated as 0 W, which blocks against any positive
                // threshold.
                power = json.TryGetProperty("power", out var cur) ? cur.GetDouble() : 0;
            }
            catch (Exception ex)
            {
                return FailUser(node, "Unable to read power for threshold check. Check meter connection and settings.", ex);
            }
        }

        // The comparison is strict, so power equal to the threshold blocks. For example, 4800
        // against 5000 gives "Power 4800.0W is below threshold 5000W".
        var passed = power.Value > threshold;
        if (!passed) return StepOutcome.Blocked(node.NodeId, node.NodeType, node.Label,
            $"Power {power.Value:F1}W is below threshold {threshold:F0}W");

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            passed,
            power = power.Value,
            threshold,
            monthlyPeak = (int?)null,
            success = true
        });
    }
}

/// <summary>
/// Reads a motion or occupancy sensor and reports motion, occupancy, last-seen time and battery
/// level.
/// </summary>
public sealed class GetMotionStateExecutor : CapabilityExecutor
{
    public override string ConnectorId => "hospitalitySensor";
    public override string CapabilityId => "getMotionState";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance? device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        var protocol = settings.GetValueOrDefault("protocol")?.ToString() ?? "zigbee";
        var address = settings.GetValueOrDefault("sensorAddress")?.ToString() ?? "";
        // Without an explicit sensorId, the address doubles as the reported identifier.
        var sensorId = settings.GetValueOrDefault("sensorId")?.ToString() ?? address;

        if (ctx.ExecutionMode == ExecutionMode.Mock)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                motion = false,
                sensorId,
                lastSeen = DateTime.UtcNow.AddHours(-2) .ToString("O"),
                occupancy = false,
                battery = 88,
                success = true,
                mock = true
            });

        try
        {
            var endpoint = protocol switch
            {
                "http" => address.StartsWith("http") ? address : "http://" + address,
                "zigbee" => "http://localhost:8080/api/devices/" + address,
                "mqtt" => "http://localhost:8080/api/mqtt/last/" + address,
                _ => "http://" + address
            };

            using var http = HospitalityHttp.Create();
            using var resp = await http.GetAsync(endpoint, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode) return FailHttp(node, resp.StatusCode, body, HttpUserMessage(resp.StatusCode, "read the motion sensor"));

            var json = JsonSerializer.Deserialize<JsonElement>(body);
            // Property precedence is occupancy, then motion, then presence. A present but
            // non-boolean value throws and lands in FailUser.
            var motion = json.TryGetProperty("occupancy", out var occ) ? occ.GetBoolean() :
                json.TryGetProperty("motion", out var mot) ? mot.GetBoolean() :
                json.TryGetProperty("presence", out var pres) ? pres.GetBoolean() : false;

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                motion,
                sensorId,
                lastSeen = json.TryGetProperty("last_seen", out var ls) ? ls.GetString() : null,
                occupancy = json.TryGetProperty("occupancy", out var occVal) ? occVal.GetBoolean() : motion,
                battery = json.TryGetProperty("battery", out var bat) ? bat.GetInt32() : (int?)null,
                success = true
            });
        }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to read motion state. Check sensor connection and settings.", ex);
        }
    }
}

/// <summary>
/// Reads a smoke detector and reports smoke, alarm and battery state using the same endpoint rules
/// as the motion sensor.
/// </summary>
public sealed class GetSmokeAlarmExecutor : CapabilityExecutor
{
    public override string ConnectorId => "hospitalitySensor";
    public override string CapabilityId => "getSmokeAlarm";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance? device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        var protocol = settings.GetValueOrDefault("protocol")?.ToString() ?? "zigbee";
        var address = settings.GetValueOrDefault("sensorAddress")?.ToString() ?? "";
        var sensorId = settings.GetValueOrDefault("sensorId")?.ToString() ?? address;

        if (ctx.ExecutionMode == ExecutionMode.Mock)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                smoke = false,
                alarm = false,
                sensorId,
                battery = 95,
                success = true,
                mock = true
            });

        try
        {
            var endpoint = protocol switch
            {
                "http" => address.StartsWith("http") ? address : "http://" + address,
                "zigbee" => "http://localhost:8080/api/devices/" + address,
                "mqtt" => "http://localhost:8080/api/mqtt/last/" + address,
                _ => "http://" + address
            };

            using var http = HospitalityHttp.Create();
            using var resp = await http.GetAsync(endpoint, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode) return FailHttp(node, resp.StatusCode, body, HttpUserMessage(resp.StatusCode, "read the smoke alarm"));

            var json = JsonSerializer.Deserialize<JsonElement>(body);
            // "smoke" wins over "smoke_detected", and if neither is present the reading is no
            // smoke.
            var smoke = json.TryGetProperty("smoke", out var sm) ? sm.GetBoolean() :
                json.TryGetProperty("smoke_detected", out var sd) ? sd.GetBoolean() : false;

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                smoke,
                alarm = json.TryGetProperty("alarm", out var alr) ? alr.GetBoolean() : smoke,
                sensorId,
                battery = json.TryGetProperty("battery", out var bat) ? bat.GetInt32() : (int?)null,
                success = true
            });
        }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to read smoke alarm state. Check sensor connection and settings.", ex);
        }
    }
}

/// <summary>
/// Reads a water-leak sensor and reports leak state, last-seen time and battery using the same
/// endpoint rules as the other sensors.
/// </summary>
public sealed class GetWaterLeakExecutor : CapabilityExecutor
{
    public override string ConnectorId => "hospitalitySensor";
    public override string CapabilityId => "getWaterLeak";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance? device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        var protocol = settings.GetValueOrDefault("protocol")?.ToString() ?? "zigbee";
        var address = settings.GetValueOrDefault("sensorAddress")?.ToString() ?? "";
        var sensorId = settings.GetValueOrDefault("sensorId")?.ToString() ?? address;

        if (ctx.ExecutionMode == ExecutionMode.Mock)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                leak = false,
                sensorId,
                lastSeen = (string?)null,
                battery = 90,
                success = true,
                mock = true
            });

        try
        {
            var endpoint = protocol switch
            {
                "http" => address.StartsWith("http") ? address : "http://" + address,
                "zigbee" => "http://localhost:8080/api/devices/" + address,
                "mqtt" => "http://localhost:8080/api/mqtt/last/" + address,
                _ => "http://" + address
            };

            using var http = HospitalityHttp.Create();
            using var resp = await http.GetAsync(endpoint, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode) return FailHttp(node, resp.StatusCode, body, HttpUserMessage(resp.StatusCode, "read the water leak sensor"));

            var json = JsonSerializer.Deserialize<JsonElement>(body);
            // Precedence is water_leak, then leak, then moisture, and false when none is present.
            var leak = json.TryGetProperty("water_leak", out var wl) ? wl.GetBoolean() :
                json.TryGetProperty("leak", out var lk) ? lk.GetBoolean() :
                json.TryGetProperty("moisture", out var mo) ? mo.GetBoolean() : false;

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                leak,
                sensorId,
                lastSeen = leak && json.TryGetProperty("last_seen", out var ls) ? ls.GetString() : null,
                battery = json.TryGetProperty("battery", out var bat) ? bat.GetInt32() : (int?)null,
                success = true
            });
        }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to read water leak state. Check sensor connection and settings.", ex);
        }
    }
}

/// <summary>
/// Hands out per-call HttpClient instances that all sit on one shared handler.
/// </summary>
internal static class HospitalityHttp
{
    /// <summary>
    /// Passing false for disposeHandler lets each executor dispose its client without tearing down
    /// the shared handler. The timeout defaults to 15 seconds per client.
    /// </summary>
    internal static HttpClient Create(int timeoutSeconds = 15) => new(SharedHttpHandler.Instance, false)
    {
        Timeout = TimeSpan.FromSeconds(timeoutSeconds)
    };
}
