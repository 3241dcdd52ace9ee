using Dalsavik.Core.Engine;
using Dalsavik.Stubs.HttpEcho;
using Dalsavik.Tests.Engine;

namespace Dalsavik.Tests.Connectors;

public class HttpConnectorTests
{
    [Fact]
    public async Task Request_and_post_with_oauth2_reach_the_endpoint_with_token_and_merged_body()
    {
        await using var echo = await HttpEchoServer.StartAsync();
        using var h = new EngineHarness();
        var auth = new Dictionary<string, object?>
        {
            ["authMode"] = "oauth2", ["oauth2TokenUrl"] = $"{echo.BaseUrl}/oauth/token",
            ["oauth2ClientId"] = "cid", ["oauth2ClientSecret"] = "sec",
        };
        var ctx = await h.RunAsync(EngineHarness.Chain(
            ("http.request", new(auth) { ["url"] = $"{echo.BaseUrl}/items/{{{{id}}}}", ["method"] = "PUT", ["body"] = "{\"a\":1}" }),
            ("http.postRequest", new(auth) { ["url"] = $"{echo.BaseUrl}/orders", ["body"] = "{\"b\":2}" })),
            new Dictionary<string, object?> { ["id"] = "42" });

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        var put = ctx.Out("n1").GetProperty("body");
        Assert.Equal("PUT", put.GetProperty("method").GetString());
        Assert.Equal("/items/42", put.GetProperty("path").GetString());
        // The echo server's token endpoint issues tok-<clientId>-<secret>, so this shows the
        // OAuth2 token reached the request.
        Assert.Equal("Bearer tok-cid-sec", put.GetProperty("headers").GetProperty("authorization").GetString());
        Assert.Equal(1, put.GetProperty("body").GetProperty("a").GetInt32());
        var post = ctx.Out("n2");
        Assert.Equal(200, post.GetProperty("statusCode").GetInt32());
        // the upstream output (n1's response) is merged into the configured body
        Assert.Equal(2, post.GetProperty("body").GetProperty("body").GetProperty("b").GetInt32());
        // The status here is n1's response status carried in through the merge.
        Assert.Equal(200, post.GetProperty("body").GetProperty("body").GetProperty("status").GetInt32());
    }

    [Fact]
    public async Task Array_body_is_sent_as_configured_when_input_is_merged()
    {
        await using var echo = await HttpEchoServer.StartAsync();
        using var h = new EngineHarness();
        var ctx = await h.RunAsync(EngineHarness.Chain(
            ("http.request", new() { ["url"] = $"{echo.BaseUrl}/batch", ["method"] = "POST", ["body"] = "[1,2]" }),
            ("http.postRequest", new() { ["url"] = $"{echo.BaseUrl}/batch", ["body"] = "[3]" })),
            new Dictionary<string, object?> { ["id"] = "42" });

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        Assert.Equal("[1,2]", ctx.Out("n1").GetProperty("body").GetProperty("body").GetRawText());
        Assert.Equal("[3]", ctx.Out("n2").GetProperty("body").GetProperty("body").GetRawText());
    }

    [Fact]
    public async Task Error_status_and_refused_connection_fail_the_run()
    {
        await using var echo = await HttpEchoServer.StartAsync();
        using var h = new EngineHarness();
        // One attempt only; a 503 dead-letters the run and records no output for the node.
        var ctx = await h.RunOnceAsync(EngineHarness.Chain(("http.getRequest", new() { ["url"] = $"{echo.BaseUrl}/status/503" })));
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        Assert.False(ctx.NodeOutputs.ContainsKey("n1"));

        // Nothing listens on ClosedPort, so the connection is refused.
        ctx = await h.RunOnceAsync(EngineHarness.Chain(("http.deleteRequest", new() { ["url"] = $"http://127.0.0.1:{WorkflowGraphs.ClosedPort()}/x" })));
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        Assert.Contains("check the URL", ctx.ErrorMessage);
    }
}
