/*
 * Uploads locally stored metric samples to the Control Plane on a timer. ExecuteAsync waits
 * briefly, then calls FlushOnceAsync once per clamped interval, logging any failure and carrying
 * on. Each cycle flushes the store, takes up to MaxBatchSize unsynced samples, trims them to an
 * estimated byte budget and posts them as JSON with whatever credential is available. Samples are
 * marked synced only after a successful response, so a rejected or unauthenticated batch is not
 * marked and is offered again on a later cycle. A 401 triggers at most one token refresh and
 * resend.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dalsavik.Core.Metrics;
using Dalsavik.Runtime.Security;

namespace Dalsavik.Runtime;

/// <summary>
/// Background service that periodically flushes buffered metric samples and uploads new ones
/// to the Control Plane. The buffer ensures samples survive Control Plane outages.
/// </summary>
public sealed class AgentMetricsReportingService : BackgroundService
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private readonly IMetricStore _metrics;
    private readonly AgentHeartbeatConfig _heartbeat;
    private readonly AgentIdentity _identity;
    private readonly RuntimeAgentAuthService _agentAuth;
    private readonly AgentSessionStore _sessions;
    private readonly IHttpClientFactory _http;
    private readonly MetricReportingOptions _options;
    private readonly ILogger<AgentMetricsReportingService> _log;

    public AgentMetricsReportingService(
        IMetricStore metrics,
        AgentHeartbeatConfig heartbeat,
        AgentIdentity identity,
        RuntimeAgentAuthService agentAuth,
        AgentSessionStore sessions,
        IHttpClientFactory http,
        MetricReportingOptions options,
        ILogger<AgentMetricsReportingService> log)
    {
        _metrics = metrics;
        _heartbeat = heartbeat;
        _identity = identity;
        _agentAuth = agentAuth;
        _sessions = sessions;
        _http = http;
        _options = options;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Both the heartbeat connection and metric reporting must be enabled; otherwise the
        // service logs once and ends without ever uploading.
        if (!_heartbeat.IsEnabled || !_options.Enabled)
        {
            _log.LogInformation("[MetricsReport] Disabled (controlPlane={Cp}, enabled={En}).", _heartbeat.IsEnabled, _options.Enabled);
            return;
        }

        // Clamping keeps the period between 15 seconds and one hour: IntervalSeconds 5 becomes 15
        // seconds, and 7200 becomes 3600 seconds.
        var interval = TimeSpan.FromSeconds(Math.Clamp(_options.IntervalSeconds, 15, 3600));
        _log.LogInformation("[MetricsReport] Started — agent {AgentId} → {Url} every {Sec}s (batch≤{Batch}).",
            _identity.AgentId, _heartbeat.ControlPlaneUrl, interval.TotalSeconds, _options.MaxBatchSize);

        // Small initial delay so DB is ready
        try { await Task.Delay(TimeSpan.FromSeconds(12), stoppingToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        // Only non-cancellation exceptions are caught here, so one failed cycle does not stop the
        // loop, while shutdown still ends it.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await FlushOnceAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogWarning(ex, "[MetricsReport] Upload cycle failed.");
            }

            try { await Task.Delay(interval, stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task FlushOnceAsync(CancellationToken ct)
    {
        // Let DB writes settle before we read unsynced rows (avoid racing the last transaction).
        await _metrics.FlushAsync(ct).ConfigureAwait(false);

        var batch = await _metrics.TakeUnsyncedAsync(_options.MaxBatchSize, ct).ConfigureAwait(false);
        if (batch.Count == 0)
            return;

        // Trimming runs after the count limit, so MaxBatchBytes can shorten a batch further but
        // never lengthen it.
        batch = TrimToMaxBytes(batch, _options.MaxBatchBytes);

        // Cloud control planes use a different endpoint than self-hosted ones.
        var baseUrl = _heartbeat.ControlPlaneUrl.TrimEnd('/');
        var url = _heartbeat.IsCloud
            ? baseUrl + "/api/metrics/samples"
            : baseUrl + "/api/agents/metrics/samples";

        // The sample Id is not part of the payload; the Ids are used only afterwards to mark the
        // uploaded rows as synced.
        var body = batch.Select(s => new
        {
            name      = s.Name,
            value     = s.Value,
            unit      = s.Unit,
            tagsJson  = s.TagsJson,
            timestampUtc = s.TimestampUtc,
            // Prefer per-sample stamp, fall back to the current identity.
            agentId   = s.AgentId ?? _identity.AgentId,
            workflowId = s.WorkflowId,
            runId     = s.RunId,
        }).ToList();

        var client = _http.CreateClient("AgentHeartbeat");
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(body, options: JsonOpts),
        };

        // Prefer the agent access token; fall back to the session token, then the static agent token.
        var accessToken = await _agentAuth.GetHeartbeatAccessTokenAsync(ct).ConfigureAwait(false);
        // A bearer token (access token, else session token) wins over the static agent token. With
        // neither, the method returns before sending, so nothing is marked synced.
        var token = accessToken ?? _sessions.Token;
        if (!string.IsNullOrWhiteSpace(token))
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        else if (!string.IsNullOrWhiteSpace(_heartbeat.AgentToken))
        {
            req.Headers.Add("X-Agent-Token", _heartbeat.AgentToken);
        }
        else
        {
            _log.LogDebug("[MetricsReport] Skip upload — agent not paired yet.");
            return;
        }

        req.Headers.TryAddWithoutValidation("X-Agent-Id", _identity.AgentId);

        using var resp = await client.SendAsync(req, ct).ConfigureAwait(false);
        // The && short-circuits, so a refresh is attempted only on 401, and only once per cycle.
        if (resp.StatusCode == HttpStatusCode.Unauthorized && await _agentAuth.TryRefreshAsync(ct))
        {
            token = await _agentAuth.GetHeartbeatAccessTokenAsync(ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(token))
            {
                // Re-send with new token
                using var retry = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body, options: JsonOpts) };
                retry.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                retry.Headers.TryAddWithoutValidation("X-Agent-Id", _identity.AgentId);
                if (!string.IsNullOrWhiteSpace(_heartbeat.AgentToken))
                    retry.Headers.TryAddWithoutValidation("X-Agent-Token", _heartbeat.AgentToken);
                using var retryResp = await client.SendAsync(retry, ct).ConfigureAwait(false);
                // If the resend fails, control falls through to the original 401 response below,
                // which is logged as the failure.
                if (retryResp.IsSuccessStatusCode)
                {
                    await _metrics.MarkSyncedAsync(batch.Select(s => s.Id).ToList(), ct).ConfigureAwait(false);
                    _log.LogDebug("[MetricsReport] Uploaded {Count} samples (after refresh).", batch.Count);
                    return;
                }
            }
        }

        if (!resp.IsSuccessStatusCode)
        {
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // Only the first 300 characters of the error body are logged, to keep log lines
            // bounded.
            _log.LogWarning("[MetricsReport] Upload HTTP {Code}: {Body}", (int)resp.StatusCode, text.Length > 300 ? text[..300] : text);
            return;
        }

        await _metrics.MarkSyncedAsync(batch.Select(s => s.Id).ToList(), ct).ConfigureAwait(false);
        _log.LogDebug("[MetricsReport] Uploaded {Count} samples.", batch.Count);
    }

    private static IReadOnlyList<MetricSample> TrimToMaxBytes(IReadOnlyList<MetricSample> batch, int maxBytes)
    {
        // The byte budget never drops below 8,000, even if MaxBatchBytes is configured smaller.
        maxBytes = Math.Max(8_000, maxBytes);
        var list = new List<MetricSample>();
        var approx = 2; // brackets
        foreach (var s in batch)
        {
            // Each sample is estimated at 80 bytes of fixed overhead plus the lengths of its
            // string fields. With a budget of 8,000 and samples estimated at 1,000 bytes each,
            // seven fit (2 + 7000 = 7002), and the eighth would reach 8002, so the loop stops
            // there.
            var est = 80 + (s.Name?.Length ?? 0) + (s.Unit?.Length ?? 0) + (s.TagsJson?.Length ?? 0)
                      + (s.AgentId?.Length ?? 0) + (s.WorkflowId?.Length ?? 0) + (s.RunId?.Length ?? 0);
            // The list.Count > 0 check always admits the first sample, so one oversized sample is
            // still sent rather than blocking the queue.
            if (list.Count > 0 && approx + est > maxBytes)
                break;
            list.Add(s);
            approx += est;
        }

        return list.Count > 0 ? list : batch.Take(1).ToList();
    }
}
