using Dalsavik.Core.Engine;
using Dalsavik.Stubs.TicketingApi;
using Dalsavik.Tests.Engine;
using static Dalsavik.Tests.Connectors.AutomationTests;

namespace Dalsavik.Tests.Connectors;

/// <summary>ticketing.* against the Jira/GitHub/Azure DevOps/Zendesk stand-in.</summary>
public sealed class TicketingTests : IDisposable
{
    private readonly EngineHarness _h = new();
    public void Dispose() => _h.Dispose();

    [Fact]
    public async Task Jira_github_azure_devops_and_zendesk_create_items()
    {
        await using var api = await TicketingApiServer.StartAsync();
        var u = api.BaseUrl;
        // The payload supplies pump = "P7", so the Jira summary template "Pump {{pump}} down" is
        // expected to arrive at the server as "Pump P7 down".
        var ctx = await _h.RunAsync(EngineHarness.Chain(
            ("ticketing.jiraCreateIssue", new() { ["baseUrl"] = u, ["email"] = "ops@example.org", ["apiToken"] = "tk-test", ["project"] = "OPS", ["summary"] = "Pump {{pump}} down" }),
            ("ticketing.githubCreateIssue", new() { ["apiBaseUrl"] = u, ["owner"] = "acme", ["repo"] = "plant", ["ghToken"] = "tk-test", ["title"] = "Pump alarm", ["labels"] = "bug, ,ops" }),
            ("ticketing.azureDevOpsCreateWorkItem", new() { ["apiBaseUrl"] = u, ["organization"] = "acme", ["project"] = "Plant", ["personalAccessToken"] = "tk-test", ["workItemType"] = "Bug", ["title"] = "Pump alarm" }),
            ("ticketing.zendeskCreateTicket", new() { ["apiBaseUrl"] = u, ["subdomain"] = "acme", ["email"] = "ops@example.org", ["apiToken"] = "tk-test", ["subject"] = "Pump alarm", ["priority"] = "high" })),
            System.Text.Json.JsonSerializer.SerializeToElement(new { pump = "P7" }));
        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        // Each test starts a fresh server, so the first item of every service is number 1: OPS-1,
        // issue 1, work item 1 and ticket 1.
        Assert.Equal("OPS-1", Out(ctx, "n1").GetProperty("key").GetString());
        Assert.Equal("Pump P7 down", api.Created.First(c => c.Service == "jira").Body.GetProperty("fields").GetProperty("summary").GetString());
        Assert.Equal(1, Out(ctx, "n2").GetProperty("number").GetInt32());
        // "bug, ,ops" is split on commas and the blank entry is dropped, so only two labels are
        // sent.
        Assert.Equal(2, api.Created.First(c => c.Service == "github").Body.GetProperty("labels").GetArrayLength());
        Assert.Equal(1, Out(ctx, "n3").GetProperty("workItemId").GetInt32());
        Assert.EndsWith("/acme/Plant/_workitems/edit/1", Out(ctx, "n3").GetProperty("workItemUrl").GetString());
        Assert.Equal(1, Out(ctx, "n4").GetProperty("ticketId").GetInt64());
    }

    [Fact]
    public async Task Bad_credentials_fail()
    {
        await using var api = await TicketingApiServer.StartAsync();
        // One attempt only, so the rejected token dead-letters at once and nothing reaches
        // Created.
        var ctx = await RunOnceAsync(_h, EngineHarness.Chain(("ticketing.githubCreateIssue",
            new() { ["apiBaseUrl"] = api.BaseUrl, ["owner"] = "acme", ["repo"] = "plant", ["ghToken"] = "wrong", ["title"] = "x" })), new { });
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        Assert.Empty(api.Created);
    }
}
