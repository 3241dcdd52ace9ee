using Dalsavik.Core.Engine;
using Dalsavik.Tests.Engine;
using Stubs.McpServer;
using Stubs.OpenAiCompatible;

namespace Dalsavik.Tests.Connectors;

public class AiConnectorTests
{
    /// <summary>
    /// Passing null for key exercises the missing-key path.
    /// </summary>
    private static Dictionary<string, object?> Llm(OpenAiStubServer llm, string? key = "sk-test") =>
        new() { ["provider"] = "openai", ["apiKey"] = key, ["baseUrl"] = llm.BaseUrl, ["model"] = "stub-1" };

    private static Dictionary<string, object?> Mcp(McpStubServer mcp) =>
        new() { ["mcpTransport"] = "sse", ["mcpSseUrl"] = mcp.Url, ["mcpTimeoutMs"] = "5000" };

    [Fact]
    public async Task ClassifyExtractAndLlmCall_UseTheChatCompletionsApi()
    {
        await using var llm = await OpenAiStubServer.StartAsync("sk-test");
        using var h = new EngineHarness();
        // Fan runs the three nodes, n1 to n3, on the same input text.
        var ctx = await h.RunAsync(EngineHarness.Fan(
            ("ai.textClassify", new(Llm(llm)) { ["labels"] = "billing, outage, sales", ["inputField"] = "text" }),
            ("ai.extract", new(Llm(llm)) { ["fieldsToExtract"] = "{\"order\":\"string\",\"qty\":\"number\"}", ["inputField"] = "text" }),
            ("ai.llmCall", new(Llm(llm)) { ["userPrompt"] = "Reply briefly. Then more." })),
            new { text = "Outage at site 4 delayed order: A-17, qty: 3" });

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        Assert.Equal("outage", ctx.Out("n1").GetProperty("label").GetString());
        Assert.True(ctx.Out("n1").GetProperty("tokensUsed").GetInt32() > 0);
        var fields = ctx.Out("n2").GetProperty("fields");
        Assert.Equal("A-17", fields.GetProperty("order").GetString());
        // qty is declared as a number but is read back as the string "3".
        Assert.Equal("3", fields.GetProperty("qty").GetString());
        // Only the first sentence of the prompt is expected back.
        Assert.Equal("Reply briefly.", ctx.Out("n3").GetProperty("text").GetString());
        Assert.All(llm.Requests, r => Assert.Equal("stub-1", (string?)r["model"]));
    }

    [Fact]
    public async Task McpToolsToolAndResource_TalkToTheMcpServer()
    {
        await using var mcp = await McpStubServer.StartAsync();
        mcp.Resources["note://shift"] = "night shift: 3 operators";
        using var h = new EngineHarness();
        var ctx = await h.RunApprovedAsync(EngineHarness.Fan(
            ("ai.mcpTools", Mcp(mcp)),
            ("ai.mcpTool", new(Mcp(mcp)) { ["toolName"] = "upper", ["arguments"] = "{\"text\":\"valve 7 open\"}" }),
            ("ai.mcpResource", new(Mcp(mcp)) { ["resourceUri"] = "note://shift" })));

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        // The stub lists two tools.
        Assert.Equal(2, ctx.Out("n1").GetProperty("count").GetInt32());
        Assert.Equal("stub-mcp", ctx.Out("n1").GetProperty("serverName").GetString());
        Assert.Equal("VALVE 7 OPEN", ctx.Out("n2").GetProperty("content")[0].GetProperty("text").GetString());
        Assert.Equal("night shift: 3 operators", ctx.Out("n3").GetProperty("contents")[0].GetProperty("text").GetString());
    }

    [Fact]
    public async Task Agent_CallsTheToolTheModelPicks_ThenAnswers()
    {
        await using var llm = await OpenAiStubServer.StartAsync("sk-test");
        await using var mcp = await McpStubServer.StartAsync();
        using var h = new EngineHarness();
        // The LLM and MCP setting keys do not overlap, which this dictionary constructor requires,
        // since it throws on a duplicate key.
        var settings = new Dictionary<string, object?>(Llm(llm).Concat(Mcp(mcp))) { ["userGoal"] = "Use add to sum 2 and 40." };
        var ctx = await h.RunApprovedAsync(EngineHarness.Chain(("ai.aiAgent", settings)));

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        var o = ctx.Out("n1");
        Assert.Equal("Result: 42", o.GetProperty("answer").GetString());
        // Two iterations: one asks for the add tool, and the second answers with 2 + 40 = 42.
        Assert.Equal(2, o.GetProperty("iterationsUsed").GetInt32());
        Assert.Equal("add", o.GetProperty("toolCalls")[0].GetProperty("name").GetString());
        Assert.Contains("tools/call", mcp.Calls);
    }

    [Fact]
    public async Task MissingApiKey_FailsWithoutCallingTheApi()
    {
        await using var llm = await OpenAiStubServer.StartAsync("sk-test");
        using var h = new EngineHarness();
        var ctx = await h.RunOnceAsync(EngineHarness.Chain(("ai.generate", new(Llm(llm, key: null)) { ["userPrompt"] = "hi" })));

        // A missing key dead-letters the run, and no request reaches the stub.
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        Assert.Contains("Unable to complete the AI request", ctx.ErrorMessage);
        Assert.Empty(llm.Requests);
    }
}
