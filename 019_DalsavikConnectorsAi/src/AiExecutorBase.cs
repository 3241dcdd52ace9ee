/*
 * Shared plumbing for the AI capability executors under connector id "ai". Each subclass reads its
 * node settings, builds a system and a user message, and passes the same settings dictionary to
 * ChatAsync, which picks the endpoint, auth header, model and timeout from it and returns the
 * first choice's text with the reported token count. ResolveField pulls a value out of the
 * pipeline payload by path, and TryParseJson recovers JSON from the reply; both log and return
 * null on bad JSON instead of throwing.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Ai;

public abstract class AiExecutorBase : CapabilityExecutor
{
    public override string ConnectorId => "ai";

    /// <summary>
    /// Walks a dot-separated path through nested JSON objects only, with no array indexing. For
    /// payload {"a":{"b":"x"}}, path "a.b" gives x and path "a" gives the raw text {"b":"x"};
    /// strings come back unquoted, while numbers, booleans, objects and arrays come back as JSON
    /// text, so 42 becomes "42". Null is returned for a blank path, a null payload, a missing key
    /// or a step into a non-object.
    /// </summary>
    protected string? ResolveField(object? payload, string? fieldPath)
    {
        if (string.IsNullOrWhiteSpace(fieldPath) || payload is null) return null;
        try
        {
            // A string payload is parsed as JSON text, so plain prose throws here and ends as null
            // through the catch, which makes callers use their own fallback.
            var json = payload is string s ? s : JsonSerializer.Serialize(payload);
            var root = JsonDocument.Parse(json).RootElement;
            foreach (var segment in fieldPath.Split('.'))
            {
                if (root.ValueKind != JsonValueKind.Object) return null;
                if (!root.TryGetProperty(segment, out root)) return null;
            }
            return root.ValueKind == JsonValueKind.String ? root.GetString() : root.GetRawText();
        }
        catch (JsonException ex)
        {
            Logger.LogDebug(ex, "[{ConnectorId}.{CapabilityId}] ResolveField failed for path '{FieldPath}'.", ConnectorId, CapabilityId, fieldPath);
            return null;
        }
    }

    /// <summary>
    /// Throws when no API key is set, when Azure has no base URL, on a non-success status, and when
    /// the reply lacks choices[0].message.content; callers turn these into failed steps.
    /// </summary>
    protected static async Task<(string Content, int TokensUsed)> ChatAsync(
        Dictionary<string, object?> s,
        IEnumerable<object> messages,
        int maxTokens,
        double temperature,
        CancellationToken ct)
    {
        var provider = s.GetValueOrDefault("provider")?.ToString() ?? "openai";
        var apiKey = s.GetValueOrDefault("apiKey")?.ToString() ?? string.Empty;
        var model = s.GetValueOrDefault("model")?.ToString() ?? "gpt-4o-mini";
        var baseUrl = s.GetValueOrDefault("baseUrl")?.ToString();
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new InvalidOperationException("API Key is required but not configured.");

        var apiVersion = s.GetValueOrDefault("apiVersion")?.ToString() ?? "2024-02-01";
        var timeoutMs = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var tm) ? tm : 30000;

        string url;
        if (!string.IsNullOrWhiteSpace(baseUrl))
        {
            var trimmed = baseUrl.TrimEnd('/');
            url = trimmed.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase)
                ? trimmed
                : trimmed + "/chat/completions";
            if (provider == "azure" && !url.Contains("api-version")) url += "?api-version=" + Uri.EscapeDataString(apiVersion);
        }
        else
        {
            url = provider == "azure"
                ? throw new InvalidOperationException("Azure OpenAI requires a Base URL (resource endpoint).")
                : "https://api.openai.com/v1/chat/completions";
        }

        var body = JsonSerializer.Serialize(new { model, messages, max_tokens = maxTokens, temperature });
        // A new client per call over the shared handler; disposeHandler false keeps that handler
        // usable after this client is disposed, and the timeout applies to this call alone.
        using var http = new HttpClient(SharedHttpHandler.Instance, disposeHandler: false) { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
        // Only the exact provider "azure" uses the api-key header; any other value gets Bearer
        // auth.
        if (provider == "azure")
            http.DefaultRequestHeaders.Add("api-key", apiKey);
        else
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);

        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };

        using var resp = await http.SendAsync(req, ct);
        var raw = await resp.Content.ReadAsStringAsync(ct);
        // The thrown exception carries only the status code, not the response body read above.
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException("The AI API returned an error response.", null, resp.StatusCode);

        var doc = JsonDocument.Parse(raw).RootElement;
        var content = doc.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? string.Empty;
        var tokens = doc.TryGetProperty("usage", out var usage)
            ? usage.TryGetProperty("total_tokens", out var tt) ? tt.GetInt32() : 0
            : 0;

        return (content, tokens);
    }

    /// <summary>
    /// Parses a model response that is expected to contain JSON. Models frequently
    /// wrap JSON in markdown fences (```json ... ```) or add prose around it, which
    /// makes a bare JsonDocument.Parse fail — so fenced blocks are stripped first.
    /// Returns null when no valid JSON can be recovered so callers can fall back to
    /// the raw text instead of failing the step.
    /// </summary>
    protected JsonElement? TryParseJson(string content)
    {
        var stripped = content.Trim();
        if (stripped.StartsWith("```", StringComparison.Ordinal))
        {
            // For "```json\n{\"a\":1}\n```" the text after the first newline and before the last
            // newline-fence is kept, giving {"a":1}; without a closing fence on its own line the
            // text is parsed unchanged.
            var firstNewline = stripped.IndexOf('\n');
            var lastFence = stripped.LastIndexOf("\n```", StringComparison.Ordinal);
            if (firstNewline > 0 && lastFence > firstNewline)
                stripped = stripped[(firstNewline + 1)..lastFence].Trim();
        }
        try { return JsonDocument.Parse(stripped).RootElement; }
        catch (JsonException ex)
        {
            Logger.LogDebug(ex, "[{ConnectorId}.{CapabilityId}] TryParseJson failed — model output is not valid JSON.", ConnectorId, CapabilityId);
            return null;
        }
    }
}
