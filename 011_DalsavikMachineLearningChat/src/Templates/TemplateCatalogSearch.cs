/*
 * Turns one user message into a deduplicated, ordered list of catalog search strings. BuildQueries
 * collects them in this order: the message stripped of filler words, its individual tokens, known
 * connector and category keywords found in it, hints for the detected intent, and finally the
 * whole message collapsed to single spaces. TemplateRecommendationService runs each string as a
 * separate catalog search and merges the hits by template id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Dalsavik.MachineLearning.Chat.Templates;
using Dalsavik.MachineLearning.Chat.Models;

namespace Dalsavik.MachineLearning.Chat.Templates;

/// <summary>
/// Expands user messages into multiple catalog search queries for RAG-style template retrieval.
/// </summary>
public static class TemplateCatalogSearch
{
    /// <summary>
    /// Matched as substrings of the lowercased message, so "http" also matches inside "https".
    /// </summary>
    private static readonly string[] ConnectorKeywords =
    {
        "grafana", "prometheus", "influxdb", "mqtt", "modbus", "opc", "bacnet", "zigbee", "zwave", "matter",
        "slack", "telegram", "salesforce", "hubspot", "stripe", "jira", "servicenow", "kafka", "rabbitmq", "redis",
        "graphql", "grpc", "jwt", "ocr", "invoice", "onboarding", "approval", "payroll", "leave", "expense",
        "deployment", "devops", "sftp", "ssh", "siemens", "plc", "canbus", "lorawan", "websocket", "http",
        "azure", "aws", "google", "sheets", "excel", "csv", "pdf", "barcode", "gpio", "ollama", "mcp", "agent"
    };

    /// <summary>
    /// Multi-word entries like "data processing" match only with exactly one space between the
    /// words. Short entries match inside longer words: "ai" is found in "email".
    /// </summary>
    private static readonly string[] CategoryKeywords =
    {
        "observability", "devops", "iot", "finance", "hr", "support", "e-commerce", "integration",
        "monitoring", "messaging", "data processing", "business process", "ai", "mcp"
    };

    /// <summary>
    /// Build unique search queries from message + intent hints + extracted entities.
    /// </summary>
    public static IReadOnlyList<string> BuildQueries(string userMessage, IntentLabel? intent)
    {
        var queries = new List<string>();
        // Case-insensitive, so "CSV" and "csv" yield one query, and the first spelling added is
        // the one kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Add(string? q)
        {
            if (string.IsNullOrWhiteSpace(q)) return;
            q = q.Trim();
            // Strings of one character after trimming are dropped.
            if (q.Length < 2) return;
            if (seen.Add(q)) queries.Add(q);
        }

        Add(TemplateRecommendationService.ExtractSearchTerms(userMessage));

        // Tokens arrive already lowercased and free of stopwords. This length check drops the
        // two-letter tokens that the tokenizer keeps.
        foreach (var t in Tokenize(userMessage).Where(t => t.Length >= 3))
            Add(t);

        foreach (var kw in ExtractConnectorKeywords(userMessage))
            Add(kw);

        foreach (var cat in ExtractCategoryKeywords(userMessage))
            Add(cat);

        if (intent.HasValue)
        {
            foreach (var hint in IntentSearchHints.ForIntent(intent.Value))
                Add(hint);
        }

        // Whitespace runs become single spaces. The whole message is added only when its result is
        // 4 to 120 characters long.
        var normalized = Regex.Replace(userMessage, @"\s+", " ").Trim();
        if (normalized.Length is >= 4 and <= 120)
            Add(normalized);

        return queries;
    }

    public static IReadOnlyList<string> ExtractConnectorKeywords(string message)
    {
        var lower = message.ToLowerInvariant();
        return ConnectorKeywords
            .Where(k => lower.Contains(k, StringComparison.Ordinal))
            .ToList();
    }

    private static IReadOnlyList<string> ExtractCategoryKeywords(string message)
    {
        var lower = message.ToLowerInvariant();
        return CategoryKeywords
            .Where(k => lower.Contains(k, StringComparison.Ordinal))
            .ToList();
    }

    private static IEnumerable<string> Tokenize(string text) => TemplateRecommendationService.TokenizeForSearch(text);
}
