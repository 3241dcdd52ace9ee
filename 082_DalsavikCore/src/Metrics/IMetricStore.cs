namespace Dalsavik.Core.Metrics;

public interface IMetricStore
{
    /// <summary>
    /// Enqueue is synchronous and returns no task, unlike WriteBatchAsync, which writes a batch
    /// directly.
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
    /// <summary>
    /// metricNames may be null. The method returns the number of samples deleted.
    /// </summary>
    Task<int> DeleteSamplesAsync(IReadOnlyList<string>? metricNames = null, CancellationToken ct = default);
    Task ApplyRetentionAsync(MetricRetentionPolicy policy, CancellationToken ct = default);

    /// <summary>
    /// Read up to <paramref name="max"/> samples that haven't been synced upstream
    /// yet. Drained by <c>MetricsUpstreamSync</c>.
    /// </summary>
    Task<IReadOnlyList<MetricSample>> TakeUnsyncedAsync(int max, CancellationToken ct = default);

    /// <summary>
    /// Mark a batch of sample IDs as successfully uploaded. The booth keeps
    /// the local row for history but flags it so the next sync pass skips it.
    /// </summary>
    Task MarkSyncedAsync(IReadOnlyList<long> ids, CancellationToken ct = default);
}
