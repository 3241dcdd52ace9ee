/*
 * Turns HTTP requests and MQTT messages into AgentIngressEvent values, trimming their text fields
 * and converting the JSON payload to a plain object. HTTP requests arrive already bound to
 * AgentEventRequest, so they only need trimming and NormalizePayload. MQTT text is parsed here: a
 * JSON object is bound to AgentEventRequest with JsonOpts, and each field falls back to a raw
 * property read from the same document. Anything else becomes a raw-text event on the default
 * type. Every MQTT event keeps its topic.
 */
using System;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Core.Events;

namespace Dalsavik.Runtime.Events;

public static class AgentIngressMessageParser
{
    /// <summary>
    /// Shared by every deserialization in this class; case-insensitive matching accepts "RunId" as
    /// well as "runId".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static AgentIngressEvent FromHttpRequest(AgentEventRequest request) =>
        new()
        {
            Source = IngressSource.Http,
            Type = request.Type?.Trim(),
            WorkflowId = request.WorkflowId,
            WorkflowName = request.WorkflowName?.Trim(),
            RunId = request.RunId?.Trim(),
            EventName = request.EventName?.Trim(),
            CorrelationId = request.CorrelationId?.Trim(),
            Payload = NormalizePayload(request.Payload)
        };

    public static AgentIngressEvent FromMqtt(
        string topic,
        string defaultType,
        string payloadText,
        ILogger? log = null)
    {
        // Blank or whitespace-only text yields an event with no payload, carrying only the default
        // type and the topic.
        if (string.IsNullOrWhiteSpace(payloadText))
        {
            return new AgentIngressEvent
            {
                Source = IngressSource.Mqtt,
                Type = defaultType,
                MqttTopic = topic
            };
        }

        try
        {
            using var doc = JsonDocument.Parse(payloadText);
            var root = doc.RootElement;
            // Only a JSON object is read as a structured request; an array, a string or a number
            // such as 42 falls through to the raw-text event below.
            if (root.ValueKind == JsonValueKind.Object)
            {
                // A property whose value doesn't fit AgentEventRequest's type, such as a
                // non-numeric workflowId, throws JsonException here, so the whole message is kept
                // as raw text.
                var request = JsonSerializer.Deserialize<AgentEventRequest>(payloadText, JsonOpts) ?? new AgentEventRequest();
                return new AgentIngressEvent
                {
                    Source = IngressSource.Mqtt,
                    Type = FirstNonEmpty(request.Type, defaultType, GetString(root, "type")),
                    WorkflowId = request.WorkflowId ?? GetInt(root, "workflowId"),
                    WorkflowName = FirstNonEmpty(request.WorkflowName, GetString(root, "workflowName")),
                    RunId = FirstNonEmpty(request.RunId, GetString(root, "runId")),
                    EventName = FirstNonEmpty(request.EventName, GetString(root, "eventName")),
                    CorrelationId = FirstNonEmpty(request.CorrelationId, GetString(root, "correlationId")),
                    Payload = ExtractPayload(root, request.Payload),
                    MqttTopic = topic
                };
            }
        }
        catch (JsonException ex)
        {
            log?.LogDebug(ex, "[MqttIngress] Non-JSON payload on topic {Topic}; using raw text.", topic);
        }

        return new AgentIngressEvent
        {
            Source = IngressSource.Mqtt,
            Type = defaultType,
            MqttTopic = topic,
            Payload = payloadText
        };
    }

    /// <summary>
    /// Payload precedence is an explicit non-null payload field, then a "payload" property of any
    /// kind (a JSON null there gives null), then the whole message object.
    /// </summary>
    private static object? ExtractPayload(JsonElement root, JsonElement? explicitPayload)
    {
        if (explicitPayload is { ValueKind: not (JsonValueKind.Undefined or JsonValueKind.Null) })
            return NormalizePayload(explicitPayload);

        if (root.TryGetProperty("payload", out var inner))
            return JsonSerializer.Deserialize<object?>(inner.GetRawText(), JsonOpts);

        // Whole message is payload
        return JsonSerializer.Deserialize<object?>(root.GetRawText(), JsonOpts);
    }

    /// <summary>
    /// Normalizes an HTTP or MQTT event payload.
    /// </summary>
    public static object? NormalizePayloadElement(JsonElement? payload) => NormalizePayload(payload);

    private static object? NormalizePayload(JsonElement? payload)
    {
        if (payload is null or { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined })
            return null;

        try
        {
            return JsonSerializer.Deserialize<object?>(payload.Value.GetRawText(), JsonOpts);
        }
        catch (JsonException ex)
        {
            NullLogger.Instance.LogDebug(ex, "[AgentIngressMessageParser] Payload is not JSON — keeping raw text.");
            return payload.Value.GetRawText();
        }
    }

    private static string? GetString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;

    private static int? GetInt(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) && el.TryGetInt32(out var i) ? i : null;

    /// <summary>
    /// Returns the first value with non-whitespace content, trimmed, so (null, "  ", " x ") gives
    /// "x"; if every value is blank it returns null.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        return null;
    }
}
