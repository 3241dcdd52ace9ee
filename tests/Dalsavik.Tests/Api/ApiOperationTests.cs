using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;

namespace Dalsavik.Tests.Api;

/// <summary>Chat, runs and approvals, the palette, schedules, devices, activity, restore, forms and plug-ins of the Api program over real HTTP against Program.BuildApp.</summary>
public sealed class ApiOperationTests
{
    [Fact]
    public async Task Chat_conversation_confirmed_builds_a_workflow_graph()
    {
        await using var api = await ApiHost.StartAsync();
        string? sessionId = null;
        JsonElement reply = default;
        foreach (var (message, confirmed) in new[] { ("monitor temperature on COM3 and send a webhook when above 30", false),
                     ("http://127.0.0.1:9000/hook", false), ("send HTTP webhook", false), ("Yes, generate it", true) })
        {
            reply = await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/chat/message", new { message, sessionId, confirmed }));
            sessionId = reply.GetProperty("sessionId").GetString();
        }
        Assert.True(reply.GetProperty("aiGeneratedDraft").GetBoolean());
        var graph = reply.GetProperty("generatedGraph");
        Assert.Contains("http.postRequest", graph.GetRawText());
        Assert.Contains("127.0.0.1:9000/hook", graph.GetRawText());
        Assert.Equal(graph.GetProperty("nodes").GetArrayLength() - 1, graph.GetProperty("edges").GetArrayLength());
    }

    private static string Graph(params (string Type, object Settings)[] steps) => JsonSerializer.Serialize(new
    {
        nodes = steps.Select((st, i) => new { id = i == 0 ? "start" : $"n{i}", position = new { x = 200 * i, y = 0 }, data = new { nodeType = st.Type, label = $"n{i}", settings = st.Settings } }),
        edges = steps.Skip(1).Select((_, i) => new { id = $"e{i}", source = i == 0 ? "start" : $"n{i}", target = $"n{i + 1}" }),
    });

    private static async Task<int> ActiveAsync(ApiHost api, string graph)
    {
        var id = (await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/workflows", new { name = "wf", graphJson = graph }))).GetProperty("id").GetInt32();
        await api.JsonAsync(await api.Http.PostAsJsonAsync($"/api/workflows/{id}/lifecycle/validate", new { }));
        await api.JsonAsync(await api.Http.PostAsJsonAsync($"/api/workflows/{id}/lifecycle/approve", new { safetyConfirmationRef = "checklist-1" }));
        await api.JsonAsync(await api.Http.PostAsJsonAsync($"/api/workflows/{id}/lifecycle/activate", new { }));
        return id;
    }

    [Fact]
    public async Task Adhoc_and_dry_runs_execute_unsaved_graphs()
    {
        await using var api = await ApiHost.StartAsync();
        var graph = Graph(("trigger.manual", new { }), ("unit.convertTemperature", new { value = "100", from = "C", to = "F" }));
        var run = await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/workflows/run", new { name = "try", graphJson = graph }));
        Assert.Equal("Completed", run.GetProperty("state").GetString());
        Assert.Equal(212, run.GetProperty("nodeOutputs").GetProperty("n1").GetProperty("value").GetDouble());
        var dry = await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/workflows/run", new { name = "try", graphJson = graph, dryRun = true }));
        Assert.Equal("WhatIf", dry.GetProperty("executionMode").GetString());
        Assert.Contains("[DRY-RUN]", dry.GetProperty("auditLog")[0].GetProperty("detail").GetString());
    }

    [Fact]
    public async Task Waiting_run_is_approved_dead_letters_is_replayed_and_cancelled()
    {
        await using var api = await ApiHost.StartAsync();
        api.SignIn("ops@example.test");
        var id = await ActiveAsync(api, Graph(("trigger.manual", new { }), ("excelCloud.parse", new { content = "bm90IGEgd29ya2Jvb2s=", hasHeaderRow = "false" })));

        var run = await api.JsonAsync(await api.Http.PostAsJsonAsync($"/api/workflows/{id}/run", new { runtimeParams = new { sku = "A-1" } }));
        var runId = run.GetProperty("runId").GetString();
        var waiting = await api.JsonAsync(await api.Http.GetAsync($"/api/workflows/{id}/runs/{runId}"));
        Assert.Equal(("AwaitingApproval", "n1"), (waiting.GetProperty("state").GetString(), waiting.GetProperty("pendingApprovalNodeId").GetString()));
        // Arming is only for runs waiting at an armed step.
        Assert.Equal(HttpStatusCode.Conflict, (await api.Http.PostAsJsonAsync($"/api/workflows/{id}/runs/{runId}/arm", new { confirmationText = "ARM" })).StatusCode);

        // Approved, the step runs: the content is no workbook, so the run dead-letters after its retries.
        var approved = await api.JsonAsync(await api.Http.PostAsJsonAsync($"/api/workflows/{id}/runs/{runId}/approve", new { comment = "go" }));
        Assert.Equal("DeadLettered", approved.GetProperty("state").GetString());
        var dlq = await api.JsonAsync(await api.Http.GetAsync($"/api/workflows/{id}/dlq"));
        Assert.Contains("valid base64-encoded .xlsx", dlq[0].GetProperty("errorMessage").GetString());
        // An entry is deleted only under the route of its own workflow.
        Assert.Equal(HttpStatusCode.NotFound, (await api.Http.DeleteAsync($"/api/workflows/{id + 1}/dlq/{dlq[0].GetProperty("id").GetInt64()}")).StatusCode);

        // The replay re-submits the original trigger payload as a new run, which waits for approval again.
        var replay = await api.JsonAsync(await api.Http.PostAsJsonAsync($"/api/workflows/{id}/dlq/{dlq[0].GetProperty("id").GetInt64()}/replay", new { }));
        var replayId = replay.GetProperty("runId").GetString();
        Assert.Equal("AwaitingApproval", replay.GetProperty("state").GetString());
        var jobs = await api.JsonAsync(await api.Http.GetAsync($"/api/workflows/{id}/jobs"));
        var job = Assert.Single(jobs.EnumerateArray(), j => j.GetProperty("jobId").GetString() == replayId);
        Assert.Equal("A-1", JsonDocument.Parse(job.GetProperty("triggerPayload").GetString()!).RootElement.GetProperty("sku").GetString());
        using var anonymous = new HttpClient { BaseAddress = api.Http.BaseAddress };
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsync($"/api/workflows/{id}/jobs/{replayId}/cancel", null)).StatusCode);
        var cancel = await api.Http.PostAsync($"/api/workflows/{id}/jobs/{replayId}/cancel", null);
        var after = await api.JsonAsync(await api.Http.GetAsync($"/api/workflows/{id}/jobs/{replayId}"));
        Assert.Equal("Cancelled", after.GetProperty("state").GetString());
    }

    [Fact]
    public async Task Approved_zwave_command_waits_to_be_armed_by_another_operator()
    {
        await using var hub = await Dalsavik.Stubs.ZWaveJsUi.ZWaveJsUiServer.StartAsync();
        hub.Nodes[5] = new Dalsavik.Stubs.ZWaveJsUi.ZWaveJsUiServer.ZNode { Id = 5, Name = "Lock" };
        await using var api = await ApiHost.StartAsync();
        api.SignIn("ops@example.test");
        var id = await ActiveAsync(api, Graph(("trigger.manual", new { }),
            ("zwave.sendCommand", new { apiUrl = hub.BaseUrl, nodeId = "5", commandClass = "98", property = "targetMode", value = "255" })));
        var runId = (await api.JsonAsync(await api.Http.PostAsJsonAsync($"/api/workflows/{id}/run", new { }))).GetProperty("runId").GetString();

        var approved = await api.JsonAsync(await api.Http.PostAsJsonAsync($"/api/workflows/{id}/runs/{runId}/approve", new { comment = "go" }));
        Assert.Equal(("AwaitingArm", "n1"), (approved.GetProperty("state").GetString(), approved.GetProperty("pendingArmNodeId").GetString()));
        Assert.Equal(HttpStatusCode.Conflict, (await api.Http.PostAsJsonAsync($"/api/workflows/{id}/runs/{runId}/arm", new { confirmationText = "ARM" })).StatusCode);
        Assert.Empty(hub.Nodes[5].Values);

        api.SignIn("shift@example.test", role: "Operator", ownerUserId: "ops@example.test");
        var armed = await api.JsonAsync(await api.Http.PostAsJsonAsync($"/api/workflows/{id}/runs/{runId}/arm", new { confirmationText = "ARM" }));
        Assert.Equal("Completed", armed.GetProperty("state").GetString());
        Assert.Equal(255, hub.Nodes[5].Values["98-0-targetMode"].GetInt32());
    }

    [Fact]
    public async Task Node_palette_connectors_validation_and_safety_analysis()
    {
        await using var api = await ApiHost.StartAsync();
        var nodes = await api.JsonAsync(await api.Http.GetAsync("/api/workflow/nodes"));
        Assert.Contains(nodes.EnumerateArray(), n => n.GetProperty("nodeType").GetString() == "unit.convertTemperature");
        var one = await api.JsonAsync(await api.Http.GetAsync("/api/workflow/nodes/excelCloud.parse"));
        Assert.Equal("Parse Excel Stream", one.GetProperty("displayName").GetString());
        var connectors = await api.JsonAsync(await api.Http.GetAsync("/api/workflow/connectors"));
        Assert.Contains(connectors.EnumerateArray(), c => c.GetProperty("id").GetString() == "barcode");

        var risky = Graph(("trigger.manual", new { }), ("excelCloud.parse", new { content = "x" }));
        var valid = await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/workflow/validate", new { workflowJson = risky }));
        Assert.True(valid.GetProperty("isValid").GetBoolean());
        Assert.Single(valid.GetProperty("dangerousNodes").EnumerateArray());
        var unknown = await api.Http.PostAsJsonAsync("/api/workflow/validate", new { workflowJson = Graph(("trigger.manual", new { }), ("no.such", new { })) });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, unknown.StatusCode);

        var safety = await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/workflow/safety-analysis", new { workflowJson = risky }));
        Assert.False(safety.GetProperty("isSafe").GetBoolean());
        var safe = await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/workflow/safety-analysis",
            new { workflowJson = Graph(("trigger.manual", new { }), ("unit.convertTemperature", new { value = "1", from = "C", to = "F" })) }));
        Assert.True(safe.GetProperty("isSafe").GetBoolean(), safe.GetRawText());
    }

    private static async Task<JsonElement> PollAsync(Func<Task<JsonElement>> get, Func<JsonElement, bool> done)
    {
        var last = await get();
        for (var i = 0; i < 60 && !done(last); i++) { await Task.Delay(200); last = await get(); }
        return last;
    }

    [Fact]
    public async Task Cron_schedule_is_saved_fires_when_due_is_disabled_and_deleted()
    {
        await using var api = await ApiHost.StartAsync("Scheduler:PollIntervalSeconds=1");
        api.SignIn("ops@example.test");
        var id = await ActiveAsync(api, Graph(("trigger.manual", new { }), ("unit.convertTemperature", new { value = "0", from = "C", to = "F" })));
        var saved = await api.JsonAsync(await api.Http.PostAsJsonAsync($"/api/workflows/{id}/schedule",
            new { scheduleType = "Recurring", cronExpression = "* * * * *", startDateTimeUtc = DateTime.UtcNow.ToString("O") }));
        var next = saved.GetProperty("nextRunAt").GetDateTime();
        Assert.InRange(next, DateTime.UtcNow, DateTime.UtcNow.AddMinutes(1));
        var summary = await api.JsonAsync(await api.Http.GetAsync("/api/schedules/summary"));
        Assert.Equal(id, Assert.Single(summary.GetProperty("schedules").EnumerateArray()).GetProperty("workflowId").GetInt32());
        using var anonymous = new HttpClient { BaseAddress = api.Http.BaseAddress };
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/schedules/summary")).StatusCode);

        // The minute comes: the stored next run falls due, as it would when the clock passes it.
        await api.App.Services.GetRequiredService<Dalsavik.Core.Engine.IWorkflowScheduleStore>()
            .UpdateRunTimesAsync(id, null, DateTime.UtcNow.AddSeconds(-1));
        var jobs = await PollAsync(async () => await api.JsonAsync(await api.Http.GetAsync($"/api/workflows/{id}/jobs")), j => j.GetArrayLength() > 0);
        Assert.Equal("Completed", Assert.Single(jobs.EnumerateArray()).GetProperty("state").GetString());
        var after = await PollAsync(async () => await api.JsonAsync(await api.Http.GetAsync($"/api/workflows/{id}/schedule")),
            sc => sc.GetProperty("lastRunAt").ValueKind != JsonValueKind.Null);
        Assert.True(after.GetProperty("nextRunAt").GetDateTime() > DateTime.UtcNow, after.GetRawText());

        await api.JsonAsync(await api.Http.PutAsJsonAsync($"/api/workflows/{id}/schedule/enabled", new { isEnabled = false }));
        Assert.False((await api.JsonAsync(await api.Http.GetAsync($"/api/workflows/{id}/schedule"))).GetProperty("isEnabled").GetBoolean());
        Assert.True((await api.Http.DeleteAsync($"/api/workflows/{id}/schedule")).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await api.Http.GetAsync($"/api/workflows/{id}/schedule")).StatusCode);

        // A start two days ahead: the first run is the start itself, not the next minute.
        var start = DateTime.UtcNow.Date.AddDays(2).AddHours(9);
        var later = await api.JsonAsync(await api.Http.PostAsJsonAsync($"/api/workflows/{id}/schedule",
            new { scheduleType = "Recurring", cronExpression = "0 9 * * *", startDateTimeUtc = start.ToString("yyyy-MM-ddTHH:mm:ssZ") }));
        Assert.Equal(start, later.GetProperty("nextRunAt").GetDateTime().ToUniversalTime());
    }

    [Fact]
    public async Task Devices_are_registered_beat_and_are_health_probed_over_loopback()
    {
        await using var api = await ApiHost.StartAsync("DeviceHealthMonitor:PollIntervalSeconds=1", "DeviceHealthMonitor:ProbeTimeoutSeconds=2");
        var self = api.Http.BaseAddress!.ToString().TrimEnd('/');
        await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/devices", new { deviceInstanceId = "up-1", connectorId = "http", configuration = new { healthEndpoint = self + "/healthz" } }));
        await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/devices", new { deviceInstanceId = "down-1", connectorId = "http", configuration = new { healthEndpoint = "http://127.0.0.1:9/health" } }));
        var list = await api.JsonAsync(await api.Http.GetAsync("/api/devices"));
        Assert.Equal(2, list.GetArrayLength());

        Assert.Equal(HttpStatusCode.NoContent, (await api.Http.PostAsync("/api/device-heartbeat/up-1", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Http.PostAsync("/api/device-heartbeat/nope", null)).StatusCode);
        Func<string, Task<JsonElement>> get = async d => await api.JsonAsync(await api.Http.GetAsync($"/api/devices/{d}"));
        var up = await PollAsync(() => get("up-1"), d => d.GetProperty("healthStatus").GetString() != "Unknown");
        Assert.Equal("Healthy", up.GetProperty("healthStatus").GetString());
        Assert.NotEqual(JsonValueKind.Null, up.GetProperty("lastSeenAt").ValueKind);
        var down = await PollAsync(() => get("down-1"), d => d.GetProperty("healthStatus").GetString() != "Unknown");
        Assert.Equal("Unreachable", down.GetProperty("healthStatus").GetString());

        var manual = await api.JsonAsync(await api.Http.PutAsJsonAsync("/api/devices/up-1/health", new { status = "Offline", reason = "maintenance" }));
        Assert.Equal("Offline", manual.GetProperty("device").GetProperty("healthStatus").GetString());
    }

    [Fact]
    public async Task Activity_of_an_action_audit_entries_and_debug_log_export()
    {
        await using var api = await ApiHost.StartAsync();
        api.SignIn("admin@example.test");
        var actionId = "act-" + Guid.NewGuid().ToString("N");
        using (var req = new HttpRequestMessage(HttpMethod.Post, "/api/devices") { Content = JsonContent.Create(new { deviceInstanceId = "d-1", connectorId = "http" }) })
        {
            req.Headers.Add("X-Action-Id", actionId);
            await api.JsonAsync(await api.Http.SendAsync(req));
        }
        var activity = await api.JsonAsync(await api.Http.GetAsync($"/api/activity/{actionId}"));
        Assert.Contains(activity.GetProperty("entries").EnumerateArray(), e => e.GetProperty("message").GetString()!.Contains("Register device") && e.GetProperty("source").GetString() == "DevicesController");
        Assert.Contains((await api.JsonAsync(await api.Http.GetAsync("/api/activity"))).EnumerateArray(), a => a.GetProperty("actionId").GetString() == actionId);

        var id = await ActiveAsync(api, Graph(("trigger.manual", new { }), ("unit.convertTemperature", new { value = "0", from = "C", to = "F" })));
        await api.JsonAsync(await api.Http.PostAsJsonAsync($"/api/workflows/{id}/run", new { }));
        var audit = await api.JsonAsync(await api.Http.GetAsync($"/api/audit?action=WorkflowRun&resourceId={id}"));
        Assert.Equal("admin@example.test", Assert.Single(audit.EnumerateArray()).GetProperty("userId").GetString());

        // Every account owner is an Admin: the export holds the agents of the caller's account only.
        var registry = api.App.Services.GetRequiredService<Dalsavik.Core.Engine.IRuntimeAgentRegistry>();
        registry.RecordHeartbeat(new() { AgentId = "own-rt", WorkflowId = id }, "admin@example.test");
        registry.RecordHeartbeat(new() { AgentId = "their-rt", WorkflowId = id }, "other@example.test");
        var zipResp = await api.Http.GetAsync("/api/debug/logs/export");
        Assert.Equal(HttpStatusCode.OK, zipResp.StatusCode);
        using var zip = new System.IO.Compression.ZipArchive(await zipResp.Content.ReadAsStreamAsync());
        Assert.Equal(["own-rt"], JsonDocument.Parse(zip.GetEntry("manifest.json")!.Open()).RootElement.GetProperty("agentIds").EnumerateArray().Select(a => a.GetString()));
        using var ui = new StreamReader(zip.GetEntry("api/ui-activity.json")!.Open());
        Assert.Contains(actionId, await ui.ReadToEndAsync());
        using var auditJson = new StreamReader(zip.GetEntry("api/audit.json")!.Open());
        Assert.Contains("WorkflowRun", await auditJson.ReadToEndAsync());

        api.Http.DefaultRequestHeaders.Authorization = null;
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.Http.GetAsync("/api/debug/logs/export")).StatusCode);
    }

    [Fact]
    public async Task Database_restore_puts_back_a_backup_and_status_reports_the_files()
    {
        await using var api = await ApiHost.StartAsync();
        api.SignIn("admin@example.test");
        await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/workflows", new { name = "Before backup", graphJson = Graph(("trigger.manual", new { })) }));
        var backup = await (await api.Http.GetAsync("/api/database/backup")).Content.ReadAsByteArrayAsync();
        await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/workflows", new { name = "After backup", graphJson = Graph(("trigger.manual", new { })) }));

        using var form = new MultipartFormDataContent { { new ByteArrayContent(backup), "file", "dalsavik.db" } };
        var restored = await api.JsonAsync(await api.Http.PostAsync("/api/database/restore", form));
        Assert.True(restored.GetProperty("restartRequired").GetBoolean());
        using (var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={Path.Combine(api.DataDir, "dalsavik.db")};Pooling=False"))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT group_concat(Name) FROM Workflows";
            Assert.Equal("Before backup", cmd.ExecuteScalar());
        }
        using var junk = new MultipartFormDataContent { { new ByteArrayContent(new byte[200]), "file", "x.db" } };
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Http.PostAsync("/api/database/restore", junk)).StatusCode);
        using var again = new MultipartFormDataContent { { new ByteArrayContent(backup), "file", "dalsavik.db" } };
        Assert.Equal(HttpStatusCode.OK, (await api.Http.PostAsync("/api/database/restore", again)).StatusCode);

        await api.JsonAsync(await api.Http.PostAsync("/api/database/auto-backup", null));
        var status = await api.JsonAsync(await api.Http.GetAsync("/api/database/status"));
        Assert.True(status.GetProperty("exists").GetBoolean() && status.GetProperty("backupExists").GetBoolean(), status.GetRawText());
        Assert.True(status.GetProperty("size").GetInt64() > 0);
    }

    [Fact]
    public async Task Form_created_in_a_run_takes_submissions_over_http()
    {
        await using var api = await ApiHost.StartAsync();
        var created = await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/workflows/run", new { name = "form", graphJson = Graph(("trigger.manual", new { }),
            ("formInput.createForm", new { title = "Lunch order", fields = "[{\"name\":\"dish\",\"type\":\"text\"}]" })) }));
        var form = created.GetProperty("nodeOutputs").GetProperty("n1");
        var formUrl = form.GetProperty("formUrl").GetString()!;
        Assert.Equal("dish", (await api.JsonAsync(await api.Http.GetAsync(formUrl))).GetProperty("definition").GetProperty("fields")[0].GetProperty("name").GetString());
        foreach (var dish in new[] { "soup", "salad" })
            await api.JsonAsync(await api.Http.PostAsJsonAsync(formUrl, new { data = new { dish }, submitterName = "Ann" }));

        var read = await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/workflows/run", new { name = "read", graphJson = Graph(("trigger.manual", new { }),
            ("formInput.getSubmissions", new { formId = form.GetProperty("formId").GetString() })) }));
        var submissions = read.GetProperty("nodeOutputs").GetProperty("n1").GetProperty("submissions");
        Assert.Equal(["salad", "soup"], submissions.EnumerateArray().Select(x => x.GetProperty("data").GetProperty("dish").GetString()));

        // A form created with requireAuth takes a submission only from a signed-in user.
        var locked = await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/workflows/run", new { name = "locked", graphJson = Graph(("trigger.manual", new { }),
            ("formInput.createForm", new { title = "Payroll", fields = "[{\"name\":\"dish\",\"type\":\"text\"}]", requireAuth = "true" })) }));
        var lockedUrl = locked.GetProperty("nodeOutputs").GetProperty("n1").GetProperty("formUrl").GetString()!;
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.Http.PostAsJsonAsync(lockedUrl, new { data = new { dish = "tea" } })).StatusCode);
        api.SignIn("ann@example.test");
        Assert.Equal(HttpStatusCode.OK, (await api.Http.PostAsJsonAsync(lockedUrl, new { data = new { dish = "tea" } })).StatusCode);
    }

    [Fact]
    public async Task Plugin_from_the_custom_directory_joins_the_palette_and_runs()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Dalsavik.sln"))) root = root.Parent!;
        var config = AppContext.BaseDirectory.Contains($"{Path.DirectorySeparatorChar}Release{Path.DirectorySeparatorChar}") ? "Release" : "Debug";
        var plugins = Directory.CreateTempSubdirectory("dalsavik-plugins-").FullName;
        File.Copy(Path.Combine(root.FullName, "stubs", "RuntimePlugin", "bin", config, "net10.0", "Dalsavik.Stubs.RuntimePlugin.dll"), Path.Combine(plugins, "Dalsavik.Stubs.RuntimePlugin.dll"));
        await using var api = await ApiHost.StartAsync($"Plugins:CustomDirectory={plugins}");

        var node = await api.JsonAsync(await api.Http.GetAsync("/api/workflow/nodes/textTools.reverse"));
        Assert.Equal("Text Tools (plugin)", node.GetProperty("connectorName").GetString());
        var run = await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/workflows/run",
            new { name = "plugin", graphJson = Graph(("trigger.manual", new { }), ("textTools.reverse", new { text = "Dalsavik" })) }));
        Assert.Equal("kivaslaD", run.GetProperty("nodeOutputs").GetProperty("n1").GetProperty("reversed").GetString());
    }
}
