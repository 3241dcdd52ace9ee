/*
 * Uploads text to one remote file over SFTP. It resolves each connection and path setting against
 * the node's input, rejects blank host, username or path, and picks the content from the setting
 * or from the pipeline input. The content is then encoded to bytes. A dry run stops before any
 * network work. Otherwise it connects and either appends to an existing file or uploads the bytes,
 * overwriting any file already there.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Renci.SshNet;

namespace Dalsavik.Connector.Sftp;

public sealed class SftpWriteExecutor : CapabilityExecutor
{
    public override string ConnectorId => "sftp";
    public override string CapabilityId => "sftpWrite";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var input = ResolveInput(node, ctx);
        var host = await ResolveSettingWithGlobalVariablesAsync(
            s.GetValueOrDefault("host")?.ToString(), input, ctx, ct);
        // A missing or non-numeric resolved port falls back to 22: "2222" gives 2222, while "" or
        // "abc" gives 22.
        var port = int.TryParse(
            await ResolveSettingWithGlobalVariablesAsync(
                s.GetValueOrDefault("port")?.ToString(), input, ctx, ct),
            out var p) ? p : 22;
        var username = await ResolveSettingWithGlobalVariablesAsync(
            s.GetValueOrDefault("username")?.ToString(), input, ctx, ct);
        var password = await ResolveSettingWithGlobalVariablesAsync(
            s.GetValueOrDefault("password")?.ToString(), input, ctx, ct);
        var remotePath = await ResolveSettingWithGlobalVariablesAsync(
            s.GetValueOrDefault("remotePath")?.ToString(), input, ctx, ct);
        // Append and encoding are read raw, without resolution. Only the exact lowercase string
        // "true" turns append on.
        var append = s.GetValueOrDefault("append")?.ToString() == "true";
        var encoding = GetEncoding(s.GetValueOrDefault("encoding")?.ToString());

        Logger.LogDebug("[sftp.write] Entry — node='{NodeId}' host={Host}:{Port} path='{Path}' append={Append}",
            node.NodeId, host, port, remotePath, append);

        // Checks run after resolution, so a setting that resolves to blank is still rejected.
        // Password is not checked; a null password becomes an empty string at connect.
        if (string.IsNullOrWhiteSpace(host))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "SFTP host is required.");
        if (string.IsNullOrWhiteSpace(username))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "SFTP username is required.");
        if (string.IsNullOrWhiteSpace(remotePath))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Remote file path is required.");

        // Use configured content, or fall back to pipeline input
        var content = await ResolveSettingWithGlobalVariablesAsync(
            s.GetValueOrDefault("content")?.ToString(), input, ctx, ct);
        // Empty configured content falls back to the input. A string input is used verbatim; any
        // other object is serialized to JSON, so a dictionary holding a = 1 becomes {"a":1}.
        if (string.IsNullOrEmpty(content) && input != null)
            content = input is string str ? str : JsonSerializer.Serialize(input);
        // Content and input both null leaves an empty string, so an empty file is written.
        content ??= string.Empty;

        var bytes = encoding.GetBytes(content);

        // Dry run returns before connecting and reports zero bytes written.
        if (ctx.ExecutionMode == Core.Engine.ExecutionMode.DryRun)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { path = remotePath, bytesWritten = 0, append, dryRun = true });
        }

        try
        {
            using var client = new SftpClient(host, port, username, password ?? string.Empty);
            // Connect is synchronous and runs on the thread pool. The token can stop the task from
            // starting but does not interrupt a connect in progress, so cancellation is checked
            // again afterwards.
            await Task.Run(() => client.Connect(), ct);

            ct.ThrowIfCancellationRequested();

            // Appending requires an existing file and writes the content string with the chosen
            // encoding. In every other case the encoded bytes are uploaded with overwrite.
            if (append && client.Exists(remotePath))
            {
                client.AppendAllText(remotePath, content, encoding);
            }
            else
            {
                using var stream = new MemoryStream(bytes);
                client.UploadFile(stream, remotePath, canOverride: true);
            }

            client.Disconnect();
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { path = remotePath, bytesWritten = bytes.Length, append });
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // The earlier catch rethrows cancellation. Any other error, from connect, the
            // existence check or the transfer, is logged and turned into a user-facing failure.
            Logger.LogWarning(ex, "[sftp.write] SFTP write failed for node '{NodeId}'.", node.NodeId);
            return FailUser(node, "Unable to write to SFTP. Check host, credentials, and remote path.", ex);
        }
    }

    /// <summary>
    /// Null or unknown names fall back to UTF-8. "utf-16" maps to Encoding.Unicode, which is
    /// little-endian UTF-16.
    /// </summary>
    private static Encoding GetEncoding(string? name) => name switch
    {
        "utf-16" => Encoding.Unicode,
        "ascii" => Encoding.ASCII,
        "latin1" => Encoding.Latin1,
        _ => Encoding.UTF8
    };
}
