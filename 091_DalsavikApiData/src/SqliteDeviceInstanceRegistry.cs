/*
 * Stores device instances in a SQLite Devices table and raises health-change events for them.
 * Every database call opens a fresh connection through Open, and the constructor creates the table
 * and turns on WAL journaling before any other call can run. Register and Update both go through
 * one upsert that rewrites every column. UpdateHealth reads and writes the health columns inside
 * one transaction and only calls the subscribed handlers after the commit, using a copy of the
 * handler list. Map turns rows back into DeviceInstance objects and parses the round-trip ("o")
 * timestamps written by the write paths.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using System.Globalization;
using System.Text.Json;

namespace Dalsavik.Api.Data;

/// <summary>
/// SQLite-backed implementation of <see cref="IDeviceInstanceRegistry"/>.
///
/// Owns the CurrentState, HealthStatus, and LastSeenAt columns of the Devices
/// table lifecycle. LastSeenAt is updated in the same transaction as a
/// HealthStatus transition to status 1.
/// OnHealthChanged event surface is implemented here; callers subscribe via
/// <see cref="OnHealthChanged"/> and the registry fires events inside
/// <see cref="UpdateHealth"/>.
/// </summary>
public sealed class SqliteDeviceInstanceRegistry : IDeviceInstanceRegistry
{
    /// <summary>
    /// Built once from the resolved path; each Open call creates a new SqliteConnection from it, so
    /// no connection outlives a single method call.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<SqliteDeviceInstanceRegistry> _logger;

    // Registered handlers for health change events.
    private readonly List<Action<DeviceHealthEvent>> _handlers = new();
    /// <summary>
    /// Guards _handlers both when a handler is added and when the list is copied for dispatch;
    /// handlers are never invoked while this lock is held.
    /// </summary>
    private readonly object _handlerLock = new();

    public SqliteDeviceInstanceRegistry(
        IConfiguration configuration,
        ILogger<SqliteDeviceInstanceRegistry> logger)
    {
        var sqlitePath = SqlitePathResolver.Resolve(configuration);
        _connectionString = $"Data Source={sqlitePath}";
        _logger = logger;
        // Runs before the instance is usable, so the table exists for every later query; a failure
        // here surfaces as a constructor exception.
        EnsureSchema();
    }

    // -----------------------------------------------------------------------
    // Schema — runs once at construction time (idempotent via IF NOT EXISTS).
    // -----------------------------------------------------------------------

    private void EnsureSchema()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // LastSeenAt is NOT NULL with no default, so every insert must supply it, which Upsert
        // always does.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS Devices (
                DeviceInstanceId   TEXT PRIMARY KEY,
                ConnectorId        TEXT NOT NULL,
                DisplayName        TEXT NOT NULL,
                Configuration      TEXT NOT NULL DEFAULT '{}',
                CurrentState       TEXT NOT NULL DEFAULT 'idle',
                HealthStatus       INTEGER NOT NULL DEFAULT 0,
                LastSeenAt         TEXT NOT NULL,
                HealthChangedAt    TEXT NULL,
                HealthReason       TEXT NULL,
                ProfileId          TEXT NULL,
                FirmwareAdapterId  TEXT NULL
            );
            """;
        // IF NOT EXISTS leaves an existing table untouched, so a table with different columns is
        // not altered here.
        cmd.ExecuteNonQuery();

        // WAL mode for concurrent reads.
        using var walCmd = conn.CreateCommand();
        // SQLite keeps WAL mode in the database file itself, so setting it once here covers the
        // connections opened later.
        walCmd.CommandText = "PRAGMA journal_mode=WAL;";
        walCmd.ExecuteNonQuery();
    }

    // -----------------------------------------------------------------------
    // IDeviceInstanceRegistry — query
    // -----------------------------------------------------------------------

    public DeviceInstance? Get(string deviceInstanceId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // SELECT * is safe against column order because Map looks every column up by name through
        // GetOrdinal.
        cmd.CommandText = "SELECT * FROM Devices WHERE DeviceInstanceId = @id";
        cmd.Parameters.AddWithValue("@id", deviceInstanceId);
        using var reader = cmd.ExecuteReader();
        // DeviceInstanceId is the primary key, so at most one row matches; an unknown id yields
        // null.
        return reader.Read() ? Map(reader) : null;
    }

    public IReadOnlyList<DeviceInstance> GetAll()
    {
        // No ORDER BY, so callers must not rely on the order of the returned list.
        const string sql = "SELECT * FROM Devices";
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var reader = cmd.ExecuteReader();
        var result = new List<DeviceInstance>();
        while (reader.Read()) result.Add(Map(reader));
        return result;
    }

    // -----------------------------------------------------------------------
    // IDeviceInstanceRegistry — create / update / delete
    // -----------------------------------------------------------------------

    public void Register(DeviceInstance device) => Upsert(device);

    /// <summary>
    /// Because both calls share the upsert, Register with an existing id overwrites that row, and
    /// Update with an unknown id inserts a new one.
    /// </summary>
    public void Update(DeviceInstance device) => Upsert(device);

    public bool Remove(string deviceInstanceId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM Devices WHERE DeviceInstanceId = @id";
        cmd.Parameters.AddWithValue("@id", deviceInstanceId);
        // True only when a row was actually deleted; an unknown id returns false.
        return cmd.ExecuteNonQuery() > 0;
    }

    // -----------------------------------------------------------------------
    // IDeviceInstanceRegistry — health lifecycle
    // -----------------------------------------------------------------------

    public DeviceHealthEvent? UpdateHealth(
        string deviceInstanceId,
        DeviceHealthStatus newStatus,
        string? reason = null)
    {
        using var conn = Open();
        // The transaction keeps the read of the previous status and the update together, so the
        // status compared is the one being replaced.
        using var txn = conn.BeginTransaction();

        // Fetch current health state and display name within the transaction.
        using var fetchCmd = conn.CreateCommand();
        fetchCmd.Transaction = txn;
        fetchCmd.CommandText = "SELECT HealthStatus, DisplayName FROM Devices WHERE DeviceInstanceId = @id";
        fetchCmd.Parameters.AddWithValue("@id", deviceInstanceId);

        using var reader = fetchCmd.ExecuteReader();
        if (!reader.Read())
        {
            txn.Rollback();
            // Unknown device: nothing is written, no handler runs, and the caller gets null.
            return null;   // device not found — event suppressed
        }

        var previousStatus = (DeviceHealthStatus)reader.GetInt32(0);
        var displayName = reader.GetString(1);
        // The reader must be closed before the update command runs on the same connection.
        reader.Close();

        // Only emit an event when the status actually changes.
        if (previousStatus == newStatus)
        {
            // Same status: HealthChangedAt, HealthReason and LastSeenAt all stay as they were, and
            // null is returned just as for a missing device.
            txn.Rollback();
            return null;
        }

        var now = DateTime.UtcNow;

        using var updateCmd = conn.CreateCommand();
        updateCmd.Transaction = txn;
        // The CASE refreshes LastSeenAt only when the new status is numerically 1: going from 0 to
        // 1 at time T sets both HealthChangedAt and LastSeenAt to T, while going from 1 to 2
        // leaves LastSeenAt unchanged. A null reason is written as NULL and clears any earlier
        // reason.
        updateCmd.CommandText = """
            UPDATE Devices
            SET HealthStatus   = @status,
                HealthChangedAt = @changed,
                HealthReason   = @reason,
                LastSeenAt     = CASE WHEN @status = 1 THEN @changed ELSE LastSeenAt END
            WHERE DeviceInstanceId = @id
            """;
        updateCmd.Parameters.AddWithValue("@id", deviceInstanceId);
        updateCmd.Parameters.AddWithValue("@status", (int)newStatus);
        // The "o" format keeps the UTC kind, and Map parses it back with RoundtripKind, so the
        // stored value compares correctly with Timestamp on the event.
        updateCmd.Parameters.AddWithValue("@changed", now.ToString("o"));
        updateCmd.Parameters.AddWithValue("@reason", reason ?? (object)DBNull.Value);
        updateCmd.ExecuteNonQuery();

        // The commit comes before dispatch, so handlers see the new state in the database and a
        // throwing handler cannot undo the change.
        txn.Commit();

        var evt = new DeviceHealthEvent
        {
            DeviceInstanceId = deviceInstanceId,
            DisplayName = displayName,
            PreviousStatus = previousStatus,
            CurrentStatus = newStatus,
            Timestamp = now,
            Reason = reason,
        };

        // Fire all health-change handlers synchronously.
        List<Action<DeviceHealthEvent>> snapshot;
        // Handlers run against a copy, so a subscription made during dispatch does not change the
        // list being iterated.
        lock (_handlerLock)
            snapshot = _handlers.ToList();

        foreach (var handler in snapshot)
        {
            // Each exception is logged and swallowed, so later handlers still run and the event is
            // still returned.
            try { handler(evt); }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Device health handler threw for device {DeviceId}", deviceInstanceId);
            }
        }

        return evt;
    }

    /// <summary>
    /// There is no removal path, so handlers accumulate, and a handler added twice is called twice
    /// per event.
    /// </summary>
    public void OnHealthChanged(Action<DeviceHealthEvent> handler)
    {
        lock (_handlerLock)
            _handlers.Add(handler);
    }

    // -----------------------------------------------------------------------
    // Private helpers
    // -----------------------------------------------------------------------

    private void Upsert(DeviceInstance d)
    {
        const string sql = """
            INSERT INTO Devices
                (DeviceInstanceId, ConnectorId, DisplayName, Configuration,
                 CurrentState, HealthStatus, LastSeenAt,
                 HealthChangedAt, HealthReason, ProfileId, FirmwareAdapterId)
            VALUES
                (@id, @conn, @name, @cfg,
                 @state, @health, @seen,
                 @changed, @reason, @profile, @firmware)
            ON CONFLICT(DeviceInstanceId) DO UPDATE SET
                ConnectorId       = excluded.ConnectorId,
                DisplayName       = excluded.DisplayName,
                Configuration     = excluded.Configuration,
                CurrentState      = excluded.CurrentState,
                HealthStatus      = excluded.HealthStatus,
                LastSeenAt        = excluded.LastSeenAt,
                HealthChangedAt   = excluded.HealthChangedAt,
                HealthReason      = excluded.HealthReason,
                ProfileId         = excluded.ProfileId,
                FirmwareAdapterId = excluded.FirmwareAdapterId
            """;

        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;

        cmd.Parameters.AddWithValue("@id", d.DeviceInstanceId);
        cmd.Parameters.AddWithValue("@conn", d.ConnectorId);
        cmd.Parameters.AddWithValue("@name", d.DisplayName);
        // The cast throws InvalidCastException unless Configuration is actually a
        // Dictionary<string, object>.
        cmd.Parameters.AddWithValue("@cfg", JsonSerializer.Serialize((Dictionary<string, object>)d.Configuration));
        cmd.Parameters.AddWithValue("@state", d.CurrentState);
        cmd.Parameters.AddWithValue("@health", (int)d.HealthStatus);
        cmd.Parameters.AddWithValue("@seen", d.LastSeenAt.ToString("o"));
        // Null optional values are sent as DBNull so the nullable columns store SQL NULL.
        cmd.Parameters.AddWithValue("@changed", d.HealthChangedAt?.ToString("o") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@reason", d.HealthReason ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@profile", d.ProfileId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@firmware", d.FirmwareAdapterId ?? (object)DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Values inside Configuration come back as JsonElement rather than their original types, and a
    /// stored JSON null becomes an empty dictionary.
    /// </summary>
    private static DeviceInstance Map(SqliteDataReader r) => new()
    {
        DeviceInstanceId = r.GetString(r.GetOrdinal("DeviceInstanceId")),
        ConnectorId = r.GetString(r.GetOrdinal("ConnectorId")),
        DisplayName = r.GetString(r.GetOrdinal("DisplayName")),
        Configuration = JsonSerializer.Deserialize<Dictionary<string, object>>(
                            r.GetString(r.GetOrdinal("Configuration")))
                        ?? new Dictionary<string, object>(),
        CurrentState = r.GetString(r.GetOrdinal("CurrentState")),
        HealthStatus = (DeviceHealthStatus)r.GetInt32(r.GetOrdinal("HealthStatus")),
        LastSeenAt = DateTime.Parse(r.GetString(r.GetOrdinal("LastSeenAt")),
                            CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        HealthChangedAt = r.IsDBNull(r.GetOrdinal("HealthChangedAt"))
                            ? null
                            : DateTime.Parse(r.GetString(r.GetOrdinal("HealthChangedAt")),
                                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        HealthReason = r.IsDBNull(r.GetOrdinal("HealthReason"))
                            ? null
                            : r.GetString(r.GetOrdinal("HealthReason")),
        ProfileId = r.IsDBNull(r.GetOrdinal("ProfileId"))
                            ? null
                            : r.GetString(r.GetOrdinal("ProfileId")),
        FirmwareAdapterId = r.IsDBNull(r.GetOrdinal("FirmwareAdapterId"))
                            ? null
                            : r.GetString(r.GetOrdinal("FirmwareAdapterId")),
    };

    /// <summary>
    /// The caller owns the returned open connection and must dispose it, as every method here does
    /// with using.
    /// </summary>
    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }
}
