using System.Net;
using System.Text.Json;

namespace Dalsavik.Tests.Runtime;

/// <summary>Dashboard pages and their JSON APIs, against the shared Runtime process.</summary>
[Collection("runtime")]
public sealed class RuntimeDashboardTests(RuntimeFixture fx)
{
    /// <summary>
    /// All tests in the collection share one runtime process, so job counts and values are compared
    /// relative to what is already there.
    /// </summary>
    private RuntimeHost Host => fx.Host;

    [Fact]
    public async Task RunAndDryRun_FromTheDashboard_ShowInActivityWithSteps()
    {
        // The count is taken first because other tests may already have added jobs.
        var before = (await Host.GetJsonAsync("/api/jobs")).GetArrayLength();
        await Host.PostFormAsync("/dry-run");
        var page = await Host.PostFormAsync("/run");
        Assert.Contains("Run started", page);

        await Host.WaitForJobAsync(_ => true, 20);
        var jobs = await RuntimeHost.EventuallyAsync(async () =>
        {
            var list = (await Host.GetJsonAsync("/api/jobs")).EnumerateArray().ToList();
            // Relies on the job list putting the newest jobs first, so that the dry run and the
            // run are the first two entries.
            return list.Count >= before + 2 && list.Take(2).All(j => j.GetProperty("state").GetString() == "Completed") ? list : null;
        });
        var activity = await Host.Http.GetStringAsync($"/activity?jobId={jobs[0].GetProperty("jobId").GetString()}");
        Assert.Contains("font-weight:500;\">Store greeting</div>", activity);
        // Step settings appear HTML-encoded in the activity page.
        Assert.Contains("&quot;key&quot;:&quot;greeting&quot;", activity);
    }

    [Fact]
    public async Task LogsPage_ShowsTodaysLogLines()
    {
        var html = await Host.Http.GetStringAsync("/logs");
        // Slicing from the log block keeps "[INF]" from matching elsewhere on the page. If the
        // block is missing, IndexOf returns -1 and the slice throws.
        var log = html[html.IndexOf("<pre class=\"log\">", StringComparison.Ordinal)..];
        Assert.Contains("[INF]", log);
    }

    [Fact]
    public async Task Settings_OverlayAndStoredValues_AreUsedOnTheNextRun()
    {
        // A fresh value each time, so a value left by an earlier run cannot make this pass.
        var text = $"changed-{Guid.NewGuid():N}";
        using (var put = await Host.Http.PutAsync("/api/dashboard-config",
                   RuntimeFixture.JsonContent(new Dictionary<string, string> { ["1:greet:literalValue"] = text })))
            Assert.Equal(HttpStatusCode.OK, put.StatusCode);
        var view = await Host.GetJsonAsync("/api/dashboard-config");
        Assert.Equal(text, view.GetProperty("effectiveValues").GetProperty("1:greet:literalValue").GetString());
        Assert.Contains(text, await Host.Http.GetStringAsync("/settings?component=greet"));

        var runId = await fx.StartRunAsync(1);
        var steps = await Host.StepsAsync(runId, 2);
        // steps[1] is the greet step; step 0 is the trigger.
        Assert.Contains(text, steps[1].GetProperty("output").GetString());
        Assert.Contains(text, await Host.Http.GetStringAsync("/settings?tab=values"));

        // A form post saves the same overlay through the page.
        await Host.PostFormAsync("/settings", new() { ["component"] = "greet", ["1:greet:literalValue"] = "hello from the runtime" }, "/settings");
        Assert.Equal("hello from the runtime",
            (await Host.GetJsonAsync("/api/dashboard-config")).GetProperty("effectiveValues").GetProperty("1:greet:literalValue").GetString());
    }

    [Fact]
    public async Task Schedule_CronIsSaved_AndTheSchedulerFiresADueSchedule()
    {
        // The start is in the past and the cron fires every 5 minutes, so the next run must be a
        // later time on a 5-minute boundary with zero seconds.
        var page = await Host.PostFormAsync("/schedule", new()
        {
            ["scheduleType"] = "Recurring", ["startDateTimeUtc"] = "2026-01-01T00:00", ["timeZone"] = "UTC",
            ["cronExpression"] = "*/5 * * * *", ["missedRunPolicy"] = "Skip", ["isEnabled"] = "true",
        }, "/schedule");
        Assert.Contains("Schedule saved", page);
        var saved = await Host.GetJsonAsync("/api/schedule");
        Assert.Equal("Recurring", saved.GetProperty("scheduleType").GetString());
        var next = DateTime.Parse(saved.GetProperty("nextRunAt").GetString()!).ToUniversalTime();
        Assert.True(next > DateTime.UtcNow && next.Minute % 5 == 0 && next.Second == 0, $"next run {next:O}");

        using (var bad = await Host.Http.PutAsync("/api/schedule", RuntimeFixture.JsonContent(new
               { scheduleType = "Recurring", startDateTimeUtc = "2026-01-01T00:00:00Z", cronExpression = "not a cron" })))
            Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);

        // A one-time schedule two seconds ahead, written with "Z" so it is read as UTC.
        var due = DateTime.UtcNow.AddSeconds(2).ToString("yyyy-MM-ddTHH:mm:ssZ");
        using (var put = await Host.Http.PutAsync("/api/schedule", RuntimeFixture.JsonContent(new
               { scheduleType = "OneTime", startDateTimeUtc = due, isEnabled = true })))
            Assert.Equal(HttpStatusCode.OK, put.StatusCode);
        var fired = await RuntimeHost.EventuallyAsync(async () =>
        {
            foreach (var job in (await Host.GetJsonAsync("/api/jobs")).EnumerateArray())
            {
                var steps = await Host.GetJsonAsync($"/api/steps/{job.GetProperty("jobId").GetString()}");
                // A scheduled run is recognised by "Scheduled" in its first step's output.
                if (steps.GetArrayLength() > 0 && steps[0].GetProperty("output").GetString()!.Contains("Scheduled"))
                    return job.GetProperty("jobId").GetString();
            }
            return null;
        }, 30);
        Assert.NotNull(fired);
        Assert.Equal("Success", (await Host.GetJsonAsync("/api/schedule")).GetProperty("lastRunResult").GetString());
    }

    [Fact]
    public async Task DisplayConfig_IsSavedAndShownOnTheDisplayPage()
    {
        using (var put = await Host.Http.PutAsync("/api/display-config", RuntimeFixture.JsonContent(new
               { widgets = new[] { new { type = "variable", title = "Greeting tile", variableKey = "greeting" } }, refreshSeconds = 7 })))
            Assert.Equal(HttpStatusCode.OK, put.StatusCode);
        Assert.Equal(7, (await Host.GetJsonAsync("/api/display-config")).GetProperty("refreshSeconds").GetInt32());
        var html = await Host.Http.GetStringAsync("/display");
        Assert.Contains("Greeting tile", html);
        // 7000 is the 7-second refresh interval in milliseconds.
        Assert.Contains("7000", html);

        // 21 widgets must be rejected.
        var tooMany = Enumerable.Range(0, 21).Select(i => new { type = "status", title = $"w{i}" }).ToArray();
        using var bad = await Host.Http.PutAsync("/api/display-config", RuntimeFixture.JsonContent(new { widgets = tooMany, refreshSeconds = 5 }));
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
    }

    [Fact]
    public async Task ConnectionsPage_ListsTheIngressChannels()
    {
        var html = await Host.Http.GetStringAsync("/connections");
        Assert.Contains("Web requests", html);
        Assert.Contains("MQTT messages", html);
        Assert.Contains("File changes", html);
    }

    [Fact]
    public async Task Swagger_DescribesTheIngressEndpoints()
    {
        var doc = await Host.Http.GetStringAsync("/swagger/v1/swagger.json");
        Assert.Contains("/api/agent/event", doc);
        Assert.Contains("X-Agent-Token", doc);
        Assert.Equal(HttpStatusCode.OK, (await Host.Http.GetAsync("/swagger/index.html")).StatusCode);
    }

    [Fact]
    public async Task Plugin_FromPluginsCustom_RunsItsStep()
    {
        var runId = await fx.StartRunAsync(7);
        var steps = await Host.StepsAsync(runId, 2);
        Assert.Equal("Succeeded", steps[1].GetProperty("status").GetString());
        Assert.Contains("emitnur", steps[1].GetProperty("output").GetString());
    }
}
