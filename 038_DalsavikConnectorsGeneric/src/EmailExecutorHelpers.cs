/*
 * Turns a node's and a device's settings into one case-insensitive dictionary and reads typed
 * values and email read options from it. It also shapes read results, dry-run payloads and step
 * outcomes for the executor. Merge first, then query: the typed getters fall back to defaults on
 * missing or unparseable values, while Require throws.
 */
using System.Globalization;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.Generic;

public static class EmailExecutorHelpers
{
    /// <summary>
    /// Device configuration is copied first, so node settings with the same key (compared
    /// case-insensitively) overwrite it; for example, device "port"=993 and node "PORT"=143 yield
    /// 143.
    /// </summary>
    public static Dictionary<string, object?> MergeSettings(NodeInstance node, DeviceInstance device)
    {
        var merged = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in device.Configuration)
        {
            merged[pair.Key] = pair.Value;
        }

        foreach (var pair in node.Settings)
        {
            merged[pair.Key] = pair.Value;
        }

        return merged;
    }

    /// <summary>
    /// Throws when the key is missing, null or whitespace only; otherwise returns the value's
    /// string form, trimmed.
    /// </summary>
    public static string Require(Dictionary<string, object?> settings, string key)
    {
        var value = settings.GetValueOrDefault(key)?.ToString();
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException($"{key} is required.");
        }

        return value.Trim();
    }

    public static string Get(Dictionary<string, object?> settings, string key, string fallback = "")
        => settings.GetValueOrDefault(key)?.ToString() ?? fallback;

    /// <summary>
    /// bool.TryParse accepts only "true"/"false" in any case; anything else, such as "yes" or "1",
    /// gives the fallback.
    /// </summary>
    public static bool GetBool(Dictionary<string, object?> settings, string key, bool fallback = false)
        => bool.TryParse(Get(settings, key), out var value) ? value : fallback;

    /// <summary>
    /// Uses invariant-culture parsing; a non-integer or out-of-range value gives the fallback.
    /// </summary>
    public static int GetInt(Dictionary<string, object?> settings, string key, int fallback = 0)
        => int.TryParse(Get(settings, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;

    public static EmailReadOptions BuildReadOptions(Dictionary<string, object?> settings, string defaultFolder)
    {
        var priorityRaw = Get(settings, "priority", "Any");
        // The result is ignored, so an unrecognised priority leaves the enum's zero value instead
        // of throwing.
        Enum.TryParse<EmailPriorityFilter>(priorityRaw, ignoreCase: true, out var priority);
        DateTimeOffset? since = null;
        var sinceRaw = Get(settings, "since");
        // A date without an offset is read as UTC; an unparseable value leaves Since null.
        if (!string.IsNullOrWhiteSpace(sinceRaw) && DateTimeOffset.TryParse(
                sinceRaw,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out var parsedSince))
        {
            since = parsedSince;
        }

        // A blank folder uses defaultFolder, and maxCount is clamped to 1–100, so 0 becomes 1 and
        // 500 becomes 100.
        return new EmailReadOptions
        {
            Folder = string.IsNullOrWhiteSpace(Get(settings, "folder")) ? defaultFolder : Get(settings, "folder"),
            KeywordFilter = Get(settings, "keywordFilter"),
            MatchAllKeywords = GetBool(settings, "matchAllKeywords"),
            Priority = priority,
            MaxCount = Math.Clamp(GetInt(settings, "maxCount", 10), 1, 100),
            UnreadOnly = GetBool(settings, "unreadOnly"),
            MarkAsRead = GetBool(settings, "markAsRead"),
            Since = since
        };
    }

    /// <summary>
    /// Projects the result into anonymous camelCase objects and materialises the email list with
    /// ToArray.
    /// </summary>
    public static object ToOutput(EmailReadResult result) => new
    {
        totalMatched = result.TotalMatched,
        emails = result.Emails.Select(e => new
        {
            id = e.Id,
            subject = e.Subject,
            from = e.From,
            to = e.To,
            date = e.Date,
            priority = e.Priority,
            priorityRank = e.PriorityRank,
            bodyText = e.BodyText,
            bodyHtml = e.BodyHtml,
            isRead = e.IsRead,
            folder = e.Folder,
            provider = e.Provider
        }).ToArray()
    };

    /// <summary>
    /// Same totalMatched/emails shape as ToOutput, plus provider, folder and a dryRun flag.
    /// </summary>
    public static object DryRunPayload(string provider, string folder) => new
    {
        totalMatched = 0,
        emails = Array.Empty<object>(),
        provider,
        folder,
        dryRun = true
    };

    public static StepOutcome Fail(NodeInstance node, string message)
        => StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, message);

    public static StepOutcome Ok(NodeInstance node, object payload)
        => StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, payload);
}
