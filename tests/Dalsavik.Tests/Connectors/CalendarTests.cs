using Dalsavik.Core.Engine;
using Dalsavik.Stubs.CalendarApi;
using Dalsavik.Tests.Engine;
using static Dalsavik.Tests.Connectors.AutomationTests;

namespace Dalsavik.Tests.Connectors;

/// <summary>calendar.* against the Graph/Google calendar stand-in, reached through apiBaseUrl.</summary>
public sealed class CalendarTests : IDisposable
{
    private readonly EngineHarness _h = new();
    public void Dispose() => _h.Dispose();

    private static Dictionary<string, object?> At(CalendarApiServer s, string provider, params (string K, object? V)[] kv)
    {
        var d = new Dictionary<string, object?> { ["provider"] = provider, ["apiBaseUrl"] = s.BaseUrl, ["accessToken"] = "cal-test-token" };
        foreach (var (k, v) in kv) d[k] = v;
        return d;
    }

    [Theory]
    [InlineData("microsoft")]
    [InlineData("google")]
    public async Task Create_list_update_and_delete_an_event(string provider)
    {
        await using var cal = await CalendarApiServer.StartAsync();
        var created = await _h.RunAsync(EngineHarness.Chain(
            ("calendar.createEvent", At(cal, provider, ("title", "Pump check"), ("startTime", "2026-12-20T10:00:00"), ("endTime", "2026-12-20T11:00:00"))),
            ("calendar.getEvents", At(cal, provider, ("startDate", "2026-12-20T00:00:00Z"), ("endDate", "2026-12-21T00:00:00Z")))), new { });
        Assert.Equal(WorkflowRunState.Completed, created.State);
        var id = Out(created, "n1").GetProperty("eventId").GetString()!;
        var listed = Out(created, "n2");
        Assert.Equal(1, listed.GetProperty("count").GetInt32());
        Assert.Equal("Pump check", listed.GetProperty("events")[0].GetProperty("title").GetString());

        // Update and delete go through the approval helper, which approves each step that waits
        // for an operator.
        var changed = await RunApprovedAsync(_h, EngineHarness.Chain(
            ("calendar.updateEvent", At(cal, provider, ("eventId", id), ("location", "Hall B"))),
            ("calendar.deleteEvent", At(cal, provider, ("eventId", id)))), new { });
        Assert.Equal(WorkflowRunState.Completed, changed.State);
        Assert.True(Out(changed, "n2").GetProperty("deleted").GetBoolean());
        // The delete removes the event from the server's store, leaving it empty.
        Assert.Empty(cal.Events);
    }

    [Fact]
    public async Task A_refused_token_fails()
    {
        await using var cal = await CalendarApiServer.StartAsync();
        var settings = At(cal, "microsoft", ("startDate", "2026-12-20T00:00:00Z"));
        // The server refuses any token but the one At sets.
        settings["accessToken"] = "expired";
        var ctx = await RunOnceAsync(_h, EngineHarness.Chain(("calendar.getEvents", settings)), new { });
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
    }
}
