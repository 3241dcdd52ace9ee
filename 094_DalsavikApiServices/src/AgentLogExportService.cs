/*
 * Builds an in-memory support ZIP covering a lookback window of API log files, UI activity, audit
 * rows and, for each selected agent, metadata, activity, commands and agent log files. CreateZip
 * resolves the agent list and API log files first, then fills the archive section by section. One
 * shared list collects every source file that still fails to open after retries. The manifest is
 * written last so that it can report that list along with the window, host and configured paths.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Dalsavik.Api.Data.Audit;
using Dalsavik.Api.Services.Activity;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Services;

/// <summary>Builds a support ZIP with API logs and optional agent diagnostics.</summary>
public sealed class AgentLogExportService
{
    /// <summary>
    /// Shared by every JSON entry, so all exported files use indented camelCase output.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Written into the manifest's skippedFiles for each file that still threw IOException on its
    /// final attempt.
    /// </summary>
    private sealed record SkippedFile(string Path, string Entry, string Error);

    private readonly IConfiguration _config;
    private readonly IAgentLogStore _logStore;
    private readonly IAgentActivityStore _activityStore;
    private readonly IAgentCommandStore _commandStore;
    private readonly IRuntimeAgentRegistry _registry;
    private readonly ActivityLogStore _uiActivityStore;
    private readonly SqliteAuditLog _auditLog;
    private readonly ILogger<AgentLogExportService> _log;

    public AgentLogExportService(
        IConfiguration config,
        IAgentLogStore logStore,
        IAgentActivityStore activityStore,
        IAgentCommandStore commandStore,
        IRuntimeAgentRegistry registry,
        ActivityLogStore uiActivityStore,
        SqliteAuditLog auditLog,
        ILogger<AgentLogExportService> log)
    {
        _config = config;
        _logStore = logStore;
        _activityStore = activityStore;
        _commandStore = commandStore;
        _registry = registry;
        _uiActivityStore = uiActivityStore;
        _auditLog = auditLog;
        _log = log;
    }

    /// <summary>
    /// The window is clamped to 1–90 days, so 0 becomes 1 and 365 becomes 90. When ownerUserId is
    /// non-null, agents are limited to that owner's registry entries.
    /// </summary>
    public byte[] CreateZip(string agentId, int days, string? ownerUserId = null)
    {
        days = Math.Clamp(days, 1, 90);
        var sinceUtc = DateTime.UtcNow.AddDays(-days);
        var agentIds = ResolveAgentIds(agentId, ownerUserId);
        var apiLogs = GetApiLogFiles(sinceUtc);
        var apiLogPath = ResolveApiLogPath();
        var skipped = new List<SkippedFile>();

        using var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing it
        // writes the ZIP central directory, so ToArray must run after this block closes.
        using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            AppendApiSection(archive, sinceUtc, apiLogs, skipped);
            foreach (var id in agentIds)
                AppendAgentSection(archive, id, sinceUtc, skipped);

            // Written after both sections so that skippedFiles is complete.
            WriteEntry(archive, "manifest.json", JsonSerializer.Serialize(new
            {
                exportedAtUtc = DateTime.UtcNow,
                sinceUtc,
                days,
                host = Environment.MachineName,
                apiLogPath = apiLogPath.ConfiguredPath,
                apiLogDirectory = apiLogPath.Directory,
                apiLogSearchPattern = apiLogPath.SearchPattern,
                agentLogDirectory = _config["Runtime:AgentLogsDirectory"] ?? "logs/agents",
                database = _config["Sqlite:Path"] ?? "dalsavik.db",
                agentsIncluded = agentIds.Count,
                agentIds,
                apiLogFilesIncluded = apiLogs.Count,
                skippedFiles = skipped
            }, JsonOpts));
        }

        return ms.ToArray();
    }

    private void AppendApiSection(ZipArchive archive, DateTime since, IReadOnlyList<string> apiLogs, List<SkippedFile> skipped)
    {
        foreach (var file in apiLogs)
        {
            var entry = $"api/logs/{Path.GetFileName(file)}";
            TryAppendFile(archive, file, entry, skipped);
        }

        // Only UI actions that started within the window are kept, compared in UTC. Each action's
        // entries are flattened to plain fields for serialization.
        var uiActivity = _uiActivityStore.GetAll()
            .Where(a => a.StartedAt.UtcDateTime >= since)
            .Select(a => new
            {
                a.ActionId,
                a.Label,
                a.StartedAt,
                a.FinishedAt,
                a.Outcome,
                entries = a.GetEntries().Select(e => new
                {
                    e.Source,
                    e.Level,
                    e.Message,
                    e.Timestamp,
                    e.Properties
                })
            })
            .ToList();
        WriteEntry(archive, "api/ui-activity.json", JsonSerializer.Serialize(uiActivity, JsonOpts));

        // At most 5000 audit rows since the window start are exported.
        var audit = _auditLog.QuerySince(since, 5000);
        WriteEntry(archive, "api/audit.json", JsonSerializer.Serialize(audit, JsonOpts));
    }

    private void AppendAgentSection(ZipArchive archive, string id, DateTime since, List<SkippedFile> skipped)
    {
        var info = _registry.Get(id);
        // The id is sanitised so that characters such as '/' cannot create extra folders. For
        // example, "a/b" becomes "agents/a_b/".
        var prefix = $"agents/{SanitiseZipSegment(id)}/";

        // info is null for ids the registry does not know, such as ones found only in the log
        // store. agent.json is still written, with only agentId set.
        var metadata = new
        {
            agentId = id,
            displayName = info?.DisplayName,
            workflowId = info?.WorkflowId,
            workflowName = info?.WorkflowName,
            status = info?.Status.ToString(),
            lastHeartbeatAt = info?.LastHeartbeatAt,
            bundleId = info?.BundleId,
            bundleName = info?.BundleName,
        };
        WriteEntry(archive, prefix + "agent.json", JsonSerializer.Serialize(metadata, JsonOpts));

        var activity = _activityStore.GetSince(id, since, 10_000);
        WriteEntry(archive, prefix + "activity.json", JsonSerializer.Serialize(activity, JsonOpts));

        // The window filter is applied after GetRecent, so at most 500 commands are considered.
        var commands = _commandStore.GetRecent(id, 500)
            .Where(c => c.CreatedAt >= since)
            .ToList();
        WriteEntry(archive, prefix + "commands.json", JsonSerializer.Serialize(commands, JsonOpts));

        foreach (var path in _logStore.GetLogFilePaths(id, since))
        {
            var fileName = Path.GetFileName(path);
            // agent-info.log sits at the agent folder root, and every other log goes under logs/.
            var subdir = fileName.Equals("agent-info.log", StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : "logs/";
            TryAppendFile(archive, path, prefix + subdir + fileName, skipped);
        }
    }

    private void TryAppendFile(ZipArchive archive, string sourcePath, string entryName, List<SkippedFile> skipped)
    {
        // Attempts 0 and 1 catch IOException, log it and wait 50 ms and then 100 ms before
        // retrying. An IOException on the third attempt records the file as skipped instead of
        // failing the export. Other exception types are not caught.
        const int maxAttempts = 3;
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            try
            {
                AppendFileEntry(archive, sourcePath, entryName);
                return;
            }
            catch (IOException ex) when (attempt < maxAttempts - 1)
            {
                _log.LogDebug(ex, "[AgentLogExport] File locked, retry {Attempt}/3: {Path}",
                    attempt + 1, sourcePath);
                Thread.Sleep(50 * (attempt + 1));
            }
            catch (IOException ex)
            {
                _log.LogDebug(ex, "[AgentLogExport] Skipping locked file: {Path}", sourcePath);
                skipped.Add(new SkippedFile(sourcePath, entryName, ex.Message));
                return;
            }
        }
    }

    private static void AppendFileEntry(ZipArchive archive, string sourcePath, string entryName)
    {
        // FileShare.ReadWrite | Delete lets the copy open files that another process still holds
        // for writing or deleting.
        using var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal).Open();
        using var source = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            bufferSize: 4096,
            FileOptions.SequentialScan);
        source.CopyTo(entry);
    }

    private IReadOnlyList<string> GetApiLogFiles(DateTime sinceUtc)
    {
        // A missing log directory yields no API log files rather than an error.
        var resolved = SerilogFileLogPathResolver.Resolve(_config);
        if (!Directory.Exists(resolved.Directory))
            return [];

        // Files are selected by last write time, not by the date in their name, and sorted
        // case-insensitively so entry order is stable.
        return Directory
            .EnumerateFiles(resolved.Directory, resolved.SearchPattern, SearchOption.TopDirectoryOnly)
            .Where(f => File.GetLastWriteTimeUtc(f) >= sinceUtc)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private SerilogFileLogPathResolver.ResolvedPath ResolveApiLogPath()
        => SerilogFileLogPathResolver.Resolve(_config);

    /// <summary>
    /// With an explicit id, the trimmed id is returned alone. If an owner is given and does not
    /// have that agent, the result is empty and no agent folders are written. Without an owner, any
    /// requested id is accepted.
    /// </summary>
    private IReadOnlyList<string> ResolveAgentIds(string? agentId, string? ownerUserId = null)
    {
        var ids = _registry.GetAll(ownerUserId)
            .Select(a => a.AgentId)
            .ToHashSet(StringComparer.Ordinal);

        if (!string.IsNullOrWhiteSpace(agentId))
        {
            var requested = agentId.Trim();
            if (ownerUserId is not null && !ids.Contains(requested))
                return [];
            return [requested];
        }

        // Only the ownerless export also adds agents known to the log store but absent from the
        // registry. The hash set drops duplicates.
        if (ownerUserId is null)
        {
            foreach (var id in _logStore.ListAgentIds())
                ids.Add(id);
        }

        return ids.OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static void WriteEntry(ZipArchive archive, string name, string content)
    {
        var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
        using var stream = entry.Open();
        // UTF-8 without a byte order mark, so JSON entries start directly with their content.
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        writer.Write(content);
    }

    private static string SanitiseZipSegment(string value)
    {
        // Both separators are added explicitly so the result is a single path segment on any
        // platform.
        var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\' }).ToHashSet();
        return new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }
}
