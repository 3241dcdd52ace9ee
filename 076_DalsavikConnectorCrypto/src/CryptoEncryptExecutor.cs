/*
 * Encrypts text with AES-256-CBC under a caller-supplied base64 key and a fresh random IV per run.
 * It returns both ciphertext and IV as base64 so the decrypt executor can reverse it. The
 * plaintext comes from the input setting or, when that is blank, from the upstream pipeline value,
 * and validation runs before the simulated-mode short circuit.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Crypto;

/// <summary>
/// Executor for AES-256-CBC encryption.
/// </summary>
public sealed class CryptoEncryptExecutor : CapabilityExecutor
{
    public override string ConnectorId => "crypto";
    public override string CapabilityId => "encrypt";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var keyB64      = node.Settings.GetValueOrDefault("key")?.ToString() ?? "";
        var input       = node.Settings.GetValueOrDefault("input")?.ToString() ?? "";
        var pipelineInput = ResolveInput(node, ctx);

        if (string.IsNullOrEmpty(keyB64))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Key is required.");

        // Only a null, empty or whitespace setting triggers the fallback. A whitespace-only
        // setting with no pipeline value is not rejected below and is encrypted as given.
        if (string.IsNullOrWhiteSpace(input) && pipelineInput is not null)
            input = pipelineInput.ToString() ?? "";

        if (string.IsNullOrEmpty(input))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Plaintext is required.");

        byte[] keyBytes;
        try
        {
            keyBytes = Convert.FromBase64String(keyB64);
        }
        catch (FormatException ex)
        {
            Logger.LogWarning(ex, "[crypto.encrypt] Key base64 decode failed for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Key must be valid base64.");
        }

        if (keyBytes.Length != 32)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Key must decode to 32 bytes (AES-256).");

        if (ctx.ExecutionMode == ExecutionMode.Simulated)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                ciphertext = "",
                iv         = "",
                ok         = true,
                simulated  = true,
            });

        using var aes = Aes.Create();
        aes.Key     = keyBytes;
        // A new IV per call means encrypting the same text twice gives different ciphertexts; the
        // IV is returned in the output because decryption needs it.
        aes.GenerateIV();
        aes.Mode    = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        using var encryptor = aes.CreateEncryptor();
        var plainBytes  = Encoding.UTF8.GetBytes(input);
        // PKCS7 always adds padding, so n plaintext bytes give 16 × (n / 16 + 1) bytes, using
        // integer division. For example, "hello" (5 bytes) becomes 16 bytes and a 16-byte text
        // becomes 32.
        var cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

        await Task.CompletedTask;
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            ciphertext = Convert.ToBase64String(cipherBytes),
            iv         = Convert.ToBase64String(aes.IV),
            ok         = true,
            input      = pipelineInput,
        });
    }
}
