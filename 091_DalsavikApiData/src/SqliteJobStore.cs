/*
 * Stores workflow jobs and dead-letter entries in a SQLite database through the IJobStore
 * operations. The constructor resolves the database path, builds the connection string and runs
 * EnsureSchema once, so the tables, migrated columns and indexes exist before any other call.
 * Every public method opens its own connection through Open, runs one parameterised command and
 * disposes the connection. BindJob fills the shared parameter set for both the insert and the
 * update, and MapJob and MapDlq turn rows back into objects, so a column change must be made in
 * the schema, the SQL texts, BindJob and the mapper together.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Data;

/// <summary>
/// SQLite-backed implementation of <see cref="IJobStore"/>.
/// </summary>
public class SqliteJobStore : IJobStore
{
    /// <summary>
    /// Built once in the constructor and reused by every Open call; Default Timeout=30 sets how
    /// many seconds a command waits before giving up.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<SqliteJobStore> _logger;

    /// <summary>
    /// Runs schema setup synchronously, so a missing or unwritable database fails here rather than
    /// on the first job call.
    /// </summary>
    public SqliteJobStore(IConfiguration configuration, ILogger<SqliteJobStore> logger)
    {
        var dbPath = SqlitePathResolver.Resolve(configuration);
        _connectionString = $"Data Source={dbPath};Default Timeout=30";
        _logger = logger;
        EnsureSchema();
    }

    // ── Schema ────────────────────────────────────────────────────────────────

    private void EnsureSchema()
    {
        using var conn = Open();

        Exec(conn, """
            CREATE TABLE IF NOT EXISTS Jobs (
                JobId                 TEXT PRIMARY KEY,
                WorkflowId            INTEGER NOT NULL,
                WorkflowName          TEXT    NOT NULL DEFAULT '',
                State                 TEXT    NOT NULL,
                TriggerPayload        TEXT    NOT NULL DEFAULT '{}',
                StepResults           TEXT    NOT NULL DEFAULT '[]',
                AttemptNumber         INTEGER NOT NULL DEFAULT 0,
                IdempotencyKey        TEXT,
                ErrorMessage          TEXT,
                PendingApprovalNodeId TEXT,
                PendingArmNodeId      TEXT,
                ExecutionContextJson  TEXT,
                CreatedAt             TEXT    NOT NULL,
                StartedAt             TEXT,
                CompletedAt           TEXT,
                UpdatedAt             TEXT    NOT NULL
            );
            CREATE INDEX IF NOT EXISTS IX_Jobs_WorkflowId ON Jobs(WorkflowId);
            CREATE INDEX IF NOT EXISTS IX_Jobs_State      ON Jobs(State);

            CREATE TABLE IF NOT EXISTS DeadLetterQueue (
                Id            INTEGER PRIMARY KEY AUTOINCREMENT,
                JobId         TEXT    NOT NULL,
                WorkflowId    INTEGER NOT NULL,
                StepId        TEXT,
                StepType      TEXT,
                Payload       TEXT    NOT NULL DEFAULT '{}',
                ErrorMessage  TEXT,
                AttemptNumber INTEGER NOT NULL DEFAULT 0,
                CreatedAt     TEXT    NOT NULL
            );
            CREATE INDEX IF NOT EXISTS IX_DLQ_WorkflowId ON DeadLetterQueue(WorkflowId);
            """);

        // Migration guards
        SafeMigrate(conn, "ALTER TABLE Jobs ADD COLUMN PendingApprovalNodeId TEXT;");
        // A freshly created Jobs table already has the first four of these columns, so they only
        // add something to a table made before those columns existed.
        SafeMigrate(conn, "ALTER TABLE Jobs ADD COLUMN PendingArmNodeId TEXT;");
        SafeMigrate(conn, "ALTER TABLE Jobs ADD COLUMN ExecutionContextJson TEXT;");
        SafeMigrate(conn, "ALTER TABLE Jobs ADD COLUMN WorkflowName TEXT NOT NULL DEFAULT '';");
        // WorkflowVersion is absent from CREATE TABLE and arrives only through this step, yet
        // CreateAsync, UpdateAsync and MapJob all use it, so this line must run before any job is
        // written or read.
        SafeMigrate(conn, "ALTER TABLE Jobs ADD COLUMN WorkflowVersion INTEGER NOT NULL DEFAULT 1;");

        // Idempotency indexes, and the run id indexes, which need the migrated ExecutionContextJson
        Exec(conn, """
            CREATE INDEX IF NOT EXISTS IX_Jobs_WorkflowId_IdempotencyKey ON Jobs(WorkflowId, IdempotencyKey);
            CREATE INDEX IF NOT EXISTS IX_Jobs_RunId       ON Jobs(json_extract(ExecutionContextJson,'$.runId'));
            CREATE INDEX IF NOT EXISTS IX_Jobs_RunId_Legacy ON Jobs(json_extract(ExecutionContextJson,'$.RunId'));
            """);
        // Failed, Cancelled and DeadLettered jobs are left out of this unique index, as they are
        // from CreateAsync's lookup, so their key can start a new job.
        Exec(conn, """
            DROP INDEX IF EXISTS IX_Jobs_WorkflowId_IdempotencyKey_Active;
            CREATE UNIQUE INDEX IF NOT EXISTS IX_Jobs_WorkflowId_IdempotencyKey_Active
            ON Jobs(WorkflowId, IdempotencyKey)
            WHERE IdempotencyKey IS NOT NULL AND State NOT IN ('Failed','Cancelled','DeadLettered');
            """);

        // Also runs on every connection made by Open, so each connection gets the same settings,
        // not only this setup connection.
        SqliteSchemaHelper.ConfigureConcurrency(conn);
    }

    // ── IJobStore ─────────────────────────────────────────────────────────────

    public async Task<Job> CreateAsync(Job job)
    {
        // Logged before the insert, so the line appears even when the insert then fails or is
        // answered by an existing job.
        _logger.LogDebug("[JobStore] CreateAsync jobId={JobId} workflowId={WorkflowId} state={State}",
            job.JobId, job.WorkflowId, job.State);

        using var conn = Open();
        using var cmd = conn.CreateCommand();

        cmd.CommandText = """
            INSERT INTO Jobs
              (JobId,WorkflowId,WorkflowName,WorkflowVersion,State,TriggerPayload,StepResults,
               AttemptNumber,IdempotencyKey,ErrorMessage,
               PendingApprovalNodeId,PendingArmNodeId,ExecutionContextJson,
               CreatedAt,StartedAt,CompletedAt,UpdatedAt)
            VALUES
              ($jobId,$wfId,$wfName,$wfVer,$state,$tp,$sr,$att,$ik,$err,
               $panId,$parmId,$ctxJson,
               $cat,$sat,$cmpat,$uat);
            """;

        BindJob(cmd, job);
        try
        {
            // With an idempotency key, the partial unique index rejects a second live job. For
            // example, workflow 7 with key "abc" and a Running job fails here, while workflow 7
            // with key "abc" and only a Failed job succeeds.
            await cmd.ExecuteNonQueryAsync();
            return job;
        }
        catch (SqliteException ex) when (IsIdempotencyConflict(ex) && !string.IsNullOrEmpty(job.IdempotencyKey))
        {
            // Concurrent insert raced this thread
            var existing = await GetByIdempotencyKeyAsync(job.WorkflowId, job.IdempotencyKey);
            // The caller's own job was not stored, so the returned job has a different JobId and
            // may be in any live state. The lookup can still miss, for example when the clashing
            // job has moved to Failed in between, or when the error came from some other
            // constraint.
            if (existing != null)
            {
                _logger.LogDebug("[JobStore] Idempotency conflict for workflow {WorkflowId} key '{Key}' — returning existing job {JobId}.",
                    job.WorkflowId, job.IdempotencyKey, existing.JobId);
                return existing;
            }
            // Rethrows the original exception, keeping its code and stack, for any case the lookup
            // cannot answer.
            throw;
        }
    }

    public async Task<Job?> GetAsync(string jobId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM Jobs WHERE JobId=$id;";
        cmd.Parameters.AddWithValue("$id", jobId);
        using var r = await cmd.ExecuteReaderAsync();
        // JobId is the primary key, so at most one row can match; reading nothing means no such
        // job.
        return await r.ReadAsync() ? MapJob(r) : null;
    }

    public async Task<Job?> GetByRunIdAsync(string runId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Match by JobId directly, or by runId embedded in ExecutionContextJson.
        // json_extract avoids LIKE false-positives on values containing % or _.
        cmd.CommandText = """
            SELECT * FROM Jobs
            WHERE JobId = $runId
               OR json_extract(ExecutionContextJson,'$.runId') = $runId
               OR json_extract(ExecutionContextJson,'$.RunId') = $runId
            ORDER BY CreatedAt DESC
            LIMIT 1;
            """;
        cmd.Parameters.AddWithValue("$runId", runId);
        using var r = await cmd.ExecuteReaderAsync();
        // When several rows match, for instance one whose JobId equals the value and another whose
        // context names it as its runId, the newest CreatedAt wins. That text order follows time
        // as long as all values share the same "O" form, for example all UTC ending in Z.
        return await r.ReadAsync() ? MapJob(r) : null;
    }

    /// <summary>Returns the latest job with a matching idempotency key, or null.
    /// Failed, Cancelled and DeadLettered jobs are NOT returned.</summary>
    public async Task<Job?> GetByIdempotencyKeyAsync(int workflowId, string key)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT * FROM Jobs
            WHERE WorkflowId = $wfId
              AND IdempotencyKey = $key
              AND State NOT IN ('Failed','Cancelled','DeadLettered')
            ORDER BY CreatedAt DESC
            LIMIT 1;
            """;
        // This filter repeats the WHERE clause of the partial unique index, so the row it finds is
        // the one that blocked an insert in CreateAsync.
        cmd.Parameters.AddWithValue("$wfId", workflowId);
        cmd.Parameters.AddWithValue("$key", key);
        using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? MapJob(r) : null;
    }

    public async Task<IReadOnlyList<Job>> ListAsync(
        int? workflowId = null, JobState? state = null, int limit = 100)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();

        var where = new List<string>();
        // Only fixed text goes into the WHERE list; the values are bound as parameters, so the
        // filter values never become part of the SQL.
        if (workflowId.HasValue) { where.Add("WorkflowId=$wfId"); cmd.Parameters.AddWithValue("$wfId", workflowId.Value); }
        // States are stored as enum names, so the filter compares against ToString() output,
        // matching what BindJob writes.
        if (state.HasValue) { where.Add("State=$state"); cmd.Parameters.AddWithValue("$state", state.Value.ToString()); }

        // For example, workflowId 5 and no state gives "SELECT * FROM Jobs WHERE WorkflowId=$wfId
        // ORDER BY CreatedAt DESC LIMIT $limit;", and with neither filter the WHERE part is left
        // out.
        cmd.CommandText = $"SELECT * FROM Jobs {(where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : "")} ORDER BY CreatedAt DESC LIMIT $limit;";
        cmd.Parameters.AddWithValue("$limit", limit);

        using var r = await cmd.ExecuteReaderAsync();
        var list = new List<Job>();
        while (await r.ReadAsync()) list.Add(MapJob(r));
        return list;
    }

    public async Task UpdateAsync(Job job)
    {
        _logger.LogDebug("[JobStore] UpdateAsync jobId={JobId} state={State}", job.JobId, job.State);
        // Sets the timestamp on the caller's object before binding, so the caller sees the same
        // UpdatedAt that is stored.
        job.UpdatedAt = DateTime.UtcNow;
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // JobId and CreatedAt are not changed; the row is found by JobId, and an unknown JobId
        // changes no row and raises nothing.
        cmd.CommandText = """
            UPDATE Jobs SET
              WorkflowId=$wfId, WorkflowName=$wfName, WorkflowVersion=$wfVer, State=$state, TriggerPayload=$tp,
              StepResults=$sr, AttemptNumber=$att, IdempotencyKey=$ik, ErrorMessage=$err,
              PendingApprovalNodeId=$panId, PendingArmNodeId=$parmId,
              ExecutionContextJson=$ctxJson,
              StartedAt=$sat, CompletedAt=$cmpat, UpdatedAt=$uat
            WHERE JobId=$jobId;
            """;
        BindJob(cmd, job);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<IReadOnlyList<DeadLetterEntry>> GetDeadLetterAsync(int? workflowId = null, int limit = 50)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Two fixed texts are used instead of building the clause, and $wfId is only added when
        // the filtered text needs it.
        cmd.CommandText = workflowId.HasValue
            ? "SELECT * FROM DeadLetterQueue WHERE WorkflowId=$wfId ORDER BY CreatedAt DESC LIMIT $limit;"
            : "SELECT * FROM DeadLetterQueue ORDER BY CreatedAt DESC LIMIT $limit;";
        if (workflowId.HasValue) cmd.Parameters.AddWithValue("$wfId", workflowId.Value);
        cmd.Parameters.AddWithValue("$limit", limit);

        using var r = await cmd.ExecuteReaderAsync();
        var list = new List<DeadLetterEntry>();
        while (await r.ReadAsync()) list.Add(MapDlq(r));
        return list;
    }

    public async Task PushDeadLetterAsync(DeadLetterEntry entry)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO DeadLetterQueue (JobId,WorkflowId,StepId,StepType,Payload,ErrorMessage,AttemptNumber,CreatedAt)
            VALUES ($jobId,$wfId,$sid,$st,$pl,$err,$att,$cat);
            """;
        cmd.Parameters.AddWithValue("$jobId", entry.JobId);
        cmd.Parameters.AddWithValue("$wfId", entry.WorkflowId);
        // Optional fields become DBNull so the nullable columns get SQL NULL rather than an empty
        // string.
        cmd.Parameters.AddWithValue("$sid", (object?)entry.StepId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$st", (object?)entry.StepType ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$pl", entry.Payload);
        cmd.Parameters.AddWithValue("$err", (object?)entry.ErrorMessage ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$att", entry.AttemptNumber);
        // Id is left out of the insert and taken from AUTOINCREMENT, so any Id on the entry is
        // ignored.
        cmd.Parameters.AddWithValue("$cat", entry.CreatedAt.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DeleteDeadLetterAsync(long id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // An unknown id deletes nothing and raises no error.
        cmd.CommandText = "DELETE FROM DeadLetterQueue WHERE Id=$id;";
        cmd.Parameters.AddWithValue("$id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static bool IsIdempotencyConflict(SqliteException ex)
    {
        // SQLITE_CONSTRAINT (19) is the base code, SQLITE_CONSTRAINT_UNIQUE (2067) the extended one.
        // We check both codes and the message for robustness.
        const int SQLITE_CONSTRAINT_UNIQUE = 2067;
        // Base code 19 belongs to every constraint kind, so a duplicate JobId or a NOT NULL
        // failure also matches. CreateAsync then depends on its key lookup to decide whether to
        // return a job or rethrow.
        return ex.SqliteErrorCode == 19
            || ex.SqliteExtendedErrorCode == SQLITE_CONSTRAINT_UNIQUE
            || ex.Message.Contains("IX_Jobs_WorkflowId_IdempotencyKey_Active", StringComparison.OrdinalIgnoreCase);
    }

    private SqliteConnection Open()
    {
        // Each call makes a new connection that the caller must dispose, which each public method
        // does with a using declaration.
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        SqliteSchemaHelper.ConfigureConcurrency(conn);
        return conn;
    }

    private static void Exec(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // Runs synchronously and executes the whole text, so the multi-statement schema blocks in
        // EnsureSchema are applied in one call.
        cmd.ExecuteNonQuery();
    }

    private void SafeMigrate(SqliteConnection conn, string sql)
    {
        // Sends each migration statement through the shared helper, one statement per call.
        SqliteSchemaHelper.SafeMigrate(conn, sql);
    }

    // Binds all Job properties to a command's named parameters.
    private static void BindJob(SqliteCommand cmd, Job j)
    {
        // The parameter names must match both the INSERT in CreateAsync and the UPDATE in
        // UpdateAsync, since both use this one binder.
        cmd.Parameters.AddWithValue("$jobId", j.JobId);
        cmd.Parameters.AddWithValue("$wfId", j.WorkflowId);
        cmd.Parameters.AddWithValue("$wfName", j.WorkflowName);
        cmd.Parameters.AddWithValue("$wfVer", j.WorkflowVersion);
        // Stored as the enum name, which MapJob reads back with Enum.Parse and which the state
        // lists in the index and queries compare against.
        cmd.Parameters.AddWithValue("$state", j.State.ToString());
        cmd.Parameters.AddWithValue("$tp", j.TriggerPayload);
        cmd.Parameters.AddWithValue("$sr", j.StepResults);
        cmd.Parameters.AddWithValue("$att", j.AttemptNumber);
        cmd.Parameters.AddWithValue("$ik", (object?)j.IdempotencyKey ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$err", (object?)j.ErrorMessage ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$panId", (object?)j.PendingApprovalNodeId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$parmId", (object?)j.PendingArmNodeId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ctxJson", (object?)j.ExecutionContextJson ?? DBNull.Value);
        // Round-trip "O" text keeps the DateTime Kind, so a UTC value ends in Z and a local one
        // carries its offset, and MapJob turns both back into UTC.
        cmd.Parameters.AddWithValue("$cat", j.CreatedAt.ToString("O"));
        // The ternary mixes string and DBNull, which both convert to object because AddWithValue
        // takes an object.
        cmd.Parameters.AddWithValue("$sat", j.StartedAt.HasValue ? j.StartedAt.Value.ToString("O") : DBNull.Value);
        cmd.Parameters.AddWithValue("$cmpat", j.CompletedAt.HasValue ? j.CompletedAt.Value.ToString("O") : DBNull.Value);
        cmd.Parameters.AddWithValue("$uat", j.UpdatedAt.ToString("O"));
    }

    /// <summary>
    /// Values from SQLite INTEGER columns come back as long, hence the Convert.ToInt32 calls; a
    /// State text that is not a JobState name makes Enum.Parse throw, so the whole read fails.
    /// </summary>
    private static Job MapJob(SqliteDataReader r) => new()
    {
        JobId = r["JobId"].ToString()!,
        WorkflowId = Convert.ToInt32(r["WorkflowId"]),
        WorkflowName = r["WorkflowName"].ToString() ?? string.Empty,
        WorkflowVersion = r["WorkflowVersion"] is long v ? (int)v : (r["WorkflowVersion"] != DBNull.Value ? Convert.ToInt32(r["WorkflowVersion"]) : 1),
        State = Enum.Parse<JobState>(r["State"].ToString()!),
        TriggerPayload = r["TriggerPayload"].ToString() ?? "{}",
        StepResults = r["StepResults"].ToString() ?? "[]",
        AttemptNumber = Convert.ToInt32(r["AttemptNumber"]),
        IdempotencyKey = r["IdempotencyKey"] as string,
        ErrorMessage = r["ErrorMessage"] as string,
        PendingApprovalNodeId = r["PendingApprovalNodeId"] as string,
        PendingArmNodeId = r["PendingArmNodeId"] as string,
        ExecutionContextJson = r["ExecutionContextJson"] as string,
        CreatedAt = DateTime.Parse(r["CreatedAt"].ToString()!, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
        StartedAt = r["StartedAt"] is string s && !string.IsNullOrEmpty(s) ? DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal) : null,
        CompletedAt = r["CompletedAt"] is string c && !string.IsNullOrEmpty(c) ? DateTime.Parse(c, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal) : null,
        UpdatedAt = DateTime.Parse(r["UpdatedAt"].ToString()!, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
    };

    /// <summary>
    /// Mirrors MapJob for the dead-letter table: the key is read as a long to match
    /// DeleteDeadLetterAsync, nullable text becomes null through the as-cast, and CreatedAt is
    /// parsed back to UTC the same way.
    /// </summary>
    private static DeadLetterEntry MapDlq(SqliteDataReader r) => new()
    {
        Id = Convert.ToInt64(r["Id"]),
        JobId = r["JobId"].ToString()!,
        WorkflowId = Convert.ToInt32(r["WorkflowId"]),
        StepId = r["StepId"] as string,
        StepType = r["StepType"] as string,
        Payload = r["Payload"].ToString() ?? "{}",
        ErrorMessage = r["ErrorMessage"] as string,
        AttemptNumber = Convert.ToInt32(r["AttemptNumber"]),
        CreatedAt = DateTime.Parse(r["CreatedAt"].ToString()!, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
    };
}
