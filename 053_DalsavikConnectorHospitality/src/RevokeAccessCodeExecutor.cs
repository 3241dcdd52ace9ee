/*
 * Runs the step that deletes a lock access code. It takes codeId from the node settings, or from
 * an upstream object payload such as the generate step's output when the setting is empty. It then
 * either reports a dry-run revocation or sends an authorized DELETE to a brand-specific URL that
 * ends in the code ID.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Hospitality;

public sealed class RevokeAccessCodeExecutor : CapabilityExecutor
{
    public override string ConnectorId => "smartLock";
    public override string CapabilityId => "revokeAccessCode";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance? device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings    = node.Settings;
        var lockBrand   = settings.GetValueOrDefault("lockBrand")?.ToString() ?? "nuki";
        var apiEndpoint = settings.GetValueOrDefault("apiEndpoint")?.ToString() ?? "";
        var apiToken    = settings.GetValueOrDefault("apiToken")?.ToString() ?? "";
        var lockId      = settings.GetValueOrDefault("lockId")?.ToString() ?? "";
        var codeId      = settings.GetValueOrDefault("codeId")?.ToString() ?? "";

        var fromPayload = ResolveInput(node, ctx);
        // An upstream step's output arrives as its own object in-process; read it as JSON like a persisted one.
        if (fromPayload is not null and not System.Text.Json.JsonElement and not string) fromPayload = System.Text.Json.JsonSerializer.SerializeToElement(fromPayload);
        // A codeId in settings always wins, and the payload is read only when the setting is
        // empty; a payload without codeId leaves it empty.
        if (string.IsNullOrEmpty(codeId) && fromPayload is System.Text.Json.JsonElement je &&
            je.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            codeId = je.TryGetProperty("codeId", out var c) ? c.GetString() ?? codeId : codeId;
        }

        // Dry run reports revoked even with an empty codeId, because the required-ID check comes
        // after it.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                codeId,
                revoked = true,
                ok      = true,
                dryRun  = true
            });
        }

        if (string.IsNullOrWhiteSpace(codeId))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Code ID is required for revocation.");

        try
        {
            var url = lockBrand switch
            {
                "nuki"   => $"{apiEndpoint.TrimEnd('/')}/smartlock/{lockId}/auth/{codeId}",
                "yale"   => $"{apiEndpoint.TrimEnd('/')}/locks/{lockId}/pin-codes/{codeId}",
                "aqara"  => $"{apiEndpoint.TrimEnd('/')}/devices/{lockId}/codes/{codeId}",
                _        => $"{apiEndpoint.TrimEnd('/')}/locks/{lockId}/codes/{codeId}"
            };

            var req = new HttpRequestMessage(HttpMethod.Delete, url);
            req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {apiToken}");

            using var http = HospitalityHttp.Create(15);
            using var resp = await http.SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);

            // A non-success status becomes a failure carrying the status code and raw body, and
            // only a success status reports revoked.
            if (!resp.IsSuccessStatusCode)
                return FailHttp(node, resp.StatusCode, body,
                    HttpUserMessage(resp.StatusCode, "revoke the access code"));

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                codeId,
                revoked = true,
                ok      = true
            });
        }
        catch (Exception ex)
        {
            // Exceptions, including cancellation through ct, become a warning-level failure
            // instead of propagating.
            return FailUser(node,
                "Unable to revoke the access code. Check lock connection and code ID.",
                ex, LogLevel.Warning);
        }
    }
}
