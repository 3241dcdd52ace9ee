/*
 * Computes an HMAC signature over text for a pipeline step and returns it in a chosen output
 * encoding. The key and input settings are first resolved against global variables and the step's
 * pipeline input. The result is then validated, and dry runs stop before hashing. Otherwise the
 * named algorithm signs the UTF-8 bytes, and CryptoFormatHelper encodes the result.
 */
using System.Security.Cryptography;
using System.Text;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Connector.Crypto;

/// <summary>Capability executor for <c>crypto.hmac</c> (HMAC signature computation).</summary>
public sealed class CryptoHmacExecutor : CapabilityExecutor
{
    public override string ConnectorId => "crypto";
    public override string CapabilityId => "hmac";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        // Both settings default only when missing or null. An unknown algorithm name is not
        // rejected until hashing, so it passes validation and dry runs.
        var algorithm = node.Settings.GetValueOrDefault("algorithm")?.ToString() ?? "HMACSHA256";
        var outputFormat = node.Settings.GetValueOrDefault("outputFormat")?.ToString() ?? "hex";
        var pipelineInput = ResolveInput(node, ctx);

        // Resolve the settings BEFORE the null-check, so the required error
        // fires on the resolved value, not on the raw setting text.
        var secretKey = await ResolveSettingWithGlobalVariablesAsync(
            node.Settings.GetValueOrDefault("secretKey")?.ToString(), pipelineInput, ctx, ct) ?? "";
        var input = await ResolveSettingWithGlobalVariablesAsync(
            node.Settings.GetValueOrDefault("input")?.ToString(), pipelineInput, ctx, ct) ?? "";
        if (string.IsNullOrEmpty(secretKey))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Secret Key is required.");

        // Fall back to pipeline input when the input setting is blank/empty
        if (string.IsNullOrWhiteSpace(input) && pipelineInput != null)
            input = pipelineInput.ToString() ?? "";

        // Whitespace-only input with no pipeline input skips the fallback, passes this check and
        // is hashed as is.
        if (string.IsNullOrEmpty(input))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Input Text is required.");

        // A dry run returns before any hashing, with an empty signature and no algorithm check.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                verified = true, signature = "", algorithm, dryRun = true
            });

        byte[] signature;
        try
        {
            // Key and input are UTF-8 encoded. For example, HMACSHA256 always yields 32 bytes,
            // which is 64 characters in hex output.
            var keyBytes = Encoding.UTF8.GetBytes(secretKey);
            var inputBytes = Encoding.UTF8.GetBytes(input);
            signature = algorithm switch
            {
                "HMACSHA1"   => HMACSHA1.HashData(keyBytes, inputBytes),
                "HMACSHA256" => HMACSHA256.HashData(keyBytes, inputBytes),
                "HMACSHA384" => HMACSHA384.HashData(keyBytes, inputBytes),
                "HMACSHA512" => HMACSHA512.HashData(keyBytes, inputBytes),
                _ => throw new NotSupportedException($"Unsupported algorithm '{algorithm}'.")
            };
        }
        catch (NotSupportedException ex)
        {
            // Only NotSupportedException is turned into a step failure here. Other exceptions
            // leave the method.
            Logger.LogWarning(ex, "[crypto.hmac] Unsupported algorithm for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Unsupported HMAC algorithm. Use HMACSHA1, HMACSHA256, HMACSHA384, or HMACSHA512.");
        }

        await Task.CompletedTask;
        var signed = CryptoFormatHelper.FormatBytes(signature, outputFormat);

        // originalData carries the raw pipeline input, not the resolved text that was signed.
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            verified = true, signature = signed, algorithm, originalData = pipelineInput
        });
    }
}
