/*
 * Joins the session's recent user turns, the current message, keyword phrases drawn from the
 * filled slots and the intent's hints into one space-separated search string. Every piece goes
 * through AddSegment. AddSegment trims the text, drops blank or one-character text and skips
 * case-insensitive duplicates, so each phrase appears once, in order of first appearance.
 */
using System.Linq;
using Dalsavik.MachineLearning.Chat.Models;

namespace Dalsavik.MachineLearning.Chat.Templates;

/// <summary>
/// Builds template search queries from multi-turn dialog history (last N user turns + slots).
/// </summary>
public static class ConversationDialogContext
{
    private const int MaxUserTurns = 8;

    public static string BuildSearchContext(ConversationSession session, string currentMessage)
    {
        var segments = new List<string>();

        // Only user-role turns count, and TakeLast keeps the eight most recent in history order.
        // If the current message repeats one of them word for word, AddSegment drops the second
        // copy.
        var userTurns = session.History
            .Where(t => string.Equals(t.Role, "user", StringComparison.OrdinalIgnoreCase))
            .TakeLast(MaxUserTurns);

        foreach (var turn in userTurns)
            AddSegment(segments, turn.Content);

        AddSegment(segments, currentMessage);
        AppendSlotHints(segments, session.Slots);

        if (session.DetectedIntent is { } intent)
        {
            foreach (var hint in IntentSearchHints.ForIntent(intent))
                AddSegment(segments, hint);
        }

        return string.Join(' ', segments);
    }

    private static void AppendSlotHints(List<string> segments, WorkflowSlots slots)
    {
        if (!string.IsNullOrWhiteSpace(slots.OutputType))
            AddSegment(segments, slots.OutputType);

        // Each phrase fires on either its own slot or a matching OutputType. The OutputType test
        // is an exact, case-sensitive comparison, so OutputType "grafana" adds both "grafana" and
        // the Grafana phrase, while "Grafana" adds only itself.
        if (!string.IsNullOrWhiteSpace(slots.GrafanaUrl) || slots.OutputType == "grafana")
            AddSegment(segments, "grafana metrics observability");

        if (!string.IsNullOrWhiteSpace(slots.SlackWebhookUrl) || slots.OutputType == "slack")
            AddSegment(segments, "slack alert notification");

        if (!string.IsNullOrWhiteSpace(slots.ModbusHost))
            AddSegment(segments, "modbus plc industrial");

        if (!string.IsNullOrWhiteSpace(slots.FolderPath) || !string.IsNullOrWhiteSpace(slots.OutputFilePath))
            AddSegment(segments, "file folder csv read");

        if (!string.IsNullOrWhiteSpace(slots.MqttTopic) || slots.OutputType == "mqttPublish")
            AddSegment(segments, "mqtt iot");

        if (!string.IsNullOrWhiteSpace(slots.AIModel) || slots.OutputType == "llmLocal")
            AddSegment(segments, "ai mcp agent ollama");

        if (!string.IsNullOrWhiteSpace(slots.SftpHost))
            AddSegment(segments, "sftp file transfer");
    }

    private static void AddSegment(List<string> segments, string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        var normalized = text.Trim();
        // Rejects single-character leftovers such as "a" or "?" after trimming.
        if (normalized.Length < 2)
            return;

        // A linear, case-insensitive scan, so "Slack" is skipped when "slack" is already present.
        if (segments.Any(s => s.Equals(normalized, StringComparison.OrdinalIgnoreCase)))
            return;

        segments.Add(normalized);
    }
}
