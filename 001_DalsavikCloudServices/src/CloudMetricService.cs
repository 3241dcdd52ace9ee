/*
 * Stores and reads per-owner metric data in an Entity Framework context: raw samples, named JSON
 * datasets and dashboard definitions. IngestAsync writes samples. QueryAsync reads them back
 * filtered by owner, name, time range, agent and JSON tags, then Aggregate groups them into time
 * buckets and Reduce turns each group into one number. ApplyRetentionAsync prunes old samples.
 * Each write method commits with its own SaveChangesAsync call.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Dalsavik.Cloud.Data;
using Dalsavik.Core.Metrics;

namespace Dalsavik.Cloud.Services
{
    /// <summary>Server-side metrics ingestion, query, and retention (owner-scoped).</summary>
    public sealed class CloudMetricService
    {
        private readonly DalsavikCloudDbContext _db;
        private readonly ILogger<CloudMetricService> _log;

        public CloudMetricService(DalsavikCloudDbContext db, ILogger<CloudMetricService> log)
        {
            _db = db;
            _log = log;
        }

        public async Task IngestAsync(string ownerId, IReadOnlyList<MetricSample> samples, CancellationToken ct = default)
        {
            // An empty batch returns before any database work.
            if (samples.Count == 0)
            {
                return;
            }

            // One receive time is taken for the whole batch, so every row shares the same
            // ReceivedAtUtc, and samples without a timestamp all get this value.
            var received = DateTime.UtcNow;
            foreach (var s in samples)
            {
                // A sample with a null or blank name is dropped, and the rest of the batch is
                // still stored.
                if (string.IsNullOrWhiteSpace(s.Name))
                {
                    continue;
                }

                // Rows are only queued here; the single SaveChangesAsync after the loop writes
                // them together. ToUniversalTime leaves UTC values unchanged and converts Local or
                // Unspecified kinds as local time. Blank tags become "{}" so MatchesTags has an
                // object to parse.
                _db.CloudMetricSamples.Add(new CloudMetricSample
                {
                    OwnerId = ownerId,
                    AgentId = s.AgentId,
                    WorkflowId = s.WorkflowId,
                    RunId = s.RunId,
                    Name = s.Name.Trim(),
                    Value = s.Value,
                    Unit = s.Unit,
                    TagsJson = string.IsNullOrWhiteSpace(s.TagsJson) ? "{}" : s.TagsJson,
                    TimestampUtc = (s.TimestampUtc == default ? received : s.TimestampUtc).ToUniversalTime(),
                    ReceivedAtUtc = received
                });
            }

            await _db.SaveChangesAsync(ct).ConfigureAwait(false);
            // The logged count is the size of the incoming list, including any samples skipped for
            // a blank name.
            _log.LogDebug("[CloudMetrics] Ingested {Count} samples for owner {OwnerId}.", samples.Count, ownerId);
        }

        public async Task<MetricSeries?> QueryAsync(string ownerId, MetricQueryRequest request, CancellationToken ct = default)
        {
            // A reversed range is swapped rather than rejected, so 10:00 to 09:00 queries 09:00 to
            // 10:00, inclusive at both ends.
            var (from, to) = (request.FromUtc.ToUniversalTime(), request.ToUtc.ToUniversalTime());
            if (to < from)
            {
                (from, to) = (to, from);
            }

            var query = _db.CloudMetricSamples.AsNoTracking()
                .Where(s => s.OwnerId == ownerId && s.Name == request.Name
                            && s.TimestampUtc >= from && s.TimestampUtc <= to);

            if (!string.IsNullOrWhiteSpace(request.AgentId))
            {
                query = query.Where(s => s.AgentId == request.AgentId);
            }

            // Rows are sorted ascending, which Aggregate relies on for its single-point timestamp.
            // Tags are JSON text, so tag filtering runs in memory after every row in the range is
            // loaded.
            var rows = await query.OrderBy(s => s.TimestampUtc).ToListAsync(ct).ConfigureAwait(false);
            var filtered = rows.Where(r => MatchesTags(r.TagsJson, request.TagFilters))
                .Select(r => (r.TimestampUtc, r.Value))
                .ToList();

            var points = Aggregate(filtered, request.Aggregation, request.Bucket);
            // The unit is the first non-blank unit among all loaded rows, taken before tag
            // filtering, so it may come from an excluded row; it is null when no row has one.
            var unit = rows.Select(r => r.Unit).FirstOrDefault(u => !string.IsNullOrWhiteSpace(u));

            return new MetricSeries
            {
                Name = request.Name,
                Aggregation = request.Aggregation,
                Unit = unit,
                Points = points
            };
        }

        public async Task UpsertDatasetAsync(string ownerId, string name, string rowsJson, CancellationToken ct = default)
        {
            // FindAsync takes key values in key order and returns an entity already tracked by
            // this context without a query; a found row is tracked, so the assignments below are
            // saved.
            var existing = await _db.CloudMetricDatasets.FindAsync(new object[] { ownerId, name }, ct).ConfigureAwait(false);
            if (existing == null)
            {
                _db.CloudMetricDatasets.Add(new CloudMetricDataset
                {
                    OwnerId = ownerId,
                    Name = name,
                    RowsJson = rowsJson,
                    UpdatedAtUtc = DateTime.UtcNow
                });
            }
            else
            {
                existing.RowsJson = rowsJson;
                existing.UpdatedAtUtc = DateTime.UtcNow;
            }

            await _db.SaveChangesAsync(ct).ConfigureAwait(false);
        }

        public async Task<DatasetSnapshot?> GetDatasetAsync(string ownerId, string name, CancellationToken ct = default)
        {
            // Owner is part of the filter, so another owner's dataset with the same name reads as
            // not found.
            var row = await _db.CloudMetricDatasets.AsNoTracking()
                .FirstOrDefaultAsync(d => d.OwnerId == ownerId && d.Name == name, ct).ConfigureAwait(false);
            if (row == null)
            {
                return null;
            }

            return new DatasetSnapshot
            {
                Name = row.Name,
                RowsJson = row.RowsJson,
                UpdatedAtUtc = row.UpdatedAtUtc
            };
        }

        public async Task<IReadOnlyList<DashboardDefinition>> ListDashboardsAsync(string ownerId, CancellationToken ct = default)
        {
            return await _db.CloudMetricDashboards.AsNoTracking()
                .Where(d => d.OwnerId == ownerId)
                .OrderBy(d => d.Name)
                .Select(d => new DashboardDefinition
                {
                    Id = d.Id,
                    Name = d.Name,
                    DefinitionJson = d.DefinitionJson,
                    UpdatedAtUtc = d.UpdatedAtUtc
                })
                .ToListAsync(ct).ConfigureAwait(false);
        }

        public async Task<DashboardDefinition?> GetDashboardAsync(string ownerId, string id, CancellationToken ct = default)
        {
            var row = await _db.CloudMetricDashboards.AsNoTracking()
                .FirstOrDefaultAsync(x => x.OwnerId == ownerId && x.Id == id, ct).ConfigureAwait(false);
            if (row == null)
            {
                return null;
            }

            return new DashboardDefinition
            {
                Id = row.Id,
                Name = row.Name,
                DefinitionJson = row.DefinitionJson,
                UpdatedAtUtc = row.UpdatedAtUtc
            };
        }

        public async Task SaveDashboardAsync(string ownerId, DashboardDefinition dashboard, CancellationToken ct = default)
        {
            // A generated id and the new UpdatedAtUtc are written back onto the caller's object,
            // so the caller can read the assigned id afterwards.
            if (string.IsNullOrWhiteSpace(dashboard.Id))
            {
                dashboard.Id = Guid.NewGuid().ToString("N");
            }

            dashboard.UpdatedAtUtc = DateTime.UtcNow;
            // The lookup uses the id alone, so an id held by another owner is found and rejected
            // below rather than added again.
            var existing = await _db.CloudMetricDashboards.FirstOrDefaultAsync(d => d.Id == dashboard.Id, ct).ConfigureAwait(false);
            if (existing == null)
            {
                _db.CloudMetricDashboards.Add(new CloudMetricDashboard
                {
                    Id = dashboard.Id,
                    OwnerId = ownerId,
                    Name = dashboard.Name,
                    DefinitionJson = dashboard.DefinitionJson,
                    UpdatedAtUtc = dashboard.UpdatedAtUtc
                });
            }
            else
            {
                // Owner ids must match exactly, including case; nothing is saved when this throws.
                if (!string.Equals(existing.OwnerId, ownerId, StringComparison.Ordinal))
                {
                    throw new UnauthorizedAccessException("Dashboard belongs to another account.");
                }

                existing.Name = dashboard.Name;
                existing.DefinitionJson = dashboard.DefinitionJson;
                existing.UpdatedAtUtc = dashboard.UpdatedAtUtc;
            }

            await _db.SaveChangesAsync(ct).ConfigureAwait(false);
        }

        public async Task DeleteDashboardAsync(string ownerId, string id, CancellationToken ct = default)
        {
            // An unknown id and another account's id both return quietly with nothing removed.
            var row = await _db.CloudMetricDashboards.FirstOrDefaultAsync(d => d.Id == id && d.OwnerId == ownerId, ct)
                .ConfigureAwait(false);
            if (row == null)
            {
                return;
            }

            _db.CloudMetricDashboards.Remove(row);
            await _db.SaveChangesAsync(ct).ConfigureAwait(false);
        }

        public async Task ApplyRetentionAsync(MetricRetentionPolicy policy, CancellationToken ct = default)
        {
            // With a 30-day RawRetain, a run at noon deletes every sample stamped before noon 30
            // days earlier.
            var cutoff = DateTime.UtcNow - policy.RawRetain;
            // ExecuteDeleteAsync runs one bulk delete in the database without loading rows, and
            // the filter has no owner condition, so it prunes samples for every owner.
            var deleted = await _db.CloudMetricSamples.Where(s => s.TimestampUtc < cutoff).ExecuteDeleteAsync(ct).ConfigureAwait(false);
            if (deleted > 0)
            {
                _log.LogInformation("[CloudMetrics] Deleted {Count} raw samples older than {Cutoff:o}.", deleted, cutoff);
            }
        }

        private static bool MatchesTags(string? tagsJson, IReadOnlyDictionary<string, string>? filters)
        {
            if (filters == null || filters.Count == 0)
            {
                return true;
            }

            try
            {
                // Each filter must name a top-level property whose text equals the expected value
                // ignoring case. prop.ToString gives a string's value or a number's raw text, so
                // {"region":"EU"} matches region=eu and {"shard":3} matches shard=3.
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(tagsJson) ? "{}" : tagsJson);
                foreach (var (key, expected) in filters)
                {
                    if (!doc.RootElement.TryGetProperty(key, out var prop))
                    {
                        return false;
                    }

                    if (!string.Equals(prop.ToString(), expected, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch
            {
                // Malformed JSON, or a root that is not an object, where TryGetProperty throws,
                // excludes the row instead of failing the query.
                return false;
            }
        }

        private static IReadOnlyList<MetricPoint> Aggregate(
            List<(DateTime Ts, double Value)> rows,
            string aggregation,
            string? bucket)
        {
            // This guard keeps Reduce from calling Min, Max, Average or values[^1] on an empty
            // list.
            if (rows.Count == 0)
            {
                return Array.Empty<MetricPoint>();
            }

            // A null aggregation defaults to AVG, and Reduce also averages any unrecognised name.
            var agg = (aggregation ?? "AVG").Trim().ToUpperInvariant();
            var bucketSize = ParseBucket(bucket);
            // A missing or unparseable bucket yields one point for the whole range, stamped with
            // the latest row's time.
            if (bucketSize == null)
            {
                var single = Reduce(rows.Select(r => r.Value).ToList(), agg);
                return new[]
                {
                    new MetricPoint
                    {
                        TimestampUtc = rows[^1].Ts,
                        Value = single
                    }
                };
            }

            // Empty buckets produce no point, so gaps in the data stay gaps in the series.
            return rows
                .GroupBy(r => AlignBucket(r.Ts, bucketSize.Value))
                .OrderBy(g => g.Key)
                .Select(g => new MetricPoint
                {
                    TimestampUtc = g.Key,
                    Value = Reduce(g.Select(x => x.Value).ToList(), agg)
                })
                .ToList();
        }

        /// <summary>
        /// COUNT returns the number of samples as a double; LAST is the latest sample, since rows
        /// are in time order.
        /// </summary>
        private static double Reduce(List<double> values, string agg) => agg switch
        {
            "SUM" => values.Sum(),
            "MIN" => values.Min(),
            "MAX" => values.Max(),
            "COUNT" => values.Count,
            "LAST" => values[^1],
            _ => values.Average()
        };

        private static TimeSpan? ParseBucket(string? bucket)
        {
            if (string.IsNullOrWhiteSpace(bucket))
            {
                return null;
            }

            // The last character picks the unit and the rest must be an integer: "15m" is 15
            // minutes and "2H" is 2 hours after lower-casing, while "1w" or "1.5h" gives null.
            var trimmed = bucket.Trim().ToLowerInvariant();
            if (trimmed.EndsWith('m') && int.TryParse(trimmed[..^1], out var m))
            {
                return TimeSpan.FromMinutes(m);
            }

            if (trimmed.EndsWith('h') && int.TryParse(trimmed[..^1], out var h))
            {
                return TimeSpan.FromHours(h);
            }

            if (trimmed.EndsWith('d') && int.TryParse(trimmed[..^1], out var d))
            {
                return TimeSpan.FromDays(d);
            }

            if (trimmed.EndsWith('s') && int.TryParse(trimmed[..^1], out var s))
            {
                return TimeSpan.FromSeconds(s);
            }

            return null;
        }

        private static DateTime AlignBucket(DateTime ts, TimeSpan bucket)
        {
            var utc = ts.ToUniversalTime();
            // Integer division floors the ticks to a multiple of the bucket counted from
            // DateTime.MinValue: with a 5-minute bucket, 10:07:30 becomes 10:05:00.
            var ticks = utc.Ticks / bucket.Ticks * bucket.Ticks;
            return new DateTime(ticks, DateTimeKind.Utc);
        }
    }
}
