/*
 * Decrypts AES-256-CBC data for a node. The base64 key, IV and ciphertext come only from node
 * settings, with no pipeline fallback, and are checked for presence, decoded and length-checked
 * before any cryptography runs. It reverses the encrypt executor, whose ciphertext and iv outputs
 * feed the input and iv settings here. Every failure returns StepOutcome.Fail with its own message
 * rather than throwing.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Crypto;

/// <summary>
/// Executor for AES-256-CBC decryption.
/// </summary>
public sealed class CryptoDecryptExecutor : CapabilityExecutor
{
    public override string ConnectorId => "crypto";
    public override string CapabilityId => "decrypt";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var keyB64 = node.Settings.GetValueOrDefault("key")?.ToString() ?? "";
        var ivB64 = node.Settings.GetValueOrDefault("iv")?.ToString() ?? "";
        var input = node.Settings.GetValueOrDefault("input")?.ToString() ?? "";

        if (string.IsNullOrEmpty(keyB64))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Key is required.");
        if (string.IsNullOrEmpty(ivB64))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "IV is required.");
        if (string.IsNullOrEmpty(input))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Ciphertext is required.");

        byte[] keyBytes;
        byte[] ivBytes;
        byte[] cipherBytes;

        // All three values are decoded in one try block, so a bad value in any of them yields the
        // same combined message.
        try
        {
            keyBytes    = Convert.FromBase64String(keyB64);
            ivBytes     = Convert.FromBase64String(ivB64);
            cipherBytes = Convert.FromBase64String(input);
        }
        catch (FormatException ex)
        {
            Logger.LogWarning(ex, "[crypto.decrypt] Base64 decode failed for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Key, IV, and Ciphertext must all be valid base64.");
        }

        // The key and IV lengths are checked here, before either is assigned to the aes instance.
        if (keyBytes.Length != 32)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Key must decode to 32 bytes (AES-256).");
        if (ivBytes.Length != 16)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "IV must decode to 16 bytes.");

        // Placed after validation, so a simulated run still reports missing or malformed settings
        // but never decrypts.
        if (ctx.ExecutionMode == ExecutionMode.Simulated)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                plaintext = "",
                ok        = true,
                simulated = true,
            });

        using var aes = Aes.Create();
        aes.Key     = keyBytes;
        aes.IV      = ivBytes;
        aes.Mode    = CipherMode.CBC;
        // PKCS7 matches the encrypt executor. TransformFinalBlock strips the padding and throws
        // CryptographicException when it is invalid, which is how a wrong key usually surfaces, or
        // when the ciphertext length is not a multiple of 16.
        aes.Padding = PaddingMode.PKCS7;

        try
        {
            using var decryptor = aes.CreateDecryptor();
            var plainBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
            await Task.CompletedTask;
            // Encoding.UTF8.GetString substitutes U+FFFD for invalid byte sequences instead of
            // throwing, so bytes that unpad cleanly but are not UTF-8 still succeed.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                plaintext = Encoding.UTF8.GetString(plainBytes),
                ok        = true,
            });
        }
        catch (CryptographicException ex)
        {
            Logger.LogWarning(ex, "[crypto.decrypt] Decryption failed for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Decryption failed — check key, IV, and ciphertext.");
        }
    }
}
