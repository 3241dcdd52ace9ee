/*
 * Runs the step that creates a temporary lock PIN. It reads the node's settings and lets an
 * upstream object payload fill in the guest name and dates that the settings leave unset. In
 * dry-run mode it returns a placeholder; otherwise it POSTs a locally generated PIN and code ID to
 * a brand-specific URL. The code ID is made here rather than by the lock service, and it goes into
 * both the request and the output, where the revoke step can read it from its payload.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Hospitality;

public sealed class GenerateAccessCodeExecutor : CapabilityExecutor
{
    public override string ConnectorId => "smartLock";
    public override string CapabilityId => "generateAccessCode";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance? device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings  = node.Settings;
        var lockBrand = settings.GetValueOrDefault("lockBrand")?.ToString() ?? "nuki";
        var apiEndpoint = settings.GetValueOrDefault("apiEndpoint")?.ToString() ?? "";
        var apiToken  = settings.GetValueOrDefault("apiToken")?.ToString() ?? "";
        var lockId    = settings.GetValueOrDefault("lockId")?.ToString() ?? "";
        var guestName = settings.GetValueOrDefault("guestName")?.ToString() ?? "Guest";
        var validFrom = settings.GetValueOrDefault("validFrom")?.ToString() ?? "";
        var validUntil = settings.GetValueOrDefault("validUntil")?.ToString() ?? "";
        // A missing or non-numeric codeLength becomes 6, matching the setting's declared default;
        // "4" gives a four-digit PIN and "0" an empty one.
        var codeLength = int.TryParse(settings.GetValueOrDefault("codeLength")?.ToString(), out var l) ? l : 6;

        // Override from pipeline payload
        var fromPayload = ResolveInput(node, ctx);
        // An upstream step's output arrives as its own object in-process; read it as JSON like a persisted one.
        if (fromPayload is not null and not System.Text.Json.JsonElement and not string) fromPayload = System.Text.Json.JsonSerializer.SerializeToElement(fromPayload);
        // Only a JSON object payload is read; arrays, strings and other kinds leave the settings
        // values as they are.
        if (fromPayload is System.Text.Json.JsonElement je && je.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            // A guest name counts as unset when it is empty or still the "Guest" fallback, so a
            // name typed into the settings wins over the payload's guestName.
            if (string.IsNullOrEmpty(guestName) || guestName == "Guest")
                guestName = je.TryGetProperty("guestName", out var gn) ? gn.GetString() ?? guestName : guestName;
            // The payload uses other keys for the dates: checkInDate fills validFrom and
            // checkOutDate fills validUntil, each only when the setting is empty, and a JSON null
            // keeps the current value.
            if (string.IsNullOrEmpty(validFrom))
                validFrom = je.TryGetProperty("checkInDate", out var ci) ? ci.GetString() ?? validFrom : validFrom;
            if (string.IsNullOrEmpty(validUntil))
                validUntil = je.TryGetProperty("checkOutDate", out var co) ? co.GetString() ?? validUntil : validUntil;
        }

        // Dry run returns before the endpoint and lock ID checks and sends nothing, so it succeeds
        // with incomplete settings; the code is codeLength zeros.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                accessCode = new string('0', codeLength),
                codeId     = "dryrun-code-001",
                validFrom,
                validUntil,
                guestName,
                ok         = true,
                dryRun     = true
            });
        }

        if (string.IsNullOrWhiteSpace(apiEndpoint))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "API Endpoint is required.");
        if (string.IsNullOrWhiteSpace(lockId))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Lock ID is required.");

        var pin = GeneratePin(codeLength);
        // The ID is "code-", a 14-digit UTC timestamp, a hyphen and the first 8 of the GUID's 32
        // "N"-format hex digits, 28 characters in all, so codes made in the same second differ by
        // their GUID part.
        var codeId = $"code-{DateTime.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid().ToString("N")[..8]}";

        try
        {
            var url = BuildCodeUrl(lockBrand, apiEndpoint, lockId);
            var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {apiToken}");
            // allowedDays always goes out as 127 whatever the settings say, and validFrom and
            // validUntil are sent as raw strings, possibly empty.
            req.Content = System.Net.Http.Json.JsonContent.Create(new
            {
                codeId      = codeId,
                name        = guestName,
                pin         = pin,
                validFrom   = validFrom,
                validUntil  = validUntil,
                allowedDays = 127
            });

            using var http = HospitalityHttp.Create(15);
            using var resp = await http.SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);

            if (!resp.IsSuccessStatusCode)
                return FailHttp(node, resp.StatusCode, body,
                    HttpUserMessage(resp.StatusCode, "generate the access code"));

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                accessCode = pin,
                codeId,
                validFrom,
                validUntil,
                guestName,
                ok = true
            });
        }
        catch (Exception ex)
        {
            // Any exception from building the URL through reading the body, including cancellation
            // through ct, ends here as a warning-level failure instead of propagating.
            return FailUser(node,
                "Unable to generate the access code. Check lock connection and settings.",
                ex, LogLevel.Warning);
        }
    }

    private static string GeneratePin(int length)
    {
        // Each random byte becomes one digit through its remainder mod 10: byte 237 gives 7 and
        // byte 40 gives 0, so leading zeros occur and the PIN must stay a string.
        var buffer = new byte[length];
        System.Security.Cryptography.RandomNumberGenerator.Fill(buffer);
        var chars = new char[length];
        for (int i = 0; i < length; i++)
            chars[i] = (char)('0' + (buffer[i] % 10));
        return new string(chars);
    }

    private static string BuildCodeUrl(string brand, string endpoint, string lockId) => brand switch
    {
        "nuki"  => $"{endpoint.TrimEnd('/')}/smartlock/{lockId}/auth",
        "yale"  => $"{endpoint.TrimEnd('/')}/locks/{lockId}/pin-codes",
        "aqara" => $"{endpoint.TrimEnd('/')}/devices/{lockId}/codes",
        _       => $"{endpoint.TrimEnd('/')}/locks/{lockId}/codes"
    };
}
