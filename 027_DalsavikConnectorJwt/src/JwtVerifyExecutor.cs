/*
 * Checks an HMAC JWT for a workflow node. It recomputes the signature over the first two segments
 * with the configured algorithm and secret, compares it in constant time, then decodes the payload
 * and tests exp. Only a missing secret or token fails the step; every other rejection returns ok =
 * true with valid = false, so downstream nodes must branch on valid. The algorithm comes from the
 * settings, and the token's header segment is never decoded.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Jwt;

public sealed class JwtVerifyExecutor : CapabilityExecutor
{
    public override string ConnectorId => "jwt";
    public override string CapabilityId => "verify";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var algorithm = node.Settings.GetValueOrDefault("algorithm")?.ToString() ?? "HS256";
        var secret = node.Settings.GetValueOrDefault("secretKey")?.ToString() ?? "";
        var token = node.Settings.GetValueOrDefault("token")?.ToString() ?? "";

        var pipelineInput = ResolveInput(node, ctx);
        // Pipeline input stands in for the token only when the setting is blank, and this happens
        // before the secret check.
        if (string.IsNullOrWhiteSpace(token) && pipelineInput != null)
            token = pipelineInput.ToString() ?? "";
        if (string.IsNullOrEmpty(secret))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Secret Key is required.");
        if (string.IsNullOrEmpty(token))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "JWT is required.");

        // Simulate mode: short-circuit before signature validation.
        if (ctx.ExecutionMode == Core.Engine.ExecutionMode.Simulate)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { ok = true, valid = false, payload = (object?)null, simulated = true });

        var parts = token.Split('.');
        // Anything but exactly three dot-separated segments, e.g. "a.b" or "a.b.c.d", is reported
        // as not valid.
        if (parts.Length != 3)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { ok = true, valid = false, payload = (object?)null });

        byte[] expected;
        byte[] actual;
        try
        {
            var signingInput = parts[0] + "." + parts[1];
            expected = JwtCrypto.Sign(algorithm, JwtCrypto.Utf8(secret), JwtCrypto.Utf8(signingInput));
            actual = JwtCrypto.Base64UrlDecode(parts[2]);
        }
        catch (Exception ex) when (ex is NotSupportedException or FormatException)
        {
            Logger.LogDebug(ex, "[jwt.verify] Signature validation failed for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { ok = true, valid = false, payload = (object?)null });
        }

        // FixedTimeEquals has no early exit on the first differing byte and returns false when the
        // lengths differ, e.g. for an empty signature segment.
        if (!CryptographicOperations.FixedTimeEquals(expected, actual))
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { ok = true, valid = false, payload = (object?)null });

        JsonElement payloadEl;
        try
        {
            var payloadBytes = JwtCrypto.Base64UrlDecode(parts[1]);
            payloadEl = JsonSerializer.Deserialize<JsonElement>(payloadBytes);
        }
        catch (JsonException ex)
        {
            Logger.LogDebug(ex, "[jwt.verify] Payload JSON parse failed for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { ok = true, valid = false, payload = (object?)null });
        }

        // A payload without exp, or with a non-integer exp, does not expire here; other claims
        // such as nbf or iss are not checked.
        if (payloadEl.TryGetProperty("exp", out var expEl) && expEl.TryGetInt64(out var expSeconds))
        {
            // Expiry is inclusive: exp = 1000 is already expired when the current Unix time is
            // 1000, and the expired payload is still returned beside valid = false.
            if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= expSeconds)
                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { ok = true, valid = false, payload = (object?)payloadEl });
        }

        await Task.CompletedTask;
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { ok = true, valid = true, payload = (object?)payloadEl });
    }
}
