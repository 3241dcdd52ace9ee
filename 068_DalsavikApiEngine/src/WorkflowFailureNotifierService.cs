using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Engine;
using System.Net.Http.Json;
using System.Text.Json;

namespace Dalsavik.Api.Engine;

/// <summary>
/// Background poller that POSTs a notification to <c>Alerts:WebhookUrl</c>
/// whenever a failed or cancelled job is observed in the job store.
///
/// How it works:
/// 1. On each poll cycle it queries the IJobStore for Failed AND Cancelled jobs
///    (newest first, capped at Alerts:MaxAlertsPerRun alerts).
/// 2. It checks the local AlertsSent table (SQLite) so a job_id that was
///    alerted successfully is never alerted again, even across process restarts.
/// 3. For each new job it extracts run_id from the execution context JSON and
///    POSTs a small JSON body to the configured webhook URL.
/// 4. It then writes the outcome into AlertsSent; failed deliveries are retried
///    on later cycles.
///
/// Graceful no-op: if Alerts:WebhookUrl is blank the service logs once at
/// startup and then exits; no polling occurs and no rows go into AlertsSent.
///
/// Configuration keys:
/// <code>
/// "Alerts": {
///   "WebhookUrl":      "https://hooks.example/dalsavik-alerts",
///   "PollSeconds":     60,
///   "MaxAlertsPerRun": 20
/// }
/// </code>
/// </summary>
public sealed class WorkflowFailureNotifierService : BackgroundService
{
    private readonly IJobStore      _jobs;
    private readonly IConfiguration _config;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<WorkflowFailureNotifierService> _log;

    private readonly string _connectionString;

    public WorkflowFailureNotifierService(
        IJobStore jobs,
        IConfiguration config,
        IHttpClientFactory httpFactory,
        ILogger<WorkflowFailureNotifierService> log)
    {
        _jobs        = jobs;
        _config      = config;
        _httpFactory = httpFactory;
        _log         = log;

        // Without Sqlite:Path, the database file name is relative to the process working
        // directory.
        string dbPath = config["Sqlite:Path"] ?? "dalsavik.db";
        _connectionString = $"Data Source={dbPath}";
        EnsureSchema();
    }

    // ── Schema ────────────────────────────────────────────────────────────────

    private void EnsureSchema()
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // The table is created from the constructor, so it exists even when the webhook is blank
        // and the loop never starts.
        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS AlertsSent (
    JobId     TEXT PRIMARY KEY,
    SentAt    TEXT NOT NULL,
    Succeeded INTEGER NOT NULL DEFAULT 1
);";
        cmd.ExecuteNonQuery();
    }

    // ── Background loop ───────────────────────────────────────────────────────

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        int pollSeconds  = _config.GetValue("Alerts:PollSeconds",     60);
        int maxPerRun    = _config.GetValue("Alerts:MaxAlertsPerRun",  20);
        string? webhookUrl = _config["Alerts:WebhookUrl"];

        if (string.IsNullOrWhiteSpace(webhookUrl))
        {
            _log.LogInformation(
                "[FailureNotifier] Alerts:WebhookUrl not configured — failure alerts disabled.");
            return; // Graceful no-op: exit before entering the poll loop
        }

        _log.LogInformation(
            "[FailureNotifier] Started. Webhook={Url} PollEvery={Sec}s",
            webhookUrl, pollSeconds);

        while (!stoppingToken.IsCancellationRequested)
        {
            // The exception filter lets cancellation escape and end the service. Any other failure
            // is logged, and the loop carries on after the usual delay.
            try   { await PollAndNotifyAsync(webhookUrl, maxPerRun, stoppingToken); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogWarning(ex,
                    "[FailureNotifier] Poll cycle error — will retry next cycle.");
            }

            // The delay runs after every cycle, including failed ones. A stop request during the
            // wait throws and ends the loop.
            await Task.Delay(TimeSpan.FromSeconds(pollSeconds), stoppingToken);
        }
    }

    private async Task PollAndNotifyAsync(
        string webhookUrl, int maxPerRun, CancellationToken ct)
    {
        // Fetch recent Failed and Cancelled jobs (both warrant notification)
        var failedJobs = await _jobs.ListAsync(state: JobState.Failed, limit: 200);
        // Each state is capped at 200 rows, so up to 400 candidates are merged and then sorted
        // newest first by UpdatedAt. The cap and the skip logic therefore favour the most recently
        // updated jobs.
        var cancelledJobs = await _jobs.ListAsync(state: JobState.Cancelled, limit: 200);
        // A run whose step fails ends dead-lettered, which is a failed run too.
        var deadLettered = await _jobs.ListAsync(state: JobState.DeadLettered, limit: 200);

        var candidates = failedJobs
            .Concat(cancelledJobs).Concat(deadLettered)
            .OrderByDescending(j => j.UpdatedAt)
            .ToList();

        if (candidates.Count == 0) return;

        // Load successfully alerted job IDs to filter out already-alerted ones
        var alreadySent = LoadAlreadySent(candidates.Select(j => j.JobId).ToList());

        // Already-alerted jobs are removed before the cap is applied, so they never use up the
        // per-run budget. With 30 candidates, 12 already sent and a cap of 20, all 18 remaining
        // jobs are sent.
        var unalerted = candidates.Where(j => !alreadySent.Contains(j.JobId)).Take(maxPerRun).ToList();
        if (unalerted.Count == 0) return;

        _log.LogInformation(
            "[FailureNotifier] {Count} unalerted failed/cancelled jobs found — sending alerts.",
            unalerted.Count);

        using var http = _httpFactory.CreateClient("FailureNotifier");

        foreach (var job in unalerted)
        {
            // Extract RunId from the job execution context JSON
            string? runId = null;
            if (!string.IsNullOrEmpty(job.ExecutionContextJson))
            {
                try
                {
                    var ctx = JsonSerializer.Deserialize<JsonElement>(
                        job.ExecutionContextJson, _jsonOpts);
                    // Both PascalCase and camelCase keys are accepted. A missing key or an
                    // unparsable context leaves run_id null, and the alert is still sent.
                    if (ctx.ValueKind == JsonValueKind.Object &&
                        (ctx.TryGetProperty("RunId", out var ridProp) ||
                         ctx.TryGetProperty("runId",  out ridProp)))
                    {
                        runId = ridProp.ValueKind switch
                        {
                            JsonValueKind.String => ridProp.GetString(),
                            JsonValueKind.Number => ridProp.GetRawText(),
                            _                    => null
                        };
                    }
                }
                catch (JsonException ex)
                {
                    _log.LogDebug(ex,
                        "[FailureNotifier] Could not parse RunId from job {JobId} context.",
                        job.JobId);
                }
            }

            var payload = new
            {
                job_id      = job.JobId,
                workflow_id = job.WorkflowId,
                workflow_name = job.WorkflowName,
                status      = job.State.ToString(),
                error       = job.ErrorMessage,
                failed_at   = (job.CompletedAt ?? job.UpdatedAt).ToString("o"),
                run_id      = runId
            };

            bool ok;
            try
            {
                var resp = await http.PostAsJsonAsync(webhookUrl, payload, ct);
                // Any non-2xx response counts as a failed delivery and is recorded with
                // Succeeded=0.
                ok = resp.IsSuccessStatusCode;
                if (!ok)
                    _log.LogWarning(
                        "[FailureNotifier] Webhook returned {Status} for job {JobId}.",
                        resp.StatusCode, job.JobId);
                else
                    _log.LogInformation(
                        "[FailureNotifier] Alert sent for job {JobId} (workflow #{WfId} '{Name}').",
                        job.JobId, job.WorkflowId, job.WorkflowName);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex,
                    "[FailureNotifier] Failed to POST webhook for job {JobId}.",
                    job.JobId);
                ok = false;
            }

            // Record the outcome; only successful alerts are skipped on later cycles
            RecordAlert(job.JobId, ok);
        }
    }

    // ── SQLite helpers ────────────────────────────────────────────────────────

    private HashSet<string> LoadAlreadySent(IEnumerable<string> jobIds)
    {
        var set    = new HashSet<string>(StringComparer.Ordinal);
        using var conn = Open();
        using var cmd  = conn.CreateCommand();

        var ids    = jobIds.ToList();
        var params_ = ids.Select((_, i) => $"$p{i}").ToList();
        // With no ids the method returns before building an empty IN () clause. Each id is bound
        // as its own $pN parameter rather than spliced into the SQL.
        if (params_.Count == 0) return set;

        // Only rows with Succeeded=1 are returned. Jobs whose earlier delivery failed stay
        // candidates and are retried on the next cycle.
        cmd.CommandText =
            "SELECT JobId FROM AlertsSent WHERE Succeeded=1 AND JobId IN (" +
            string.Join(',', params_) + ");";
        for (int i = 0; i < ids.Count; i++)
            cmd.Parameters.AddWithValue($"$p{i}", ids[i]);

        using var reader = cmd.ExecuteReader();
        while (reader.Read()) set.Add(reader.GetString(0));
        return set;
    }

    private void RecordAlert(string jobId, bool succeeded)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // This upsert keeps one row per job. A later attempt overwrites SentAt and Succeeded, so a
        // retry that succeeds flips the flag from 0 to 1.
        cmd.CommandText =
            @"INSERT INTO AlertsSent (JobId, SentAt, Succeeded)
VALUES ($id, $now, $ok)
ON CONFLICT(JobId) DO UPDATE SET SentAt = excluded.SentAt, Succeeded = excluded.Succeeded;";
        cmd.Parameters.AddWithValue("$id",  jobId);
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
        cmd.Parameters.AddWithValue("$ok",  succeeded ? 1 : 0);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The caller owns the returned connection and must dispose it. Each helper opens its own
    /// short-lived connection.
    /// </summary>
    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }

    private static readonly JsonSerializerOptions _jsonOpts =
        new() { PropertyNameCaseInsensitive = true };
}
