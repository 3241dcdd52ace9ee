using Dalsavik.Core.Engine;
using Dalsavik.Stubs.HubSpotApi;
using Dalsavik.Tests.Engine;
using static Dalsavik.Tests.Connectors.AutomationTests;

namespace Dalsavik.Tests.Connectors;

/// <summary>hubspot.* against the HubSpot CRM stand-in, reached through the apiBaseUrl setting.</summary>
public sealed class HubSpotTests : IDisposable
{
    private readonly EngineHarness _h = new();
    public void Dispose() => _h.Dispose();

    /// <summary>
    /// Extra pairs are applied after the defaults, so they can overwrite apiBaseUrl or accessToken.
    /// </summary>
    private static Dictionary<string, object?> At(string baseUrl, string token, params (string K, object? V)[] kv)
    {
        var s = new Dictionary<string, object?> { ["apiBaseUrl"] = baseUrl, ["accessToken"] = token };
        foreach (var (k, v) in kv) s[k] = v;
        return s;
    }

    [Fact]
    public async Task Create_contact_update_it_by_email_and_create_a_deal()
    {
        await using var hs = await HubSpotApiServer.StartAsync();
        var t = "hs-test-token";
        var ctx = await _h.RunAsync(EngineHarness.Chain(
            ("hubspot.createContact", At(hs.BaseUrl, t, ("email", "ada@example.org"), ("firstName", "Ada"))),
            ("hubspot.updateContact", At(hs.BaseUrl, t, ("lookupBy", "email"), ("contactId", "ada@example.org"), ("propertiesJson", "{\"phone\":\"555-0100\"}"))),
            ("hubspot.createDeal", At(hs.BaseUrl, t, ("dealName", "Pumps"), ("dealStage", "appointmentscheduled"), ("amount", "1200"), ("associatedContactId", "1")))), new { });
        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        Assert.Equal("1", Out(ctx, "n1").GetProperty("id").GetString());
        Assert.Equal("555-0100", hs.Objects["1"].Props["phone"].GetString());
        // The update added phone without dropping firstname, so properties are merged, not
        // replaced.
        Assert.Equal("Ada", hs.Objects["1"].Props["firstname"].GetString());
        // Contacts and deals draw ids from one sequence, so the deal is "2".
        var deal = hs.Objects["2"];
        Assert.Equal(("deals", "Pumps"), (deal.Type, deal.Props["dealname"].GetString()));
    }

    [Fact]
    public async Task Wrong_token_fails()
    {
        await using var hs = await HubSpotApiServer.StartAsync();
        // Bad token must dead-letter before anything is stored.
        var ctx = await RunOnceAsync(_h, EngineHarness.Chain(("hubspot.createContact", At(hs.BaseUrl, "bad", ("email", "x@example.org")))), new { });
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        Assert.Empty(hs.Objects);
    }
}
