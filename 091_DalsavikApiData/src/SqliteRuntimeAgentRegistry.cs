/*
 * Keeps runtime agent records in an in-memory ConcurrentDictionary keyed by agent id and writes
 * every change through to a RuntimeAgents SQLite table. The constructor resolves the database
 * path, creates or migrates the table, loads every row into the cache, and then purges long-silent
 * ownerless agents. Get and GetAll read only the cache and take no lock. RecordHeartbeat, Remove,
 * MarkStaleAgentsOffline and the purge change state under _writeLock, so each cache change and its
 * row write happen together. Every database operation opens and disposes its own connection.
 */
using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Data;

/// <summary>
/// SQLite-backed <see cref="IRuntimeAgentRegistry"/> singleton.
/// </summary>
public sealed class SqliteRuntimeAgentRegistry : IRuntimeAgentRegistry
{
    /// <summary>
    /// Built once from the resolved file path; Open creates a fresh connection from it for each
    /// operation.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<SqliteRuntimeAgentRegistry> _logger;
    /// <summary>
    /// Source for every read after startup; keys use the default ordinal, case-sensitive comparer,
    /// so agent ids differing only in case are separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, RuntimeAgentInfo> _cache = new();
    /// <summary>
    /// Serializes all mutations of the cache and the table. Readers do not take it and receive the
    /// same RuntimeAgentInfo instances that RecordHeartbeat updates field by field.
    /// </summary>
    private readonly object _writeLock = new();

    public SqliteRuntimeAgentRegistry(IConfiguration configuration, ILogger<SqliteRuntimeAgentRegistry> logger)
    {
        var path = SqlitePathResolver.Resolve(configuration);

        _connectionString = $"Data Source={path}";
        _logger = logger;
        // Order matters: the table and migrated columns must exist before LoadAll runs its SELECT.
        EnsureSchema();
        LoadAll();
    }

    // -------------------------------------------------------------------------
    // Schema
    // -------------------------------------------------------------------------

    private void EnsureSchema()
    {
        // One connection serves the CREATE TABLE and every migration that follows.
        using var conn = Open();
        Exec(conn, """
            CREATE TABLE IF NOT EXISTS RuntimeAgents (
                AgentId            TEXT    PRIMARY KEY,
                DisplayName        TEXT    NOT NULL DEFAULT '',
                WorkflowId         INTEGER NOT NULL DEFAULT 0,
                WorkflowName       TEXT    NOT NULL DEFAULT '',
                WorkflowVersion    INTEGER NOT NULL DEFAULT 1,
                Status             TEXT    NOT NULL DEFAULT 'Offline',
                ActiveJobId        TEXT,
                ActiveJobStartedAt TEXT,
                DashboardUrl       TEXT,
                RegisteredAt       TEXT    NOT NULL,
                LastHeartbeatAt    TEXT    NOT NULL
            );
            """);

        // Each ADD COLUMN goes through SafeMigrate, which skips it when the column already exists,
        // so these can run on every start against an older or current database.
        SafeMigrate(conn, "ALTER TABLE RuntimeAgents ADD COLUMN DashboardUrlLocal TEXT;");
        SafeMigrate(conn, "ALTER TABLE RuntimeAgents ADD COLUMN OwnerId TEXT NULL;");
        // This is not an ADD COLUMN statement, so SafeMigrate runs it directly and it relies on IF
        // NOT EXISTS to be repeatable.
        SafeMigrate(conn, "CREATE INDEX IF NOT EXISTS IX_RuntimeAgents_OwnerId ON RuntimeAgents(OwnerId);");
        SafeMigrate(conn, "ALTER TABLE RuntimeAgents ADD COLUMN DeviceHealthyCount INTEGER NOT NULL DEFAULT 0;");
        SafeMigrate(conn, "ALTER TABLE RuntimeAgents ADD COLUMN DeviceAttentionCount INTEGER NOT NULL DEFAULT 0;");
        SafeMigrate(conn, "ALTER TABLE RuntimeAgents ADD COLUMN DeviceTotalCount INTEGER NOT NULL DEFAULT 0;");
    }

    private void SafeMigrate(SqliteConnection conn, string sql) =>
        SqliteSchemaHelper.SafeMigrate(conn, sql);

    private void LoadAll()
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM RuntimeAgents;";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var agent = MapRow(r);
            // Stale agents are marked Offline only in memory; the row keeps its stored status
            // until the next Upsert for that agent.
            if (RuntimeAgentStatusHelper.IsStale(agent.LastHeartbeatAt))
            {
                agent.Status = AgentStatus.Offline;
            }

            _cache[agent.AgentId] = agent;
        }

        // Runs after the whole table is cached, because the purge works from the cache rather than
        // from SQL.
        PurgeAbandonedLegacyAgents();
    }

    /// <summary>
    /// Removes agents without an owner (or with the "legacy" owner) that have not
    /// sent a heartbeat for seven days.
    /// </summary>
    private void PurgeAbandonedLegacyAgents()
    {
        // Example: an ownerless agent last heard from 8 days ago is purged; one heard from 6 days
        // ago is kept.
        var cutoff = DateTime.UtcNow.AddDays(-7);
        lock (_writeLock)
        {
            // Iterates a snapshot list because entries are removed from the dictionary inside the
            // loop.
            foreach (var agent in _cache.Values.ToList())
            {
                // Owner is trimmed first, so " Legacy " and an all-space owner both count as
                // having no owner.
                var owner = agent.OwnerId?.Trim();
                var noOwner = string.IsNullOrEmpty(owner)
                    || string.Equals(owner, "legacy", StringComparison.OrdinalIgnoreCase);

                if (noOwner && !(StudioDateTime.AsUtc(agent.LastHeartbeatAt) >= cutoff))
                {
                    _cache.TryRemove(agent.AgentId, out _);
                    DeleteRow(agent.AgentId);
                    _logger.LogInformation(
                        "[AgentRegistry] Purged abandoned agent '{AgentId}' ({Name}) — legacy owner, no heartbeat since {LastHb}.",
                        agent.AgentId, agent.DisplayName, agent.LastHeartbeatAt);
                }
            }
        }
    }

    // -------------------------------------------------------------------------
    // IRuntimeAgentRegistry
    // -------------------------------------------------------------------------

    public (RuntimeAgentInfo Agent, bool StatusChanged, AgentStatus OldStatus) RecordHeartbeat(
        RuntimeAgentHeartbeat hb,
        string? ownerId = null)
    {
        // A blank id would become an empty cache key and primary key, so it is rejected before any
        // state changes.
        if (string.IsNullOrWhiteSpace(hb.AgentId))
        {
            throw new ArgumentException("AgentId is required.", nameof(hb));
        }

        _logger.LogDebug("[AgentRegistry] RecordHeartbeat agent='{AgentId}' status={Status} workflow={WorkflowId}",
            hb.AgentId, hb.Status, hb.WorkflowId);

        // Holding the lock across lookup, update and Upsert keeps two concurrent heartbeats for a
        // new agent from both taking the insert path.
        lock (_writeLock)
        {
            if (_cache.TryGetValue(hb.AgentId, out var existing))
            {
                var oldStatus = existing.Status;
                // Compared before the fields are overwritten; the tuple reports this change and
                // the prior status to the caller.
                var statusChanged = existing.Status != hb.Status;

                existing.DisplayName        = hb.DisplayName;
                existing.WorkflowId         = hb.WorkflowId;
                existing.WorkflowName       = hb.WorkflowName;
                existing.WorkflowVersion    = hb.WorkflowVersion;
                existing.Status             = hb.Status;
                existing.ActiveJobId        = hb.ActiveJobId;
                existing.ActiveJobStartedAt = hb.ActiveJobStartedAt;
                existing.DashboardUrl = hb.DashboardUrl;
                existing.DashboardUrlLocal = hb.DashboardUrlLocal;
                existing.BundleName = hb.BundleName;
                existing.BundleId = hb.BundleId;
                existing.WorkflowStatuses = hb.WorkflowStatuses;
                existing.DeviceHealth = DeviceHealthRollup.NullIfEmpty(hb.DeviceHealth);
                // Uses server time, not a time carried by the heartbeat, so staleness checks are
                // measured against this process's own clock.
                existing.LastHeartbeatAt    = DateTime.UtcNow;

                // A blank ownerId leaves the stored owner unchanged, so heartbeats can set or
                // replace an owner but never clear it.
                if (!string.IsNullOrWhiteSpace(ownerId))
                {
                    existing.OwnerId = ownerId.Trim();
                }

                // BundleName, BundleId and WorkflowStatuses have no columns in the table, so they
                // exist only in the cache and are absent after a reload from SQLite.
                Upsert(existing);
                return (existing, statusChanged, oldStatus);
            }

            var info = Map(hb, ownerId);
            _cache[hb.AgentId] = info;
            Upsert(info);
            // A first-seen agent always reports StatusChanged false and OldStatus Offline,
            // whatever status it sent.
            return (info, false, AgentStatus.Offline);
        }
    }

    public IReadOnlyList<RuntimeAgentInfo> GetAll(string? ownerUserId = null)
    {
        // Values returns a snapshot copy, so enumeration is not disturbed by concurrent writers.
        var query = _cache.Values.AsEnumerable();

        // A null or blank owner filter returns every agent, including ownerless ones.
        if (!string.IsNullOrWhiteSpace(ownerUserId))
        {
            query = query.Where(a => OwnerMatches(a.OwnerId, ownerUserId));
        }

        // Sorted by DisplayName ignoring case, so "alpha" and "Alpha" sort together.
        return query
            .OrderBy(a => a.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public RuntimeAgentInfo? Get(string agentId, string? ownerUserId = null)
    {
        if (!_cache.TryGetValue(agentId, out var agent))
        {
            return null;
        }

        // With an owner filter, an agent with no owner never matches and is reported as not found.
        if (!string.IsNullOrWhiteSpace(ownerUserId) && !OwnerMatches(agent.OwnerId, ownerUserId))
        {
            return null;
        }

        return agent;
    }

    /// <summary>
    /// Returns false both for an unknown id and for an agent owned by someone else, so callers
    /// cannot tell the two apart.
    /// </summary>
    public bool Remove(string agentId, string? ownerUserId = null)
    {
        lock (_writeLock)
        {
            if (!_cache.TryGetValue(agentId, out var agent))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(ownerUserId) && !OwnerMatches(agent.OwnerId, ownerUserId))
            {
                return false;
            }

            _cache.TryRemove(agentId, out _);
            DeleteRow(agentId);
            return true;
        }
    }

    /// <summary>
    /// Both sides are trimmed and compared ignoring case, so " Alice " matches "alice"; a blank
    /// agent owner never matches.
    /// </summary>
    private static bool OwnerMatches(string? agentOwnerId, string ownerUserId)
    {
        return !string.IsNullOrWhiteSpace(agentOwnerId)
            && string.Equals(agentOwnerId.Trim(), ownerUserId.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private void DeleteRow(string agentId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM RuntimeAgents WHERE AgentId = $id;";
        cmd.Parameters.AddWithValue("$id", agentId);
        cmd.ExecuteNonQuery();
    }

    public IReadOnlyList<(RuntimeAgentInfo Agent, AgentStatus OldStatus)> MarkStaleAgentsOffline(
        TimeSpan threshold)
    {
        // Example: with a 90-second threshold, an agent whose last heartbeat was 2 minutes ago is
        // marked Offline.
        var cutoff  = DateTime.UtcNow - threshold;
        var changed = new List<(RuntimeAgentInfo, AgentStatus)>();

        lock (_writeLock)
        {
            foreach (var agent in _cache.Values)
            {
                // Agents already Offline are skipped, so each transition is reported only once.
                if (agent.Status != AgentStatus.Offline && StudioDateTime.AsUtc(agent.LastHeartbeatAt) < cutoff)
                {
                    var old = agent.Status;
                    agent.Status        = AgentStatus.Offline;
                    // The active job id is cleared but ActiveJobStartedAt is left as it was.
                    agent.ActiveJobId   = null;
                    Upsert(agent);
                    changed.Add((agent, old));
                }
            }
        }

        // Only agents that changed in this call are returned, each paired with the status it had
        // before.
        return changed;
    }

    // -------------------------------------------------------------------------
    // SQLite upsert
    // -------------------------------------------------------------------------

    private void Upsert(RuntimeAgentInfo a)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // RegisteredAt is written only on insert because the ON CONFLICT branch leaves it out;
        // COALESCE keeps the stored OwnerId when the cached owner is null.
        cmd.CommandText = """
            INSERT INTO RuntimeAgents
                (AgentId, DisplayName, OwnerId, WorkflowId, WorkflowName, WorkflowVersion,
                 Status, ActiveJobId, ActiveJobStartedAt, DashboardUrl, DashboardUrlLocal,
                 RegisteredAt, LastHeartbeatAt,
                 DeviceHealthyCount, DeviceAttentionCount, DeviceTotalCount)
            VALUES
                ($id, $name, $ownerId, $wfId, $wfName, $wfVer,
                 $status, $jobId, $jobAt, $dash, $dashLocal,
                 $regAt, $hbAt,
                 $dhHealthy, $dhAttention, $dhTotal)
            ON CONFLICT(AgentId) DO UPDATE SET
                DisplayName        = $name,
                OwnerId            = COALESCE($ownerId, OwnerId),
                WorkflowId         = $wfId,
                WorkflowName       = $wfName,
                WorkflowVersion    = $wfVer,
                Status             = $status,
                ActiveJobId        = $jobId,
                ActiveJobStartedAt = $jobAt,
                DashboardUrl       = $dash,
                DashboardUrlLocal  = $dashLocal,
                LastHeartbeatAt    = $hbAt,
                DeviceHealthyCount = $dhHealthy,
                DeviceAttentionCount = $dhAttention,
                DeviceTotalCount   = $dhTotal;
            """;

        cmd.Parameters.AddWithValue("$id",      a.AgentId);
        cmd.Parameters.AddWithValue("$name",    a.DisplayName);
        cmd.Parameters.AddWithValue("$ownerId", (object?)a.OwnerId  ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$wfId",    a.WorkflowId);
        cmd.Parameters.AddWithValue("$wfName",  a.WorkflowName);
        cmd.Parameters.AddWithValue("$wfVer",   a.WorkflowVersion);
        // Stored as the enum name; MapRow parses it back and falls back to Offline when the name
        // is not recognized.
        cmd.Parameters.AddWithValue("$status",  a.Status.ToString());
        cmd.Parameters.AddWithValue("$jobId",   (object?)a.ActiveJobId ?? DBNull.Value);
        // The "O" round-trip format keeps the value parseable by DateTime.Parse in MapRow, which
        // then normalizes it to UTC.
        cmd.Parameters.AddWithValue("$jobAt",   (object?)a.ActiveJobStartedAt?.ToString("O") ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$dash",    (object?)a.DashboardUrl ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$dashLocal", (object?)a.DashboardUrlLocal ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$regAt",   a.RegisteredAt.ToString("O"));
        cmd.Parameters.AddWithValue("$hbAt",    a.LastHeartbeatAt.ToString("O"));
        // A missing rollup is stored as zeros; ReadDeviceHealth turns a total of 0 back into null
        // on load.
        cmd.Parameters.AddWithValue("$dhHealthy", a.DeviceHealth?.Healthy ?? 0);
        cmd.Parameters.AddWithValue("$dhAttention", a.DeviceHealth?.Attention ?? 0);
        cmd.Parameters.AddWithValue("$dhTotal", a.DeviceHealth?.Total ?? 0);
        cmd.ExecuteNonQuery();
    }

    // -------------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------------

    private RuntimeAgentInfo MapRow(SqliteDataReader r) => new()
    {
        AgentId         = r.GetString(r.GetOrdinal("AgentId")),
        DisplayName     = r.GetString(r.GetOrdinal("DisplayName")),
        OwnerId         = TryGetString(r, "OwnerId"),
        WorkflowId      = r.GetInt32(r.GetOrdinal("WorkflowId")),
        WorkflowName    = r.GetString(r.GetOrdinal("WorkflowName")),
        WorkflowVersion = r.GetInt32(r.GetOrdinal("WorkflowVersion")),
        Status          = Enum.TryParse<AgentStatus>(r.GetString(r.GetOrdinal("Status")), out var s)
                            ? s : AgentStatus.Offline,
        ActiveJobId      = r.IsDBNull(r.GetOrdinal("ActiveJobId"))       ? null : r.GetString(r.GetOrdinal("ActiveJobId")),
        ActiveJobStartedAt = r.IsDBNull(r.GetOrdinal("ActiveJobStartedAt"))
                            ? (DateTime?)null : StudioDateTime.AsUtc(DateTime.Parse(r.GetString(r.GetOrdinal("ActiveJobStartedAt")))),
        DashboardUrl      = r.IsDBNull(r.GetOrdinal("DashboardUrl"))      ? null : r.GetString(r.GetOrdinal("DashboardUrl")),
        DashboardUrlLocal = TryGetString(r, "DashboardUrlLocal"),
        RegisteredAt     = StudioDateTime.AsUtc(DateTime.Parse(r.GetString(r.GetOrdinal("RegisteredAt")))),
        LastHeartbeatAt  = StudioDateTime.AsUtc(DateTime.Parse(r.GetString(r.GetOrdinal("LastHeartbeatAt")))),
        DeviceHealth     = ReadDeviceHealth(r),
    };

    /// <summary>
    /// Builds a new cache entry; RegisteredAt and LastHeartbeatAt both take the current UTC time,
    /// and a blank owner becomes null.
    /// </summary>
    private static RuntimeAgentInfo Map(RuntimeAgentHeartbeat hb, string? ownerId = null) => new()
    {
        AgentId         = hb.AgentId,
        DisplayName     = hb.DisplayName,
        OwnerId         = string.IsNullOrWhiteSpace(ownerId) ? null : ownerId.Trim(),
        WorkflowId      = hb.WorkflowId,
        WorkflowName    = hb.WorkflowName,
        WorkflowVersion = hb.WorkflowVersion,
        Status          = hb.Status,
        ActiveJobId     = hb.ActiveJobId,
        ActiveJobStartedAt = hb.ActiveJobStartedAt,
        DashboardUrl      = hb.DashboardUrl,
        DashboardUrlLocal = hb.DashboardUrlLocal,
        BundleName = hb.BundleName,
        BundleId   = hb.BundleId,
        WorkflowStatuses = hb.WorkflowStatuses,
        DeviceHealth     = DeviceHealthRollup.NullIfEmpty(hb.DeviceHealth),
        RegisteredAt    = DateTime.UtcNow,
        LastHeartbeatAt = DateTime.UtcNow,
    };

    /// <summary>
    /// Returns null when the total is zero or negative, or when the count columns are not in the
    /// row.
    /// </summary>
    private static DeviceHealthRollup? ReadDeviceHealth(SqliteDataReader r)
    {
        try
        {
            var total = r.GetInt32(r.GetOrdinal("DeviceTotalCount"));
            if (total <= 0)
            {
                return null;
            }

            return new DeviceHealthRollup
            {
                Healthy = r.GetInt32(r.GetOrdinal("DeviceHealthyCount")),
                Attention = r.GetInt32(r.GetOrdinal("DeviceAttentionCount")),
                Total = total,
            };
        }
        catch (IndexOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// The connection is returned open; callers own it and dispose it with using.
    /// </summary>
    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Runs a statement that returns no rows on an already open connection; used here for the
    /// CREATE TABLE.
    /// </summary>
    private static void Exec(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null both for a SQL NULL and for a column the row does not have; the missing-column
    /// case is logged at debug level.
    /// </summary>
    private string? TryGetString(SqliteDataReader r, string column)
    {
        try
        {
            var ordinal = r.GetOrdinal(column);
            return r.IsDBNull(ordinal) ? null : r.GetString(ordinal);
        }
        catch (IndexOutOfRangeException ex)
        {
            _logger.LogDebug(ex, "[AgentRegistry] Column '{Column}' not present in row.", column);
            return null;
        }
    }
}
