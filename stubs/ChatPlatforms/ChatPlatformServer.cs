// Stand-in for the Slack Web API (chat.postMessage, conversations.history/create/setTopic), the
// Discord channel-messages API and incoming chat webhooks, serving only the calls that
// Dalsavik.Connector.Messaging makes. Channels and messages live in memory, each message as sent (Slack
// blocks and attachments, Discord embeds) and read back so; Kestrel on 127.0.0.1.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Stubs.ChatPlatforms;

public sealed record ChatMessage(string Id, string Author, string Text, JsonObject? Sent = null)
{
    public DateTimeOffset SentAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>The message as sent, with the platform's own id, author and text fields set over it (a null field is left out).</summary>
    internal JsonObject Read(params (string Key, JsonNode? Value)[] fields)
    {
        var m = (JsonObject?)Sent?.DeepClone() ?? new JsonObject();
        foreach (var (k, v) in fields) { if (v is null) m.Remove(k); else m[k] = v; }
        return m;
    }
}

public sealed class ChatPlatformServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private int _seq;

    /// <summary>Messages per channel id.</summary>
    public ConcurrentDictionary<string, List<ChatMessage>> Channels { get; } = new();
    /// <summary>Channel ids by name, for channels made through conversations.create.</summary>
    public ConcurrentDictionary<string, string> ChannelNames { get; } = new();
    /// <summary>Bodies posted to /hooks/..., in order.</summary>
    public ConcurrentQueue<JsonObject> WebhookPosts { get; } = new();
    public string BaseUrl { get; private set; } = "";

    private ChatPlatformServer(string token, int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        _app = builder.Build();
        bool Authed(HttpContext c) => c.Request.Headers.Authorization.ToString() == "Bearer " + token;
        IResult NotAuthed() => Results.Json(new { ok = false, error = "not_authed" }, statusCode: 401);
        List<ChatMessage> Channel(string id) => Channels.GetOrAdd(id, _ => new List<ChatMessage>());
        string NextId() => Interlocked.Increment(ref _seq).ToString();

        _app.MapPost("/hooks/{**path}", async (HttpContext c) =>
        {
            WebhookPosts.Enqueue((await JsonNode.ParseAsync(c.Request.Body))!.AsObject());
            return Results.Text("ok");
        });
        _app.MapPost("/chat.postMessage", async (HttpContext c) =>
        {
            if (!Authed(c)) return NotAuthed();
            var body = (await JsonNode.ParseAsync(c.Request.Body))!;
            var channel = body["channel"]?.GetValue<string>() ?? "";
            // A Slack ts is the send time in epoch seconds; the sequence after the dot keeps it unique.
            var msg = new ChatMessage($"{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}.{NextId().PadLeft(6, '0')}", body["username"]?.GetValue<string>() ?? "bot", body["text"]?.GetValue<string>() ?? "", body.AsObject());
            lock (Channels) Channel(channel).Add(msg);
            return Results.Json(new { ok = true, channel, ts = msg.Id });
        });
        _app.MapGet("/conversations.history", (HttpContext c, string channel, int limit) =>
        {
            if (!Authed(c)) return NotAuthed();
            ChatMessage[] list;
            lock (Channels) list = Channel(channel).TakeLast(limit).Reverse().ToArray();
            return Results.Json(new { ok = true, messages = list.Select(m => m.Read(("type", "message"), ("ts", m.Id), ("user", m.Author), ("text", m.Text), ("channel", null))) });
        });
        _app.MapPost("/conversations.create", async (HttpContext c) =>
        {
            if (!Authed(c)) return NotAuthed();
            var name = (await JsonNode.ParseAsync(c.Request.Body))!["name"]?.GetValue<string>() ?? "";
            var id = "C" + NextId();
            if (!ChannelNames.TryAdd(name, id)) return Results.Json(new { ok = false, error = "name_taken" });
            Channel(id);
            return Results.Json(new { ok = true, channel = new { id, name } });
        });
        _app.MapPost("/conversations.setTopic", async (HttpContext c) =>
        {
            if (!Authed(c)) return NotAuthed();
            var body = (await JsonNode.ParseAsync(c.Request.Body))!;
            return Results.Json(new { ok = true, channel = new { id = body["channel"]?.GetValue<string>(), topic = new { value = body["topic"]?.GetValue<string>() } } });
        });
        _app.MapPost("/channels/{id}/messages", async (HttpContext c, string id) =>
        {
            if (!Authed(c)) return NotAuthed();
            var body = (await JsonNode.ParseAsync(c.Request.Body))!.AsObject();
            var msg = new ChatMessage(NextId(), "bot", body["content"]?.GetValue<string>() ?? "", body);
            lock (Channels) Channel(id).Add(msg);
            return Results.Json(Discord(msg, id));
        });
        _app.MapGet("/channels/{id}/messages", (HttpContext c, string id, int limit) =>
        {
            if (!Authed(c)) return NotAuthed();
            ChatMessage[] list;
            lock (Channels) list = Channel(id).TakeLast(limit).Reverse().ToArray();
            return Results.Json(list.Select(m => Discord(m, id)));
        });
    }

    private static JsonObject Discord(ChatMessage m, string channel) =>
        m.Read(("id", m.Id), ("channel_id", channel), ("content", m.Text), ("author", new JsonObject { ["username"] = m.Author }), ("timestamp", m.SentAt.ToString("O")));

    /// <summary>Starts the server on 127.0.0.1 at <paramref name="port"/> (a free one for 0); API calls must carry "Bearer {token}".</summary>
    public static async Task<ChatPlatformServer> StartAsync(string token, int port = 0)
    {
        var s = new ChatPlatformServer(token, port);
        await s._app.StartAsync();
        s.BaseUrl = s._app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return s;
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
