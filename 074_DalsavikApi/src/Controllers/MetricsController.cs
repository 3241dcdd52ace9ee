/*
 * Exposes HTTP endpoints over a metric store for series queries, batch sample ingest and deletion,
 * dataset snapshots and dashboard definitions. Each action validates or normalizes its input
 * lightly, then forwards to the injected IMetricStore. Query time windows come from ResolveRange,
 * and tag filters are gathered from the raw query string by ParseTagFilters. The dataset upsert,
 * dashboard delete and sample delete actions first call AuthorizationHelper.Require with the
 * Operator and Admin roles, and return its denial result unchanged when it is non-null.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Metrics;
using System.Text.Json;

namespace Dalsavik.Api.Controllers;

[ApiController]
[Route("api/metrics")]
public sealed class MetricsController(
    IMetricStore store,
    IUserSessionService sessions,
    IRuntimeAgentRegistry agents) : ControllerBase
{
    private readonly IMetricStore _store = store;
    private readonly IUserSessionService _sessions = sessions;
    private readonly IRuntimeAgentRegistry _agents = agents;

    /// <summary>
    /// Query a metric series. Either absolute <c>from</c>/<c>to</c> or relative <c>range</c>
    /// (1h, 24h, 7d, 30d) is accepted; absolute wins. Tag filters are expressed as
    /// <c>tags[key]=value</c> query params.
    /// </summary>
    [HttpGet("query")]
    public async Task<IActionResult> Query(
        [FromQuery] string name,
        [FromQuery] string? from = null,
        [FromQuery] string? to = null,
        [FromQuery] string agg = "AVG",
        [FromQuery] string? bucket = null,
        [FromQuery] string? agentId = null,
        [FromQuery] string? range = null,
        CancellationToken ct = default)
    {
        // The window is always a pair of concrete UTC bounds; a missing or unparseable from/to
        // falls back to the relative range instead of producing an error.
        var (fromUtc, toUtc) = ResolveRange(from, to, range);
        // Reads Request.Query directly because tags[key]=value pairs do not bind to a parameter;
        // null means no tag filter.
        var tags = ParseTagFilters(Request.Query);
        var series = await _store.QueryAsync(new MetricQueryRequest
        {
            Name = name, FromUtc = fromUtc, ToUtc = toUtc, Aggregation = agg, Bucket = bucket,
            TagFilters = tags, AgentId = agentId,
        }, ct);
        return Ok(series);
    }

    /// <summary>Batch ingest. Agents post arrays of samples; server tags each with server time.</summary>
    [HttpPost("samples")]
    public async Task<IActionResult> PostSamples(
        [FromBody] List<MetricSampleDto> samples,
        CancellationToken ct)
    {
        // Captured once so every sample in this batch that lacks its own timestamp gets the same
        // server time.
        var now = DateTime.UtcNow;
        var converted = new List<MetricSample>(samples.Count);
        foreach (var s in samples)
        {
            // Samples with a blank name are dropped silently rather than failing the whole batch.
            if (string.IsNullOrWhiteSpace(s.Name)) continue;
            // Missing tags become an empty JSON object and a missing agent id becomes "api"; the
            // name is trimmed, so " cpu " and "cpu" land in the same series.
            converted.Add(new MetricSample
            {
                Name = s.Name.Trim(),
                Value = s.Value,
                Unit = s.Unit,
                TagsJson = s.TagsJson ?? "{}",
                TimestampUtc = s.TimestampUtc ?? now,
                AgentId = s.AgentId ?? "api",
                WorkflowId = s.WorkflowId,
                RunId = s.RunId
            });
        }
        await _store.WriteBatchAsync(converted, ct);
        // The count covers every posted entry, including skipped ones; for example, three samples
        // with one blank name write two and report 3.
        return Ok(new { accepted = samples.Count });
    }

    /// <summary>Fetch a raw dataset snapshot.</summary>
    [HttpGet("datasets/{name}")]
    public async Task<IActionResult> GetDataset(string name, CancellationToken ct)
    {
        var snapshot = await _store.GetDatasetAsync(name, ct);
        return snapshot is null ? NotFound() : Ok(snapshot);
    }

    /// <summary>Upsert a dataset snapshot (externally-computed metrics push).</summary>
    [HttpPut("datasets/{name}")]
    public async Task<IActionResult> PutDataset(string name, [FromBody] JsonElement body, CancellationToken ct)
    {
        var (_, denied) = AuthorizationHelper.Require(Request, _sessions, UserRole.Operator, UserRole.Admin);
        if (denied is not null) return denied;
        var snapshot = new DatasetSnapshot
        {
            Name = name,
            UpdatedAtUtc = DateTime.UtcNow,
            RowsJson = body.GetRawText()
        };
        // Only the name and the raw JSON text reach the store, so the body is kept exactly as
        // posted, whatever its JSON shape.
        await _store.UpsertDatasetAsync(snapshot.Name, snapshot.RowsJson, ct);
        return Ok(new { ok = true });
    }

    /// <summary>List dashboards.</summary>
    [HttpGet("dashboards")]
    public async Task<IActionResult> ListDashboards(CancellationToken ct)
    {
        var dashboards = await _store.ListDashboardsAsync(ct);
        return Ok(dashboards);
    }

    /// <summary>Get a single dashboard by id.</summary>
    [HttpGet("dashboards/{id}")]
    public async Task<IActionResult> GetDashboard(string id, CancellationToken ct)
    {
        var dash = await _store.GetDashboardAsync(id, ct);
        return dash is null ? NotFound() : Ok(dash);
    }

    /// <summary>
    /// Request body for SaveDashboard; Id is used only when the route carries no id.
    /// </summary>
    public sealed class DashboardSaveDto
    {
        public string? Id { get; set; }
        public string Name { get; set; } = "";
        public string? DefinitionJson { get; set; }
    }

    /// <summary>
    /// Upsert a dashboard. If <c>Id</c> is null / absent a new dashboard is assigned a new id.
    /// </summary>
    [HttpPut("dashboards/{id?}")]
    public async Task<IActionResult> SaveDashboard(string? id, [FromBody] DashboardSaveDto? body, CancellationToken ct)
    {
        // Name is checked first, so an absent body also ends up with this 400 response.
        if (string.IsNullOrWhiteSpace(body?.Name))
            return BadRequest("Name is required.");

        var definitionJson = body?.DefinitionJson;
        // A blank or missing definition is stored as an empty object, so the parse check below
        // always has input.
        if (string.IsNullOrWhiteSpace(definitionJson))
            definitionJson = "{}";

        try
        {
            // Parsed only to validate; the document is disposed at once and the original string is
            // what gets stored.
            using var validation = JsonDocument.Parse(definitionJson);
        }
        catch (JsonException)
        {
            return BadRequest("DefinitionJson must be valid JSON.");
        }

        // The route id wins over the body id; PUT dashboards/abc with body Id "xyz" saves as abc,
        // and with neither present a new 32-character hex GUID is generated.
        var target = string.IsNullOrWhiteSpace(id) ? body?.Id : id;
        var now = DateTime.UtcNow;
        var dashboard = new DashboardDefinition
        {
            Id = string.IsNullOrWhiteSpace(target) ? Guid.NewGuid().ToString("N") : target!.Trim(),
            Name = body!.Name.Trim(),
            DefinitionJson = definitionJson!,
        };

        dashboard.UpdatedAtUtc = now;

        await _store.SaveDashboardAsync(dashboard, ct);
        // Returns the effective id so a caller that omitted one learns the generated value.
        return Ok(new { id = dashboard.Id, updatedAtUtc = dashboard.UpdatedAtUtc });
    }

    /// <summary>Delete a dashboard.</summary>
    [HttpDelete("dashboards/{id}")]
    public async Task<IActionResult> DeleteDashboard(string id, CancellationToken ct)
    {
        var (_, denied) = AuthorizationHelper.Require(Request, _sessions, UserRole.Operator, UserRole.Admin);
        if (denied is not null) return denied;
        await _store.DeleteDashboardAsync(id, ct);
        return Ok(new { ok = true });
    }

    /// <summary>
    /// Wire shape of one posted sample; its nullable members receive server-side defaults in
    /// PostSamples.
    /// </summary>
    public sealed class MetricSampleDto
    {
        public string Name { get; set; } = "";
        public double Value { get; set; }
        public string? Unit { get; set; }
        public string? TagsJson { get; set; }
        public DateTime? TimestampUtc { get; set; }
        public string? AgentId { get; set; }
        public string? WorkflowId { get; set; }
        public string? RunId { get; set; }
    }

    public sealed class DeleteSamplesDto
    {
        public List<string>? Names { get; set; }
    }

    /// <summary>Delete raw samples by metric name (dataset snapshots are left intact).</summary>
    [HttpPost("samples/delete")]
    public async Task<IActionResult> DeleteSamples([FromBody] DeleteSamplesDto body, CancellationToken ct)
    {
        var (_, denied) = AuthorizationHelper.Require(Request, _sessions, UserRole.Operator, UserRole.Admin);
        if (denied is not null) return denied;
        // Rejects a null body as well as an empty list, so the store never receives an empty name
        // set.
        if (body?.Names is null || body.Names.Count == 0)
            return BadRequest("Names is required.");
        var deleted = await _store.DeleteSamplesAsync(body.Names, ct);
        return Ok(new { deleted });
    }

    /// <summary>
    /// Resolves an absolute-or-relative time range. Absolute <paramref name="from"/> /
    /// <paramref name="to"/> take precedence; otherwise <paramref name="range"/>
    /// (1h / 24h / 7d / 30d, default 24h) is used to look back from now.
    /// </summary>
    private static (DateTime FromUtc, DateTime ToUtc) ResolveRange(string? from, string? to, string? range)
    {
        var now = DateTime.UtcNow;

        // Both bounds must be present and must parse; if only one does, the relative range is used
        // and the given bound is ignored.
        if (!string.IsNullOrWhiteSpace(from) && !string.IsNullOrWhiteSpace(to) &&
            DateTime.TryParse(from, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var f) &&
            DateTime.TryParse(to, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var t))
        {
            // RoundtripKind keeps a Z or offset suffix; a value with no zone suffix is
            // Unspecified, and ToUniversalTime converts it as if it were local time.
            return (f.ToUniversalTime(), t.ToUniversalTime());
        }

        // Matching is trimmed and case-insensitive, and anything unrecognized, such as "12h",
        // falls back to 24 hours; range=7D at noon yields a window starting noon seven days
        // earlier.
        var span = (range ?? "24h").Trim().ToLowerInvariant() switch
        {
            "1h" => TimeSpan.FromHours(1),
            "7d" => TimeSpan.FromDays(7),
            "30d" => TimeSpan.FromDays(30),
            _ => TimeSpan.FromHours(24),
        };
        return (now - span, now);
    }

    /// <summary>Collects <c>tags[key]=value</c> query params into a dictionary.</summary>
    private static Dictionary<string, string>? ParseTagFilters(IQueryCollection query)
    {
        Dictionary<string, string>? tags = null;
        foreach (var (key, value) in query)
        {
            if (!key.StartsWith("tags[", StringComparison.OrdinalIgnoreCase) || !key.EndsWith(']'))
                continue;
            // Strips the five-character prefix and the closing bracket, so tags[env] yields env;
            // because the prefix check ignores case, TAGS[env] matches too.
            var tagKey = key[5..^1];
            if (string.IsNullOrWhiteSpace(tagKey) || string.IsNullOrWhiteSpace(value)) continue;
            tags ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Keys compare case-insensitively, so of two keys differing only in case the later one
            // wins; a repeated parameter arrives as multiple values, and StringValues.ToString
            // joins them with commas.
            tags[tagKey] = value.ToString();
        }
        // Returns null rather than an empty dictionary when no parameter qualifies.
        return tags;
    }
}
