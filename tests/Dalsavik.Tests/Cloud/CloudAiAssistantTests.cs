using System.Text.Json;
using Dalsavik.Cloud.Services.AiAssistant;
using Microsoft.Extensions.DependencyInjection;

namespace Dalsavik.Tests.Cloud;

/// <summary>The cloud AI assistant turns a conversation into a graph through 011, with no model loaded.</summary>
[Collection("cloud")]
public sealed class CloudAiAssistantTests(CloudStandInFixture cloud)
{
    [Fact]
    public async Task Conversation_becomes_a_cloud_graph_only_once_confirmed()
    {
        var ai = cloud.App.Services.GetRequiredService<CloudAiAssistantService>();
        Assert.Equal(400, (await ai.ProcessMessageAsync(new CloudChatMessageRequest { Message = " " })).Error!.StatusCode);

        string? session = null;
        CloudChatMessageResponse? last = null;
        foreach (var message in new[] { "When an email arrives, send it to a webhook", "https://hooks.example.test/line7", "send HTTP webhook" })
        {
            last = (await ai.ProcessMessageAsync(new CloudChatMessageRequest { Message = message, SessionId = session })).Response!;
            session = last.SessionId;
        }
        Assert.True(last!.ReadyToGenerate);
        Assert.Null(last.GeneratedGraph);

        var done = (await ai.ProcessMessageAsync(new CloudChatMessageRequest { Message = "yes", SessionId = session, Confirmed = true })).Response!;
        Assert.True(done.AiGeneratedDraft);
        var graph = JsonSerializer.Serialize(done.GeneratedGraph);
        Assert.Contains("http.postRequest", graph);
        Assert.Contains("https://hooks.example.test/line7", graph);
    }
}
