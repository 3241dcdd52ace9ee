/*
 * Stores approval requests in a local SQLite file and offers async create, read, list, decide and
 * escalate operations on them. One lazily built instance holds the database path and a lock
 * object. Each data call runs on the thread pool, takes that lock (GetApprovalStatusAsync does so
 * through GetAsync), opens its own connection and disposes it before returning. Expiry is applied
 * when a record is read: a pending row whose ExpiresAt has passed is rewritten as rejected, both
 * in the database and in the copy returned. Decisions and escalations change only rows that are
 * still pending.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Dalsavik.Connectors.Business.Approval;

namespace Dalsavik.Connector.Business.Approval;

/// <summary>
/// Every timestamp is kept as a string. When Map builds a record, a NULL Description becomes "" and
/// a NULL ContextData becomes "{}", so those two fields are never null in records read from the
/// table.
/// </summary>
public sealed record ApprovalRecord(
    string ApprovalId,
    string Title,
    string? Description,
    string Approver,
    string Priority,
    string Category,
    string ContextData,
    string Status,
    string? Comments,
    string CreatedAt,
    string? ExpiresAt,
    string? DecidedAt,
    string? DecidedBy);

/// <summary>
/// When Ok is false, Record holds the row as it was read and ErrorMessage gives the reason.
/// DecideAsync returns null instead of this type when the id is not found.
/// </summary>
public sealed record ApprovalDecisionResult(
    bool Ok,
    ApprovalRecord? Record,
    string? ErrorMessage);

public sealed class ApprovalStore
{
    /// <summary>
    /// Lazy runs the constructor once. The constructor creates the directory and the schema, so the
    /// first access to Instance does disk I/O and may throw.
    /// </summary>
    private static readonly Lazy<ApprovalStore> _instance = new(() => new ApprovalStore());
    public static ApprovalStore Instance => _instance.Value;

    private readonly string _dbPath;
    /// <summary>
    /// Serialises all database work done through this instance. It is a plain in-process lock, so
    /// it does not coordinate other processes that open the same file.
    /// </summary>
    private readonly object _lock = new();

    private ApprovalStore()
    {
        // Directory.CreateDirectory does nothing if the folder already exists, so startup is
        // repeatable.
        var dir = Path.Combine(AppContext.BaseDirectory, "data");
        Directory.CreateDirectory(dir);
        _dbPath = Path.Combine(dir, "approvals.db");
        EnsureSchema();
    }

    /// <summary>
    /// Returns an open connection that the caller owns and must dispose. Every method here wraps it
    /// in a using.
    /// </summary>
    private SqliteConnection Open()
    {
        var conn = new SqliteConnection($"Data Source={_dbPath}");
        conn.Open();
        return conn;
    }

    private void EnsureSchema()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // IF NOT EXISTS makes repeated startups harmless. The two indexes match the Status and
        // Approver filters used in ListAsync.
        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS Approvals (
    ApprovalId   TEXT PRIMARY KEY,
    Title        TEXT NOT NULL,
    Description  TEXT,
    Approver     TEXT NOT NULL,
    Priority     TEXT NOT NULL DEFAULT 'normal',
    Category     TEXT NOT NULL DEFAULT 'general',
    ContextData  TEXT,
    Status       TEXT NOT NULL DEFAULT 'pending',
    Comments     TEXT,
    CreatedAt    TEXT NOT NULL,
    ExpiresAt    TEXT,
    DecidedAt    TEXT,
    DecidedBy    TEXT
);
CREATE INDEX IF NOT EXISTS IX_Approvals_Status ON Approvals(Status);
CREATE INDEX IF NOT EXISTS IX_Approvals_Approver ON Approvals(Approver);";
        cmd.ExecuteNonQuery();

        // CREATE TABLE IF NOT EXISTS leaves an existing table unchanged. This step adds DecidedBy
        // to a table that lacks it, because ReadOne and ListAsync select that column.
        TryAddColumn(conn, "DecidedBy", "TEXT");
    }

    private static void TryAddColumn(SqliteConnection conn, string column, string type)
    {
        using var check = conn.CreateCommand();
        check.CommandText = "SELECT COUNT(*) FROM pragma_table_info('Approvals') WHERE name = @name";
        check.Parameters.AddWithValue("@name", column);
        if (Convert.ToInt32(check.ExecuteScalar()) > 0)
            return;

        using var alter = conn.CreateCommand();
        // Identifiers in DDL cannot be bound as parameters, so they are interpolated. The only
        // call passes constant values.
        alter.CommandText = $"ALTER TABLE Approvals ADD COLUMN {column} {type}";
        alter.ExecuteNonQuery();
    }

    public Task CreateApprovalAsync(string approvalId, string title, string? description, string approver,
        string priority, string category, string? contextData, string createdAt, string? expiresAt)
    {
        return Task.Run(() =>
        {
            lock (_lock)
            {
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                // Status is always inserted as 'pending'. A duplicate ApprovalId breaks the
                // primary key, so ExecuteNonQuery throws and the returned task faults.
                cmd.CommandText = @"INSERT INTO Approvals (ApprovalId, Title, Description, Approver, Priority, Category, ContextData, Status, CreatedAt, ExpiresAt)
VALUES (@id, @title, @desc, @approver, @priority, @category, @context, 'pending', @created, @expires)";
                cmd.Parameters.AddWithValue("@id", approvalId);
                cmd.Parameters.AddWithValue("@title", title);
                cmd.Parameters.AddWithValue("@desc", (object?)description ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@approver", approver);
                cmd.Parameters.AddWithValue("@priority", priority);
                cmd.Parameters.AddWithValue("@category", category);
                cmd.Parameters.AddWithValue("@context", (object?)contextData ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@created", createdAt);
                // Both null and empty values are stored as NULL. ApplyExpiryIfNeeded skips such
                // rows, so they never expire.
                cmd.Parameters.AddWithValue("@expires", string.IsNullOrEmpty(expiresAt) ? DBNull.Value : expiresAt);
                cmd.ExecuteNonQuery();
            }
        });
    }

    public Task<ApprovalRecord?> GetAsync(string approvalId)
    {
        return Task.Run(() =>
        {
            approvalId = ApprovalSecurity.NormalizeApprovalId(approvalId);
            lock (_lock)
            {
                using var conn = Open();
                // Because expiry is applied here, a plain read can write to the table.
                return ReadOne(conn, approvalId, applyExpiry: true);
            }
        });
    }

    public Task<object?> GetApprovalStatusAsync(string approvalId)
    {
        return Task.Run<object?>(async () =>
        {
            approvalId = ApprovalSecurity.NormalizeApprovalId(approvalId);
            var r = await GetAsync(approvalId).ConfigureAwait(false);
            if (r is null) return null;
            // Null fields become empty strings. A missing id yields null rather than an object
            // with found set to false.
            return new
            {
                approvalId = r.ApprovalId,
                status = r.Status,
                decidedBy = r.DecidedBy ?? "",
                decidedAt = r.DecidedAt ?? "",
                comments = r.Comments ?? "",
                found = true
            };
        });
    }

    public Task<IReadOnlyList<ApprovalRecord>> ListAsync(string? approver = null, string? status = "pending", int maxResults = 50)
    {
        return Task.Run(() =>
        {
            // If the normalised status is blank, no Status filter is added and every status is
            // listed.
            status = ApprovalSecurity.NormalizeStatus(status);
            lock (_lock)
            {
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                var sql = @"SELECT ApprovalId, Title, Description, Approver, Priority, Category, ContextData,
       Status, Comments, CreatedAt, ExpiresAt, DecidedAt, DecidedBy
FROM Approvals
WHERE 1=1";
                if (!string.IsNullOrWhiteSpace(status))
                {
                    sql += " AND Status = @status";
                    // Statuses are written as lowercase literals, so the value is lowercased to
                    // match them.
                    cmd.Parameters.AddWithValue("@status", status.Trim().ToLowerInvariant());
                }
                if (!string.IsNullOrWhiteSpace(approver))
                {
                    // NOCASE compares ASCII letters without regard to case, so approver names
                    // match regardless of case.
                    sql += " AND Approver = @approver COLLATE NOCASE";
                    cmd.Parameters.AddWithValue("@approver", approver.Trim());
                }
                // CreatedAt is sorted as text. This gives chronological order only when every
                // value uses the same ISO-style format.
                sql += " ORDER BY CreatedAt DESC LIMIT @limit";
                // Clamp examples: 0 becomes 1, 1000 becomes 500, and 50 stays 50.
                cmd.Parameters.AddWithValue("@limit", Math.Clamp(maxResults, 1, 500));
                cmd.CommandText = sql;

                var list = new List<ApprovalRecord>();
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var record = Map(reader);
                    // The expiry UPDATE runs on the same connection while the reader is still
                    // open. A row selected as pending can therefore come back as rejected, even
                    // when the filter asked for pending.
                    if (ApplyExpiryIfNeeded(conn, record))
                    {
                        // This DecidedAt comes from a second clock reading, so it can differ
                        // slightly from the value MarkExpired stored.
                        record = record with
                        {
                            Status = "rejected",
                            Comments = "Auto-rejected: approval expired",
                            DecidedAt = DateTime.UtcNow.ToString("o")
                        };
                    }
                    list.Add(record);
                }
                return (IReadOnlyList<ApprovalRecord>)list;
            }
        });
    }

    public Task<ApprovalDecisionResult?> DecideAsync(string approvalId, string decision, string decidedBy, string? comments,
        ApproverDecisionContext? authorization = null)
    {
        return Task.Run(() =>
        {
            approvalId = ApprovalSecurity.NormalizeApprovalId(approvalId);
            comments = ApprovalSecurity.NormalizeComments(comments);
            // Trimming and lowercasing means " Approved" is accepted. A rejected value throws
            // inside Task.Run, so the task faults and no result is returned.
            var normalizedDecision = decision.Trim().ToLowerInvariant();
            if (normalizedDecision is not ("approved" or "rejected"))
                throw new ArgumentException("Decision must be 'approved' or 'rejected'.");

            lock (_lock)
            {
                using var conn = Open();
                // Expiry is applied first, so an overdue request falls into the already-decided
                // branch below and cannot be approved.
                var record = ReadOne(conn, approvalId, applyExpiry: true);
                if (record is null)
                    return null;

                if (record.Status != "pending")
                    return new ApprovalDecisionResult(false, record, "This approval has already been decided.");

                // Approver rules run only when a context is supplied with EnforceMatch set.
                // Headless mode checks the decidedBy string; otherwise the context's identity
                // fields are checked.
                if (authorization is not null && authorization.EnforceMatch)
                {
                    var allowed = authorization.Headless
                        ? ApprovalApproverRules.CanDecideHeadless(record.Approver, decidedBy)
                        : ApprovalApproverRules.CanDecide(
                            record.Approver,
                            authorization.UserId,
                            authorization.Email,
                            authorization.DisplayName,
                            authorization.Role);

                    if (!allowed)
                        return new ApprovalDecisionResult(false, record,
                            $"Only the designated approver ({record.Approver}) or a Supervisor/Admin can decide this request.");
                }

                var now = DateTime.UtcNow.ToString("o");
                using var cmd = conn.CreateCommand();
                // The pending guard catches a change made outside this lock between the read and
                // the update. In that case no row is affected and rows is 0.
                cmd.CommandText = @"UPDATE Approvals
SET Status = @status, Comments = @comments, DecidedAt = @decidedAt, DecidedBy = @decidedBy
WHERE ApprovalId = @id AND Status = 'pending'";
                cmd.Parameters.AddWithValue("@id", approvalId);
                cmd.Parameters.AddWithValue("@status", normalizedDecision);
                // Null comments are stored as an empty string, not NULL.
                cmd.Parameters.AddWithValue("@comments", comments ?? "");
                cmd.Parameters.AddWithValue("@decidedAt", now);
                cmd.Parameters.AddWithValue("@decidedBy", decidedBy);
                var rows = cmd.ExecuteNonQuery();
                if (rows == 0)
                    return new ApprovalDecisionResult(false, record, "This approval has already been decided.");

                // The row is re-read so the result carries the stored DecidedAt. Expiry is skipped
                // because the row is no longer pending.
                var updated = ReadOne(conn, approvalId, applyExpiry: false);
                return updated is null
                    ? null
                    : new ApprovalDecisionResult(true, updated, null);
            }
        });
    }

    public Task<object?> EscalateAsync(string approvalId, string newApprover, string reason)
    {
        return Task.Run<object?>(() =>
        {
            approvalId = ApprovalSecurity.NormalizeApprovalId(approvalId);

            lock (_lock)
            {
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT Approver, Status FROM Approvals WHERE ApprovalId = @id";
                cmd.Parameters.AddWithValue("@id", approvalId);
                using var reader = cmd.ExecuteReader();
                // A missing id and a row that is no longer pending both produce null, so callers
                // cannot tell the two apart.
                if (!reader.Read())
                    return null;

                var oldApprover = reader.GetString(0);
                var status = reader.GetString(1);
                // The reader must be closed before another command runs on the same connection.
                reader.Close();

                if (status != "pending")
                    return null;

                using var updateCmd = conn.CreateCommand();
                // No expiry check is made here, so a pending row past its ExpiresAt can still be
                // escalated. The reason replaces any existing Comments.
                updateCmd.CommandText = @"UPDATE Approvals SET Approver = @newApprover, Comments = @reason
WHERE ApprovalId = @id AND Status = 'pending'";
                updateCmd.Parameters.AddWithValue("@id", approvalId);
                updateCmd.Parameters.AddWithValue("@newApprover", newApprover);
                updateCmd.Parameters.AddWithValue("@reason", $"Escalated: {reason}");
                updateCmd.ExecuteNonQuery();

                return new
                {
                    approvalId,
                    newApprover,
                    oldApprover,
                    escalatedAt = DateTime.UtcNow.ToString("o"),
                    success = true
                };
            }
        });
    }

    private static ApprovalRecord? ReadOne(SqliteConnection conn, string approvalId, bool applyExpiry)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT ApprovalId, Title, Description, Approver, Priority, Category, ContextData,
       Status, Comments, CreatedAt, ExpiresAt, DecidedAt, DecidedBy
FROM Approvals WHERE ApprovalId = @id";
        cmd.Parameters.AddWithValue("@id", approvalId);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
            return null;
        var record = Map(reader);
        // The returned copy uses the same status and comment that MarkExpired writes. The caller
        // therefore sees the rejected state without a second query.
        if (applyExpiry && ApplyExpiryIfNeeded(conn, record))
        {
            return record with
            {
                Status = "rejected",
                Comments = "Auto-rejected: approval expired",
                DecidedAt = DateTime.UtcNow.ToString("o")
            };
        }
        return record;
    }

    private static bool ApplyExpiryIfNeeded(SqliteConnection conn, ApprovalRecord record)
    {
        // Only pending rows that have an ExpiresAt value are candidates for expiry.
        if (record.Status != "pending" || string.IsNullOrEmpty(record.ExpiresAt))
            return false;
        // A string with no offset is read as UTC, and one with an offset is converted to UTC. An
        // unparsable value never expires, and a time equal to now does not count as passed.
        if (!DateTime.TryParse(record.ExpiresAt, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var expires)
            || expires >= DateTime.UtcNow)
            return false;

        MarkExpired(conn, record.ApprovalId);
        return true;
    }

    private static void MarkExpired(SqliteConnection conn, string approvalId)
    {
        using var cmd = conn.CreateCommand();
        // The pending guard makes repeated calls harmless once a row has been decided.
        cmd.CommandText = @"UPDATE Approvals
SET Status = 'rejected', Comments = 'Auto-rejected: approval expired', DecidedAt = @now
WHERE ApprovalId = @id AND Status = 'pending'";
        cmd.Parameters.AddWithValue("@id", approvalId);
        cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    private static ApprovalRecord Map(SqliteDataReader reader)
    {
        // Column ordinals follow the SELECT order shared by ReadOne and ListAsync. Columns
        // declared NOT NULL are read without a null check.
        return new ApprovalRecord(
            reader.GetString(0),
            reader.GetString(1),
            reader.IsDBNull(2) ? "" : reader.GetString(2),
            reader.GetString(3),
            reader.GetString(4),
            reader.GetString(5),
            reader.IsDBNull(6) ? "{}" : reader.GetString(6),
            reader.GetString(7),
            reader.IsDBNull(8) ? null : reader.GetString(8),
            reader.GetString(9),
            reader.IsDBNull(10) ? null : reader.GetString(10),
            reader.IsDBNull(11) ? null : reader.GetString(11),
            reader.IsDBNull(12) ? null : reader.GetString(12));
    }
}
