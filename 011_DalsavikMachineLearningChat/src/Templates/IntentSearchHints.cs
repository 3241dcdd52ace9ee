/*
 * Maps each detected intent label to a fixed list of catalog search terms, which
 * TemplateCatalogSearch adds as extra queries.
 */
using Dalsavik.MachineLearning.Chat.Templates;
using Dalsavik.MachineLearning.Chat.Models;

namespace Dalsavik.MachineLearning.Chat.Templates;

public static class IntentSearchHints
{
    /// <summary>
    /// Intents without a case get an empty list. Some terms appear under more than one intent, such
    /// as "alert" and "pipeline". The caller's case-insensitive set drops those duplicates.
    /// </summary>
    public static IReadOnlyList<string> ForIntent(IntentLabel intent) => intent switch
    {
        IntentLabel.ProcessFile => new[] { "file", "folder", "csv", "excel", "spreadsheet", "sftp", "read" },
        IntentLabel.SendNotification => new[] { "slack", "telegram", "alert", "notification", "webhook" },
        IntentLabel.MonitorDevice => new[] { "sensor", "modbus", "mqtt", "iot", "opc", "bacnet", "device" },
        IntentLabel.SaveToDatabase => new[] { "database", "sql", "storage", "save", "record" },
        IntentLabel.DataTransform => new[] { "transform", "metrics", "pipeline", "convert", "process" },
        IntentLabel.ScheduleTask => new[] { "schedule", "cron", "interval", "daily", "hourly" },
        IntentLabel.AnalyzeWithAI => new[] { "ai", "mcp", "llm", "agent", "ocr", "vision", "memory vault", "invoice" },
        IntentLabel.MultiStep => new[] { "approval", "pipeline", "onboarding", "multi" },
        IntentLabel.ConditionalLogic => new[] { "condition", "threshold", "alert", "monitor" },
        _ => Array.Empty<string>()
    };
}
