// Stand-in for the Slack Web API (chat.postMessage, conversations.history/create/setTopic), the
// Discord channel-messages API and incoming chat webhooks, serving only the calls that
// Dalsavik.Connector.Messaging makes. Channels and messages live in memory; Kestrel on 127.0.0.1.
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

public sealed record ChatMessage(string Id, string Author, string Text);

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
            var msg = new ChatMessage($"1700000000.{NextId()}", body["username"]?.GetValue<string>() ?? "bot", body["text"]?.GetValue<string>() ?? "");
            lock (Channels) Channel(channel).Add(msg);
            return Results.Json(new { ok = true, channel, ts = msg.Id });
        });
        _app.MapGet("/conversations.history", (HttpContext c, string channel, int limit) =>
        {
            if (!Authed(c)) return NotAuthed();
            ChatMessage[] list;
            lock (Channels) list = Channel(channel).TakeLast(limit).Reverse().ToArray();
            return Results.Json(new { ok = true, messages = list.Select(m => new { ts = m.Id, user = m.Author, text = m.Text }) });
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
            var content = (await JsonNode.ParseAsync(c.Request.Body))!["content"]?.GetValue<string>() ?? "";
            var msg = new ChatMessage(NextId(), "bot", content);
            lock (Channels) Channel(id).Add(msg);
            return Results.Json(new { id = msg.Id, channel_id = id, content });
        });
        _app.MapGet("/channels/{id}/messages", (HttpContext c, string id, int limit) =>
        {
            if (!Authed(c)) return NotAuthed();
            ChatMessage[] list;
            lock (Channels) list = Channel(id).TakeLast(limit).Reverse().ToArray();
            return Results.Json(list.Select(m => new { id = m.Id, content = m.Text, author = new { username = m.Author } }));
        });
    }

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
