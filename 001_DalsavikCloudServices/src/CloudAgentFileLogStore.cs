/*
 * Appends agent log lines to per-agent, per-UTC-day text files and lists those files and agent
 * folders back. Append writes a one-time agent-info.log, then appends tab-separated lines to the
 * day file. All three public operations share one lock on this instance.
 */
using System.Text;
using Microsoft.Extensions.Configuration;
using Dalsavik.Core.Engine;

namespace Dalsavik.Cloud.Services;

/// <summary>
/// File-backed log ingest under <c>{workingDir}/logs/cloud-agents/&lt;agentId&gt;/</c>.
/// Each instance has its own directory so workflows can read their “own” logs.
/// </summary>
public sealed class CloudAgentFileLogStore : IAgentLogStore
{
    private readonly string _root;
    private readonly object _lock = new();

    public CloudAgentFileLogStore(IConfiguration configuration)
    {
        // A blank setting falls back to logs/cloud-agents under the current directory; the root is
        // created here so later reads find it.
        var configured = configuration["Cloud:AgentLogsDirectory"]?.Trim();
        _root = string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(Directory.GetCurrentDirectory(), "logs", "cloud-agents")
            : configured;
        Directory.CreateDirectory(_root);
    }

    public void Append(
        string agentId,
        string displayName,
        string? workflowName,
        IEnumerable<AgentLogLine> lines)
    {
        // An empty batch returns before any folder or info file is created.
        var lineList = lines as IList<AgentLogLine> ?? lines.ToList();
        if (lineList.Count == 0)
        {
            return;
        }

        lock (_lock)
        {
            var agentDir = GetAgentDirectory(agentId);
            Directory.CreateDirectory(agentDir);
            WriteAgentInfo(agentDir, displayName, workflowName);

            // The UTC date at write time picks the file, not each line's timestamp.
            var dayFile = Path.Combine(agentDir, DateTime.UtcNow.ToString("yyyy-MM-dd") + ".log");
            var sb = new StringBuilder(lineList.Count * 128);
            foreach (var line in lineList)
            {
                sb.Append(line.Timestamp.ToString("O"));
                sb.Append('\t');
                sb.Append(line.Level);
                sb.Append('\t');
                sb.Append(line.Source ?? string.Empty);
                sb.Append('\t');
                // CR and LF become spaces so each entry stays on one line.
                sb.AppendLine(line.Message.Replace('\r', ' ').Replace('\n', ' '));
            }

            File.AppendAllText(dayFile, sb.ToString(), Encoding.UTF8);
        }
    }

    public IReadOnlyList<string> GetLogFilePaths(string agentId, DateTime sinceUtc)
    {
        lock (_lock)
        {
            var dir = GetAgentDirectory(agentId);
            if (!Directory.Exists(dir))
            {
                return [];
            }

            // agent-info.log is always kept; others are filtered by last write time, and name
            // order puts the dated files chronologically before agent-info.log.
            return Directory.GetFiles(dir, "*.log")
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
            {
                return [];
            }

            // These are sanitised folder names, not necessarily the ids given to Append.
            return Directory.GetDirectories(_root)
                .Select(Path.GetFileName)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
                .Cast<string>()
                .ToList();
        }
    }

    public string RootDirectory => _root;

    private string GetAgentDirectory(string agentId) =>
        Path.Combine(_root, SanitiseAgentId(agentId));

    private static void WriteAgentInfo(string agentDir, string displayName, string? workflowName)
    {
        var infoPath = Path.Combine(agentDir, "agent-info.log");
        // Only the first batch's display and workflow names are recorded.
        if (File.Exists(infoPath))
        {
            return;
        }

        var body =
            $"displayName={displayName}{Environment.NewLine}" +
            $"workflowName={workflowName ?? string.Empty}{Environment.NewLine}" +
            $"createdAt={DateTime.UtcNow:O}{Environment.NewLine}";
        File.WriteAllText(infoPath, body, Encoding.UTF8);
    }

    private static string SanitiseAgentId(string agentId)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Invalid file-name characters become underscores; an empty or dots-only result, such as
        // '..', becomes unknown-agent.
        var safe = new string(agentId.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(safe.Trim('.')) ? "unknown-agent" : safe;
    }
}
