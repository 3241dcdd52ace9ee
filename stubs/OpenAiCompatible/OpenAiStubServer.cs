// Stand-in for an OpenAI-compatible chat-completions API (POST /chat/completions), as called by
// Dalsavik.Connector.Ai. No language model: a small rule-based responder computes each reply from
// the request's messages (see Reply), and usage.total_tokens counts the words sent and returned.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Stubs.OpenAiCompatible;

public sealed class OpenAiStubServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    /// <summary>Request bodies received, in order.</summary>
    public ConcurrentQueue<JsonObject> Requests { get; } = new();
    public string BaseUrl { get; private set; } = "";

    private OpenAiStubServer(string apiKey, int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        _app = builder.Build();
        _app.MapPost("/v1/chat/completions", async (HttpContext c) =>
        {
            if (c.Request.Headers.Authorization.ToString() != "Bearer " + apiKey)
                return Results.Json(new { error = new { message = "Incorrect API key provided.", type = "invalid_request_error" } }, statusCode: 401);
            var body = (await JsonNode.ParseAsync(c.Request.Body))!.AsObject();
            Requests.Enqueue(body);
            var messages = body["messages"]!.AsArray().Select(m => (Role: (string)m!["role"]!, Text: TextOf(m["content"]))).ToList();
            var reply = Reply(messages);
            var tokens = messages.Sum(m => Words(m.Text)) + Words(reply);
            return Results.Json(new
            {
                id = "chatcmpl-" + Requests.Count, @object = "chat.completion", model = (string?)body["model"],
                choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" } },
                usage = new { total_tokens = tokens }
            });
        });
    }

    private static int Words(string s) => s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    /// <summary>Text of a message: a string, or the text parts of a content array.</summary>
    private static string TextOf(JsonNode? content) => content is JsonArray parts
        ? string.Join(" ", parts.Where(p => (string?)p!["type"] == "text").Select(p => (string?)p!["text"]))
        : (string?)content ?? "";

    /// <summary>
    /// Rules, by what the system prompt asks for:
    /// a tool result in the last message gives "Result: ..."; a tool list plus a tool named in the
    /// user text gives a tool call with the numbers of the text as arguments; a label list gives
    /// the label found in the text; an extraction schema gives "key: value" pairs found in the text;
    /// anything else gives the first sentence of the last user message.
    /// </summary>
    private static string Reply(List<(string Role, string Text)> messages)
    {
        var system = messages.FirstOrDefault(m => m.Role == "system").Text ?? "";
        var user = messages.Last(m => m.Role == "user").Text;

        var toolResult = Regex.Match(user, @"^Tool '[^']+' returned: (.*)$", RegexOptions.Singleline);
        if (toolResult.Success) return "Result: " + toolResult.Groups[1].Value.Trim();

        var tools = Regex.Match(system, @"Tools available \(JSON\): (\[.*\])");
        if (tools.Success)
        {
            foreach (var tool in JsonNode.Parse(tools.Groups[1].Value)!.AsArray())
            {
                var name = (string)tool!["name"]!;
                if (!Regex.IsMatch(user, $@"\b{Regex.Escape(name)}\b", RegexOptions.IgnoreCase)) continue;
                var numbers = Regex.Matches(user, @"-?\d+(\.\d+)?").Select(m => double.Parse(m.Value, System.Globalization.CultureInfo.InvariantCulture)).ToList();
                var props = (tool["inputSchema"]?["properties"] as JsonObject)?.Select(p => p.Key).ToList() ?? new();
                var args = new JsonObject();
                for (var i = 0; i < props.Count && i < numbers.Count; i++) args[props[i]] = numbers[i];
                return new JsonObject { ["tool"] = name, ["arguments"] = args }.ToJsonString();
            }
        }

        var labels = Regex.Match(system, @"labels: (\[.*?\])");
        if (labels.Success)
        {
            var list = JsonSerializer.Deserialize<string[]>(labels.Groups[1].Value)!;
            var hit = list.FirstOrDefault(l => user.Contains(l, StringComparison.OrdinalIgnoreCase));
            return JsonSerializer.Serialize(new
            {
                label = hit ?? list[0], confidence = hit is null ? 0.0 : 1.0,
                allLabels = list.Select(l => new { label = l, score = l == hit ? 1.0 : 0.0 })
            });
        }

        var schema = Regex.Match(system, @"according to the schema (\{.*?\})\. Return");
        if (schema.Success)
        {
            var result = new JsonObject();
            foreach (var key in JsonNode.Parse(schema.Groups[1].Value)!.AsObject().Select(p => p.Key))
            {
                var m = Regex.Match(user, $@"\b{Regex.Escape(key)}\b\s*[:=]\s*([^,;\n""]+)", RegexOptions.IgnoreCase);
                result[key] = m.Success ? m.Groups[1].Value.Trim() : null;
            }
            return "```json\n" + result.ToJsonString() + "\n```";
        }

        var sentence = Regex.Match(user, @"^.*?[.!?](\s|$)", RegexOptions.Singleline);
        return (sentence.Success ? sentence.Value : user).Trim();
    }

    /// <summary>Starts the server on 127.0.0.1 at <paramref name="port"/> (a free one for 0); BaseUrl ends in /v1. Calls must carry "Bearer {apiKey}".</summary>
    public static async Task<OpenAiStubServer> StartAsync(string apiKey, int port = 0)
    {
        var s = new OpenAiStubServer(apiKey, port);
        await s._app.StartAsync();
        s.BaseUrl = s._app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/v1";
        return s;
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
