using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;

namespace Dalsavik.Tests.Api;

/// <summary>Jobs of the Api program over real HTTP against Program.BuildApp.</summary>
public sealed class ApiJobTests
{
    private static string BarcodeGraph(string trigger = "trigger.manual", object? triggerSettings = null) => JsonSerializer.Serialize(new
    {
        nodes = new object[]
        {
            new { id = "start", position = new { x = 0, y = 0 }, data = new { nodeType = trigger, label = "start", settings = triggerSettings ?? new { } } },
            new { id = "n1", position = new { x = 200, y = 0 }, data = new { nodeType = "barcode.barcodeParse", label = "n1", settings = new { barcodeField = "barcode" } } },
        },
        edges = new[] { new { id = "e0", source = "start", target = "n1" } },
    });

    private static async Task<int> ActiveWorkflowAsync(ApiHost api, string? graph = null)
    {
        var saved = await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/workflows", new { name = "Barcode check", graphJson = graph ?? BarcodeGraph() }));
        var id = saved.GetProperty("id").GetInt32();
        await api.JsonAsync(await api.Http.PostAsJsonAsync($"/api/workflows/{id}/lifecycle/validate", new { }));
        await api.JsonAsync(await api.Http.PostAsJsonAsync($"/api/workflows/{id}/lifecycle/approve", new { safetyConfirmationRef = "checklist-1" }));
        await api.JsonAsync(await api.Http.PostAsJsonAsync($"/api/workflows/{id}/lifecycle/activate", new { }));
        return id;
    }

    [Fact]
    public async Task Scheduler_fires_a_due_schedule_of_an_active_workflow()
    {
        await using var api = await ApiHost.StartAsync("Scheduler:PollIntervalSeconds=1");
        api.SignIn("ops@example.test");
        var id = await ActiveWorkflowAsync(api);

        var schedule = await api.JsonAsync(await api.Http.PostAsJsonAsync($"/api/workflows/{id}/schedule", new
        {
            scheduleType = "DateTime", startDateTimeUtc = DateTime.UtcNow.AddSeconds(1).ToString("O"),
        }));
        Assert.Equal(JsonValueKind.String, schedule.GetProperty("nextRunAt").ValueKind);

        JsonElement jobs = default;
        for (var i = 0; i < 40; i++)
        {
            jobs = await api.JsonAsync(await api.Http.GetAsync($"/api/workflows/{id}/jobs"));
            if (jobs.GetArrayLength() > 0) break;
            await Task.Delay(250);
        }
        Assert.Equal(1, jobs.GetArrayLength());
        // The one-time schedule is spent: no further run is planned.
        var after = await api.JsonAsync(await api.Http.GetAsync($"/api/workflows/{id}/schedule"));
        Assert.Equal(JsonValueKind.Null, after.GetProperty("nextRunAt").ValueKind);
    }

    [Fact]
    public async Task Start_answers_healthz_and_creates_the_database()
    {
        await using var api = await ApiHost.StartAsync();
        var health = await api.JsonAsync(await api.Http.GetAsync("/healthz"));
        Assert.Equal("ok", health.GetProperty("status").GetString());
        Assert.True(File.Exists(Path.Combine(api.DataDir, "dalsavik.db")));
    }

    [Fact]
    public async Task Start_migrates_a_jobs_table_made_before_the_execution_context_column()
    {
        var db = Path.Combine(Directory.CreateTempSubdirectory("dalsavik-old-").FullName, "dalsavik.db");
        using (var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={db}"))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "CREATE TABLE Jobs (JobId TEXT PRIMARY KEY, WorkflowId INTEGER NOT NULL, State TEXT NOT NULL, TriggerPayload TEXT NOT NULL DEFAULT '{}', StepResults TEXT NOT NULL DEFAULT '[]', AttemptNumber INTEGER NOT NULL DEFAULT 0, IdempotencyKey TEXT, ErrorMessage TEXT, CreatedAt TEXT NOT NULL, StartedAt TEXT, CompletedAt TEXT, UpdatedAt TEXT NOT NULL);";
            cmd.ExecuteNonQuery();
        }
        await using var api = await ApiHost.StartAsync($"Sqlite:Path={db}");
        Assert.Equal(0, (await api.JsonAsync(await api.Http.GetAsync("/api/workflows/1/jobs"))).GetArrayLength());
    }

    [Fact]
    public async Task Share_link_with_one_access_is_passed_to_only_one_of_concurrent_validations()
    {
        await using var api = await ApiHost.StartAsync();
        var links = api.App.Services.GetRequiredService<Dalsavik.Api.Data.SqliteShareLinkStore>();
        for (var i = 0; i < 5; i++)
        {
            var link = links.Create(1, "view", "ops@example.test", maxAccesses: 1);
            var passed = await Task.WhenAll(Enumerable.Range(0, 8).Select(_ => Task.Run(() => links.Validate(link.Token) is not null)));
            Assert.Single(passed, p => p);
        }
    }

    [Fact]
    public async Task Workflow_is_saved_taken_through_its_lifecycle_run_and_deleted()
    {
        await using var api = await ApiHost.StartAsync();
        api.SignIn("ops@example.test");

        var saved = await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/workflows", new { name = "Barcode check", graphJson = BarcodeGraph() }));
        var id = saved.GetProperty("id").GetInt32();
        var list = await api.JsonAsync(await api.Http.GetAsync("/api/workflows"));
        Assert.Contains(list.EnumerateArray(), w => w.GetProperty("id").GetInt32() == id);

        // A Draft workflow may not run.
        var early = await api.Http.PostAsJsonAsync($"/api/workflows/{id}/run", new { });
        Assert.Equal(HttpStatusCode.Conflict, early.StatusCode);

        await api.JsonAsync(await api.Http.PostAsJsonAsync($"/api/workflows/{id}/lifecycle/validate", new { }));
        await api.JsonAsync(await api.Http.PostAsJsonAsync($"/api/workflows/{id}/lifecycle/approve", new { safetyConfirmationRef = "checklist-1" }));
        var active = await api.JsonAsync(await api.Http.PostAsJsonAsync($"/api/workflows/{id}/lifecycle/activate", new { }));
        Assert.Equal("Active", active.GetProperty("lifecycleState").GetString());

        var run = await api.JsonAsync(await api.Http.PostAsJsonAsync($"/api/workflows/{id}/run",
            new { runtimeParams = new { barcode = "4006381333931" } }));
        Assert.Equal("Completed", run.GetProperty("state").GetString());
        var parsed = run.GetProperty("nodeOutputs").GetProperty("n1");
        Assert.Equal("ean13", parsed.GetProperty("format").GetString());
        Assert.True(parsed.GetProperty("isValid").GetBoolean());
        // The job's times are read back in UTC, as they were written, whatever the server's time zone.
        var job = (await api.App.Services.GetRequiredService<Dalsavik.Core.Engine.IJobStore>().ListAsync(id)).First();
        Assert.InRange(job.UpdatedAt, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
        Assert.Equal(DateTimeKind.Utc, job.UpdatedAt.Kind);

        Assert.True((await api.Http.DeleteAsync($"/api/workflows/{id}")).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Http.GetAsync($"/api/workflows/{id}")).StatusCode);
    }

    [Fact]
    public async Task Workflow_is_exported_imported_versioned_promoted_and_deactivated()
    {
        await using var api = await ApiHost.StartAsync();
        api.SignIn("admin@example.test");
        var id = await ActiveWorkflowAsync(api);
        await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/workflows", new { id, name = "Barcode check v2", graphJson = BarcodeGraph() }));

        var versions = await api.JsonAsync(await api.Http.GetAsync($"/api/workflows/{id}/versions"));
        // The history keeps the version the save replaced.
        Assert.Contains(versions.EnumerateArray(), v => v.GetProperty("version").GetInt32() == 1 && v.GetProperty("name").GetString() == "Barcode check");

        var exported = await api.JsonAsync(await api.Http.GetAsync($"/api/workflows/{id}/export-json"));
        Assert.Equal("Barcode check v2", exported.GetProperty("workflow").GetProperty("name").GetString());
        var imported = await api.JsonAsync(await api.Http.PostAsync("/api/workflows/import",
            new StringContent(exported.GetRawText(), System.Text.Encoding.UTF8, "application/json")));
        var importedId = imported.GetProperty("id").GetInt32();
        Assert.NotEqual(id, importedId);
        var copy = await api.JsonAsync(await api.Http.GetAsync($"/api/workflows/{importedId}"));
        Assert.Contains("barcode.barcodeParse", copy.GetProperty("graphJson").GetString());
        // The imported copy is a Draft; it is validated by a signed-in operator, not anonymously.
        using var anonymous = new HttpClient { BaseAddress = api.Http.BaseAddress };
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsJsonAsync($"/api/workflows/{importedId}/lifecycle/validate", new { })).StatusCode);

        await api.JsonAsync(await api.Http.PostAsJsonAsync($"/api/workflows/{id}/lifecycle/validate", new { }));
        var promoted = await api.JsonAsync(await api.Http.PostAsJsonAsync($"/api/workflows/{id}/lifecycle/promote", new { }));
        Assert.Equal("Validated", promoted.GetProperty("lifecycleState").GetString());
        await api.JsonAsync(await api.Http.PostAsJsonAsync($"/api/workflows/{id}/lifecycle/approve", new { safetyConfirmationRef = "checklist-2" }));
        await api.JsonAsync(await api.Http.PostAsJsonAsync($"/api/workflows/{id}/lifecycle/activate", new { }));
        var off = await api.JsonAsync(await api.Http.PostAsJsonAsync($"/api/workflows/{id}/lifecycle/deactivate", new { }));
        Assert.Equal("Draft", off.GetProperty("lifecycleState").GetString());
        Assert.Equal(HttpStatusCode.Conflict, (await api.Http.PostAsJsonAsync($"/api/workflows/{id}/run", new { })).StatusCode);
    }

    [Fact]
    public async Task Licence_gate_refuses_a_pending_registration_and_passes_an_approved_user()
    {
        await using var api = await ApiHost.StartAsync();
        api.SignIn("new@example.test", role: "Operator", approval: "Pending", pendingReason: "Registration");
        var refused = await api.Http.GetAsync("/api/workflows");
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Equal("Pending", JsonDocument.Parse(await refused.Content.ReadAsStringAsync()).RootElement.GetProperty("status").GetString());

        api.SignIn("paid@example.test", role: "Operator");
        Assert.Equal(HttpStatusCode.OK, (await api.Http.GetAsync("/api/workflows")).StatusCode);
    }

    [Fact]
    public async Task Templates_are_listed_by_category_and_fetched_by_id()
    {
        await using var api = await ApiHost.StartAsync();
        var page = await api.JsonAsync(await api.Http.GetAsync("/api/workflow-templates?page=1&pageSize=50"));
        Assert.True(page.GetProperty("total").GetInt32() > 0);
        var first = page.GetProperty("items")[0];
        var categories = await api.JsonAsync(await api.Http.GetAsync("/api/workflow-templates/categories"));
        Assert.Contains(categories.EnumerateArray(), c => c.GetString() == first.GetProperty("category").GetString());
        var one = await api.JsonAsync(await api.Http.GetAsync($"/api/workflow-templates/{first.GetProperty("id").GetInt32()}"));
        Assert.Equal(first.GetProperty("name").GetString(), one.GetProperty("name").GetString());
        using var graph = JsonDocument.Parse(one.GetProperty("graphJson").GetString()!);
        Assert.True(graph.RootElement.GetProperty("nodes").GetArrayLength() > 0);
    }

    [Fact]
    public async Task Chat_message_is_classified_and_keeps_its_session()
    {
        await using var api = await ApiHost.StartAsync();
        var reply = await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/chat/message",
            new { message = "when the temperature sensor goes above 30 send an email" }));
        Assert.False(string.IsNullOrWhiteSpace(reply.GetProperty("botMessage").GetString()));
        Assert.Equal("MonitorDevice", reply.GetProperty("detectedIntent").GetString());
        var sessionId = reply.GetProperty("sessionId").GetString();

        var next = await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/chat/message",
            new { message = "/dev/ttyUSB0", sessionId }));
        Assert.Equal(sessionId, next.GetProperty("sessionId").GetString());
        Assert.DoesNotContain(next.GetProperty("slotsMissing").EnumerateArray(), s => s.GetString() == "serial_port");
    }
    [Fact]
    public async Task Global_variables_are_set_read_and_deleted_and_viewers_may_not_write()
    {
        await using var api = await ApiHost.StartAsync();
        api.SignIn("viewer@example.test", role: "Viewer");
        var refused = await api.Http.PutAsJsonAsync("/api/global-variables/plant", new { value = "north" });
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);

        api.SignIn("ops@example.test", role: "Operator");
        await api.JsonAsync(await api.Http.PutAsJsonAsync("/api/global-variables/plant", new { value = "north" }));
        var read = await api.JsonAsync(await api.Http.GetAsync("/api/global-variables/plant"));
        Assert.Equal("north", read.GetProperty("value").GetString());
        Assert.True((await api.Http.DeleteAsync("/api/global-variables/plant")).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Http.GetAsync("/api/global-variables/plant")).StatusCode);

        // Values are read by signed-in users only.
        api.Http.DefaultRequestHeaders.Authorization = null;
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.Http.GetAsync("/api/global-variables")).StatusCode);
    }

    [Fact]
    public async Task Database_backup_is_a_sqlite_copy_holding_the_saved_workflows()
    {
        await using var api = await ApiHost.StartAsync();
        api.SignIn("admin@example.test");
        await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/workflows", new { name = "Kept in backup", graphJson = BarcodeGraph() }));

        var resp = await api.Http.GetAsync("/api/database/backup");
        Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
        var copy = Path.Combine(api.DataDir, "copy.db");
        await File.WriteAllBytesAsync(copy, await resp.Content.ReadAsByteArrayAsync());
        using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={copy};Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Name FROM Workflows";
        Assert.Equal("Kept in backup", cmd.ExecuteScalar());
    }
    [Fact]
    public async Task Webhook_post_starts_the_active_workflow_that_owns_the_token()
    {
        await using var api = await ApiHost.StartAsync();
        api.SignIn("ops@example.test");
        var token = "wh-" + Guid.NewGuid().ToString("N");
        var id = await ActiveWorkflowAsync(api, BarcodeGraph("trigger.webhook", new { token }));
        Assert.Equal(HttpStatusCode.NotFound, (await api.Http.PostAsJsonAsync("/api/webhooks/no-such-token", new { })).StatusCode);

        // The trigger host starts listening shortly after activation.
        HttpResponseMessage posted = null!;
        for (var i = 0; i < 40; i++)
        {
            posted = await api.Http.PostAsync($"/api/webhooks/{token}",
                new StringContent("{\"barcode\":\"4006381333931\"}", System.Text.Encoding.UTF8, "application/json"));
            if (posted.IsSuccessStatusCode) break;
            await Task.Delay(100);
        }
        Assert.True(posted.IsSuccessStatusCode, $"{(int)posted.StatusCode}");

        JsonElement jobs = default;
        for (var i = 0; i < 40; i++)
        {
            jobs = await api.JsonAsync(await api.Http.GetAsync($"/api/workflows/{id}/jobs"));
            if (jobs.GetArrayLength() > 0 && jobs[0].GetProperty("state").GetString() is "Completed" or "Failed") break;
            await Task.Delay(250);
        }
        Assert.True(jobs[0].GetProperty("state").GetString() == "Completed", jobs[0].GetRawText());
        Assert.Contains("ean13", jobs[0].GetRawText());

        // A chunked body carries no Content-Length; it is the payload all the same.
        using var chunked = new HttpRequestMessage(HttpMethod.Post, $"/api/webhooks/{token}")
        {
            Content = new StringContent("{\"barcode\":\"9780306406157\"}", System.Text.Encoding.UTF8, "application/json"),
        };
        chunked.Headers.TransferEncodingChunked = true;
        Assert.True((await api.Http.SendAsync(chunked)).IsSuccessStatusCode);
        for (var i = 0; i < 40; i++)
        {
            jobs = await api.JsonAsync(await api.Http.GetAsync($"/api/workflows/{id}/jobs"));
            if (jobs.GetArrayLength() > 1 && jobs[0].GetProperty("state").GetString() is "Completed" or "Failed") break;
            await Task.Delay(250);
        }
        Assert.Contains("9780306406157", jobs[0].GetRawText());
    }
    [Fact]
    public async Task Zwave_diagnostics_report_the_hub_version_and_started_inclusion_and_an_unreachable_port()
    {
        await using var hub = await Dalsavik.Stubs.ZWaveJsUi.ZWaveJsUiServer.StartAsync();
        hub.Nodes[2] = new Dalsavik.Stubs.ZWaveJsUi.ZWaveJsUiServer.ZNode { Id = 2, Name = "hall-sensor" };
        await using var api = await ApiHost.StartAsync();

        var port = new Uri(hub.BaseUrl).Port;
        var ready = await api.JsonAsync(await api.Http.GetAsync($"/api/zwave/diagnostics?zwavePort={port}"));
        Assert.Equal("ready", ready.GetProperty("hubState").GetString());
        Assert.False(ready.GetProperty("inclusionActive").GetBoolean());
        Assert.Equal(hub.Version, ready.GetProperty("technical").GetProperty("version").GetString());
        var started = await api.JsonAsync(await api.Http.PostAsync($"/api/zwave/start-inclusion?zwavePort={port}", null));
        Assert.Equal("ready", started.GetProperty("hubState").GetString());
        Assert.True((await api.JsonAsync(await api.Http.GetAsync($"/api/zwave/diagnostics?zwavePort={port}"))).GetProperty("inclusionActive").GetBoolean());
        // Inclusion is each hub's own: a second hub still reports it off.
        await using var other = await Dalsavik.Stubs.ZWaveJsUi.ZWaveJsUiServer.StartAsync();
        Assert.False((await api.JsonAsync(await api.Http.GetAsync($"/api/zwave/diagnostics?zwavePort={new Uri(other.BaseUrl).Port}"))).GetProperty("inclusionActive").GetBoolean());

        var down = await api.JsonAsync(await api.Http.GetAsync("/api/zwave/diagnostics?zwavePort=9"));
        Assert.Equal("unreachable", down.GetProperty("hubState").GetString());
    }
    [Fact]
    public async Task Export_packages_the_workflow_with_an_encrypted_manifest_for_linux()
    {
        var bin = RuntimeBin();
        await using var api = await ApiHost.StartAsync($"Export:RuntimeBinPath={bin}", "Runtime:ControlPlaneUrl=http://127.0.0.1:5080");
        api.SignIn("ops@example.test");
        var saved = await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/workflows", new { name = "Barcode check", graphJson = BarcodeGraph() }));
        var id = saved.GetProperty("id").GetInt32();

        var manifest = await ExportLinuxAsync(api, id);
        Assert.Equal(id, manifest.GetProperty("workflowId").GetInt32());
        Assert.StartsWith("http://127.0.0.1:5080", manifest.GetProperty("controlPlaneUrl").GetString());
        Assert.False(string.IsNullOrEmpty(manifest.GetProperty("agentToken").GetString()));
        // Export promotes the workflow to Active.
        var wf = await api.JsonAsync(await api.Http.GetAsync($"/api/workflows/{id}"));
        Assert.Equal("Active", wf.GetProperty("lifecycleState").GetString());
        Directory.Delete(bin, recursive: true);
    }

    /// <summary>A bin folder holding the Runtime assembly is enough for the packager to treat it as runtime binaries.</summary>
    private static string RuntimeBin()
    {
        var bin = Directory.CreateTempSubdirectory("dalsavik-bin-").FullName;
        File.Copy(typeof(Dalsavik.Runtime.Security.RuntimeManifestPackage).Assembly.Location, Path.Combine(bin, "Dalsavik.Runtime.dll"));
        return bin;
    }

    private static async Task<JsonElement> ExportLinuxAsync(ApiHost api, int id)
    {
        var resp = await api.Http.GetAsync($"/api/workflows/{id}/export?os=linux");
        Assert.True(resp.IsSuccessStatusCode, await resp.Content.ReadAsStringAsync());
        using var zip = new System.IO.Compression.ZipArchive(await resp.Content.ReadAsStreamAsync());
        Assert.NotNull(zip.GetEntry("bin/Dalsavik.Runtime.dll"));
        using var ms = new MemoryStream();
        await zip.GetEntry("runtime-manifest.nodpkg")!.Open().CopyToAsync(ms);
        return JsonDocument.Parse(Dalsavik.Runtime.Security.RuntimeManifestPackage.Decrypt(ms.ToArray())).RootElement.Clone();
    }

    [Fact]
    public async Task Exported_runtime_heartbeats_with_its_token_and_picks_up_a_queued_command()
    {
        var bin = RuntimeBin();
        await using var api = await ApiHost.StartAsync($"Export:RuntimeBinPath={bin}");
        api.SignIn("ops@example.test");
        var saved = await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/workflows", new { name = "Barcode check", graphJson = BarcodeGraph() }));
        var id = saved.GetProperty("id").GetInt32();
        var token = (await ExportLinuxAsync(api, id)).GetProperty("agentToken").GetString();

        using var agent = new HttpClient { BaseAddress = api.Http.BaseAddress };
        // An online, idle runtime: commands wait for its next heartbeat.
        var beat = new { agentId = "rt-1", displayName = "Line 1", workflowId = id, workflowName = "Barcode check", status = "Idle" };
        Assert.Equal(HttpStatusCode.Unauthorized, (await agent.PostAsJsonAsync("/api/agents/heartbeat", beat)).StatusCode);
        agent.DefaultRequestHeaders.Add("X-Agent-Token", token);
        await api.JsonAsync(await agent.PostAsJsonAsync("/api/agents/heartbeat", beat));

        // The exporting user sees the agent and queues a command; the next heartbeat carries it.
        var agents = await api.JsonAsync(await api.Http.GetAsync("/api/agents"));
        Assert.Contains("rt-1", agents.GetRawText());
        await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/agents/rt-1/commands", new { commandType = "run" }));
        var next = await api.JsonAsync(await agent.PostAsJsonAsync("/api/agents/heartbeat", beat));
        Assert.Equal("Run", next.GetProperty("commands")[0].GetProperty("type").GetString());
        // Removing an agent takes a signed-in user; the agent token alone does not do.
        Assert.Equal(HttpStatusCode.Unauthorized, (await agent.DeleteAsync("/api/agents/rt-1")).StatusCode);
        Directory.Delete(bin, recursive: true);
    }
    [Fact]
    public async Task Business_approval_is_listed_and_decided_only_by_its_approver()
    {
        var approvalId = "appr-" + Guid.NewGuid().ToString("N")[..16];
        var approver = $"alice-{approvalId}@example.test";
        await Dalsavik.Connector.Business.Approval.ApprovalStore.Instance.CreateApprovalAsync(approvalId, "Pay invoice 42", "",
            approver, "high", "finance", "{}", DateTime.UtcNow.ToString("o"), DateTime.UtcNow.AddHours(1).ToString("o"));
        await using var api = await ApiHost.StartAsync();

        api.SignIn("bob@example.test", role: "Operator");
        var list = await api.JsonAsync(await api.Http.GetAsync($"/api/business-approvals?approver={Uri.EscapeDataString(approver)}"));
        Assert.Equal(approvalId, list[0].GetProperty("approvalId").GetString());
        var notMine = await api.Http.PostAsJsonAsync($"/api/business-approvals/{approvalId}/decide", new { decision = "approved" });
        Assert.Equal(HttpStatusCode.Conflict, notMine.StatusCode);

        api.SignIn(approver, role: "Operator");
        var decided = await api.JsonAsync(await api.Http.PostAsJsonAsync($"/api/business-approvals/{approvalId}/decide", new { decision = "approved", comments = "ok" }));
        Assert.Equal("approved", decided.GetProperty("status").GetString());
        var one = await api.JsonAsync(await api.Http.GetAsync($"/api/business-approvals/{approvalId}"));
        Assert.Equal("approved", one.GetProperty("status").GetString());
    }
    [Fact]
    public async Task Metric_samples_are_stored_and_aggregated_by_query()
    {
        await using var api = await ApiHost.StartAsync();
        var at = DateTime.UtcNow.AddMinutes(-1);
        await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/metrics/samples", new[]
        {
            new { name = "line.temp", value = 20.0, timestampUtc = at },
            new { name = "line.temp", value = 30.0, timestampUtc = at },
        }));
        var series = await api.JsonAsync(await api.Http.GetAsync("/api/metrics/query?name=line.temp&agg=AVG&bucket=1h&range=1h"));
        var points = series.GetProperty("points");
        Assert.Equal(1, points.GetArrayLength());
        Assert.Equal(25.0, points[0].GetProperty("value").GetDouble(), 3);

        // Each retention pass compacts the same raw samples again; the minute rollup still counts them once.
        await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/metrics/samples", new[] { new { name = "line.flow", value = 5.0, timestampUtc = DateTime.UtcNow.AddMinutes(-10) } }));
        var store = api.App.Services.GetRequiredService<Dalsavik.Core.Metrics.IMetricStore>();
        await store.ApplyRetentionAsync(new Dalsavik.Core.Metrics.MetricRetentionPolicy());
        await store.ApplyRetentionAsync(new Dalsavik.Core.Metrics.MetricRetentionPolicy());
        var counted = await api.JsonAsync(await api.Http.GetAsync("/api/metrics/query?name=line.flow&agg=COUNT&bucket=1m&range=1h"));
        Assert.Equal(1.0, counted.GetProperty("points")[0].GetProperty("value").GetDouble());
        // Minute rollups are summed into the bucket asked for, or into one point when none is.
        var five = new DateTime(DateTime.UtcNow.AddMinutes(-20).Ticks / (5 * TimeSpan.TicksPerMinute) * (5 * TimeSpan.TicksPerMinute), DateTimeKind.Utc);
        await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/metrics/samples", new[] { new { name = "line.rate", value = 2.0, timestampUtc = five.AddMinutes(1) }, new { name = "line.rate", value = 4.0, timestampUtc = five.AddMinutes(3) } }));
        await store.ApplyRetentionAsync(new Dalsavik.Core.Metrics.MetricRetentionPolicy());
        foreach (var query in new[] { "bucket=5m&range=1h", "range=24h" })
        {
            var rate = await api.JsonAsync(await api.Http.GetAsync($"/api/metrics/query?name=line.rate&agg=SUM&{query}"));
            Assert.Equal(6.0, Assert.Single(rate.GetProperty("points").EnumerateArray()).GetProperty("value").GetDouble());
        }
        // Samples are deleted, and datasets written, by a signed-in operator, not by an anonymous caller.
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.Http.PostAsJsonAsync("/api/metrics/samples/delete", new { names = new[] { "line.temp" } })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.Http.PutAsJsonAsync("/api/metrics/datasets/shift", new[] { 1 })).StatusCode);
        api.SignIn("ops@example.test", role: "Operator");
        await api.JsonAsync(await api.Http.PutAsJsonAsync("/api/metrics/datasets/shift", new[] { 1 }));
        await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/metrics/samples/delete", new { names = new[] { "line.temp" } }));
        series = await api.JsonAsync(await api.Http.GetAsync("/api/metrics/query?name=line.temp&agg=AVG&bucket=1h&range=1h"));
        Assert.Equal(0, series.GetProperty("points").GetArrayLength());
    }
}
