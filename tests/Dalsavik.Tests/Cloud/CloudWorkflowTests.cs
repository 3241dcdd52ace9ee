using System.Security.Claims;
using Dalsavik.Cloud.Data;
using Dalsavik.Cloud.Services.Workflows;
using Dalsavik.Core.Engine;
using Dalsavik.Stubs.ObjectStorage;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Dalsavik.Tests.Cloud;

/// <summary>Cloud workflow runs and the schedule-driven runs of the started stand-in, on 062's engine.</summary>
[Collection("cloud")]
public sealed class CloudWorkflowTests(CloudStandInFixture cloud)
{
    /// <summary>
    /// The rpm field is read as a uint16 from the first two bytes of the payload.
    /// </summary>
    private const string Schema = "{\"rpm\":{\"offset\":0,\"length\":2,\"type\":\"uint16\"}}";

    private static string Graph(Dictionary<string, object?> decode, string nodeType = "canBus.decode") => System.Text.Json.JsonSerializer.Serialize(new
    {
        nodes = new object[]
        {
            new { id = "start", position = new { x = 0, y = 0 }, data = new { nodeType = "trigger.manual", label = "start", settings = new Dictionary<string, object?>() } },
            new { id = "n1", position = new { x = 200, y = 0 }, data = new { nodeType, label = "n1", settings = decode } }
        },
        edges = new[] { new { id = "e0", source = "start", target = "n1" } }
    });

    /// <summary>
    /// With the rpm schema, this dataHex decodes to the 3000 that the scheduler test looks for in
    /// StepResults.
    /// </summary>
    private static readonly string Good = Graph(new() { ["payloadSchema"] = Schema, ["dataHex"] = "B80B", ["id"] = "0x180" });
    /// <summary>
    /// Lacks dataHex and id, so the decode node fails. It is used to produce a dead letter.
    /// </summary>
    private static readonly string Broken = Graph(new() { ["payloadSchema"] = Schema });

    private async Task<int> AddWorkflowAsync(IServiceProvider sp, string owner, string graph)
    {
        var db = sp.GetRequiredService<DalsavikCloudDbContext>();
        // The random name suffix avoids clashes in the shared database. The row is active, so it
        // can be scheduled and run.
        var row = new CloudWorkflow { OwnerId = owner, Name = "cloud-" + Guid.NewGuid().ToString("N")[..6], GraphJson = graph, IsActive = true, LifecycleState = LifecycleState.Active };
        db.CloudWorkflows.Add(row);
        await db.SaveChangesAsync();
        return row.Id;
    }

    [Fact]
    public async Task Scheduler_fires_a_due_schedule_as_the_workflow_owner_and_never_fires_a_manual_one()
    {
        var (_, owner) = await cloud.RegisterAsync("Free");
        using var scope = cloud.App.Services.CreateScope();
        var sp = scope.ServiceProvider;
        var due = await AddWorkflowAsync(sp, owner, Good);
        var manual = await AddWorkflowAsync(sp, owner, Good);
        var past = DateTime.UtcNow.AddSeconds(-5);
        var schedules = sp.GetRequiredService<IWorkflowScheduleStore>();
        // The cron fires once a year, but NextRunAt lies in the past, so the schedule is due now.
        // CreatedBy is not the owner, which shows the job runs as the workflow owner and not as
        // the schedule's creator.
        await schedules.UpsertAsync(new WorkflowSchedule { WorkflowId = due, IsEnabled = true, ScheduleType = ScheduleType.Recurring, CronExpression = "0 0 1 1 *", TimeZone = "UTC", NextRunAt = past, CreatedBy = "someone-else" });
        // A Manual schedule must never fire, even with an every-minute cron and a past NextRunAt.
        await schedules.UpsertAsync(new WorkflowSchedule { WorkflowId = manual, IsEnabled = true, ScheduleType = ScheduleType.Manual, CronExpression = "* * * * *", TimeZone = "UTC", NextRunAt = past, CreatedBy = owner });

        var db = sp.GetRequiredService<DalsavikCloudDbContext>();
        CloudJob? job = null;
        // Polls for up to 100 × 200 ms = 20 s, until the due job has completed.
        for (var i = 0; i < 100 && job?.State != JobState.Completed; i++)
        {
            await Task.Delay(200);
            job = await db.CloudJobs.AsNoTracking().FirstOrDefaultAsync(j => j.WorkflowId == due);
        }
        Assert.NotNull(job);
        Assert.Equal(owner, job!.OwnerId);
        Assert.Equal(JobState.Completed, job.State);
        Assert.Contains("3000", job.StepResults);

        // By the time the due job completes, the 1 s scheduler has polled many times, so a missing
        // manual job means it was skipped.
        Assert.False(await db.CloudJobs.AnyAsync(j => j.WorkflowId == manual));
        var manualRow = await db.CloudWorkflowSchedules.AsNoTracking().SingleAsync(s => s.WorkflowId == manual);
        Assert.Null(manualRow.LastRunAt);
    }

    [Fact]
    public async Task Run_service_replays_a_dead_letter_cancels_a_queued_job_and_refuses_approval_of_a_run_not_waiting()
    {
        var (_, owner) = await cloud.RegisterAsync("Free");
        using var scope = cloud.App.Services.CreateScope();
        var sp = scope.ServiceProvider;
        // The request user, as the stand-in's bearer middleware sets it.
        sp.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, owner)], "test"))
        };
        var id = await AddWorkflowAsync(sp, owner, Broken);
        var engine = sp.GetRequiredService<IExecutionEngine>();
        var wf = engine.ParseWorkflow(Broken);
        wf.WorkflowId = id;
        // MaxAttempts 1 dead-letters the failure at once, without retries.
        var failed = await engine.RunAsync(wf, new { }, new ExecutionPolicy { OwnerUserId = owner, Retry = new RetryPolicy { MaxAttempts = 1 } });
        Assert.NotEqual(WorkflowRunState.Completed, failed.State);
        var jobs = sp.GetRequiredService<IJobStore>();
        var dlq = Assert.Single(await jobs.GetDeadLetterAsync(id));

        var db = sp.GetRequiredService<DalsavikCloudDbContext>();
        (await db.CloudWorkflows.SingleAsync(w => w.Id == id)).GraphJson = Good;
        await db.SaveChangesAsync();
        var runs = sp.GetRequiredService<CloudWorkflowRunService>();
        var replay = await runs.ReplayDlqAsync(id, dlq.Id, owner, "Admin", CancellationToken.None);
        Assert.Equal(200, replay.StatusCode);
        Assert.Contains("Completed", System.Text.Json.JsonSerializer.Serialize(replay.Body));

        // The failed run is not waiting for approval, so approving it conflicts with 409.
        var approve = await runs.ApproveRunAsync(id, failed.RunId, owner, "Admin", null, CancellationToken.None);
        Assert.Equal(409, approve.StatusCode);

        var queued = await jobs.CreateAsync(new Job { WorkflowId = id, WorkflowName = "queued", State = JobState.Pending });
        Assert.Equal(200, (await runs.CancelJobAsync(id, queued.JobId)).StatusCode);
        Assert.Equal(JobState.Cancelled, (await jobs.GetAsync(queued.JobId))!.State);
        // Cancelling a job that is already cancelled is refused with 400.
        Assert.Equal(400, (await runs.CancelJobAsync(id, queued.JobId)).StatusCode);
    }

    [Fact]
    public async Task A_schedule_made_through_the_routes_fires_and_its_run_is_approved_through_the_route_and_completes()
    {
        // cloudStorage.deleteFile is Dangerous and cloud-compatible; no cloud capability asks for arming.
        await using var store = await ObjectStorageServer.StartAsync();
        // The store accepts only this key, which matches accessKey in the graph.
        store.AcceptedKeys.Add("cloud-key");
        store.Objects[("reports", "2026/old.csv")] = ("a,b"u8.ToArray(), "text/csv");
        var (email, _) = await cloud.RegisterAsync("Free");
        var token = (await cloud.LoginAsync(email, "Passw0rd!x")).GetProperty("token").GetString();
        var graph = Graph(new() { ["storageProvider"] = "s3", ["basePath"] = "reports", ["accessKey"] = "cloud-key", ["endpointUrl"] = store.BaseUrl, ["filePath"] = "2026/old.csv" }, "cloudStorage.deleteFile");
        var id = (await cloud.SendAsync(HttpMethod.Post, "/api/workflows", new { name = "old reports", graphJson = graph }, token)).Body.GetProperty("id").GetInt32();
        Assert.Equal(200, (await cloud.SendAsync(HttpMethod.Post, $"/api/workflows/{id}/activate", new { }, token)).Status);
        // The OneTime schedule starts one second ahead, within reach of the 1 s scheduler poll.
        var schedule = new { scheduleType = "OneTime", startDateTimeUtc = DateTime.UtcNow.AddSeconds(1).ToString("O") };
        Assert.Equal(200, (await cloud.SendAsync(HttpMethod.Post, $"/api/workflows/{id}/schedule", schedule, token)).Status);

        string? runId = null;
        for (var i = 0; i < 100 && runId is null; i++)
        {
            await Task.Delay(200);
            var (_, jobs) = await cloud.SendAsync(HttpMethod.Get, $"/api/workflows/{id}/jobs", bearer: token);
            // The run pauses at n1 for approval. Its jobId serves as the run id for the approve
            // route.
            runId = jobs.EnumerateArray().Where(j => j.GetProperty("pendingApprovalNodeId").GetString() == "n1")
                .Select(j => j.GetProperty("jobId").GetString()).FirstOrDefault();
        }
        Assert.NotNull(runId);
        // The file is still there while the run waits, so nothing is deleted before approval.
        Assert.True(store.Objects.ContainsKey(("reports", "2026/old.csv")));

        var (status, approved) = await cloud.SendAsync(HttpMethod.Post, $"/api/workflows/{id}/runs/{runId}/approve", new { comment = "ok" }, token);
        Assert.Equal(200, status);
        Assert.Equal("Completed", approved.GetProperty("state").GetString());
        Assert.False(approved.GetProperty("armRequired").GetBoolean());
        // Approval runs the delete, which leaves the store empty.
        Assert.Empty(store.Objects);
    }
}
