/*
 * Builds and signs an HMAC JWT for a workflow node. It reads the settings, takes the payload from
 * pipeline input when the payload setting is blank, and parses it into a claims dictionary. It
 * then adds registered claims and encodes header, payload and signature through JwtCrypto. A
 * missing secret, missing payload, non-object JSON or unsupported algorithm fails the step;
 * otherwise the output carries the token and the pipeline input as data.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Jwt;

public sealed class JwtSignExecutor : CapabilityExecutor
{
    public override string ConnectorId => "jwt";
    public override string CapabilityId => "sign";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var algorithm = node.Settings.GetValueOrDefault("algorithm")?.ToString() ?? "HS256";
        var secret = node.Settings.GetValueOrDefault("secretKey")?.ToString() ?? "";
        var payloadSetting = node.Settings.GetValueOrDefault("payload")?.ToString() ?? "";
        var issuer = node.Settings.GetValueOrDefault("issuer")?.ToString();
        var subject = node.Settings.GetValueOrDefault("subject")?.ToString();
        // A blank or non-integer value yields null, so no exp claim is added; a negative value
        // still parses and gives an exp already past.
        int? expiresIn = int.TryParse(node.Settings.GetValueOrDefault("expiresInSeconds")?.ToString(), out var e) ? e : null;

        var pipelineInput = ResolveInput(node, ctx);
        if (string.IsNullOrEmpty(secret))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Secret Key is required.");
        // Whitespace-only payload text counts as blank, so pipeline input replaces it; its
        // ToString() must produce JSON object text for the parse below.
        if (string.IsNullOrWhiteSpace(payloadSetting) && pipelineInput != null)
            payloadSetting = pipelineInput.ToString() ?? "";
        if (string.IsNullOrEmpty(payloadSetting))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Payload is required.");

        Dictionary<string, object?> claims;
        try
        {
            // A JSON null literal deserializes to null and becomes an empty claim set; arrays or
            // scalars throw JsonException.
            claims = JsonSerializer.Deserialize<Dictionary<string, object?>>(payloadSetting) ?? new();
        }
        catch (JsonException ex)
        {
            Logger.LogWarning(ex, "[jwt.sign] Payload JSON parse failed for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Payload must be a valid JSON object.");
        }

        // Simulate mode: short-circuit before any claims are stamped or the
        // token is signed.
        if (ctx.ExecutionMode == Core.Engine.ExecutionMode.Simulate)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { ok = true, token = "", simulated = true });

        // These settings overwrite any iss or sub already in the payload, and iat is always
        // replaced with the current time.
        if (!string.IsNullOrEmpty(issuer)) claims["iss"] = issuer;
        if (!string.IsNullOrEmpty(subject)) claims["sub"] = subject;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        claims["iat"] = now;
        // For example now = 1000 and expiresInSeconds = 3600 gives exp = 4600, in whole Unix
        // seconds like iat.
        if (expiresIn.HasValue) claims["exp"] = now + expiresIn.Value;

        string token;
        try
        {
            // The header names the algorithm before Sign checks it, so an unknown name fails only
            // at the Sign call inside this try.
            var header = JwtCrypto.Base64UrlEncode(JwtCrypto.Utf8(JwtCrypto.HeaderJson(algorithm)));
            var payload = JwtCrypto.Base64UrlEncode(JwtCrypto.Utf8(JsonSerializer.Serialize(claims)));
            var signingInput = $"{header}.{payload}";
            var signature = JwtCrypto.Sign(algorithm, JwtCrypto.Utf8(secret), JwtCrypto.Utf8(signingInput));
            token = $"{signingInput}.{JwtCrypto.Base64UrlEncode(signature)}";
        }
        catch (NotSupportedException ex)
        {
            Logger.LogWarning(ex, "[jwt.sign] Signing failed for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Unsupported signing algorithm. Use HS256, HS384, or HS512.");
        }

        await Task.CompletedTask;
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { ok = true, token, data = pipelineInput });
    }
}
