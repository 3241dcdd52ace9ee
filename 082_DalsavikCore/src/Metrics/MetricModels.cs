/*
 * Defines the data shapes and the storage contract for metrics: raw samples, series queries and
 * results, datasets, dashboards, retention windows, and buffer and reporting settings.
 * IMetricStore covers ingest, querying, dataset and dashboard storage, deletion, retention, and
 * agent upload through TakeUnsyncedAsync and MarkSyncedAsync. NullMetricStore satisfies the
 * contract by discarding writes and returning empty or null results.
 */
namespace Dalsavik.Core.Metrics;

/// <summary>One recorded metric data point. Bag-of-tags JSON keeps schema minimal and flexible.</summary>
public sealed class MetricSample
{
    /// <summary>
    /// The long key is the same type that MarkSyncedAsync accepts in its id list.
    /// </summary>
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string? AgentId { get; set; }
    public string? WorkflowId { get; set; }
    public string? RunId { get; set; }
    public double Value { get; set; }
    public string? Unit { get; set; }
    /// <summary>
    /// Defaults to an empty JSON object, so a sample never carries a null tag string unless one is
    /// assigned.
    /// </summary>
    public string TagsJson { get; set; } = "{}";
    /// <summary>
    /// Both timestamps are set from the clock at construction, so they match unless one is
    /// overwritten.
    /// </summary>
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
    public DateTime ReceivedAtUtc { get; set; } = DateTime.UtcNow;
    public string? OwnerId { get; set; }
    /// <summary>
    /// Nullable, so an unset value is distinguishable from any real sync time.
    /// </summary>
    public DateTime? SyncedAtUtc { get; set; }
}

/// <summary>Parameters for querying a metric series.</summary>
public sealed class MetricQueryRequest
{
    public string Name { get; set; } = "";
    public DateTime FromUtc { get; set; }
    public DateTime ToUtc { get; set; }
    /// <summary>
    /// Null when no bucket is requested.
    /// </summary>
    public string? Bucket { get; set; }
    /// <summary>
    /// A string, not an enum, so any value passes through. NullMetricStore echoes it back in the
    /// series.
    /// </summary>
    public string Aggregation { get; set; } = "AVG";
    public string? AgentId { get; set; }
    public IReadOnlyDictionary<string, string>? TagFilters { get; set; }
}

public sealed class MetricPoint
{
    public DateTime TimestampUtc { get; set; }
    public double Value { get; set; }
}

public sealed class MetricSeries
{
    public string Name { get; set; } = "";
    public string? Unit { get; set; }
    public string Aggregation { get; set; } = "";
    /// <summary>
    /// Defaults to an empty array, so readers can enumerate Points without a null check.
    /// </summary>
    public IReadOnlyList<MetricPoint> Points { get; set; } = Array.Empty<MetricPoint>();
}

/// <summary>Named tabular dataset with its rows as JSON.</summary>
public sealed class DatasetSnapshot
{
    public string Name { get; set; } = "";
    public string RowsJson { get; set; } = "[]";
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>Persisted dashboard definition. Widgets are described in JSON for forward compatibility.</summary>
public sealed class DashboardDefinition
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// A new dashboard starts as version 1 with an empty widgets array.
    /// </summary>
    public string DefinitionJson { get; set; } = "{\"version\":1,\"widgets\":[]}";
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>Retention windows per resolution tier.</summary>
public sealed class MetricRetentionPolicy
{
    /// <summary>
    /// Defaults step up by tier: 24 hours raw, 30 days per minute, 365 days hourly.
    /// </summary>
    public TimeSpan RawRetain    { get; set; } = TimeSpan.FromHours(24);
    public TimeSpan MinuteRetain { get; set; } = TimeSpan.FromDays(30);
    public TimeSpan HourlyRetain { get; set; } = TimeSpan.FromDays(365);
    /// <summary>
    /// 5 * 365 = 1825 days, which ignores leap days.
    /// </summary>
    public TimeSpan DailyRetain  { get; set; } = TimeSpan.FromDays(5 * 365);
}

/// <summary>Buffer behaviour for the metric sample queue.</summary>
public sealed class MetricBufferOptions
{
    /// <summary>
    /// MetricBuffer clamps this to at least 1, so 0 or a negative value yields batches of one. The
    /// default of 500 drains up to 500 per batch.
    /// </summary>
    public int BufferSize { get; set; } = 500;
    public int FlushIntervalSeconds { get; set; } = 30;
}

/// <summary>Per-host identity for outbound batched metrics (hub vs agent).</summary>
public sealed class MetricAgentContext
{
    public string? AgentId { get; init; }
}

/// <summary>Central query/aggregation surface.</summary>
public interface IMetricStore
{
    /// <summary>
    /// Synchronous, unlike the other members, so recording does not have to await.
    /// </summary>
    void Enqueue(MetricSample sample);
    Task WriteBatchAsync(IReadOnlyList<MetricSample> samples, CancellationToken ct = default);
    Task FlushAsync(CancellationToken ct = default);

    Task<MetricSeries> QueryAsync(MetricQueryRequest request, CancellationToken ct = default);

    Task UpsertDatasetAsync(string name, string rowsJson, CancellationToken ct = default);
    Task<DatasetSnapshot?> GetDatasetAsync(string name, CancellationToken ct = default);

    Task<IReadOnlyList<DashboardDefinition>> ListDashboardsAsync(CancellationToken ct = default);
    Task<DashboardDefinition?> GetDashboardAsync(string id, CancellationToken ct = default);
    Task SaveDashboardAsync(DashboardDefinition dashboard, CancellationToken ct = default);
    Task DeleteDashboardAsync(string id, CancellationToken ct = default);

    /// <summary>Delete raw samples matching the given name set (null = all names). Returns rows removed.</summary>
    Task<int> DeleteSamplesAsync(IReadOnlyList<string>? metricNames = null, CancellationToken ct = default);

    /// <summary>Apply a retention cycle for the given policy.</summary>
    Task ApplyRetentionAsync(MetricRetentionPolicy policy, CancellationToken ct = default);

    /// <summary>Sync hooks. Take up to <paramref name="max"/> unsynced rows for an agent uploader.</summary>
    Task<IReadOnlyList<MetricSample>> TakeUnsyncedAsync(int max, CancellationToken ct = default);
    /// <summary>
    /// Takes ids, so callers pass the Id values of rows returned by TakeUnsyncedAsync.
    /// </summary>
    Task MarkSyncedAsync(IReadOnlyList<long> ids, CancellationToken ct = default);
}

public sealed class MetricReportingOptions
{
    public bool Enabled { get; set; } = true;
    public int IntervalSeconds { get; set; } = 60;
    public int MaxBatchSize { get; set; } = 500;
    /// <summary>
    /// 512,000 bytes is exactly 500 KiB (512000 / 1024).
    /// </summary>
    public int MaxBatchBytes { get; set; } = 512_000;
}

/// <summary>
/// No-op store used when metrics are disabled or when a host is wired without persistence.
/// </summary>
public sealed class NullMetricStore : IMetricStore
{
    /// <summary>
    /// Samples are dropped, so nothing reaches FlushAsync or TakeUnsyncedAsync.
    /// </summary>
    public void Enqueue(MetricSample sample) { }
    public Task WriteBatchAsync(IReadOnlyList<MetricSample> samples, CancellationToken ct = default) => Task.CompletedTask;
    public Task FlushAsync(CancellationToken ct = default) => Task.CompletedTask;
    /// <summary>
    /// The result has no points and a null Unit. It carries only the request's Name and
    /// Aggregation, so callers still get a labelled empty series.
    /// </summary>
    public Task<MetricSeries> QueryAsync(MetricQueryRequest request, CancellationToken ct = default)
        => Task.FromResult(new MetricSeries { Name = request.Name, Aggregation = request.Aggregation });
    public Task UpsertDatasetAsync(string name, string rowsJson, CancellationToken ct = default) => Task.CompletedTask;
    /// <summary>
    /// Lookups return null, matching the nullable contract for a missing dataset or dashboard.
    /// </summary>
    public Task<DatasetSnapshot?> GetDatasetAsync(string name, CancellationToken ct = default) => Task.FromResult<DatasetSnapshot?>(null);
    public Task<IReadOnlyList<DashboardDefinition>> ListDashboardsAsync(CancellationToken ct = default) => Task.FromResult<IReadOnlyList<DashboardDefinition>>(Array.Empty<DashboardDefinition>());
    public Task<DashboardDefinition?> GetDashboardAsync(string id, CancellationToken ct = default) => Task.FromResult<DashboardDefinition?>(null);
    public Task SaveDashboardAsync(DashboardDefinition dashboard, CancellationToken ct = default) => Task.CompletedTask;
    public Task DeleteDashboardAsync(string id, CancellationToken ct = default) => Task.CompletedTask;
    /// <summary>
    /// Reports zero rows removed whatever names are passed, including null.
    /// </summary>
    public Task<int> DeleteSamplesAsync(IReadOnlyList<string>? metricNames = null, CancellationToken ct = default) => Task.FromResult(0);
    public Task ApplyRetentionAsync(MetricRetentionPolicy policy, CancellationToken ct = default) => Task.CompletedTask;
    public Task<IReadOnlyList<MetricSample>> TakeUnsyncedAsync(int max, CancellationToken ct = default) => Task.FromResult<IReadOnlyList<MetricSample>>(Array.Empty<MetricSample>());
    public Task MarkSyncedAsync(IReadOnlyList<long> ids, CancellationToken ct = default) => Task.CompletedTask;
}
