/*
 * Stores metric samples in a local SQLite database and serves time-series queries, retention and
 * sync over them, plus two side tables of named JSON datasets and dashboards. Writes go Enqueue →
 * MetricBuffer → FlushAsync → WriteBatchAsync, so a sample is only in the database once the buffer
 * is flushed. QueryAsync reads either the minute, hour or day rollup rows or the raw rows,
 * depending on the window, bucket and filters. ApplyRetentionAsync builds those rollups (raw → 1m
 * → 1h → 1d) and then deletes expired rows. An outside sync loop calls TakeUnsyncedAsync and then
 * MarkSyncedAsync. Every method opens its own connection, and database work runs under one shared
 * lock.
 */
using Dalsavik.Core.Metrics;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dalsavik.Api.Data;

/// <summary>
/// Local SQLite metric store. One row per sample, append-only. Rows that have
/// not been synced yet can be taken in batches and marked as synced; older
/// samples are compacted into minute, hour and day rollups.
/// </summary>
public sealed class SqliteMetricStore : IMetricStore
{
    /// <summary>
    /// Built once from the path. Every operation opens a new connection with it and disposes that
    /// connection when done; no connection is kept open between calls.
    /// </summary>
    private readonly string _connectionString;
    private readonly MetricBuffer _buffer;
    private readonly ILogger _log;
    /// <summary>
    /// Every method that opens a connection does its database work inside this lock, so within one
    /// instance reads and writes never overlap. It is a plain in-process lock, so it does not
    /// coordinate with other instances or processes using the same file.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Resolves the database path from configuration, then uses the path constructor, so both
    /// constructors end in EnsureSchema.
    /// </summary>
    public SqliteMetricStore(IConfiguration configuration, MetricBuffer buffer, ILogger<SqliteMetricStore>? log = null)
        : this(SqlitePathResolver.Resolve(configuration), buffer, log) { }

    public SqliteMetricStore(string dbPath, MetricBuffer buffer, ILogger? log = null)
    {
        // With no Mode keyword, Microsoft.Data.Sqlite opens the file read-write and creates it if
        // it is missing, so a first start needs no existing database.
        _connectionString = $"Data Source={dbPath}";
        _buffer = buffer;
        _log = log ?? NullLogger.Instance;
        // The schema is created during construction so that every later method can assume all
        // tables and indexes exist. A database error here is thrown from the constructor.
        EnsureSchema();
    }

    /// <summary>
    /// Returns an already opened connection. The caller owns it and must dispose it, which every
    /// caller here does through using.
    /// </summary>
    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so this can run on each construction. The (Name,
    /// TimestampUtc) index serves raw queries, the (AgentId, Name, TimestampUtc) index serves
    /// agent-filtered queries, and the (SyncedAtUtc, Id) index serves the unsynced scan. The rollup
    /// primary key includes the bucket size and TagsHash, so one metric can hold one row per bucket
    /// at each resolution.
    /// </summary>
    private void EnsureSchema()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS MetricSamples (
                Id            INTEGER PRIMARY KEY AUTOINCREMENT,
                AgentId       TEXT,
                WorkflowId    TEXT,
                RunId         TEXT,
                Name          TEXT    NOT NULL,
                Value         REAL    NOT NULL,
                Unit          TEXT,
                TagsJson      TEXT    NOT NULL DEFAULT '{}',
                TimestampUtc  TEXT    NOT NULL,
                ReceivedAtUtc TEXT    NOT NULL,
                SyncedAtUtc   TEXT
            );
            CREATE INDEX IF NOT EXISTS IX_MetricSamples_Name_Ts
                ON MetricSamples (Name, TimestampUtc);
            CREATE INDEX IF NOT EXISTS IX_MetricSamples_Agent_Name_Ts
                ON MetricSamples (AgentId, Name, TimestampUtc);
            CREATE INDEX IF NOT EXISTS IX_MetricSamples_Unsynced
                ON MetricSamples (SyncedAtUtc, Id);

            CREATE TABLE IF NOT EXISTS MetricDatasets (
                Name          TEXT PRIMARY KEY,
                RowsJson      TEXT NOT NULL,
                UpdatedAtUtc  TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS MetricDashboards (
                Id              TEXT PRIMARY KEY,
                Name            TEXT NOT NULL,
                DefinitionJson  TEXT NOT NULL,
                UpdatedAtUtc    TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS MetricRollups (
                Name          TEXT NOT NULL,
                BucketStart   TEXT NOT NULL,
                BucketSize    TEXT NOT NULL,
                TagsHash      TEXT NOT NULL DEFAULT '',
                SumValue      REAL NOT NULL,
                SampleCount   INTEGER NOT NULL,
                MinValue      REAL NOT NULL,
                MaxValue      REAL NOT NULL,
                LastValue     REAL NOT NULL,
                Unit          TEXT,
                PRIMARY KEY (Name, BucketStart, BucketSize, TagsHash)
            );
            CREATE INDEX IF NOT EXISTS IX_MetricRollups_Name_Size_Start
                ON MetricRollups (Name, BucketSize, BucketStart);
            """;
        // One ExecuteNonQuery runs the whole multi-statement script in order.
        cmd.ExecuteNonQuery();

        // Migration for older DBs: add SyncedAtUtc if missing.
        try
        {
            // On a new database the CREATE above has already added SyncedAtUtc, so this ALTER
            // fails with a SqliteException and is ignored. It only succeeds on a MetricSamples
            // table that was created without the column.
            using var alter = conn.CreateCommand();
            alter.CommandText = "ALTER TABLE MetricSamples ADD COLUMN SyncedAtUtc TEXT;";
            alter.ExecuteNonQuery();
        }
        catch (SqliteException)
        {
            /* column already exists */
        }
    }

    public void Enqueue(MetricSample sample)
    {
        // Arrival time is always overwritten with the current UTC time. A sample whose timestamp
        // is still default(DateTime) takes that same arrival time, so it never gets stored with
        // year 1.
        sample.ReceivedAtUtc = DateTime.UtcNow;
        if (sample.TimestampUtc == default)
            sample.TimestampUtc = sample.ReceivedAtUtc;
        // The sample only lives in memory at this point. It reaches SQLite when the buffer is
        // flushed, either here by size or by a later FlushAsync call.
        _buffer.Enqueue(sample);
        // Best-effort size-based flush. Failures are logged but don't propagate.
        if (_buffer.ShouldFlushBySize())
        {
            // Blocks the calling thread until the flush and its SQLite transaction finish, so a
            // size-triggered Enqueue is much slower than a normal one.
            try { FlushAsync().GetAwaiter().GetResult(); }
            catch (Exception ex) { _log.LogWarning(ex, "[Metrics] Size-triggered flush failed."); }
        }
    }

    /// <summary>
    /// MetricBuffer decides which samples form a batch. Each batch it hands over is written by
    /// WriteBatchAsync, and the cancellation token is passed through to the per-row checks.
    /// </summary>
    public async Task FlushAsync(CancellationToken ct = default)
    {
        await _buffer.FlushToAsync(
            (batch, token) => WriteBatchAsync(batch, token),
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs synchronously under the lock and returns an already completed task. An empty batch
    /// returns before any connection is opened.
    /// </summary>
    public Task WriteBatchAsync(IReadOnlyList<MetricSample> samples, CancellationToken ct = default)
    {
        if (samples.Count == 0) return Task.CompletedTask;
        lock (_lock)
        {
            using var conn = Open();
            // All rows go in one transaction. If cancellation or an insert throws part-way, Commit
            // is never reached and disposing the transaction rolls it back, so a batch is stored
            // completely or not at all.
            using var tx = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO MetricSamples
                    (AgentId, WorkflowId, RunId, Name, Value, Unit, TagsJson, TimestampUtc, ReceivedAtUtc, SyncedAtUtc)
                VALUES
                    ($agent, $wf, $run, $name, $value, $unit, $tags, $ts, $recv, $synced);
                """;
            // The parameters are created once and only their values change per row, so the one
            // command is reused for the whole batch.
            var pAgent = cmd.Parameters.Add("$agent", SqliteType.Text);
            var pWf = cmd.Parameters.Add("$wf", SqliteType.Text);
            var pRun = cmd.Parameters.Add("$run", SqliteType.Text);
            var pName = cmd.Parameters.Add("$name", SqliteType.Text);
            var pValue = cmd.Parameters.Add("$value", SqliteType.Real);
            var pUnit = cmd.Parameters.Add("$unit", SqliteType.Text);
            var pTags = cmd.Parameters.Add("$tags", SqliteType.Text);
            var pTs = cmd.Parameters.Add("$ts", SqliteType.Text);
            var pRecv = cmd.Parameters.Add("$recv", SqliteType.Text);
            var pSynced = cmd.Parameters.Add("$synced", SqliteType.Text);

            foreach (var s in samples)
            {
                ct.ThrowIfCancellationRequested();
                pAgent.Value = (object?)s.AgentId ?? DBNull.Value;
                pWf.Value = (object?)s.WorkflowId ?? DBNull.Value;
                pRun.Value = (object?)s.RunId ?? DBNull.Value;
                pName.Value = s.Name;
                pValue.Value = s.Value;
                pUnit.Value = (object?)s.Unit ?? DBNull.Value;
                // Blank tags become "{}", which matches the column default and is what MatchesTags
                // expects to parse.
                pTags.Value = string.IsNullOrWhiteSpace(s.TagsJson) ? "{}" : s.TagsJson;
                // Format "O" on a UTC DateTime gives a fixed-width string ending in Z. Every
                // timestamp written in this file uses that form, so SQL text comparisons and ORDER
                // BY follow time order.
                pTs.Value = s.TimestampUtc.ToUniversalTime().ToString("O");
                pRecv.Value = s.ReceivedAtUtc.ToUniversalTime().ToString("O");
                // A sample with no sync time is stored as NULL, which is what TakeUnsyncedAsync
                // selects.
                pSynced.Value = s.SyncedAtUtc.HasValue
                    ? s.SyncedAtUtc.Value.ToUniversalTime().ToString("O")
                    : DBNull.Value;
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Chooses between the rollup table and raw samples. Raw rows are filtered by time, agent and
    /// tags, then bucketed and reduced by Aggregate.
    /// </summary>
    public Task<MetricSeries> QueryAsync(MetricQueryRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // With no metric name the method returns an empty series and does not touch the database.
        if (string.IsNullOrWhiteSpace(request.Name))
            return Task.FromResult(new MetricSeries { Name = "", Aggregation = request.Aggregation });

        // Normalize time range to UTC.
        var from = request.FromUtc.ToUniversalTime();
        var to = request.ToUtc.ToUniversalTime();
        // A reversed range is swapped rather than rejected. For example, from 12:00 and to 10:00
        // becomes 10:00 to 12:00.
        if (to < from) (from, to) = (to, from);

        // Rollup rows carry no tags or agent, so they are only used when neither filter is set and
        // TryPickRollupSize picks a resolution.
        if ((request.TagFilters == null || request.TagFilters.Count == 0)
            && string.IsNullOrWhiteSpace(request.AgentId)
            && TryPickRollupSize(request.Bucket, from, to, out var rollupSize)
            && rollupSize.Length > 0)
        {
            // Rollups only cover untagged, all-agent series. Short windows fall
            // back to raw samples when no rollup exists yet.
            var roll = QueryRollups(request.Name, from, to, request.Aggregation, rollupSize, request.Bucket, ct);
            // An empty rollup result is kept only when the window is over two hours. For example,
            // bucket "1m" over a one-hour window with no minute rollups yet falls through to raw
            // samples, but a three-hour window returns the empty series.
            if (roll.Points.Count > 0 || to - from > TimeSpan.FromHours(2))
                return Task.FromResult(roll);
        }

        // Raw path, reached when filters are set, when no rollup size applies, or when the rollup
        // result was empty on a short window.
        lock (_lock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT TimestampUtc, Value, Unit, TagsJson
                FROM MetricSamples
                WHERE Name = $name
                  AND TimestampUtc >= $from
                  AND TimestampUtc <= $to
                """;
            // The agent clause is appended before ORDER BY, so the statement stays valid.
            if (!string.IsNullOrWhiteSpace(request.AgentId))
                cmd.CommandText += " AND AgentId = $agent";
            cmd.CommandText += " ORDER BY TimestampUtc ASC;";
            cmd.Parameters.AddWithValue("$name", request.Name);
            cmd.Parameters.AddWithValue("$from", from.ToString("O"));
            cmd.Parameters.AddWithValue("$to", to.ToString("O"));
            if (!string.IsNullOrWhiteSpace(request.AgentId))
                cmd.Parameters.AddWithValue("$agent", request.AgentId);

            var rows = new List<(DateTime Ts, double Value, string? Unit, string Tags)>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                ct.ThrowIfCancellationRequested();
                // Stored timestamps are ISO strings, so they are parsed with RoundtripKind to keep
                // their UTC kind before bucketing.
                var ts = DateTime.Parse(reader.GetString(0), null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime();
                var value = reader.GetDouble(1);
                var unit = reader.IsDBNull(2) ? null : reader.GetString(2);
                var tags = reader.IsDBNull(3) ? "{}" : reader.GetString(3);
                // Tag filtering happens in C# after the read because tags are stored as JSON text.
                // Every matching raw row in the window is therefore loaded into memory.
                if (!MatchesTags(tags, request.TagFilters))
                    continue;
                rows.Add((ts, value, unit, tags));
            }

            // The series unit is the first non-blank unit in time order; rows with other units are
            // not separated.
            var seriesUnit = rows.Select(r => r.Unit).FirstOrDefault(u => !string.IsNullOrWhiteSpace(u));
            // Aggregate groups the rows into the requested buckets, or reduces them to one point
            // when no bucket parses.
            var points = Aggregate(rows.Select(r => (r.Ts, r.Value)).ToList(), request.Aggregation, request.Bucket);
            return Task.FromResult(new MetricSeries
            {
                Name = request.Name,
                Aggregation = request.Aggregation,
                Unit = seriesUnit,
                Points = points
            });
        }
    }

    /// <summary>
    /// Inserts a dataset or replaces its rows and update time, keyed by Name.
    /// </summary>
    public Task UpsertDatasetAsync(string name, string rowsJson, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Dataset name is required.", nameof(name));

        lock (_lock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO MetricDatasets (Name, RowsJson, UpdatedAtUtc)
                VALUES ($name, $rows, $ts)
                ON CONFLICT(Name) DO UPDATE SET
                    RowsJson = excluded.RowsJson,
                    UpdatedAtUtc = excluded.UpdatedAtUtc;
                """;
            // The stored name is trimmed, so "  sales " and "sales" write to the same row.
            cmd.Parameters.AddWithValue("$name", name.Trim());
            // A blank rowsJson is stored as "[]", so RowsJson is never empty.
            cmd.Parameters.AddWithValue("$rows", string.IsNullOrWhiteSpace(rowsJson) ? "[]" : rowsJson);
            cmd.Parameters.AddWithValue("$ts", DateTime.UtcNow.ToString("O"));
            cmd.ExecuteNonQuery();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Looks up the name exactly as given, without trimming, and returns null when no row matches.
    /// </summary>
    public Task<DatasetSnapshot?> GetDatasetAsync(string name, CancellationToken ct = default)
    {
        lock (_lock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Name, RowsJson, UpdatedAtUtc FROM MetricDatasets WHERE Name = $name;";
            cmd.Parameters.AddWithValue("$name", name);
            using var reader = cmd.ExecuteReader();
            if (!reader.Read())
                return Task.FromResult<DatasetSnapshot?>(null);
            return Task.FromResult<DatasetSnapshot?>(new DatasetSnapshot
            {
                Name = reader.GetString(0),
                RowsJson = reader.GetString(1),
                UpdatedAtUtc = DateTime.Parse(reader.GetString(2), null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime()
            });
        }
    }

    /// <summary>
    /// Returns every dashboard, ordered by name, as a fully materialized list.
    /// </summary>
    public Task<IReadOnlyList<DashboardDefinition>> ListDashboardsAsync(CancellationToken ct = default)
    {
        lock (_lock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Id, Name, DefinitionJson, UpdatedAtUtc FROM MetricDashboards ORDER BY Name;";
            var outList = new List<DashboardDefinition>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                outList.Add(ReadDashboard(reader));
            return Task.FromResult<IReadOnlyList<DashboardDefinition>>(outList);
        }
    }

    /// <summary>
    /// Returns null when no dashboard has that id.
    /// </summary>
    public Task<DashboardDefinition?> GetDashboardAsync(string id, CancellationToken ct = default)
    {
        lock (_lock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Id, Name, DefinitionJson, UpdatedAtUtc FROM MetricDashboards WHERE Id = $id;";
            cmd.Parameters.AddWithValue("$id", id);
            using var reader = cmd.ExecuteReader();
            if (!reader.Read())
                return Task.FromResult<DashboardDefinition?>(null);
            return Task.FromResult<DashboardDefinition?>(ReadDashboard(reader));
        }
    }

    /// <summary>
    /// Changes the caller's object: a missing Id is filled in and UpdatedAtUtc is set, so after the
    /// call the caller holds the stored id and time.
    /// </summary>
    public Task SaveDashboardAsync(DashboardDefinition dashboard, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(dashboard);
        if (string.IsNullOrWhiteSpace(dashboard.Id))
            dashboard.Id = Guid.NewGuid().ToString("N");
        dashboard.UpdatedAtUtc = DateTime.UtcNow;
        lock (_lock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO MetricDashboards (Id, Name, DefinitionJson, UpdatedAtUtc)
                VALUES ($id, $name, $def, $ts)
                ON CONFLICT(Id) DO UPDATE SET
                    Name = excluded.Name,
                    DefinitionJson = excluded.DefinitionJson,
                    UpdatedAtUtc = excluded.UpdatedAtUtc;
                """;
            cmd.Parameters.AddWithValue("$id", dashboard.Id);
            cmd.Parameters.AddWithValue("$name", dashboard.Name);
            cmd.Parameters.AddWithValue("$def", dashboard.DefinitionJson);
            cmd.Parameters.AddWithValue("$ts", dashboard.UpdatedAtUtc.ToString("O"));
            cmd.ExecuteNonQuery();
        }
        return Task.CompletedTask;
    }

    public Task DeleteDashboardAsync(string id, CancellationToken ct = default)
    {
        lock (_lock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM MetricDashboards WHERE Id = $id;";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Deletes raw samples and their rollups, either for the given metric names or for all metrics.
    /// Datasets and dashboards are never touched.
    /// </summary>
    public Task<int> DeleteSamplesAsync(IReadOnlyList<string>? metricNames = null, CancellationToken ct = default)
    {
        // Blank names are dropped, the rest are trimmed, and duplicates that differ only in case
        // are removed, keeping the first spelling.
        var names = (metricNames ?? Array.Empty<string>())
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        lock (_lock)
        {
            using var conn = Open();
            using var tx = conn.BeginTransaction();

            int deleted = 0;
            // A null list, or one that holds only blank names, deletes every sample and every
            // rollup.
            if (names.Count == 0)
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "DELETE FROM MetricSamples;";
                    deleted = cmd.ExecuteNonQuery();
                }
                using (var rollupDelete = conn.CreateCommand())
                {
                    rollupDelete.Transaction = tx;
                    rollupDelete.CommandText = "DELETE FROM MetricRollups;";
                    rollupDelete.ExecuteNonQuery();
                }
            }
            else
            {
                // Samples and rollups for each name are deleted inside the same transaction, so
                // cancelling between names rolls back all earlier deletes.
                foreach (var name in names)
                {
                    ct.ThrowIfCancellationRequested();
                    using var delSamples = conn.CreateCommand();
                    delSamples.Transaction = tx;
                    delSamples.CommandText = "DELETE FROM MetricSamples WHERE Name = $name;";
                    delSamples.Parameters.AddWithValue("$name", name);
                    deleted += delSamples.ExecuteNonQuery();

                    using var delRollups = conn.CreateCommand();
                    delRollups.Transaction = tx;
                    delRollups.CommandText = "DELETE FROM MetricRollups WHERE Name = $name;";
                    delRollups.Parameters.AddWithValue("$name", name);
                    delRollups.ExecuteNonQuery();
                }
            }

            // The returned and logged count covers sample rows only; deleted rollup rows are not
            // counted.
            tx.Commit();
            _log.LogInformation(
                "[Metrics] Deleted {Count} sample row(s){Scope}.",
                deleted,
                names.Count == 0 ? " (all metrics)" : $" for {names.Count} metric name(s)");
            return Task.FromResult(deleted);
        }
    }

    /// <summary>
    /// One maintenance pass: build rollups from finer data, then delete rows older than each
    /// retention window. All of it runs in one transaction, so a failure leaves the database
    /// unchanged.
    /// </summary>
    public Task ApplyRetentionAsync(MetricRetentionPolicy policy, CancellationToken ct = default)
    {
        lock (_lock)
        {
            using var conn = Open();
            using var tx = conn.BeginTransaction();

            // Compact coarser resolutions from the previous finer resolution.
            CompactRawIntoRollups(conn, tx, "1m", TimeSpan.FromMinutes(1), DateTime.UtcNow.AddMinutes(-2), ct);
            CompactRollups(conn, tx, "1m", "1h", TimeSpan.FromHours(1), DateTime.UtcNow.AddHours(-2), ct);
            CompactRollups(conn, tx, "1h", "1d", TimeSpan.FromDays(1), DateTime.UtcNow.AddDays(-2), ct);

            // Enforce retention windows.
            DeleteSyncedRawOlderThan(conn, tx, DateTime.UtcNow - policy.RawRetain);
            DeleteRollupsOlderThan(conn, tx, "1m", DateTime.UtcNow - policy.MinuteRetain);
            DeleteRollupsOlderThan(conn, tx, "1h", DateTime.UtcNow - policy.HourlyRetain);
            DeleteRollupsOlderThan(conn, tx, "1d", DateTime.UtcNow - policy.DailyRetain);

            tx.Commit();
            _log.LogInformation("[Metrics] Retention/rollup pass completed.");
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the oldest unsynced rows by Id without changing them. The same rows come back on
    /// every call until MarkSyncedAsync is given their Ids.
    /// </summary>
    public Task<IReadOnlyList<MetricSample>> TakeUnsyncedAsync(int max, CancellationToken ct = default)
    {
        // Out-of-range sizes are clamped rather than rejected. For example, 0 becomes 1 and 10000
        // becomes 5000.
        max = Math.Clamp(max, 1, 5000);
        lock (_lock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT Id, AgentId, WorkflowId, RunId, Name, Value, Unit, TagsJson, TimestampUtc, ReceivedAtUtc
                FROM MetricSamples
                WHERE SyncedAtUtc IS NULL
                ORDER BY Id ASC
                LIMIT $max;
                """;
            cmd.Parameters.AddWithValue("$max", max);
            var outList = new List<MetricSample>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                ct.ThrowIfCancellationRequested();
                outList.Add(new MetricSample
                {
                    Id = reader.GetInt64(0),
                    AgentId = reader.IsDBNull(1) ? null : reader.GetString(1),
                    WorkflowId = reader.IsDBNull(2) ? null : reader.GetString(2),
                    RunId = reader.IsDBNull(3) ? null : reader.GetString(3),
                    Name = reader.GetString(4),
                    Value = reader.GetDouble(5),
                    Unit = reader.IsDBNull(6) ? null : reader.GetString(6),
                    TagsJson = reader.IsDBNull(7) ? "{}" : reader.GetString(7),
                    TimestampUtc = DateTime.Parse(reader.GetString(8), null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime(),
                    ReceivedAtUtc = DateTime.Parse(reader.GetString(9), null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime(),
                });
            }
            return Task.FromResult<IReadOnlyList<MetricSample>>(outList);
        }
    }

    /// <summary>
    /// Stamps every given Id with one shared sync time in a single transaction. An empty list
    /// returns without opening a connection.
    /// </summary>
    public Task MarkSyncedAsync(IReadOnlyList<long> ids, CancellationToken ct = default)
    {
        if (ids.Count == 0) return Task.CompletedTask;
        var ts = DateTime.UtcNow.ToString("O");
        lock (_lock)
        {
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // The IS NULL condition keeps the first sync time, so repeated or duplicate Ids leave
            // already-synced rows unchanged.
            cmd.CommandText = "UPDATE MetricSamples SET SyncedAtUtc = $ts WHERE Id = $id AND SyncedAtUtc IS NULL;";
            var pTs = cmd.Parameters.Add("$ts", SqliteType.Text);
            var pId = cmd.Parameters.Add("$id", SqliteType.Integer);
            pTs.Value = ts;
            foreach (var id in ids)
            {
                ct.ThrowIfCancellationRequested();
                pId.Value = id;
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads the untagged rollup rows of one size and folds them into the requested bucket width.
    /// With no parsable bucket, all rows fold into a single point.
    /// </summary>
    private MetricSeries QueryRollups(
        string name,
        DateTime from,
        DateTime to,
        string aggregation,
        string bucketSize,
        string? bucket,
        CancellationToken ct)
    {
        // The aggregation name is matched in upper case. A null value or an unknown name falls
        // through to the average.
        var agg = (aggregation ?? "AVG").Trim().ToUpperInvariant();
        lock (_lock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT BucketStart, SumValue, SampleCount, MinValue, MaxValue, LastValue, Unit
                FROM MetricRollups
                WHERE Name = $name AND BucketSize = $size
                  AND BucketStart >= $from AND BucketStart <= $to
                  AND TagsHash = ''
                ORDER BY BucketStart ASC;
                """;
            cmd.Parameters.AddWithValue("$name", name);
            cmd.Parameters.AddWithValue("$size", bucketSize);
            cmd.Parameters.AddWithValue("$from", from.ToString("O"));
            cmd.Parameters.AddWithValue("$to", to.ToString("O"));

            var points = new List<MetricPoint>();
            string? unit = null;
            // Rollup rows are merged into the bucket asked for, or into one point when none is.
            var span = ParseBucket(bucket);
            // Holds the running totals of the point that was added last, so the next row can be
            // merged into it when it falls in the same bucket.
            var open = (Key: DateTime.MinValue, Sum: 0d, Count: 0L, Min: 0d, Max: 0d);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                ct.ThrowIfCancellationRequested();
                var ts = DateTime.Parse(reader.GetString(0), null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime();
                var sum = reader.GetDouble(1);
                var count = reader.GetInt64(2);
                var min = reader.GetDouble(3);
                var max = reader.GetDouble(4);
                var last = reader.GetDouble(5);
                if (!reader.IsDBNull(6) && unit == null)
                    unit = reader.GetString(6);
                // With no bucket every row gets the same key, from, so all rows collapse into one
                // point.
                var key = span is null ? from : AlignBucket(ts, span.Value);
                // Rows arrive in time order, so a row with the same key always belongs to the last
                // point. That point is removed and rebuilt with the combined totals. For example,
                // a 15m bucket over minute rows at 10:00 (sum 6, count 3) and 10:01 (sum 4, count
                // 1) gives one 10:00 point with sum 10, count 4 and AVG 2.5.
                if (points.Count > 0 && open.Key == key)
                {
                    (sum, count, min, max) = (sum + open.Sum, count + open.Count, Math.Min(min, open.Min), Math.Max(max, open.Max));
                    points.RemoveAt(points.Count - 1);
                }
                open = (key, sum, count, min, max);

                // AVG is rebuilt as sum divided by count rather than as an average of averages.
                // LAST is the newest row's value because rows are read in ascending order.
                var v = agg switch
                {
                    "SUM" => sum,
                    "MIN" => min,
                    "MAX" => max,
                    "LAST" => last,
                    "COUNT" => count,
                    _ => count > 0 ? sum / count : 0d
                };
                // With a bucket the point is stamped at the bucket start. With no bucket it is
                // stamped at the timestamp of the latest row folded in.
                points.Add(new MetricPoint { TimestampUtc = span is null ? ts : key, Value = v });
            }

            return new MetricSeries
            {
                Name = name,
                Aggregation = aggregation ?? "AVG",
                Unit = unit,
                Points = points
            };
        }
    }

    /// <summary>
    /// The coarsest resolution whose rule holds wins. For example, bucket "5m" over one hour gives
    /// "1m", no bucket over three days gives "1h", "1d" over any window gives "1d", and "10s" over
    /// one hour returns false, so the query uses raw samples.
    /// </summary>
    private static bool TryPickRollupSize(string? bucket, DateTime from, DateTime to, out string size)
    {
        size = "";
        var span = to - from;
        var bucketSize = ParseBucket(bucket);
        if ((bucketSize != null && bucketSize.Value >= TimeSpan.FromDays(1)) || span >= TimeSpan.FromDays(14))
        {
            size = "1d";
            return true;
        }
        if ((bucketSize != null && bucketSize.Value >= TimeSpan.FromHours(1)) || span >= TimeSpan.FromDays(2))
        {
            size = "1h";
            return true;
        }
        if ((bucketSize != null && bucketSize.Value >= TimeSpan.FromMinutes(1)) || span >= TimeSpan.FromHours(3))
        {
            size = "1m";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Rescans every raw row older than the cutoff on each pass, not only rows added since the last
    /// pass, and recomputes whole buckets. UpsertRollup then decides whether a recomputed bucket
    /// replaces the stored one.
    /// </summary>
    private void CompactRawIntoRollups(SqliteConnection conn, SqliteTransaction tx, string bucketSize, TimeSpan bucket,
        DateTime beforeUtc, CancellationToken ct)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            SELECT Name, TimestampUtc, Value, Unit FROM MetricSamples
            WHERE TimestampUtc < $before
            ORDER BY Name, TimestampUtc;
            """;
        cmd.Parameters.AddWithValue("$before", beforeUtc.ToString("O"));

        // The key has no tags or agent, so every tag combination and agent of a metric folds into
        // one series, stored with an empty TagsHash.
        var agg = new Dictionary<(string Name, DateTime Start), (double Sum, long Count, double Min, double Max, double Last, string? Unit)>();

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            ct.ThrowIfCancellationRequested();
            var name = reader.GetString(0);
            var ts = DateTime.Parse(reader.GetString(1), null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime();
            var value = reader.GetDouble(2);
            var unit = reader.IsDBNull(3) ? null : reader.GetString(3);
            var start = AlignBucket(ts, bucket);

            var key = (name, start);
            if (!agg.TryGetValue(key, out var cur))
            {
                // The first value of a bucket seeds every field; count starts at 1.
                agg[key] = (value, 1, value, value, value, unit);
                continue;
            }
            // Rows are ordered by name and then time, so the current value is the latest one seen
            // and becomes Last.
            agg[key] = (
                cur.Sum + value,
                cur.Count + 1,
                Math.Min(cur.Min, value),
                Math.Max(cur.Max, value),
                value,
                cur.Unit ?? unit);
        }

        foreach (var kv in agg)
        {
            var (name, start) = kv.Key;
            var (sum, count, min, max, last, unit) = kv.Value;
            UpsertRollup(conn, tx, name, start, bucketSize, sum, count, min, max, last, unit);
        }
    }

    /// <summary>
    /// Folds finer rollup rows into the coarser size by aligning each row's start to the coarser
    /// bucket. Sums and counts add, and min and max combine, so an average can still be exact
    /// later.
    /// </summary>
    private void CompactRollups(SqliteConnection conn, SqliteTransaction tx, string fromSize, string toSize, TimeSpan toBucket,
        DateTime beforeUtc, CancellationToken ct)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            SELECT Name, BucketStart, SumValue, SampleCount, MinValue, MaxValue, LastValue, Unit
            FROM MetricRollups
            WHERE BucketSize = $size AND BucketStart < $before AND TagsHash = '';
            """;
        cmd.Parameters.AddWithValue("$size", fromSize);
        cmd.Parameters.AddWithValue("$before", beforeUtc.ToString("O"));

        var agg = new Dictionary<(string Name, DateTime Start), (double Sum, long Count, double Min, double Max, double Last, string? Unit)>();

        using (var reader = cmd.ExecuteReader())
        {
            while (reader.Read())
            {
                ct.ThrowIfCancellationRequested();
                var name = reader.GetString(0);
                var start = DateTime.Parse(reader.GetString(1), null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime();
                var sum = reader.GetDouble(2);
                var count = reader.GetInt64(3);
                var min = reader.GetDouble(4);
                var max = reader.GetDouble(5);
                var last = reader.GetDouble(6);
                var unit = reader.IsDBNull(7) ? null : reader.GetString(7);
                // For example, a minute row starting at 10:37 aligns to 10:00 in the hourly
                // bucket.
                var bucketStart = AlignBucket(start, toBucket);
                var key = (name, bucketStart);
                if (!agg.TryGetValue(key, out var cur))
                {
                    agg[key] = (sum, count, min, max, last, unit);
                    continue;
                }
                agg[key] = (
                    cur.Sum + sum,
                    cur.Count + count,
                    Math.Min(cur.Min, min),
                    Math.Max(cur.Max, max),
                    last,
                    cur.Unit ?? unit);
            }
        }

        foreach (var kv in agg)
        {
            var (name, start) = kv.Key;
            var (sum, count, min, max, last, unit) = kv.Value;
            UpsertRollup(conn, tx, name, start, toSize, sum, count, min, max, last, unit);
        }
    }

    /// <summary>
    /// A conflicting row is replaced only when the new count is at least the stored one. A minute
    /// bucket stored with count 60 is therefore kept when retention has removed 20 of its raw rows
    /// and a recompute sees only 40. A partial hour stored with count 30 is replaced when the full
    /// hour later gives 60.
    /// </summary>
    private static void UpsertRollup(
        SqliteConnection conn,
        SqliteTransaction tx,
        string name,
        DateTime start,
        string size,
        double sum,
        long count,
        double min,
        double max,
        double last,
        string? unit)
    {
        // Unit is only filled in when it is still NULL, so the first known unit stays.
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            INSERT INTO MetricRollups
                (Name, BucketStart, BucketSize, TagsHash, SumValue, SampleCount, MinValue, MaxValue, LastValue, Unit)
            VALUES ($name, $start, $size, '', $sum, $count, $min, $max, $last, $unit)
            ON CONFLICT(Name, BucketStart, BucketSize, TagsHash) DO UPDATE SET
                SumValue = CASE WHEN excluded.SampleCount >= SampleCount THEN excluded.SumValue ELSE SumValue END,
                SampleCount = MAX(SampleCount, excluded.SampleCount),
                MinValue = CASE WHEN excluded.SampleCount >= SampleCount THEN excluded.MinValue ELSE MinValue END,
                MaxValue = CASE WHEN excluded.SampleCount >= SampleCount THEN excluded.MaxValue ELSE MaxValue END,
                LastValue = CASE WHEN excluded.SampleCount >= SampleCount THEN excluded.LastValue ELSE LastValue END,
                Unit = COALESCE(Unit, excluded.Unit);
            """;
        cmd.Parameters.AddWithValue("$name", name);
        cmd.Parameters.AddWithValue("$start", start.ToString("O"));
        cmd.Parameters.AddWithValue("$size", size);
        cmd.Parameters.AddWithValue("$sum", sum);
        cmd.Parameters.AddWithValue("$count", count);
        cmd.Parameters.AddWithValue("$min", min);
        cmd.Parameters.AddWithValue("$max", max);
        cmd.Parameters.AddWithValue("$last", last);
        cmd.Parameters.AddWithValue("$unit", (object?)unit ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Unsynced rows are never deleted here, whatever their age.
    /// </summary>
    private static void DeleteSyncedRawOlderThan(SqliteConnection conn, SqliteTransaction tx, DateTime cutoff)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            DELETE FROM MetricSamples
            WHERE TimestampUtc < $cutoff
              AND SyncedAtUtc IS NOT NULL;
            """;
        cmd.Parameters.AddWithValue("$cutoff", cutoff.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    private static void DeleteOlderThan(SqliteConnection conn, SqliteTransaction tx, string table, string column, DateTime cutoff)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"DELETE FROM {table} WHERE {column} < $cutoff;";
        cmd.Parameters.AddWithValue("$cutoff", cutoff.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes only rollups of the given size, so each resolution keeps its own retention window.
    /// </summary>
    private static void DeleteRollupsOlderThan(SqliteConnection conn, SqliteTransaction tx, string size, DateTime cutoff)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "DELETE FROM MetricRollups WHERE BucketSize = $size AND BucketStart < $cutoff;";
        cmd.Parameters.AddWithValue("$size", size);
        cmd.Parameters.AddWithValue("$cutoff", cutoff.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Expects the columns in the order Id, Name, DefinitionJson, UpdatedAtUtc, as both dashboard
    /// SELECTs return them.
    /// </summary>
    private static DashboardDefinition ReadDashboard(SqliteDataReader reader)
        => new()
        {
            Id = reader.GetString(0),
            Name = reader.GetString(1),
            DefinitionJson = reader.GetString(2),
            UpdatedAtUtc = DateTime.Parse(reader.GetString(3), null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime(),
        };

    /// <summary>
    /// Every filter key must be present in the tag JSON and equal its value, ignoring case. No
    /// filters means every row matches.
    /// </summary>
    private static bool MatchesTags(string? tagsJson, IReadOnlyDictionary<string, string>? filters)
    {
        if (filters is null || filters.Count == 0) return true;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(string.IsNullOrWhiteSpace(tagsJson) ? "{}" : tagsJson!);
            foreach (var (key, value) in filters)
            {
                if (!doc.RootElement.TryGetProperty(key, out var prop)) return false;
                // String values are compared without quotes and numbers by their raw text. For
                // example, tags {"region":"EU"} match the filter region=eu, but 5.0 does not match
                // "5".
                if (!string.Equals(prop.ToString(), value, StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }
        catch
        {
            // Tags that fail to parse make the row not match, so it is dropped from a filtered
            // query.
            return false;
        }
    }

    /// <summary>
    /// Turns time-ordered raw rows into points. With no parsable bucket, the whole window becomes
    /// one point; otherwise there is one point per aligned bucket, in time order.
    /// </summary>
    internal static IReadOnlyList<MetricPoint> Aggregate(List<(DateTime Ts, double Value)> rows, string? aggregation, string? bucket)
    {
        if (rows.Count == 0) return Array.Empty<MetricPoint>();
        var agg = (aggregation ?? "AVG").Trim().ToUpperInvariant();
        var bucketSize = ParseBucket(bucket);
        // No bucket → reduce whole window to one summary point.
        if (bucketSize is null)
        {
            var reduced = Reduce(rows.Select(r => r.Value).ToList(), agg);
            // The single summary point is stamped with the last row's time, which is the newest
            // because rows arrive in ascending order.
            return new[] { new MetricPoint { TimestampUtc = rows.Last().Ts, Value = reduced } };
        }
        // For example, a 5m bucket puts values at 10:01 and 10:04 into the 10:00 group and a value
        // at 10:06 into the 10:05 group.
        var groups = rows
            .GroupBy(r => AlignBucket(r.Ts, bucketSize.Value))
            .OrderBy(g => g.Key);
        var outPoints = new List<MetricPoint>();
        foreach (var g in groups)
        {
            var vals = g.Select(x => x.Value).ToList();
            outPoints.Add(new MetricPoint { TimestampUtc = g.Key, Value = Reduce(vals, agg) });
        }
        return outPoints;
    }

    /// <summary>
    /// Callers pass only non-empty lists, so Min, Max, Average and the last-element index cannot
    /// meet an empty list. Any name not listed is averaged.
    /// </summary>
    private static double Reduce(List<double> values, string agg) => agg switch
    {
        "SUM" => values.Sum(),
        "MIN" => values.Min(),
        "MAX" => values.Max(),
        "COUNT" => values.Count,
        "LAST" => values[^1],
        _ => values.Average(),
    };

    /// <summary>
    /// Reads an integer followed by a unit. Anything else, including blank text, returns null,
    /// which callers treat as no bucket.
    /// </summary>
    private static TimeSpan? ParseBucket(string? bucket)
    {
        if (string.IsNullOrWhiteSpace(bucket)) return null;
        // Accept "10s" / "1m" / "5m" / "1h" / "1d" / "500ms"
        var s = bucket.Trim().ToLowerInvariant();
        // "ms" is checked before 's' because "500ms" also ends in 's', and "500m" would then fail
        // to parse, returning null instead of 500 milliseconds.
        if (s.EndsWith("ms") && int.TryParse(s[..^2], out var ms)) return TimeSpan.FromMilliseconds(ms);
        if (s.EndsWith('s') && int.TryParse(s[..^1], out var sec)) return TimeSpan.FromSeconds(sec);
        if (s.EndsWith('m') && int.TryParse(s[..^1], out var min)) return TimeSpan.FromMinutes(min);
        if (s.EndsWith('h') && int.TryParse(s[..^1], out var hr)) return TimeSpan.FromHours(hr);
        if (s.EndsWith('d') && int.TryParse(s[..^1], out var day)) return TimeSpan.FromDays(day);
        return null;
    }

    /// <summary>
    /// Floors the time to a whole multiple of the bucket counted from DateTime's zero tick. That
    /// aligns days to UTC midnight and hours to the full hour; for example, 10:47:30 with a 5m
    /// bucket gives 10:45:00.
    /// </summary>
    private static DateTime AlignBucket(DateTime ts, TimeSpan bucket)
    {
        var t = ts.ToUniversalTime();
        var ticks = t.Ticks - (t.Ticks % bucket.Ticks);
        return new DateTime(ticks, DateTimeKind.Utc);
    }
}
