// Stand-in for the Dalsavik cloud control plane: the routes of the cloud parts' own services (001's
// workflow runs, schedules, metrics, template catalog and AI assistant), at the Api's paths for the
// same work. Each route hands the request to the service as the signed-in user and answers with what
// the service returns; the services and 062's engine do the work.
using Dalsavik.Cloud.Data;
using Dalsavik.Cloud.Services;
using Dalsavik.Cloud.Services.AiAssistant;
using Dalsavik.Cloud.Services.Auth;
using Dalsavik.Cloud.Services.Workflows;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Metrics;
using Dalsavik.Core.Persistence;
using Dalsavik.Core.Security;
using Microsoft.AspNetCore.Identity;

namespace Dalsavik.Stubs.DalsavikCloud;

public static class CloudServiceEndpoints
{
    public sealed record SaveWorkflowBody(int? Id, string? Name, string? GraphJson);
    public sealed record ApproveBody(string? Comment);
    public sealed record ArmBody(string? ConfirmationText);
    public sealed record ActivateBody(string? ExecutionPolicyJson, string? TriggerConfigJson);
    public sealed record EnabledBody(bool IsEnabled);
    public sealed record DashboardBody(string? Id, string Name, string? DefinitionJson);

    public static void Map(WebApplication app)
    {
        // ── workflow rows and their runs (CloudWorkflowRunService) ─
        // The rows the run and schedule services read: saved as the Api saves them, as a Draft.
        app.MapPost("/api/workflows", (HttpContext ctx, SaveWorkflowBody body, IWorkflowRepository repo, IWorkflowSecretService secrets) =>
            As(ctx, async (_, _) => Results.Ok(await repo.SaveAsync(new SavedWorkflow
            {
                Id = body.Id ?? 0, Name = body.Name ?? "Untitled Workflow",
                GraphJson = secrets.EncryptSecrets(body.GraphJson ?? "{}"), LifecycleState = LifecycleState.Draft
            }))));
        // Approve, cancel and replay name a run, job or dead letter: these lists show them.
        app.MapGet("/api/workflows/{id:int}/jobs", (HttpContext ctx, int id, int? limit, IJobStore jobs) =>
            As(ctx, async (_, _) => Results.Ok(await jobs.ListAsync(id, null, limit ?? 50))));
        app.MapGet("/api/workflows/{id:int}/dlq", (HttpContext ctx, int id, int? limit, IJobStore jobs) =>
            As(ctx, async (_, _) => Results.Ok(await jobs.GetDeadLetterAsync(id, limit ?? 50))));

        app.MapPost("/api/workflows/{workflowId:int}/runs/{runId}/approve", (HttpContext ctx, int workflowId, string runId, ApproveBody? body, CloudWorkflowRunService runs) =>
            As(ctx, async (user, s) => From(await runs.ApproveRunAsync(workflowId, runId, user.Id, s.Role, body?.Comment, ctx.RequestAborted))));
        app.MapPost("/api/workflows/{workflowId:int}/runs/{runId}/arm", (HttpContext ctx, int workflowId, string runId, ArmBody body, CloudWorkflowRunService runs) =>
            As(ctx, async (user, _) => From(await runs.ArmRunAsync(workflowId, runId, user.Id, body.ConfirmationText ?? "", ctx.RequestAborted))));
        app.MapPost("/api/workflows/{id:int}/jobs/{jobId}/cancel", (HttpContext ctx, int id, string jobId, CloudWorkflowRunService runs) =>
            As(ctx, async (_, _) => From(await runs.CancelJobAsync(id, jobId))));
        app.MapPost("/api/workflows/{id:int}/dlq/{dlqId:long}/replay", (HttpContext ctx, int id, long dlqId, CloudWorkflowRunService runs) =>
            As(ctx, async (user, s) => From(await runs.ReplayDlqAsync(id, dlqId, user.Id, s.Role, ctx.RequestAborted))));
        app.MapPost("/api/workflows/{id:int}/activate", (HttpContext ctx, int id, ActivateBody? body, CloudWorkflowRunService runs) =>
            As(ctx, async (_, _) => From(await runs.ActivateAsync(id, body?.ExecutionPolicyJson, body?.TriggerConfigJson))));
        app.MapPost("/api/workflows/{id:int}/deactivate", (HttpContext ctx, int id, CloudWorkflowRunService runs) =>
            As(ctx, async (_, _) => From(await runs.DeactivateAsync(id))));

        // ── schedules (CloudScheduleService; 062's engine fires them) ─
        app.MapGet("/api/schedules/summary", (HttpContext ctx, CloudScheduleService schedules) =>
            As(ctx, async (_, _) => Results.Ok(new { schedules = await schedules.GetSummaryAsync() })));
        app.MapGet("/api/workflows/{workflowId:int}/schedule", (HttpContext ctx, int workflowId, CloudScheduleService schedules) =>
            As(ctx, async (_, _) => From(await schedules.GetByWorkflowIdAsync(workflowId))));
        app.MapPost("/api/workflows/{workflowId:int}/schedule", (HttpContext ctx, int workflowId, UpsertScheduleInput body, CloudScheduleService schedules) =>
            As(ctx, async (user, _) => From(await schedules.UpsertAsync(workflowId, body, user.Id))));
        app.MapPut("/api/workflows/{workflowId:int}/schedule/enabled", (HttpContext ctx, int workflowId, EnabledBody body, CloudScheduleService schedules) =>
            As(ctx, async (_, _) => From(await schedules.SetEnabledAsync(workflowId, body.IsEnabled))));
        app.MapDelete("/api/workflows/{workflowId:int}/schedule", (HttpContext ctx, int workflowId, CloudScheduleService schedules) =>
            As(ctx, async (_, _) => { await schedules.DeleteAsync(workflowId); return Results.NoContent(); }));

        // ── metrics (CloudMetricService, per account) ─────────
        // A Runtime whose monitoring target is the cloud posts its samples here with its agent token.
        app.MapPost("/api/metrics/samples", (HttpContext ctx, List<MetricSample> samples, CloudMetricService metrics) =>
            As(ctx, async (user, _) => { await metrics.IngestAsync(Owner(user), samples, ctx.RequestAborted); return Results.Ok(new { accepted = samples.Count }); }));
        app.MapGet("/api/metrics/query", (HttpContext ctx, string name, DateTime? from, DateTime? to, string? agg, string? bucket, string? agentId, CloudMetricService metrics) =>
            As(ctx, async (user, _) => Results.Ok(await metrics.QueryAsync(Owner(user), new MetricQueryRequest
            {
                Name = name, FromUtc = from ?? DateTime.UtcNow.AddHours(-24), ToUtc = to ?? DateTime.UtcNow,
                Aggregation = agg ?? "AVG", Bucket = bucket, AgentId = agentId
            }, ctx.RequestAborted))));
        app.MapGet("/api/metrics/datasets/{name}", (HttpContext ctx, string name, CloudMetricService metrics) =>
            As(ctx, async (user, _) => await metrics.GetDatasetAsync(Owner(user), name, ctx.RequestAborted) is { } d ? Results.Ok(d) : Results.NotFound()));
        app.MapPut("/api/metrics/datasets/{name}", (HttpContext ctx, string name, System.Text.Json.JsonElement body, CloudMetricService metrics) =>
            As(ctx, async (user, _) => { await metrics.UpsertDatasetAsync(Owner(user), name, body.GetRawText(), ctx.RequestAborted); return Results.Ok(new { ok = true }); }));
        app.MapGet("/api/metrics/dashboards", (HttpContext ctx, CloudMetricService metrics) =>
            As(ctx, async (user, _) => Results.Ok(await metrics.ListDashboardsAsync(Owner(user), ctx.RequestAborted))));
        app.MapGet("/api/metrics/dashboards/{id}", (HttpContext ctx, string id, CloudMetricService metrics) =>
            As(ctx, async (user, _) => await metrics.GetDashboardAsync(Owner(user), id, ctx.RequestAborted) is { } d ? Results.Ok(d) : Results.NotFound()));
        app.MapPut("/api/metrics/dashboards/{id?}", (HttpContext ctx, string? id, DashboardBody body, CloudMetricService metrics) =>
            As(ctx, async (user, _) =>
            {
                var dashboard = new DashboardDefinition { Id = id ?? body.Id ?? "", Name = body.Name, DefinitionJson = body.DefinitionJson ?? "{}" };
                await metrics.SaveDashboardAsync(Owner(user), dashboard, ctx.RequestAborted);
                return Results.Ok(new { id = dashboard.Id, updatedAtUtc = dashboard.UpdatedAtUtc });
            }));
        app.MapDelete("/api/metrics/dashboards/{id}", (HttpContext ctx, string id, CloudMetricService metrics) =>
            As(ctx, async (user, _) => { await metrics.DeleteDashboardAsync(Owner(user), id, ctx.RequestAborted); return Results.Ok(new { ok = true }); }));

        // ── template catalog (CloudTemplateProvider: cloud-ready built-ins) ─
        app.MapGet("/api/workflow-templates", (HttpContext ctx, int? page, int? pageSize, string? search, string? category, string? sort, CloudTemplateProvider templates) =>
            As(ctx, (_, _) => Task.FromResult(Results.Ok(new
            {
                total = templates.Count(search, category), page = page ?? 1, pageSize = pageSize ?? 20,
                items = templates.ListPaged(page ?? 1, pageSize ?? 20, search, category, sort ?? "name").Select(t => new
                {
                    id = t.Id, name = t.Name, description = t.Description, category = t.Category,
                    onPremOnly = t.OnPremOnly, cloudReady = templates.IsCloudReady(t)
                })
            }))));
        app.MapGet("/api/workflow-templates/categories", (HttpContext ctx, CloudTemplateProvider templates) =>
            As(ctx, (_, _) => Task.FromResult(Results.Ok(templates.GetCategories()))));
        app.MapGet("/api/workflow-templates/{id:int}", (HttpContext ctx, int id, CloudTemplateProvider templates) =>
            As(ctx, (_, _) => Task.FromResult(templates.GetById(id) is { } t
                ? Results.Ok(new
                {
                    id = t.Id, name = t.Name, description = t.Description, category = t.Category,
                    graphJson = t.GraphJson, onPremOnly = t.OnPremOnly, cloudReady = templates.IsCloudReady(t)
                })
                : Results.NotFound())));

        // ── AI assistant (CloudAiAssistantService) ────────────
        app.MapGet("/api/chat/ai-status", (HttpContext ctx, CloudAiAssistantService ai) =>
            As(ctx, (_, _) => Task.FromResult(Results.Ok(ai.GetAiStatus()))));
        app.MapPost("/api/chat/ai-bootstrap", (HttpContext ctx, CloudAiAssistantService ai) =>
            As(ctx, async (_, _) => await ai.BootstrapAiAsync(ctx.RequestAborted) is var r && r.Success ? Results.Ok(r) : Results.BadRequest(r)));
        app.MapPost("/api/chat/message", (HttpContext ctx, CloudChatMessageRequest body, CloudAiAssistantService ai) =>
            As(ctx, async (_, _) =>
            {
                var r = await ai.ProcessMessageAsync(body);
                return r.Error is { } e ? Results.Json(e.Body, statusCode: e.StatusCode) : Results.Ok(r.Response);
            }));
        app.MapDelete("/api/chat/session/{sessionId}", (HttpContext ctx, string sessionId, CloudAiAssistantService ai) =>
            As(ctx, async (_, _) => { await ai.DeleteSessionAsync(sessionId); return Results.NoContent(); }));
    }

    /// <summary>The signed-in user with a usable licence, as CloudEndpoints resolves it.</summary>
    private static Task<IResult> As(HttpContext ctx, Func<CloudUser, CloudSession, Task<IResult>> f) =>
        CloudEndpoints.WithUserAsync(ctx, ctx.RequestServices.GetRequiredService<UserManager<CloudUser>>(), f);

    /// <summary>Metrics belong to the account: a team member's samples count for its owner.</summary>
    private static string Owner(CloudUser user) => CloudAccountRules.ResolveAccountOwnerId(user);

    /// <summary>The service's status code and body; a 404 without a body stays empty.</summary>
    private static IResult From(CloudServiceResult r) =>
        r.Body is null ? Results.StatusCode(r.StatusCode) : Results.Json(r.Body, statusCode: r.StatusCode);
}
