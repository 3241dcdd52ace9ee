/*
 * Stores tasks in a SQLite file, data/tasks.db, under the application base directory, through one
 * lazily created instance per process. The constructor creates the directory and the schema once.
 * Each operation then opens its own connection inside Task.Run and holds a single lock, so calls
 * made through this instance run one at a time. Results are anonymous objects shaped for the
 * executors' step outputs, and a lookup or update of an unknown id yields null.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace Dalsavik.Connectors.Business.TaskManager;

internal sealed class TaskStore
{
    /// <summary>
    /// Lazy's default mode runs the constructor, and with it the schema creation, exactly once even
    /// under concurrent first access; if it throws, that exception is cached and rethrown on every
    /// later access to Instance.
    /// </summary>
    private static readonly Lazy<TaskStore> _instance = new(() => new TaskStore());
    public static TaskStore Instance => _instance.Value;

    private readonly string _dbPath;
    /// <summary>
    /// The lock only serializes callers within this process; another process opening the same file
    /// is not covered by it.
    /// </summary>
    private readonly object _lock = new();

    private TaskStore()
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "data");
        Directory.CreateDirectory(dir);
        _dbPath = Path.Combine(dir, "tasks.db");
        EnsureSchema();
    }

    /// <summary>
    /// Each call returns a new open connection that the caller must dispose; every method here does
    /// so with using.
    /// </summary>
    private SqliteConnection Open()
    {
        var conn = new SqliteConnection($"Data Source={_dbPath}");
        conn.Open();
        return conn;
    }

    /// <summary>
    /// IF NOT EXISTS makes this safe to run on every start, but it never alters an existing Tasks
    /// table whose columns differ.
    /// </summary>
    private void EnsureSchema()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS Tasks (
                TaskId      TEXT PRIMARY KEY,
                Title       TEXT NOT NULL,
                Description TEXT,
                Assignee    TEXT NOT NULL,
                Priority    TEXT NOT NULL DEFAULT 'medium',
                Status      TEXT NOT NULL DEFAULT 'open',
                DueDate     TEXT,
                Category    TEXT,
                Tags        TEXT,
                Comments    TEXT,
                CreatedAt   TEXT NOT NULL,
                UpdatedAt   TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS IX_Tasks_Status ON Tasks(Status);
            CREATE INDEX IF NOT EXISTS IX_Tasks_Assignee ON Tasks(Assignee);
            """;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The inserted status is always 'open', whatever the caller wants. An empty description is
    /// stored as an empty string, while an empty due date, category or tags value is stored as
    /// NULL. A duplicate TaskId violates the primary key and throws out of the returned task.
    /// </summary>
    public Task CreateTaskAsync(string taskId, string title, string description, string assignee,
        string priority, string dueDate, string category, string tags, string createdAt)
    {
        // Task.Run moves the synchronous ADO.NET calls onto the thread pool; no cancellation token
        // reaches them.
        return Task.Run(() =>
        {
            lock (_lock)
            {
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = """
                    INSERT INTO Tasks (TaskId, Title, Description, Assignee, Priority, Status, DueDate, Category, Tags, CreatedAt, UpdatedAt)
                    VALUES (@id, @title, @desc, @assignee, @priority, 'open', @dueDate, @category, @tags, @created, @created)
                    """;
                cmd.Parameters.AddWithValue("@id", taskId);
                cmd.Parameters.AddWithValue("@title", title);
                cmd.Parameters.AddWithValue("@desc", description);
                cmd.Parameters.AddWithValue("@assignee", assignee);
                cmd.Parameters.AddWithValue("@priority", priority);
                cmd.Parameters.AddWithValue("@dueDate", string.IsNullOrEmpty(dueDate) ? DBNull.Value : dueDate);
                cmd.Parameters.AddWithValue("@category", string.IsNullOrEmpty(category) ? DBNull.Value : category);
                cmd.Parameters.AddWithValue("@tags", string.IsNullOrEmpty(tags) ? DBNull.Value : tags);
                cmd.Parameters.AddWithValue("@created", createdAt);
                cmd.ExecuteNonQuery();
            }
        });
    }

    /// <summary>
    /// Returns null when no row has this taskId; otherwise it applies only the non-empty arguments
    /// and returns a summary object.
    /// </summary>
    public Task<object?> UpdateTaskAsync(string taskId, string? status, string? assignee,
        string? priority, string? comment)
    {
        return Task.Run<object?>(() =>
        {
            lock (_lock)
            {
                using var conn = Open();
                using var checkCmd = conn.CreateCommand();
                checkCmd.CommandText = "SELECT Status FROM Tasks WHERE TaskId = @id";
                checkCmd.Parameters.AddWithValue("@id", taskId);
                // Status is NOT NULL in the schema, so a null scalar can only mean the row does
                // not exist.
                var existingStatus = checkCmd.ExecuteScalar() as string;
                if (existingStatus is null) return null;

                // UpdatedAt is always set, so a call with every argument empty still touches the
                // row and refreshes its timestamp.
                var sets = new List<string> { "UpdatedAt = @now" };
                var now = DateTime.UtcNow.ToString("o");
                using var cmd = conn.CreateCommand();
                cmd.Parameters.AddWithValue("@id", taskId);
                cmd.Parameters.AddWithValue("@now", now);

                // A null or empty argument means "leave unchanged", so this method can never clear
                // a field.
                if (!string.IsNullOrEmpty(status))
                {
                    sets.Add("Status = @status");
                    cmd.Parameters.AddWithValue("@status", status);
                }
                if (!string.IsNullOrEmpty(assignee))
                {
                    sets.Add("Assignee = @assignee");
                    cmd.Parameters.AddWithValue("@assignee", assignee);
                }
                if (!string.IsNullOrEmpty(priority))
                {
                    sets.Add("Priority = @priority");
                    cmd.Parameters.AddWithValue("@priority", priority);
                }
                if (!string.IsNullOrEmpty(comment))
                {
                    // Comments are appended rather than replaced; for example, a first comment
                    // "done" on a NULL column stores "\n[<now>] done", and each later comment adds
                    // another timestamped line.
                    sets.Add("Comments = COALESCE(Comments, '') || @comment");
                    cmd.Parameters.AddWithValue("@comment", "\n[" + now + "] " + comment);
                }

                // Only fixed column fragments are joined into the SQL text, while all values
                // travel as parameters.
                cmd.CommandText = $"UPDATE Tasks SET {string.Join(", ", sets)} WHERE TaskId = @id";
                cmd.ExecuteNonQuery();

                // The returned status is the new one if given, else the one read before the
                // update; assignee and priority are not echoed back.
                return new
                {
                    taskId,
                    status = string.IsNullOrEmpty(status) ? existingStatus : status,
                    updatedAt = now,
                    persisted = true
                };
            }
        });
    }

    /// <summary>
    /// Returns null for an unknown id; nullable DueDate and Description columns come back as empty
    /// strings.
    /// </summary>
    public Task<object?> GetTaskAsync(string taskId)
    {
        return Task.Run<object?>(() =>
        {
            lock (_lock)
            {
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT Title, Assignee, Status, Priority, DueDate, Description, CreatedAt, UpdatedAt FROM Tasks WHERE TaskId = @id";
                cmd.Parameters.AddWithValue("@id", taskId);

                using var reader = cmd.ExecuteReader();
                if (!reader.Read()) return null;

                return new
                {
                    taskId,
                    title = reader.GetString(0),
                    assignee = reader.GetString(1),
                    status = reader.GetString(2),
                    priority = reader.GetString(3),
                    dueDate = reader.IsDBNull(4) ? "" : reader.GetString(4),
                    description = reader.IsDBNull(5) ? "" : reader.GetString(5),
                    createdAt = reader.GetString(6),
                    updatedAt = reader.GetString(7),
                    persisted = true
                };
            }
        });
    }

    /// <summary>
    /// Non-empty filters are combined with AND, and an empty or null filter adds no condition.
    /// </summary>
    public Task<List<object>> ListTasksAsync(string? filterStatus, string? filterAssignee,
        string? filterCategory, int maxResults)
    {
        return Task.Run<List<object>>(() =>
        {
            lock (_lock)
            {
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                var where = new List<string>();

                if (!string.IsNullOrEmpty(filterStatus))
                {
                    where.Add("Status = @status");
                    cmd.Parameters.AddWithValue("@status", filterStatus);
                }
                if (!string.IsNullOrEmpty(filterAssignee))
                {
                    where.Add("Assignee = @assignee");
                    cmd.Parameters.AddWithValue("@assignee", filterAssignee);
                }
                if (!string.IsNullOrEmpty(filterCategory))
                {
                    where.Add("Category = @category");
                    cmd.Parameters.AddWithValue("@category", filterCategory);
                }

                // With no filters there is no WHERE clause, so every task is eligible, up to the
                // limit.
                var whereClause = where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : "";
                // Rows are ranked critical, high, medium, then everything else (any other priority
                // text) last. Within a rank they sort by DueDate as text, which is chronological
                // for ISO-8601 strings, and NULL due dates come first because SQLite sorts NULLs
                // lowest in ascending order.
                cmd.CommandText = $"""
                    SELECT TaskId, Title, Assignee, Status, Priority, DueDate
                    FROM Tasks {whereClause}
                    ORDER BY
                        CASE Priority WHEN 'critical' THEN 1 WHEN 'high' THEN 2 WHEN 'medium' THEN 3 ELSE 4 END,
                        DueDate ASC
                    LIMIT @max
                    """;
                // The limit is bound as a parameter; see ListTasksExecutor for how zero or
                // negative values behave.
                cmd.Parameters.AddWithValue("@max", maxResults);

                var tasks = new List<object>();
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    tasks.Add(new
                    {
                        taskId = reader.GetString(0),
                        title = reader.GetString(1),
                        assignee = reader.GetString(2),
                        status = reader.GetString(3),
                        priority = reader.GetString(4),
                        dueDate = reader.IsDBNull(5) ? "" : reader.GetString(5)
                    });
                }
                return tasks;
            }
        });
    }
}
