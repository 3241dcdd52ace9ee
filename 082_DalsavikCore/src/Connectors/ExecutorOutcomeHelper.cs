/*
 * Turns executor failures into failed StepOutcome values and keeps the detailed diagnostics in the
 * log. FailUser and FailHttp both log under a [connector.capability] tag and return
 * StepOutcome.Fail carrying only the user-facing message, so exception text and response bodies
 * stay out of the outcome. HttpUserMessage picks that message from a status code, and
 * TruncateForLog bounds response bodies before they are logged.
 */
using System.Net;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Core.Connectors;

/// <summary>Shared user-safe failure helpers for capability executors.</summary>
public static class ExecutorOutcomeHelper
{
    /// <summary>
    /// Null or empty text gives an empty string. Text longer than maxLen keeps its first maxLen
    /// characters plus "...", so 2500 characters with the default become 2003.
    /// </summary>
    public static string TruncateForLog(string? text, int maxLen = 2000)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;
        return text.Length <= maxLen ? text : text[..maxLen] + "...";
    }

    public static string HttpUserMessage(HttpStatusCode statusCode, string action)
    {
        var code = (int)statusCode;
        // The specific codes are matched before the >= 500 range. Anything else, such as 400 or a
        // 3xx code, falls to the generic message, and only that message and the 403 one use
        // action.
        return code switch
        {
            401 => "Authentication failed. Check your access token and try again.",
            403 => $"Access denied. Your account may not have permission to {action}.",
            404 => "The requested resource was not found. Check your configuration.",
            409 => "The request conflicted with existing data. Review the item details and try again.",
            429 => "Too many requests. Wait a moment and try again.",
            >= 500 => "The external service is temporarily unavailable. Try again later.",
            _ => $"Unable to {action}. The service returned HTTP {code}.",
        };
    }

    public static StepOutcome FailUser(
        ILogger logger,
        string connectorId,
        string capabilityId,
        NodeInstance node,
        string userMessage,
        Exception? ex = null,
        LogLevel level = LogLevel.Warning,
        string? technicalDetail = null)
    {
        var prefix = $"[{connectorId}.{capabilityId}]";
        // An exception takes priority over technicalDetail: when both are given, only the
        // exception is logged and the detail is dropped.
        if (ex is not null)
            logger.Log(level, ex, "{Tag} {Message} (node '{NodeId}').", prefix, userMessage, node.NodeId);
        else if (!string.IsNullOrWhiteSpace(technicalDetail))
            logger.Log(level, "{Tag} {Message} (node '{NodeId}'): {Detail}", prefix, userMessage, node.NodeId, technicalDetail);
        else
            logger.Log(level, "{Tag} {Message} (node '{NodeId}').", prefix, userMessage, node.NodeId);

        return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, userMessage);
    }

    public static StepOutcome FailHttp(
        ILogger logger,
        string connectorId,
        string capabilityId,
        NodeInstance node,
        HttpStatusCode statusCode,
        string? responseBody,
        string userMessage)
    {
        var code = (int)statusCode;
        // The response body is logged only after truncation to 2000 characters. The returned
        // outcome carries userMessage alone, without the status code.
        logger.LogWarning("[{ConnectorId}.{CapabilityId}] HTTP {StatusCode} for node '{NodeId}': {Body}",
            connectorId, capabilityId, code, node.NodeId, TruncateForLog(responseBody));
        return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, userMessage);
    }
}
