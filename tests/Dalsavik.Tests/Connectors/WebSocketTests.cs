using Dalsavik.Core.Engine;
using Dalsavik.Tests.Engine;
using static Dalsavik.Tests.Connectors.AutomationTests;

namespace Dalsavik.Tests.Connectors;

/// <summary>wsClient.* against Debian's websocketd running cat, an echo server.</summary>
public sealed class WebSocketTests : IDisposable
{
    /// <summary>
    /// The server echoes every message back, so any reply equals what was sent.
    /// </summary>
    private readonly LocalServer _ws = new("websocketd", p => $"--address=127.0.0.1 --port={p} cat");
    private readonly EngineHarness _h = new();
    public void Dispose() { _h.Dispose(); _ws.Dispose(); }

    [Fact]
    public async Task Send_with_reply_and_fetch_messages()
    {
        var url = $"ws://127.0.0.1:{_ws.Port}/";
        var ctx = await _h.RunAsync(EngineHarness.Chain(
            ("wsClient.sendMessage", new() { ["url"] = url, ["message"] = "ping-42", ["waitForReply"] = "true" }),
            ("wsClient.fetchMessages", new() { ["url"] = url, ["subscribePayload"] = "{\"sub\":\"temp\"}", ["maxMessages"] = "1", ["timeoutMs"] = "3000" })), new { });
        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        Assert.Equal("ping-42", Out(ctx, "n1").GetProperty("reply").GetString());
        Assert.Equal("{\"sub\":\"temp\"}", Out(ctx, "n2").GetProperty("messages")[0].GetString());
    }

    [Fact]
    public async Task Refused_connection_fails()
    {
        var ctx = await RunOnceAsync(_h, EngineHarness.Chain(("wsClient.sendMessage",
            new() { ["url"] = $"ws://127.0.0.1:{LocalServer.FreePort()}/", ["message"] = "x" })), new { });
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
    }
}
