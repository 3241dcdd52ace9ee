/*
 * Stores workflow jobs and dead-letter entries in a SQLite database file, one Jobs row per job
 * keyed by its id. The constructor creates the tables and indexes first; after that, each public
 * method opens its own connection through Open, runs parameterized SQL and disposes the connection
 * when it returns. BindJob writes a job's fields as parameters and MapJob reads them back, so both
 * must agree on the encodings: enum names for State, round-trip "O" timestamps, and JSON text. A
 * partial unique index on workflow and idempotency key lets CreateAsync return an already active
 * job instead of inserting a second one, and GetByIdempotencyKeyAsync uses the same state filter
 * to find that job.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Dalsavik.Core.Engine;

namespace Dalsavik.Runtime.Persistence;

public sealed class SqliteRuntimeJobStore : IJobStore
{
    private readonly string _connectionString;

    public SqliteRuntimeJobStore(string dbPath)
    {
        // Default Timeout sets the command timeout in seconds; waiting on a locked database is
        // handled separately by busy_timeout in ConfigureConcurrency.
        _connectionString = $"Data Source={dbPath};Default Timeout=30";
        // Runs synchronously in the constructor, so the tables and indexes exist before any async
        // method is called.
        EnsureSchema();
    }

    private void EnsureSchema()
    {
        using var conn = Open();
        // The unique index is dropped and recreated on each construction, so its WHERE clause
        // always matches this text. It allows only one job per (WorkflowId, IdempotencyKey) whose
        // state is not Failed, Cancelled or DeadLettered; rows with a NULL key are left out. The
        // two RunId expression indexes use exactly the expressions in GetByRunIdAsync, which
        // SQLite needs before it can use them.
        Exec(conn, @"CREATE TABLE IF NOT EXISTS Jobs (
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
CREATE INDEX IF NOT EXISTS IX_Jobs_RunId       ON Jobs(json_extract(ExecutionContextJson,'$.runId'));
CREATE INDEX IF NOT EXISTS IX_Jobs_RunId_Legacy ON Jobs(json_extract(ExecutionContextJson,'$.RunId'));
CREATE INDEX IF NOT EXISTS IX_Jobs_WorkflowId_IdempotencyKey ON Jobs(WorkflowId, IdempotencyKey);
DROP INDEX IF EXISTS IX_Jobs_WorkflowId_IdempotencyKey_Active;
CREATE UNIQUE INDEX IF NOT EXISTS IX_Jobs_WorkflowId_IdempotencyKey_Active
ON Jobs(WorkflowId, IdempotencyKey)
WHERE IdempotencyKey IS NOT NULL AND State NOT IN ('Failed','Cancelled','DeadLettered');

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
CREATE INDEX IF NOT EXISTS IX_DLQ_WorkflowId ON DeadLetterQueue(WorkflowId);");
        // WAL mode is stored in the database file, but busy_timeout applies per connection, so
        // Open repeats this on every connection.
        ConfigureConcurrency(conn);
    }

    public async Task<Job> CreateAsync(Job job)
    {
        await using var conn = Open();
        await using var cmd = conn.CreateCommand();
        // The column order here must line up with the parameter names that BindJob adds.
        cmd.CommandText = @"INSERT INTO Jobs
  (JobId,WorkflowId,WorkflowName,State,TriggerPayload,StepResults,
   AttemptNumber,IdempotencyKey,ErrorMessage,
   PendingApprovalNodeId,PendingArmNodeId,ExecutionContextJson,
   CreatedAt,StartedAt,CompletedAt,UpdatedAt)
VALUES
  ($jobId,$wfId,$wfName,$state,$tp,$sr,$att,$ik,$err,
   $panId,$parmId,$ctxJson,
   $cat,$sat,$cmpat,$uat);";
        BindJob(cmd, job);
        try
        {
            await cmd.ExecuteNonQueryAsync();
            // Returns the same instance it was given; no values are generated by the database for
            // Jobs.
            return job;
        }
        catch (SqliteException ex) when (IsIdempotencyConflict(ex) && !string.IsNullOrEmpty(job.IdempotencyKey))
        {
            // A conflicting row can still come back null here, for example when it moved to Failed,
            // Cancelled or DeadLettered after the insert failed; in that case the original exception
            // is rethrown rather than hidden.
            var existing = await GetByIdempotencyKeyAsync(job.WorkflowId, job.IdempotencyKey!);
            // Example: two creates for workflow 5 with key "k". The second insert violates the
            // unique index, and this lookup returns the first, still active job, so callers must
            // use the returned job rather than the one they passed in.
            if (existing is not null) return existing;
            throw;
        }
    }

    public async Task<Job?> GetAsync(string jobId)
    {
        await using var conn = Open();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM Jobs WHERE JobId=$id;";
        cmd.Parameters.AddWithValue("$id", jobId);
        await using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? MapJob(r) : null;
    }

    public async Task<Job?> GetByRunIdAsync(string runId)
    {
        await using var conn = Open();
        await using var cmd = conn.CreateCommand();
        // Matches either the job id itself or a runId stored in the context JSON under camelCase
        // or PascalCase. If several rows match, the one with the latest CreatedAt text wins.
        cmd.CommandText = @"SELECT * FROM Jobs
WHERE JobId = $runId
   OR json_extract(ExecutionContextJson,'$.runId') = $runId
   OR json_extract(ExecutionContextJson,'$.RunId') = $runId
ORDER BY CreatedAt DESC
LIMIT 1;";
        cmd.Parameters.AddWithValue("$runId", runId);
        await using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? MapJob(r) : null;
    }

    public async Task<Job?> GetByIdempotencyKeyAsync(int workflowId, string key)
    {
        await using var conn = Open();
        await using var cmd = conn.CreateCommand();
        // The state filter repeats the unique index's WHERE clause, so this finds the one row that
        // can block an insert. Jobs in terminal states release their key and are not returned.
        cmd.CommandText = @"SELECT * FROM Jobs
WHERE WorkflowId = $wfId
  AND IdempotencyKey = $key
  AND State NOT IN ('Failed','Cancelled','DeadLettered')
ORDER BY CreatedAt DESC LIMIT 1;";
        cmd.Parameters.AddWithValue("$wfId", workflowId);
        cmd.Parameters.AddWithValue("$key", key);
        await using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? MapJob(r) : null;
    }

    public async Task<IReadOnlyList<Job>> ListAsync(int? workflowId = null, JobState? state = null, int limit = 100)
    {
        await using var conn = Open();
        await using var cmd = conn.CreateCommand();

        var where = new List<string>();
        // Filters are gathered as SQL fragments with bound values, so only fixed column names ever
        // enter the command text.
        if (workflowId.HasValue) { where.Add("WorkflowId=$wfId"); cmd.Parameters.AddWithValue("$wfId", workflowId.Value); }
        // States are compared by enum name, the same text BindJob stores.
        if (state.HasValue) { where.Add("State=$state"); cmd.Parameters.AddWithValue("$state", state.Value.ToString()); }

        // With no filters the WHERE clause is left out. Sorting on CreatedAt compares the stored
        // "O" strings as text.
        cmd.CommandText = $"SELECT * FROM Jobs {(where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : "")} ORDER BY CreatedAt DESC LIMIT $limit;";
        cmd.Parameters.AddWithValue("$limit", limit);

        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<Job>();
        while (await r.ReadAsync()) list.Add(MapJob(r));
        return list;
    }

    public async Task UpdateAsync(Job job)
    {
        // Set before binding, so the caller's object also carries the new timestamp after the
        // call.
        job.UpdatedAt = DateTime.UtcNow;
        await using var conn = Open();
        await using var cmd = conn.CreateCommand();
        // CreatedAt is not in the SET list, so it keeps its inserted value even though BindJob
        // binds $cat. COALESCE keeps the stored WorkflowId or WorkflowName only when the bound
        // value is SQL NULL.
        cmd.CommandText = @"UPDATE Jobs SET
  WorkflowId=COALESCE($wfId,WorkflowId),
  WorkflowName=COALESCE($wfName,WorkflowName),
  State=$state,
  TriggerPayload=$tp, StepResults=$sr,
  AttemptNumber=$att, IdempotencyKey=$ik,
  ErrorMessage=$err, PendingApprovalNodeId=$panId, PendingArmNodeId=$parmId,
  ExecutionContextJson=$ctxJson,
  StartedAt=$sat, CompletedAt=$cmpat, UpdatedAt=$uat
WHERE JobId=$jobId;";
        BindJob(cmd, job);
        // The affected-row count is not checked, so an unknown JobId changes nothing and raises
        // nothing.
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<IReadOnlyList<DeadLetterEntry>> GetDeadLetterAsync(int? workflowId = null, int limit = 50)
    {
        await using var conn = Open();
        await using var cmd = conn.CreateCommand();
        // Two fixed query texts are used instead of built fragments; $limit is bound in both.
        if (workflowId.HasValue)
        {
            cmd.CommandText = "SELECT * FROM DeadLetterQueue WHERE WorkflowId=$wfId ORDER BY CreatedAt DESC LIMIT $limit;";
            cmd.Parameters.AddWithValue("$wfId", workflowId.Value);
        }
        else
        {
            cmd.CommandText = "SELECT * FROM DeadLetterQueue ORDER BY CreatedAt DESC LIMIT $limit;";
        }
        cmd.Parameters.AddWithValue("$limit", limit);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<DeadLetterEntry>();
        // StepId, StepType and ErrorMessage may be NULL and become null. Id, JobId, Payload and
        // CreatedAt are read as non-null, matching their columns.
        while (await r.ReadAsync())
            list.Add(new DeadLetterEntry
            {
                Id = r.GetInt64(r.GetOrdinal("Id")),
                JobId = r.GetString(r.GetOrdinal("JobId")),
                WorkflowId = r.GetInt32(r.GetOrdinal("WorkflowId")),
                StepId = r.IsDBNull(r.GetOrdinal("StepId")) ? null : r.GetString(r.GetOrdinal("StepId")),
                StepType = r.IsDBNull(r.GetOrdinal("StepType")) ? null : r.GetString(r.GetOrdinal("StepType")),
                Payload = r.GetString(r.GetOrdinal("Payload")),
                ErrorMessage = r.IsDBNull(r.GetOrdinal("ErrorMessage")) ? null : r.GetString(r.GetOrdinal("ErrorMessage")),
                AttemptNumber = r.GetInt32(r.GetOrdinal("AttemptNumber")),
                CreatedAt = DateTime.Parse(r.GetString(r.GetOrdinal("CreatedAt"))),
            });
        return list;
    }

    public async Task PushDeadLetterAsync(DeadLetterEntry entry)
    {
        await using var conn = Open();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO DeadLetterQueue
  (JobId,WorkflowId,StepId,StepType,Payload,ErrorMessage,AttemptNumber,CreatedAt)
VALUES
  ($jobId,$wfId,$stepId,$stepType,$payload,$err,$att,$cat);";
        // Id is not supplied; AUTOINCREMENT assigns it, and the value is not read back into the
        // entry.
        cmd.Parameters.AddWithValue("$jobId", entry.JobId);
        cmd.Parameters.AddWithValue("$wfId", entry.WorkflowId);
        // AddWithValue needs an object for SQL NULL, so null strings are replaced with
        // DBNull.Value.
        cmd.Parameters.AddWithValue("$stepId", (object?)entry.StepId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$stepType", (object?)entry.StepType ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$payload", entry.Payload);
        cmd.Parameters.AddWithValue("$err", (object?)entry.ErrorMessage ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$att", entry.AttemptNumber);
        // Uses the same round-trip format as the Jobs timestamps so that ordering by CreatedAt as
        // text works the same way.
        cmd.Parameters.AddWithValue("$cat", entry.CreatedAt.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DeleteDeadLetterAsync(long id)
    {
        await using var conn = Open();
        await using var cmd = conn.CreateCommand();
        // An unknown id deletes no rows and raises nothing.
        cmd.CommandText = "DELETE FROM DeadLetterQueue WHERE Id=$id;";
        cmd.Parameters.AddWithValue("$id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    // ---- helpers ----

    private static bool IsIdempotencyConflict(SqliteException ex)
        => ex.SqliteErrorCode == 19 // SQLITE_CONSTRAINT
           || ex.SqliteExtendedErrorCode == 2067 // SQLITE_CONSTRAINT_UNIQUE
           || ex.Message.Contains("IX_Jobs_WorkflowId_IdempotencyKey_Active", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every call gets a new connection that the caller disposes, so no connection or transaction
    /// is shared between methods.
    /// </summary>
    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        // Applies busy_timeout to this connection, so writers wait up to 30 seconds on a lock
        // instead of failing at once.
        ConfigureConcurrency(conn);
        return conn;
    }

    private static void ConfigureConcurrency(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=30000;";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs every statement in the text, which EnsureSchema relies on to apply its whole schema
    /// script in one call.
    /// </summary>
    private static void Exec(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The parameter names are shared by CreateAsync and UpdateAsync; each statement uses the names
    /// it needs.
    /// </summary>
    private static void BindJob(SqliteCommand cmd, Job job)
    {
        cmd.Parameters.AddWithValue("$jobId", job.JobId);
        cmd.Parameters.AddWithValue("$wfId", job.WorkflowId);
        cmd.Parameters.AddWithValue("$wfName", job.WorkflowName);
        // Stored as the enum name, which is the form the literal states in the index and in the
        // queries expect.
        cmd.Parameters.AddWithValue("$state", job.State.ToString());
        // A null payload becomes "{}" and null step results become "[]". Column defaults apply
        // only to columns left out of an INSERT, so binding NULL here would break NOT NULL.
        cmd.Parameters.AddWithValue("$tp", job.TriggerPayload ?? "{}");
        cmd.Parameters.AddWithValue("$sr", job.StepResults ?? "[]");
        cmd.Parameters.AddWithValue("$att", job.AttemptNumber);
        // The nullable columns get SQL NULL, which also keeps a job without a key out of the
        // unique index.
        cmd.Parameters.AddWithValue("$ik", (object?)job.IdempotencyKey ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$err", (object?)job.ErrorMessage ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$panId", (object?)job.PendingApprovalNodeId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$parmId", (object?)job.PendingArmNodeId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ctxJson", (object?)job.ExecutionContextJson ?? DBNull.Value);
        // "O" gives ISO 8601 round-trip text that DateTime.Parse in MapJob reads back.
        cmd.Parameters.AddWithValue("$cat", job.CreatedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$sat", job.StartedAt?.ToString("O") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$cmpat", job.CompletedAt?.ToString("O") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$uat", job.UpdatedAt.ToString("O"));
    }

    private static Job MapJob(IDataRecord r)
    {
        // If the stored text is not a JobState name, TryParse fails and state keeps the enum's
        // default (zero) value instead of throwing. A NULL state is read as "Pending".
        Enum.TryParse<JobState>(r.IsDBNull(r.GetOrdinal("State")) ? "Pending" : r.GetString(r.GetOrdinal("State")), out var state);
        // Nullable text columns become null. WorkflowName, TriggerPayload and StepResults fall
        // back to "", "{}" and "[]" to match BindJob and the schema defaults.
        return new Job
        {
            JobId = r.GetString(r.GetOrdinal("JobId")),
            WorkflowId = r.GetInt32(r.GetOrdinal("WorkflowId")),
            WorkflowName = r.IsDBNull(r.GetOrdinal("WorkflowName")) ? string.Empty : r.GetString(r.GetOrdinal("WorkflowName")),
            State = state,
            TriggerPayload = r.IsDBNull(r.GetOrdinal("TriggerPayload")) ? "{}" : r.GetString(r.GetOrdinal("TriggerPayload")),
            StepResults = r.IsDBNull(r.GetOrdinal("StepResults")) ? "[]" : r.GetString(r.GetOrdinal("StepResults")),
            AttemptNumber = r.GetInt32(r.GetOrdinal("AttemptNumber")),
            IdempotencyKey = r.IsDBNull(r.GetOrdinal("IdempotencyKey")) ? null : r.GetString(r.GetOrdinal("IdempotencyKey")),
            ErrorMessage = r.IsDBNull(r.GetOrdinal("ErrorMessage")) ? null : r.GetString(r.GetOrdinal("ErrorMessage")),
            PendingApprovalNodeId = r.IsDBNull(r.GetOrdinal("PendingApprovalNodeId")) ? null : r.GetString(r.GetOrdinal("PendingApprovalNodeId")),
            PendingArmNodeId = r.IsDBNull(r.GetOrdinal("PendingArmNodeId")) ? null : r.GetString(r.GetOrdinal("PendingArmNodeId")),
            ExecutionContextJson = r.IsDBNull(r.GetOrdinal("ExecutionContextJson")) ? null : r.GetString(r.GetOrdinal("ExecutionContextJson")),
            CreatedAt = DateTime.Parse(r.GetString(r.GetOrdinal("CreatedAt"))),
            StartedAt = r.IsDBNull(r.GetOrdinal("StartedAt")) ? null : DateTime.Parse(r.GetString(r.GetOrdinal("StartedAt"))),
            CompletedAt = r.IsDBNull(r.GetOrdinal("CompletedAt")) ? null : DateTime.Parse(r.GetString(r.GetOrdinal("CompletedAt"))),
            UpdatedAt = DateTime.Parse(r.GetString(r.GetOrdinal("UpdatedAt"))),
        };
    }

    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };
}
