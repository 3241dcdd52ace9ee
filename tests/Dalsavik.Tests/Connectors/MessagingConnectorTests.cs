using Dalsavik.Core.Engine;
using Dalsavik.Tests.Engine;
using Stubs.ChatPlatforms;

namespace Dalsavik.Tests.Connectors;

public class MessagingConnectorTests
{
    [Fact]
    public async Task RichWebhookAndApiSends_ReachThePlatform()
    {
        await using var chat = await ChatPlatformServer.StartAsync("xoxb-1");
        using var h = new EngineHarness();
        var ctx = await h.RunAsync(EngineHarness.Chain(
            ("messaging.sendRichMessage", new() { ["webhookUrl"] = chat.BaseUrl + "/hooks/T1", ["title"] = "Pump 3 down",
                ["fields"] = "[{\"name\":\"Site\",\"value\":\"North\"}]" }),
            ("messaging.sendMessage", new() { ["apiToken"] = "xoxb-1", ["apiBaseUrl"] = chat.BaseUrl, ["channel"] = "ops", ["message"] = "restart done" })));

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        var hook = Assert.Single(chat.WebhookPosts);
        Assert.Equal("Pump 3 down", (string?)hook["blocks"]![0]!["text"]!["text"]);
        Assert.Equal("*Site*\nNorth", (string?)hook["blocks"]![1]!["fields"]![0]!["text"]);
        var sent = Assert.Single(chat.Channels["ops"]);
        Assert.Equal("restart done", sent.Text);
        Assert.Equal(sent.Id, ctx.Out("n2").GetProperty("messageId").GetString());
    }

    [Fact]
    public async Task CreateChannelAndHistory_UseThePlatformApi()
    {
        await using var chat = await ChatPlatformServer.StartAsync("xoxb-1");
        using var h = new EngineHarness();
        var api = new Dictionary<string, object?> { ["apiToken"] = "xoxb-1", ["apiBaseUrl"] = chat.BaseUrl };
        var ctx = await h.RunAsync(EngineHarness.Chain(
            ("messaging.createChannel", new(api) { ["channelName"] = "alerts", ["topic"] = "plant alerts" }),
            ("messaging.sendMessage", new(api) { ["channel"] = "general", ["message"] = "first" }),
            ("messaging.sendMessage", new(api) { ["channel"] = "general", ["message"] = "second" }),
            ("messaging.getChannelHistory", new(api) { ["channel"] = "general", ["limit"] = "1" })));

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        Assert.Equal(chat.ChannelNames["alerts"], ctx.Out("n1").GetProperty("channelId").GetString());
        var history = ctx.Out("n4");
        Assert.Equal(1, history.GetProperty("count").GetInt32());
        Assert.Equal("second", history.GetProperty("messages")[0].GetProperty("content").GetString());
    }

    [Fact]
    public async Task ApiSend_WithRefusedToken_FailsTheRun()
    {
        await using var chat = await ChatPlatformServer.StartAsync("xoxb-1");
        using var h = new EngineHarness();
        var ctx = await h.RunOnceAsync(EngineHarness.Chain(("messaging.sendMessage",
            new() { ["apiToken"] = "wrong", ["apiBaseUrl"] = chat.BaseUrl, ["channel"] = "ops", ["message"] = "x" })));

        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        Assert.Contains("Authentication failed", ctx.ErrorMessage);
        Assert.Empty(chat.Channels);
    }
}
