/*
 * Wraps a pluggable language model to reclassify workflow intents, reword slot questions, answer
 * help questions and pull configuration slots out of free text. Each call builds a system prompt
 * and a user prompt, sends them through IStudioLanguageModel.GenerateAsync, then parses and
 * range-checks the reply. A blank, malformed or out-of-range reply returns null instead of
 * throwing. Exceptions from GenerateAsync itself are not caught and reach the caller. Slots come
 * back from TryExtractSlotsAsync as a loose key/value map, and MergeExtractedSlots writes them
 * into a WorkflowSlots instance by reflection. Both methods rely on the shared key map and the
 * cached list of string properties.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dalsavik.MachineLearning.Chat.Models;

namespace Dalsavik.MachineLearning.Chat.Ai;

/// <summary>
/// Optional LLM assists for the workflow studio. All outputs are heuristic overrides —
/// callers must validate against planner/compiler rules (templates stay curated).
/// </summary>
public static class StudioConversationAssist
{
    /// <summary>
    /// Computed once and placed in the classification prompt, so the model sees every enum name,
    /// including Unknown, which the parser later rejects.
    /// </summary>
    private static readonly string IntentLabels = string.Join(", ", Enum.GetNames<IntentLabel>());

    /// <summary>
    /// Maps the snake_case keys the model is asked to emit onto WorkflowSlots property names. The
    /// map ignores case, so "Email_To" and "email_to" resolve alike.
    /// </summary>
    private static readonly Dictionary<string, string> SlotKeyToProperty = new(StringComparer.OrdinalIgnoreCase)
    {
        ["trigger_type"] = nameof(WorkflowSlots.TriggerType),
        ["cron_expression"] = nameof(WorkflowSlots.CronExpression),
        ["interval_seconds"] = nameof(WorkflowSlots.IntervalSeconds),
        ["schedule_time"] = nameof(WorkflowSlots.ScheduleTime),
        ["folder_path"] = nameof(WorkflowSlots.FolderPath),
        ["file_filter"] = nameof(WorkflowSlots.FileFilter),
        ["serial_port"] = nameof(WorkflowSlots.SerialPort),
        ["baud_rate"] = nameof(WorkflowSlots.BaudRate),
        ["serial_interface"] = nameof(WorkflowSlots.SerialInterface),
        ["sensor_metric"] = nameof(WorkflowSlots.SensorMetric),
        ["condition_operator"] = nameof(WorkflowSlots.ConditionOperator),
        ["condition_value"] = nameof(WorkflowSlots.ConditionValue),
        ["condition_field"] = nameof(WorkflowSlots.ConditionField),
        ["output_type"] = nameof(WorkflowSlots.OutputType),
        ["webhook_url"] = nameof(WorkflowSlots.WebhookUrl),
        ["output_file_path"] = nameof(WorkflowSlots.OutputFilePath),
        ["mqtt_host"] = nameof(WorkflowSlots.MqttHost),
        ["mqtt_port"] = nameof(WorkflowSlots.MqttPort),
        ["mqtt_topic"] = nameof(WorkflowSlots.MqttTopic),
        ["mqtt_payload"] = nameof(WorkflowSlots.MqttPayload),
        ["modbus_host"] = nameof(WorkflowSlots.ModbusHost),
        ["modbus_port"] = nameof(WorkflowSlots.ModbusPort),
        ["modbus_operation"] = nameof(WorkflowSlots.ModbusOperation),
        ["telegram_chat_id"] = nameof(WorkflowSlots.TelegramChatId),
        ["telegram_message"] = nameof(WorkflowSlots.TelegramMessage),
        ["slack_webhook_url"] = nameof(WorkflowSlots.SlackWebhookUrl),
        ["slack_message"] = nameof(WorkflowSlots.SlackMessage),
        ["email_to"] = nameof(WorkflowSlots.EmailTo),
        ["email_subject"] = nameof(WorkflowSlots.EmailSubject),
        ["ai_model"] = nameof(WorkflowSlots.AIModel),
        ["ai_prompt"] = nameof(WorkflowSlots.AIPrompt),
        ["websocket_url"] = nameof(WorkflowSlots.WebSocketUrl),
        ["kafka_bootstrap_servers"] = nameof(WorkflowSlots.KafkaBootstrapServers),
        ["kafka_topic"] = nameof(WorkflowSlots.KafkaTopic),
        ["redis_host"] = nameof(WorkflowSlots.RedisHost),
        ["redis_key"] = nameof(WorkflowSlots.RedisKey),
        ["grafana_url"] = nameof(WorkflowSlots.GrafanaUrl),
        ["sftp_host"] = nameof(WorkflowSlots.SftpHost),
        ["sftp_remote_path"] = nameof(WorkflowSlots.SftpRemotePath),
    };

    /// <summary>
    /// Reflection is done once: only public instance properties that have a setter and are typed
    /// string can receive merged values. A mapped property of any other type never matches and is
    /// skipped.
    /// </summary>
    private static readonly PropertyInfo[] WritableStringProps = typeof(WorkflowSlots)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.CanWrite && p.PropertyType == typeof(string))
        .ToArray();

    /// <summary>
    /// Returns a new intent only when the model names a valid, non-Unknown label whose clamped
    /// confidence exceeds the current one. Otherwise it returns null, so the caller keeps its own
    /// guess.
    /// </summary>
    public static async Task<WorkflowIntent?> TryRefineIntentAsync(
        IStudioLanguageModel model,
        string userMessage,
        WorkflowIntent current,
        CancellationToken cancellationToken = default)
    {
        var system = """
            You classify Dalsavik workflow requests. Reply with ONLY one JSON object:
            {"label":"<IntentLabel>","confidence":0.0}
            label must be exactly one of:
            """ + " " + IntentLabels + """

            confidence is 0..1. No markdown.
            """;

        // Showing the classifier's guess lets the model confirm it or replace it; confidence
        // prints with two decimals, e.g. 0.6 becomes "0.60".
        var user = $"Current classifier guess: {current.Label} (confidence {current.Confidence:F2}).\n" +
                   $"User said: {userMessage}";

        var raw = await model.GenerateAsync(system, user, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // Models often wrap JSON in prose or a code fence, so the object is cut out before
        // parsing.
        var json = ExtractJsonObject(raw);
        if (json is null)
            return null;

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("label", out var labelEl))
                return null;

            var label = labelEl.GetString();
            // A non-string label makes GetString throw, which lands in the catch below and yields
            // null.
            if (!Enum.TryParse<IntentLabel>(label, ignoreCase: true, out var parsed) ||
                parsed == IntentLabel.Unknown)
                return null;

            // 0.78 is used when the reply omits confidence. A reported value is clamped to
            // 0.70..0.95, so 0.99 becomes 0.95 and would beat a current confidence of 0.6 but not
            // one of 0.95.
            var conf = 0.78f;
            if (root.TryGetProperty("confidence", out var confEl))
            {
                // A non-numeric confidence such as a quoted string makes TryGetSingle throw, and
                // the catch returns null.
                if (confEl.TryGetSingle(out var c))
                    conf = Math.Clamp(c, 0.70f, 0.95f);
                else if (confEl.TryGetDouble(out var d))
                    conf = (float)Math.Clamp(d, 0.70, 0.95);
            }

            // Only override when meaningfully better than fallback
            if (conf < 0.70f || conf <= current.Confidence)
                return null;

            return new WorkflowIntent
            {
                Label = parsed,
                Confidence = conf,
                OriginalText = userMessage
            };
        }
        catch
        {
            // Any parse or access failure counts as "no better answer" rather than an error.
            return null;
        }
    }

    /// <summary>
    /// Returns a reworded question for the given slot, or null when the reply is blank or outside
    /// 8..400 characters after trimming.
    /// </summary>
    public static async Task<string?> TryRephraseQuestionAsync(
        IStudioLanguageModel model,
        string baseQuestion,
        string slotName,
        CancellationToken cancellationToken = default)
    {
        const string system = """
            You help non-technical users configure automation.
            Rewrite the question in plain language (1-2 short sentences).
            Keep any examples. Do not add JSON. Do not invent new settings.
            """;

        var user = $"Setting id: {slotName}\n" +
                   $"Original question: {baseQuestion}";

        var raw = await model.GenerateAsync(system, user, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // Whitespace is trimmed first, then surrounding double quotes, since models often quote a
        // single-sentence answer.
        var line = raw.Trim().Trim('"');
        if (line.Length < 8 || line.Length > 400)
            return null;

        return line;
    }

    /// <summary>
    /// Free-form Q&A for help/explain turns when template matching fails or we want a
    /// non-FAQ answer. Callers must ground in Dalsavik terminology — no template writes.
    /// </summary>
    public static async Task<string?> TryAnswerHelpAsync(
        IStudioLanguageModel model,
        string userMessage,
        bool isCloud,
        CancellationToken cancellationToken = default)
    {
        // The environment note is appended to the prompt so answers match what the current
        // deployment can run.
        var env = isCloud
            ? "The user is in Dalsavik Cloud Admin (browser). Prefer cloud-compatible nodes; mention on-prem desktop when a feature needs local hardware."
            : "The user is in Dalsavik Desktop Studio (on-prem). Local devices, serial, Modbus, MQTT brokers, and local Ollama are available.";

        var system = """
            You are the Dalsavik Studio workflow assistant.
            Answer the user's question in your own words — do not recite a FAQ or canned blurb.
            Be clear and practical (short paragraphs or bullets). Use light markdown if helpful.
            You may explain industrial/IoT protocols, connectors, triggers, nodes, templates, runtime agents, and cloud vs on-prem.
            If you are unsure about a Dalsavik-specific detail, say so honestly instead of inventing template IDs or fake UI labels.
            Do NOT start building a workflow unless the user asks to automate something.
            """ +
            "\n" + env;

        // The raw user message is sent unchanged; unlike the other helpers, there is no extra
        // context line.
        var raw = await model.GenerateAsync(system, userMessage, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        var text = raw.Trim();
        // Replies under 20 or over 4000 characters after trimming are treated as unusable and
        // return null.
        if (text.Length < 20 || text.Length > 4000)
            return null;

        return text;
    }

    /// <summary>
    /// Returns only keys the merge step can map, with trimmed non-empty values; null means nothing
    /// usable was found.
    /// </summary>
    public static async Task<Dictionary<string, string>?> TryExtractSlotsAsync(
        IStudioLanguageModel model,
        string userMessage,
        IntentLabel intent,
        IReadOnlyList<string> missingSlotIds,
        bool isCloud,
        string? destinationVocabulary = null,
        CancellationToken cancellationToken = default)
    {
        // Keys are sorted so the prompt text is the same on every call.
        var slotList = string.Join(", ", SlotKeyToProperty.Keys.OrderBy(k => k));
        // At most twelve missing slot ids go into the prompt; an empty list is written as "(none
        // listed)".
        var missing = missingSlotIds.Count > 0
            ? string.Join(", ", missingSlotIds.Take(12))
            : "(none listed)";

        var cloudRule = isCloud
            ? "Cloud deployment: never invent serial/modbus/COM/on-prem-only settings. Prefer http, webhook, email, slack, mqtt-over-cloud, schedule."
            : "On-prem is allowed: serial, modbus, mqtt broker, folders, etc. are OK when the user asks.";

        // When a destination vocabulary is given, it replaces the generic output_type hint in the
        // prompt.
        var destRule = string.IsNullOrWhiteSpace(destinationVocabulary)
            ? "Prefer output_type as a registered node type when known (e.g. gmailOutbound.sendEmail), or a short label like email/slack/file."
            : "For output_type prefer one of these registered node types (or the display name):\n" + destinationVocabulary;

        var system = $"""
            Extract Dalsavik workflow configuration slots from the user request.
            Reply with ONLY one JSON object. Keys must be from this set:
            {slotList}
            Always set output_type when the user says where results go.
            {destRule}
            Also extract email_to / email_subject when the user names a recipient or subject.
            Omit unknown or empty values. Do not invent secrets or URLs the user did not mention.
            {cloudRule}
            No markdown.
            """;

        var user = $"Intent: {intent}\n" +
                   $"Still missing (classic): {missing}\n" +
                   $"User said: {userMessage}";

        var raw = await model.GenerateAsync(system, user, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        var json = ExtractJsonObject(raw);
        if (json is null)
            return null;

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return null;

            // Case-insensitive, so keys that differ only in case collapse into one entry, and the
            // last one in the JSON wins.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // Strings are taken as is, while numbers and booleans are turned into text. Nulls,
                // arrays and nested objects give null and are dropped.
                var value = prop.Value.ValueKind switch
                {
                    JsonValueKind.String => prop.Value.GetString(),
                    JsonValueKind.Number => prop.Value.ToString(),
                    JsonValueKind.True => prop.Value.ToString(),
                    JsonValueKind.False => prop.Value.ToString(),
                    _ => null
                };

                if (string.IsNullOrWhiteSpace(value))
                    continue;

                var normalized = value.Trim();
                // Values over 400 characters after trimming are skipped, not truncated.
                if (normalized.Length > 400)
                    continue;

                // Only allow known slot keys (or PascalCase property names mapped below)
                if (!SlotKeyToProperty.ContainsKey(prop.Name) &&
                    !WritableStringProps.Any(p => p.Name.Equals(prop.Name, StringComparison.OrdinalIgnoreCase)))
                    continue;

                // The key is kept as the model wrote it; MergeExtractedSlots maps it again to a
                // property.
                result[prop.Name] = normalized;
            }

            // An object with no accepted keys gives null, so callers can test one value for
            // "nothing extracted".
            return result.Count > 0 ? result : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Copies extracted values into the slots and returns how many properties were actually
    /// written. Ordinary slots are filled only while blank, and output_type has its own replacement
    /// rule.
    /// </summary>
    public static int MergeExtractedSlots(
        WorkflowSlots slots,
        IReadOnlyDictionary<string, string> extracted,
        IOutputDestinationCatalog? destinations = null)
    {
        var applied = 0;
        foreach (var (key, value) in extracted)
        {
            if (string.IsNullOrWhiteSpace(value))
                continue;

            PropertyInfo? prop = null;
            // A mapped key resolves by exact property name. Any other key falls back to a
            // case-insensitive match on property names, so "EmailTo" also works.
            if (SlotKeyToProperty.TryGetValue(key, out var propName))
                prop = WritableStringProps.FirstOrDefault(p => p.Name == propName);
            else
                prop = WritableStringProps.FirstOrDefault(p =>
                    p.Name.Equals(key, StringComparison.OrdinalIgnoreCase));

            if (prop is null)
                continue;

            var normalized = value.Trim();
            // output_type may replace an existing value, unlike the other slots, but only under
            // the rule below.
            if (prop.Name == nameof(WorkflowSlots.OutputType))
            {
                // Without a catalog, or when the catalog returns null, the trimmed text is used as
                // the node type.
                var nodeType = destinations?.ResolveNodeType(normalized) ?? normalized;
                if (string.IsNullOrWhiteSpace(nodeType))
                    continue;

                var existing = prop.GetValue(slots) as string;
                // Without a catalog, only a blank value counts as a weak default.
                var weakExisting = destinations?.IsWeakDefault(existing)
                                   ?? string.IsNullOrWhiteSpace(existing);
                // Writes only when the current value is blank or weak and differs from the new
                // node type. With no catalog, a blank value and "slack" gives "slack" and one
                // applied, while an existing "file" is kept.
                if ((string.IsNullOrWhiteSpace(existing) || weakExisting ||
                     string.Equals(existing, nodeType, StringComparison.OrdinalIgnoreCase)) &&
                    !string.Equals(existing, nodeType, StringComparison.OrdinalIgnoreCase))
                {
                    prop.SetValue(slots, nodeType);
                    applied++;
                }

                continue;
            }

            // Any non-blank value counts as already answered, so extraction never overrides the
            // user.
            var current = prop.GetValue(slots) as string;
            if (!string.IsNullOrWhiteSpace(current))
                continue; // User already answered — don't overwrite

            prop.SetValue(slots, normalized);
            applied++;
        }

        // Counts only writes; keys that are skipped, unmapped or unchanged add nothing.
        return applied;
    }

    /// <summary>
    /// Returns the JSON object text from a reply, or null when no '{' ... '}' span exists. It does
    /// not check that the text parses.
    /// </summary>
    private static string? ExtractJsonObject(string raw)
    {
        var trimmed = raw.Trim();

        // ```json { ... } ```
        var fence = Regex.Match(
            trimmed,
            @"```(?:json)?\s*(\{[\s\S]*?\})\s*```",
            RegexOptions.IgnoreCase);
        // A fenced block wins: the lazy match takes the shortest brace span that is followed by
        // the closing fence.
        if (fence.Success)
            return fence.Groups[1].Value;

        // Without a fence, the span runs from the first '{' to the last '}'. "Sure: {"a":1} ok"
        // gives {"a":1}, and prose containing braces on both sides of the object would be
        // included.
        var start = trimmed.IndexOf('{');
        var end = trimmed.LastIndexOf('}');
        // Requires the closing brace to come after the opening one; "} {" gives null.
        if (start >= 0 && end > start)
            return trimmed[start..(end + 1)];

        return null;
    }
}
