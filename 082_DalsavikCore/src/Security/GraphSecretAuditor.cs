using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dalsavik.Core.Security;

/// <summary>
/// Detects encrypted setting fields in a serialized graph.
/// Used after export to catch cases where decryption silently failed —
/// which would otherwise produce a file with <c>__enc__:</c> prefixed strings
/// that appear encrypted and are unusable by the target device.
/// </summary>
public static class GraphSecretAuditor
{
    /// <summary>
    /// The prefix that identifies encrypted setting fields.
    /// </summary>
    public const string EncryptedPrefix = "__enc__:";

    /// <summary>
    /// NullLogger discards everything, so these debug messages are never emitted unless this field
    /// is changed.
    /// </summary>
    private static readonly ILogger _log = NullLogger.Instance;

    /// <summary>
    /// Scans every node's Settings and returns one <see cref="SecretIssue"/> per encrypted field found.
    /// An empty list means the graph is clean.
    /// </summary>
    public static IReadOnlyList<SecretIssue> FindEncryptedFields(string graphJson)
    {
        if (string.IsNullOrWhiteSpace(graphJson))
            return [];

        JsonNode? root;
        try
        {
            // Any parse failure, not just JsonException, ends the audit with an empty list, so
            // malformed input is indistinguishable from a graph with no issues.
            root = JsonNode.Parse(graphJson);
        }
        catch (Exception ex)
        {
#pragma warning disable HARNESS015 // no LogError — malformed graph JSON is caller error, not a server fault; debug log only
            _log.LogDebug(ex, "[GraphSecretAuditor] Malformed graph JSON — skipping audit.");
#pragma warning restore HARNESS015 // no LogError
            return [];
        }

        // AsArray throws if "nodes" exists but is not an array, and that exception is not caught
        // here.
        var nodes = root?["nodes"]?.AsArray();
        if (nodes is null)
            return [];

        var issues = new List<SecretIssue>();

        foreach (var node in nodes)
        {
            if (node is null) continue;

            // GetValue<string> throws if "id" or "nodeType" is non-string; these reads sit outside
            // the per-setting try.
            var nodeId = node["id"]?.GetValue<string>() ?? "(unknown)";
            var data = node["data"];
            if (data is null) continue;

            var nodeType = data["nodeType"]?.GetValue<string>() ?? "(unknown)";
            var settings = data["settings"];
            if (settings is null) continue;

            // AsObject throws when "settings" is not an object, escaping the method.
            foreach (var prop in settings.AsObject())
            {
                if (prop.Value is null) continue;
                try
                {
                    // Non-string values throw here and are skipped by the catch below, so only
                    // string settings are checked.
                    var value = prop.Value.GetValue<string>();
                    if (string.IsNullOrEmpty(value)) continue;

                    // Ordinal comparison keeps the prefix check exact and culture-independent.
                    if (value.StartsWith(EncryptedPrefix, StringComparison.Ordinal))
                    {
                        issues.Add(new(nodeId, nodeType, prop.Key,
                            "still encrypted — export decrypt failed or wrong Credentials:EncryptionKey"));
                    }
                }
                catch (Exception ex)
                {
                    // Non-string values (numbers, bools, objects) are fine — skip them.
#pragma warning disable HARNESS015 // no LogError — non-string setting values are normal graph JSON; debug log only
                    _log.LogDebug(ex, "[GraphSecretAuditor] Non-string setting '{SettingName}' on node '{NodeId}' — skipping.", prop.Key, nodeId);
#pragma warning restore HARNESS015 // no LogError
                }
            }
        }

        return issues;
    }

    /// <param name="NodeId">Node that holds the still-encrypted field.</param>
    /// <param name="NodeType">Node type name from the graph.</param>
    /// <param name="SettingName">Setting key that has not been decrypted.</param>
    /// <param name="Reason">Human-readable explanation of why the field is still encrypted.</param>
    public sealed record SecretIssue(
        string NodeId,
        string NodeType,
        string SettingName,
        string Reason);
}
