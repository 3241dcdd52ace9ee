/*
 * Contract for appending agent log lines and listing agent ids and log file paths since a given
 * UTC time.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Dalsavik.Core.Engine;

public interface IAgentLogStore
{
    void Append(string agentId, string displayName, string? workflowName, IEnumerable<AgentLogLine> lines);
    IReadOnlyList<string> GetLogFilePaths(string agentId, DateTime sinceUtc);
    IReadOnlyList<string> ListAgentIds();
}
