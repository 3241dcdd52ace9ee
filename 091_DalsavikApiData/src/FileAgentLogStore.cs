/*
 * Writes agent output as tab-separated text into one folder per agent, with one file per UTC day,
 * and lists those folders and files back. The root is chosen once in the constructor by trying
 * candidate directories until one can be created. One lock serialises appends and listings within
 * this instance. The first append for an agent also writes agent-info.log, which GetLogFilePaths
 * returns regardless of its age. Append swallows every error, while the listing methods let
 * file-system exceptions reach the caller.
 */
using Microsoft.Extensions.Configuration;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Data;

/// <summary>
/// Persists agent runtime output under a configurable root.
/// Resolution order: <c>Runtime:AgentLogsDirectory</c>, LocalApplicationData Dalsavik/logs/agents,
/// then &lt;current-directory&gt;/logs/agents, then the temp directory for permission-restricted environments.
/// </summary>
public sealed class FileAgentLogStore : IAgentLogStore
{
    /// <summary>
    /// Fixed at construction and never changed afterwards.
    /// </summary>
    private readonly string _root;
    /// <summary>
    /// Only coordinates threads using this instance; other processes writing under the same root
    /// are not covered.
    /// </summary>
    private readonly object _lock = new();

    public FileAgentLogStore(IConfiguration configuration)
    {
        // A whitespace-only setting trims to empty and is then skipped by EnumerateRootCandidates.
        var configured = configuration["Runtime:AgentLogsDirectory"]?.Trim();
        _root = ResolveWritableRoot(configured);
    }

    private static string ResolveWritableRoot(string? configured)
    {
        foreach (var candidate in EnumerateRootCandidates(configured))
        {
            try
            {
                // CreateDirectory also succeeds when the folder already exists, so this shows the
                // path can be created, not that files can be written in it.
                Directory.CreateDirectory(candidate);
                return candidate;
            }
            catch
            {
                // Try the next candidate when this path is not writable.
            }
        }

        // Any error creating this fallback is ignored, so the root may not exist; Append then
        // fails silently and ListAgentIds returns an empty list.
        var tempRoot = Path.Combine(Path.GetTempPath(), "Dalsavik", "logs", "agents");
        try { Directory.CreateDirectory(tempRoot); }
        catch { }

        return tempRoot;
    }

    /// <summary>
    /// The iterator is lazy, so once a candidate succeeds the later paths are never computed.
    /// </summary>
    private static IEnumerable<string> EnumerateRootCandidates(string? configured)
    {
        if (!string.IsNullOrWhiteSpace(configured))
            yield return configured;

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        yield return Path.Combine(localAppData, "Dalsavik", "logs", "agents");

        yield return Path.Combine(Directory.GetCurrentDirectory(), "logs", "agents");
    }

    public void Append(string agentId, string displayName, string workflowName, IEnumerable<AgentLogLine> lines)
    {
        // Materialising once avoids enumerating the caller's sequence twice; a list is used as is.
        var list = lines as IList<AgentLogLine> ?? lines.ToList();
        if (list.Count == 0)
            return;

        lock (_lock)
        {
            try
            {
                var agentDir = GetAgentDirectory(agentId);
                Directory.CreateDirectory(agentDir);
                WriteAgentInfo(agentDir, displayName, workflowName);

                // The date comes from the time of the append, not from the line timestamps: lines
                // stamped 23:59 but appended at 00:01 UTC go into the next day's file.
                var fileName = Path.Combine(agentDir, $"{DateTime.UtcNow:yyyy-MM-dd}.log");
                var sb = new System.Text.StringBuilder(list.Count * 128);
                foreach (var line in list)
                {
                    // Each entry becomes round-trip timestamp, level, source and message,
                    // separated by tabs; CR and LF in the message become spaces so an entry stays
                    // on one line.
                    sb.Append(line.Timestamp.ToString("O"))
                        .Append('\t')
                        .Append(line.Level)
                        .Append('\t')
                        .Append(line.Source ?? string.Empty)
                        .Append('\t')
                        .AppendLine(line.Message.Replace('\r', ' ').Replace('\n', ' '));
                }

                File.AppendAllText(fileName, sb.ToString(), System.Text.Encoding.UTF8);
            }
            catch
            {
                // Log export must not break runtime execution.
            }
        }
    }

    /// <summary>
    /// Filters on each file's last write time rather than its contents, so a day file touched after
    /// sinceUtc is returned whole.
    /// </summary>
    public IReadOnlyList<string> GetLogFilePaths(string agentId, DateTime sinceUtc)
    {
        lock (_lock)
        {
            var agentDir = GetAgentDirectory(agentId);
            if (!Directory.Exists(agentDir))
                return Array.Empty<string>();

            // Ordinal ordering puts yyyy-MM-dd names in date order, and agent-info.log sorts after
            // them because '2' comes before 'a'.
            return Directory.GetFiles(agentDir, "*.log")
                .Where(f => Path.GetFileName(f).Equals("agent-info.log", StringComparison.OrdinalIgnoreCase)
                            || File.GetLastWriteTimeUtc(f) >= sinceUtc)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    public IReadOnlyList<string> ListAgentIds()
    {
        lock (_lock)
        {
            if (!Directory.Exists(_root))
                return Array.Empty<string>();

            // Returns folder names, which are sanitised ids and may differ from the ids passed to
            // Append.
            return Directory.GetDirectories(_root)
                .Select(Path.GetFileName)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Cast<string>()
                .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    public string RootDirectory => _root;

    internal string GetAgentDirectory(string agentId)
        => Path.Combine(_root, SanitiseAgentId(agentId));

    private static void WriteAgentInfo(string agentDir, string displayName, string workflowName)
    {
        var infoPath = Path.Combine(agentDir, "agent-info.log");
        // Only the first append writes this file, so later display or workflow names are not
        // recorded.
        if (File.Exists(infoPath))
            return;

        var info = $"displayName={displayName}{Environment.NewLine}" +
                   $"workflowName={workflowName ?? string.Empty}{Environment.NewLine}" +
                   $"createdAt={DateTime.UtcNow:O}{Environment.NewLine}";

        File.WriteAllText(infoPath, info, System.Text.Encoding.UTF8);
    }

    private static string SanitiseAgentId(string agentId)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Invalid characters become '_', so distinct ids can share a folder; an id that is blank
        // or only dots after trimming maps to "unknown-agent".
        var safe = new string(agentId.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        // For example, "a/b" becomes "a_b" and shares a folder with the id "a_b", while ".." trims
        // to empty and becomes "unknown-agent".
        return string.IsNullOrWhiteSpace(safe.Trim('.')) ? "unknown-agent" : safe;
    }
}
