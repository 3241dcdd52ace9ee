/*
 * Stores workflow messages in a SQLite table so they can be read back until they are marked
 * delivered. The constructor resolves the database path, builds the connection string and creates
 * the table and index. If that step fails, a flag stays false and every public method does
 * nothing, returning null, nothing or an empty list. Writing serializes a message to JSON and
 * inserts it as undelivered, returning the row Id that a caller later passes back to flag the row
 * delivered. Each operation opens its own connection, and every public method logs failures as
 * warnings instead of throwing.
 */
namespace Dalsavik.Api.Data;

using System;
using System.Collections.Generic;
using System.Text.Json;

using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using Dalsavik.Core.Messaging;

/// <summary>
/// SQLite-backed message outbox.
/// <para>
/// Each call to <see cref="TryWrite"/> immediately inserts a row with
/// <c>Delivered = 0</c> and returns its <c>ROWID</c>.  The row is flagged
/// <c>Delivered = 1</c> through <see cref="TryMarkDelivered"/>.
/// </para>
/// <para>
/// <see cref="GetUndelivered"/> queries rows where <c>Delivered==0</c>.
/// </para>
/// </summary>
public sealed class SqliteMessageOutbox
{
    private readonly string _connectionString;
    private readonly ILogger _logger;
    /// <summary>
    /// Set only after the schema statements succeed and never reset, so one failed initialisation
    /// disables persistence for this instance's lifetime.
    /// </summary>
    private bool _schemaEnsured;

    public SqliteMessageOutbox(
        IConfiguration configuration,
        ILogger<SqliteMessageOutbox> logger)
    {
        string dbPath = SqlitePathResolver.Resolve(configuration);
        _connectionString = $"Data Source={dbPath}";
        _logger = logger;
        // Runs during construction, but failures are logged rather than thrown, so the object is
        // always created.
        TryEnsureSchema();
    }

    private void TryEnsureSchema()
    {
        try
        {
            using SqliteConnection conn = Open();
            using SqliteCommand cmd = conn.CreateCommand();
            // IF NOT EXISTS lets this run against an existing database without error, and the
            // index leads with Delivered to serve the Delivered = 0 filter.
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS MessageOutbox (
                    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
                    MessageId   TEXT    NOT NULL,
                    Topic       TEXT    NOT NULL,
                    Payload     TEXT    NOT NULL,
                    WrittenAt   TEXT    NOT NULL,
                    Delivered   INTEGER NOT NULL DEFAULT 0
                );
                CREATE INDEX IF NOT EXISTS IX_MessageOutbox_Delivered
                    ON MessageOutbox (Delivered, Topic);
                """;
            _ = cmd.ExecuteNonQuery();

            _schemaEnsured = true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "MessageOutbox: could not initialise schema — message persistence disabled for this session.");
        }
    }

    public long? TryWrite(string topic, WorkflowMessage message)
    {
        // Null tells the caller the message was not persisted, as distinct from a returned row Id.
        if (!_schemaEnsured)
        {
            return null;
        }

        try
        {
            string payload = JsonSerializer.Serialize(message);

            using SqliteConnection conn = Open();
            using SqliteCommand cmd = conn.CreateCommand();
            // last_insert_rowid is tracked per connection, and this connection is new, so the
            // value reflects this insert's Id.
            cmd.CommandText = """
                INSERT INTO MessageOutbox (MessageId, Topic, Payload, WrittenAt, Delivered)
                VALUES ($mid, $topic, $payload, $ts, 0);
                SELECT last_insert_rowid();
                """;
            _ = cmd.Parameters.AddWithValue("$mid", message.MessageId);
            _ = cmd.Parameters.AddWithValue("$topic", topic);
            _ = cmd.Parameters.AddWithValue("$payload", payload);
            // The "O" format on a UTC time gives fixed-width ISO 8601 text, so ordering WrittenAt
            // as text in ReadUndelivered follows chronological order.
            _ = cmd.Parameters.AddWithValue("$ts", DateTime.UtcNow.ToString("O"));

            object? scalar = cmd.ExecuteScalar();
            // SQLite integers come back boxed as long, so the cast unboxes directly.
            return scalar is null ? 0L : (long)scalar;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "MessageOutbox: failed to persist message {MessageId} on topic '{Topic}'.",
                message.MessageId, topic);
            return null;
        }
    }

    public void TryMarkDelivered(long rowId)
    {
        if (!_schemaEnsured)
        {
            return;
        }

        try
        {
            using SqliteConnection conn = Open();
            using SqliteCommand cmd = conn.CreateCommand();
            // An Id with no matching row updates nothing and raises no error, and marking the same
            // row twice has no further effect.
            cmd.CommandText = "UPDATE MessageOutbox SET Delivered = 1 WHERE Id = $id;";
            _ = cmd.Parameters.AddWithValue("$id", rowId);
            _ = cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "MessageOutbox: failed to mark row {RowId} as delivered.", rowId);
        }
    }

    /// <remarks>
    /// Returns rows where <c>Delivered == 0</c>, oldest first.
    /// Rows that fail deserialization are skipped.
    /// </remarks>
    public IReadOnlyList<(long RowId, string Topic, WorkflowMessage Message)> GetUndelivered()
    {
        if (!this._schemaEnsured)
        {
            return Array.Empty<(long RowId, string Topic, WorkflowMessage Message)>();
        }

        try
        {
            return this.ReadUndelivered();
        }
        catch (Exception ex)
        {
            this._logger.LogWarning(ex,
                "MessageOutbox: failed to read undelivered messages.");
            return Array.Empty<(long RowId, string Topic, WorkflowMessage Message)>();
        }
    }

    private List<(long RowId, string Topic, WorkflowMessage Message)> ReadUndelivered()
    {
        using var conn = this.Open();
        using var cmd = conn.CreateCommand();
        // Rows that share the same WrittenAt text have no guaranteed order relative to each other.
        cmd.CommandText = """
            SELECT Id, Topic, Payload
            FROM   MessageOutbox
            WHERE  Delivered = 0
            ORDER  BY WrittenAt ASC;
            """;

        var results = new List<(long RowId, string Topic, WorkflowMessage Message)>();

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            long rowId = reader.GetInt64(0);
            string topic = reader.GetString(1);
            string payload = reader.GetString(2);

            try
            {
                // A payload that deserializes to null is dropped silently, while one that throws
                // is logged at debug level. In both cases the loop continues, and the row stays
                // undelivered, so it is skipped again on every later read.
                WorkflowMessage? message = JsonSerializer.Deserialize<WorkflowMessage>(payload);
                if (message is not null)
                {
                    results.Add((rowId, topic, message));
                }
            }
            catch (Exception ex)
            {
                this._logger.LogDebug(ex,
                    "MessageOutbox: skipping malformed row Id={Id}",
                    rowId);
            }
        }

        return results;
    }

    /// <summary>
    /// The caller owns the returned open connection and disposes it through its using declaration.
    /// </summary>
    private SqliteConnection Open()
    {
        SqliteConnection conn = new(this._connectionString);
        conn.Open();
        return conn;
    }
}
