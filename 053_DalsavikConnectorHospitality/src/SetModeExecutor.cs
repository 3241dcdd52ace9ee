/*
 * Sets the HVAC mode on a thermostat zone. The node's settings supply brand, endpoint, token, zone
 * and mode, with "comfort" as the default. Simulation echoes the request without network access. A
 * live run sends one authenticated PUT whose JSON body holds only the mode. Success returns the
 * requested mode and zone, while HTTP errors and exceptions become failed outcomes.
 */
using System.Net.Http.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Hospitality;

/// <summary>
/// Set HVAC mode on a thermostat zone (comfort/eco/away/off).
/// Supports tado, Netatmo, and Aqara.
/// </summary>
public sealed class SetModeExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "thermostat";
    public override string CapabilityId => "setMode";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        var brand    = settings.GetValueOrDefault("brand")?.ToString() ?? "tado";
        var endpoint = settings.GetValueOrDefault("apiEndpoint")?.ToString() ?? "";
        var token    = settings.GetValueOrDefault("apiToken")?.ToString() ?? "";
        var zoneId   = settings.GetValueOrDefault("zoneId")?.ToString() ?? "";
        var mode     = settings.GetValueOrDefault("mode")?.ToString() ?? "comfort";

        // Simulation comes before the endpoint check, so an unconfigured node still succeeds when
        // simulated.
        if (ctx.ExecutionMode == ExecutionMode.Simulation)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { mode, zoneId, action = "mode_set", success = true, simulated = true });
        }

        // An endpoint of only whitespace also fails here, before any request is built.
        if (string.IsNullOrWhiteSpace(endpoint))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "API Endpoint is required.");

        try
        {
            // Unlike the climate read, unrecognised brands fall back to "/zones/{zoneId}/mode"
            // rather than tado's overlay path, and Netatmo's path ignores the zone.
            var url = brand switch
            {
                "tado"    => $"{endpoint.TrimEnd('/')}/zones/{zoneId}/overlay",
                "netatmo" => $"{endpoint.TrimEnd('/')}/setthermmode",
                "aqara"   => $"{endpoint.TrimEnd('/')}/devices/{zoneId}/mode",
                _         => $"{endpoint.TrimEnd('/')}/zones/{zoneId}/mode"
            };

            using var req = new HttpRequestMessage(HttpMethod.Put, url);
            req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {token}");
            // Every brand gets the same body, for example {"mode":"eco"}.
            req.Content = JsonContent.Create(new { mode });

            using var http = HospitalityHttp.Create(15);
            using var resp = await http.SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);

            if (!resp.IsSuccessStatusCode)
                return FailHttp(node, resp.StatusCode, body, HttpUserMessage(resp.StatusCode, "set the HVAC mode"));

            // The result echoes the requested mode, and a successful response body is not parsed.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { mode, zoneId, action = "mode_set", success = true });
        }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to set the HVAC mode. Check device connection and settings.", ex);
        }
    }
}
