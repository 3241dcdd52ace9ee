/*
 * Hashes UTF-8 text with one of five named digest algorithms and formats the digest through
 * CryptoFormatHelper. Text comes from the input setting or, when blank, from the upstream pipeline
 * value. The algorithm name is matched exactly, so "sha256" fails where "SHA256" succeeds.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Crypto;

/// <summary>
/// Executor for the "hash" capability — computes MD5/SHA1/SHA256/SHA384/SHA512 digests.
/// </summary>
public sealed class CryptoHashExecutor : CapabilityExecutor
{
    public override string ConnectorId => "crypto";
    public override string CapabilityId => "hash";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        // A missing algorithm or output format falls back to SHA256 and hex, the same defaults the
        // connector definition declares.
        var algorithm = node.Settings.GetValueOrDefault("algorithm")?.ToString() ?? "SHA256";
        var input = node.Settings.GetValueOrDefault("input")?.ToString() ?? "";
        var outputFormat = node.Settings.GetValueOrDefault("outputFormat")?.ToString() ?? "hex";
        var pipelineInput = ResolveInput(node, ctx);

        if (string.IsNullOrWhiteSpace(input) && pipelineInput is not null)
            input = pipelineInput.ToString() ?? "";

        if (string.IsNullOrEmpty(input))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Input Text is required.");

        // Simulation returns before the algorithm is checked, so an unsupported name only fails in
        // a real run.
        if (ctx.ExecutionMode == ExecutionMode.Simulated)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                hash = "",
                algorithm,
                ok = true,
                simulated = true,
            });

        byte[] digest;
        try
        {
            var inputBytes = Encoding.UTF8.GetBytes(input);
            // Unknown names throw NotSupportedException inside the switch, and the catch below
            // turns them into one failure outcome listing the accepted names.
            digest = algorithm switch
            {
                "MD5"    => MD5.HashData(inputBytes),
                "SHA1"   => SHA1.HashData(inputBytes),
                "SHA256" => SHA256.HashData(inputBytes),
                "SHA384" => SHA384.HashData(inputBytes),
                "SHA512" => SHA512.HashData(inputBytes),
                _        => throw new NotSupportedException($"Unsupported algorithm '{algorithm}'.")
            };
        }
        catch (NotSupportedException ex)
        {
            Logger.LogWarning(ex, "[crypto.hash] Unsupported algorithm for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Unsupported hash algorithm. Use MD5, SHA1, SHA256, SHA384, or SHA512.");
        }

        await Task.CompletedTask;
        // Digest lengths are 16, 20, 32, 48 and 64 bytes for MD5 through SHA512, and hex output
        // doubles them, for example 64 characters for SHA256.
        var hash = CryptoFormatHelper.FormatBytes(digest, outputFormat);
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            hash,
            algorithm,
            ok = true,
            input = pipelineInput,
        });
    }
}
