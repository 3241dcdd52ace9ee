/*
 * Downloads remote files over SFTP and returns their decoded text. It resolves connection, path
 * and filter settings against the node's input, rejects blank host, username or path, and returns
 * a placeholder result in a dry run. Otherwise it connects and reads the path's attributes. For a
 * directory, it downloads each direct child file whose name passes the filter; for a file, it
 * downloads just that file. Every result is a list of objects with path, name, size and content.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace Dalsavik.Connectors.Sftp;

public sealed class SftpReadExecutor : CapabilityExecutor
{
    public override string ConnectorId => "sftp";
    public override string CapabilityId => "sftpRead";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var input = ResolveInput(node, ctx);
        var host = await ResolveSettingWithGlobalVariablesAsync(
            s.GetValueOrDefault("host")?.ToString(), input, ctx, ct);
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
        // Only a null filter becomes "*.*". An empty string stays empty and, through the substring
        // match in MatchesFilter, matches every file name.
        var filter = await ResolveSettingWithGlobalVariablesAsync(
            s.GetValueOrDefault("filter")?.ToString(), input, ctx, ct) ?? "*.*";
        var encoding = GetEncoding(s.GetValueOrDefault("encoding")?.ToString());

        Logger.LogDebug("[sftp.read] Entry — node='{NodeId}' host={Host}:{Port} path='{Path}'",
            node.NodeId, host, port, remotePath);

        if (string.IsNullOrWhiteSpace(host))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "SFTP host is required.");
        if (string.IsNullOrWhiteSpace(username))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "SFTP username is required.");
        if (string.IsNullOrWhiteSpace(remotePath))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Remote path is required.");

        // Dry run returns before connecting: a one-element array with the path and empty content,
        // shaped like a real result.
        if (ctx.ExecutionMode == Core.Engine.ExecutionMode.DryRun)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new[] { new { path = remotePath, content = string.Empty, dryRun = true } });
        }

        try
        {
            using var client = new SftpClient(host, port, username, password ?? string.Empty);
            await Task.Run(() => client.Connect(), ct);

            ct.ThrowIfCancellationRequested();

            var results = new List<object>();

            // Check whether the path is a directory — if it's a file, read it directly
            var attrs = client.GetAttributes(remotePath);

            // The listing is not recursive. Subdirectories and the "." and ".." entries are
            // skipped before the name filter is applied.
            if (attrs.IsDirectory)
            {
                var files = client.ListDirectory(remotePath)
                    .Where(f => !f.IsDirectory && f.Name != "." && f.Name != "..")
                    .Where(f => MatchesFilter(f.Name, filter));

                // Each file is downloaded whole into memory, so memory grows with total file size.
                // Cancellation is checked between files, not during a download.
                foreach (var file in files)
                {
                    ct.ThrowIfCancellationRequested();
                    using var stream = new MemoryStream();
                    client.DownloadFile(file.FullName, stream);
                    stream.Position = 0;
                    results.Add(new
                    {
                        path = file.FullName,
                        fileName = file.Name,
                        size = file.Length,
                        content = encoding.GetString(stream.ToArray())
                    });
                }
            }
            else
            {
                // A plain file ignores the filter. Its size comes from the attributes fetched
                // before the branch.
                using var stream = new MemoryStream();
                client.DownloadFile(remotePath, stream);
                stream.Position = 0;
                results.Add(new
                {
                    path = remotePath,
                    fileName = Path.GetFileName(remotePath),
                    size = attrs.Size,
                    content = encoding.GetString(stream.ToArray())
                });
            }

            client.Disconnect();
            // A directory with no matching files still succeeds, returning an empty list.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, results);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[sftp.read] SFTP read failed for node '{NodeId}'.", node.NodeId);
            return FailUser(node, "Unable to read from SFTP. Check host, credentials, and remote path.", ex);
        }
    }

    /// <summary>
    /// "*" and "*.*" match everything. "*.csv" keeps ".csv" and matches names ending in it,
    /// ignoring case, so "Report.CSV" passes. Any other filter is a literal case-insensitive
    /// substring with no wildcard expansion: "sales" matches "daily_sales.txt", but "rep*.csv" only
    /// matches names that contain that exact text.
    /// </summary>
    private static bool MatchesFilter(string fileName, string filter)
    {
        if (filter == "*.*" || filter == "*") return true;
        if (filter.StartsWith("*."))
        {
            var ext = filter[1..]; // .txt, .csv, etc.
            return fileName.EndsWith(ext, StringComparison.OrdinalIgnoreCase);
        }
        return fileName.Contains(filter, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the same mapping as the write executor, so null or unknown names fall back to UTF-8.
    /// </summary>
    private static Encoding GetEncoding(string? name) => name switch
    {
        "utf-16" => Encoding.Unicode,
        "ascii" => Encoding.ASCII,
        "latin1" => Encoding.Latin1,
        _ => Encoding.UTF8
    };
}
