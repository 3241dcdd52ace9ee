using System.Text.Json;

namespace Dalsavik.Tests.Cloud;

/// <summary>The cloud AI assistant turns a conversation into a graph through 011, with no model loaded.</summary>
[Collection("cloud")]
public sealed class CloudAiAssistantTests(CloudStandInFixture cloud)
{
    [Fact]
    public async Task Conversation_becomes_a_cloud_graph_only_once_confirmed()
    {
        var token = await cloud.AdminTokenAsync();
        // A message of only whitespace is refused with 400 before any session exists.
        Assert.Equal(400, (await cloud.SendAsync(HttpMethod.Post, "/api/chat/message", new { message = " " }, token)).Status);

        string? sessionId = null;
        JsonElement last = default;
        // Each reply returns the session id, and it is sent back with the next message so all
        // three messages build one conversation.
        foreach (var message in new[] { "When an email arrives, send it to a webhook", "https://hooks.example.test/line7", "send HTTP webhook" })
        {
            last = (await cloud.SendAsync(HttpMethod.Post, "/api/chat/message", new { message, sessionId }, token)).Body;
            sessionId = last.GetProperty("sessionId").GetString();
        }
        Assert.True(last.GetProperty("readyToGenerate").GetBoolean());
        // Being ready to generate does not produce a graph: it stays null until a message arrives
        // with confirmed set.
        Assert.Equal(JsonValueKind.Null, last.GetProperty("generatedGraph").ValueKind);

        var done = (await cloud.SendAsync(HttpMethod.Post, "/api/chat/message", new { message = "yes", sessionId, confirmed = true }, token)).Body;
        Assert.True(done.GetProperty("aiGeneratedDraft").GetBoolean());
        var graph = done.GetProperty("generatedGraph").GetRawText();
        Assert.Contains("http.postRequest", graph);
        Assert.Contains("https://hooks.example.test/line7", graph);
    }
}
