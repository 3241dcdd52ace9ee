/*
 * Stores workflows and their earlier saved states in a SQLite file, scoping most reads and every
 * write to the owner id from WorkflowOwnerContext. The constructor builds the schema once, and
 * each public method then opens its own short-lived connection. Saves and restores first copy the
 * row's current name and graph into WorkflowVersions, then overwrite the row and raise its
 * Version, so the history table holds the states a workflow has left behind. Map turns rows into
 * SavedWorkflow objects and depends on a fixed column order, which every full SELECT here keeps.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Persistence;

namespace Dalsavik.Api.Data;

public class SqliteWorkflowRepository : IWorkflowRepository
{
    /// <summary>
    /// Built once from the resolved database path; OpenConnection creates a new connection from it
    /// on every call.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<SqliteWorkflowRepository> _logger;

    public SqliteWorkflowRepository(
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        ILogger<SqliteWorkflowRepository> logger)
    {
        var dbPath = SqlitePathResolver.Resolve(configuration);
        _connectionString = $"Data Source={dbPath}";
        _logger = logger;
        // The schema is checked here, so creating an instance opens the database and may create or
        // alter tables before any query runs.
        EnsureSchema();
    }

    private void EnsureSchema()
    {
        using var conn = OpenConnection();

        using (var createCmd = conn.CreateCommand())
        {
            // The Version, OwnerId and ExportIngressConfig columns are not in this CREATE
            // statement, so on a new database they come only from the ALTER calls that follow.
            createCmd.CommandText = """
                CREATE TABLE IF NOT EXISTS Workflows (
                    Id                    INTEGER PRIMARY KEY AUTOINCREMENT,
                    Name                  TEXT    NOT NULL,
                    GraphJson             TEXT    NOT NULL,
                    CreatedAt             TEXT    NOT NULL,
                    UpdatedAt             TEXT    NOT NULL,
                    IsActive              INTEGER NOT NULL DEFAULT 0,
                    ExecutionPolicy       TEXT    NOT NULL DEFAULT '{}',
                    TriggerConfig         TEXT    NOT NULL DEFAULT '{}',
                    LifecycleState        INTEGER NOT NULL DEFAULT 0,
                    ValidatedAt           TEXT    NULL,
                    SafetyConfirmationRef TEXT    NULL
                );
                """;
            createCmd.ExecuteNonQuery();

            // These ALTERs bring older Workflows tables up to the current column set. On a table
            // that already has a column, SQLite rejects ADD COLUMN, so each one goes through
            // SafeMigrate instead of plain execution.
            SafeMigrate(conn, "ALTER TABLE Workflows ADD COLUMN IsActive INTEGER NOT NULL DEFAULT 0;");
            SafeMigrate(conn, "ALTER TABLE Workflows ADD COLUMN ExecutionPolicy TEXT NOT NULL DEFAULT '{}';");
            SafeMigrate(conn, "ALTER TABLE Workflows ADD COLUMN TriggerConfig TEXT NOT NULL DEFAULT '{}';");
            SafeMigrate(conn, "ALTER TABLE Workflows ADD COLUMN LifecycleState INTEGER NOT NULL DEFAULT 0;");
            SafeMigrate(conn, "ALTER TABLE Workflows ADD COLUMN ValidatedAt TEXT NULL;");
            SafeMigrate(conn, "ALTER TABLE Workflows ADD COLUMN SafetyConfirmationRef TEXT NULL;");
            SafeMigrate(conn, "ALTER TABLE Workflows ADD COLUMN Version INTEGER NOT NULL DEFAULT 1;");
            SafeMigrate(conn, "ALTER TABLE Workflows ADD COLUMN OwnerId TEXT NULL;");
            SafeMigrate(conn, "ALTER TABLE Workflows ADD COLUMN ExportIngressConfig TEXT NULL;");
            // The index is created after the ALTER that adds OwnerId, because it needs that column
            // to exist.
            SafeMigrate(conn, "CREATE INDEX IF NOT EXISTS IX_Workflows_OwnerId ON Workflows(OwnerId);");
        }

        using var versionsCmd = conn.CreateCommand();
        // One row per (WorkflowId, Version); SnapshotVersionAsync relies on this key so that
        // writing the same version again replaces the row.
        versionsCmd.CommandText = """
            CREATE TABLE IF NOT EXISTS WorkflowVersions (
                WorkflowId  INTEGER NOT NULL,
                Version     INTEGER NOT NULL,
                Name        TEXT    NOT NULL,
                GraphJson   TEXT    NOT NULL,
                SavedAt     TEXT    NOT NULL,
                PRIMARY KEY (WorkflowId, Version),
                FOREIGN KEY (WorkflowId) REFERENCES Workflows(Id) ON DELETE CASCADE
            );
            """;
        versionsCmd.ExecuteNonQuery();
    }

    private static void Exec(SqliteConnection conn, string sql) => SqliteSchemaHelper.Exec(conn, sql);
    private void SafeMigrate(SqliteConnection conn, string sql) => SqliteSchemaHelper.SafeMigrate(conn, sql);

    /// <summary>
    /// Returns the caller's workflows, most recently updated first. With no owner id it returns an
    /// empty list and does not query.
    /// </summary>
    public async Task<IEnumerable<SavedWorkflow>> GetAllAsync()
    {
        var ownerId = WorkflowOwnerContext.OwnerUserId;
        if (string.IsNullOrWhiteSpace(ownerId))
            return Array.Empty<SavedWorkflow>();

        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // GraphJson is selected as an empty string so the list skips the graph text while keeping
        // the column order Map expects. These rows therefore carry an empty GraphJson; call
        // GetByIdAsync for the full graph.
        cmd.CommandText = "SELECT Id, Name, '' AS GraphJson, CreatedAt, UpdatedAt, IsActive, ExecutionPolicy, TriggerConfig, LifecycleState, ValidatedAt, SafetyConfirmationRef, Version, OwnerId FROM Workflows WHERE OwnerId = $ownerId ORDER BY UpdatedAt DESC;";
        cmd.Parameters.AddWithValue("$ownerId", ownerId);

        var results = new List<SavedWorkflow>();
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            results.Add(Map(reader));

        return results;
    }

    /// <summary>
    /// Returns one page of summaries for the owner, plus the total match count and the page count.
    /// Both are computed from the same WHERE clause so they agree.
    /// </summary>
    public async Task<WorkflowPageResult> GetPagedAsync(WorkflowQuery query)
    {
        var ownerId = WorkflowOwnerContext.OwnerUserId;
        if (string.IsNullOrWhiteSpace(ownerId))
            return new WorkflowPageResult(Array.Empty<WorkflowSummary>(), 0, Math.Max(1, query.Page), Math.Clamp(query.PageSize, 1, 100), 0);

        var page = Math.Max(1, query.Page);
        var pageSize = Math.Clamp(query.PageSize, 1, 100);
        // Example: page 3 with pageSize 20 gives offset 40. A PageSize of 0 becomes 1 and 500
        // becomes 100; a Page of 0 or less becomes 1.
        var offset = (page - 1) * pageSize;

        var whereClauses = new List<string> { "OwnerId = $ownerId" };
        using var conn = OpenConnection();

        // Only the clause text is built here. Each command adds its own matching parameters below
        // under the same conditions, so a clause is never left without its parameter.
        if (!string.IsNullOrWhiteSpace(query.Search))
            whereClauses.Add("Name LIKE $search");
        // A LifecycleState string that does not parse as the enum, ignoring case, adds no filter
        // at all rather than matching nothing.
        if (!string.IsNullOrWhiteSpace(query.LifecycleState) && Enum.TryParse<LifecycleState>(query.LifecycleState, ignoreCase: true, out _))
            whereClauses.Add("LifecycleState = $lifecycle");
        var whereClause = "WHERE " + string.Join(" AND ", whereClauses);

        // Only fixed SQL fragments are interpolated. Any Sort value outside the three known ones,
        // including null, falls back to last-updated first.
        var orderBy = query.Sort switch
        {
            "name" => "ORDER BY Name",
            "newest" => "ORDER BY CreatedAt DESC",
            "oldest" => "ORDER BY CreatedAt ASC",
            _ => "ORDER BY UpdatedAt DESC"
        };

        using var countCmd = conn.CreateCommand();
        countCmd.CommandText = $"SELECT COUNT(*) FROM Workflows {whereClause};";
        countCmd.Parameters.AddWithValue("$ownerId", ownerId);
        if (!string.IsNullOrWhiteSpace(query.Search))
            countCmd.Parameters.AddWithValue("$search", $"%{query.Search}%");
        if (!string.IsNullOrWhiteSpace(query.LifecycleState) && Enum.TryParse<LifecycleState>(query.LifecycleState, ignoreCase: true, out var lsFilter))
            countCmd.Parameters.AddWithValue("$lifecycle", (int)lsFilter);

        // This count comes from a separate query before the page is read, so it can differ from
        // the rows returned if the table changes in between.
        var totalCount = Convert.ToInt32(await countCmd.ExecuteScalarAsync());

        using var dataCmd = conn.CreateCommand();
        dataCmd.CommandText = $"SELECT Id, Name, IsActive, CreatedAt, UpdatedAt, Version, LifecycleState, ValidatedAt FROM Workflows {whereClause} {orderBy} LIMIT $limit OFFSET $offset;";
        dataCmd.Parameters.AddWithValue("$ownerId", ownerId);
        if (!string.IsNullOrWhiteSpace(query.Search))
            dataCmd.Parameters.AddWithValue("$search", $"%{query.Search}%");
        if (!string.IsNullOrWhiteSpace(query.LifecycleState) && Enum.TryParse<LifecycleState>(query.LifecycleState, ignoreCase: true, out var lsf2))
            dataCmd.Parameters.AddWithValue("$lifecycle", (int)lsf2);
        dataCmd.Parameters.AddWithValue("$limit", pageSize);
        dataCmd.Parameters.AddWithValue("$offset", offset);

        var items = new List<WorkflowSummary>();
        using var r = await dataCmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // LifecycleState is stored as the enum's integer and returned to callers as its name.
            var ls = (LifecycleState)r.GetInt32(6);
            items.Add(new WorkflowSummary(
                Id: r.GetInt32(0),
                Name: r.GetString(1),
                IsActive: r.GetInt32(2) == 1,
                CreatedAt: r.GetString(3),
                UpdatedAt: r.GetString(4),
                Version: r.GetInt32(5),
                LifecycleState: ls.ToString(),
                ValidatedAt: r.IsDBNull(7) ? null : r.GetString(7)));
        }

        // Example: 45 matches at pageSize 20 gives ceil(2.25) = 3 pages. Zero matches gives 0
        // pages.
        var totalPages = (int)Math.Ceiling(totalCount / (double)pageSize);
        return new WorkflowPageResult(items, totalCount, page, pageSize, totalPages);
    }

    /// <summary>
    /// With an owner id the lookup only finds that owner's row. With no owner id it matches on Id
    /// alone, and SaveAsync, ListVersionsAsync and RestoreVersionAsync all use this method as their
    /// existence check.
    /// </summary>
    public async Task<SavedWorkflow?> GetByIdAsync(int id)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        var ownerId = WorkflowOwnerContext.OwnerUserId;
        if (!string.IsNullOrWhiteSpace(ownerId))
        {
            // This is the only query that selects ExportIngressConfig as a 14th column, which is
            // the case Map's FieldCount > 13 check picks up.
            cmd.CommandText = "SELECT Id, Name, GraphJson, CreatedAt, UpdatedAt, IsActive, ExecutionPolicy, TriggerConfig, LifecycleState, ValidatedAt, SafetyConfirmationRef, Version, OwnerId, ExportIngressConfig FROM Workflows WHERE Id = $id AND OwnerId = $ownerId;";
            cmd.Parameters.AddWithValue("$ownerId", ownerId);
        }
        else
        {
            cmd.CommandText = "SELECT Id, Name, GraphJson, CreatedAt, UpdatedAt, IsActive, ExecutionPolicy, TriggerConfig, LifecycleState, ValidatedAt, SafetyConfirmationRef, Version, OwnerId, ExportIngressConfig FROM Workflows WHERE Id = $id;";
        }
        cmd.Parameters.AddWithValue("$id", id);

        using var reader = await cmd.ExecuteReaderAsync();
        return await reader.ReadAsync() ? Map(reader) : null;
    }

    /// <summary>
    /// Active means IsActive = 1. That flag is set directly by SetActiveAsync and follows Published
    /// in SaveAsync updates and SetLifecycleStateAsync.
    /// </summary>
    public async Task<IReadOnlyList<SavedWorkflow>> GetActiveAsync()
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        var ownerId = WorkflowOwnerContext.OwnerUserId;
        if (!string.IsNullOrWhiteSpace(ownerId))
        {
            cmd.CommandText = "SELECT Id, Name, GraphJson, CreatedAt, UpdatedAt, IsActive, ExecutionPolicy, TriggerConfig, LifecycleState, ValidatedAt, SafetyConfirmationRef, Version, OwnerId FROM Workflows WHERE IsActive = 1 AND OwnerId = $ownerId;";
            cmd.Parameters.AddWithValue("$ownerId", ownerId);
        }
        else
        {
            cmd.CommandText = "SELECT Id, Name, GraphJson, CreatedAt, UpdatedAt, IsActive, ExecutionPolicy, TriggerConfig, LifecycleState, ValidatedAt, SafetyConfirmationRef, Version, OwnerId FROM Workflows WHERE IsActive = 1;";
        }

        var results = new List<SavedWorkflow>();
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            results.Add(Map(reader));

        return results;
    }

    /// <summary>
    /// A null policy or trigger leaves the stored JSON unchanged through COALESCE, so callers can
    /// toggle IsActive alone. With no owner id, or an id the owner lacks, nothing changes and no
    /// error is raised.
    /// </summary>
    public async Task SetActiveAsync(int id, bool isActive, string? executionPolicyJson = null, string? triggerConfigJson = null)
    {
        var ownerId = WorkflowOwnerContext.OwnerUserId;
        if (string.IsNullOrWhiteSpace(ownerId))
            return;

        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE Workflows
            SET IsActive = $active,
                ExecutionPolicy = COALESCE($ep, ExecutionPolicy),
                TriggerConfig   = COALESCE($tc, TriggerConfig),
                UpdatedAt       = $updatedAt
            WHERE Id = $id AND OwnerId = $ownerId;
            """;
        cmd.Parameters.AddWithValue("$active", isActive ? 1 : 0);
        cmd.Parameters.AddWithValue("$ep", (object?)executionPolicyJson ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$tc", (object?)triggerConfigJson   ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$updatedAt", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$ownerId", ownerId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// An Id of 0 means insert. Any other Id updates the caller's row and raises its Version. The
    /// passed object is modified in place (Id, timestamps, Version, OwnerId) and returned.
    /// </summary>
    public async Task<SavedWorkflow> SaveAsync(SavedWorkflow workflow)
    {
        var ownerId = WorkflowOwnerContext.OwnerUserId;
        if (string.IsNullOrWhiteSpace(ownerId))
            throw new InvalidOperationException("Cannot save workflow without an authenticated studio user.");

        using var conn = OpenConnection();

        if (workflow.Id == 0)
        {
            workflow.CreatedAt = DateTime.UtcNow;
            workflow.UpdatedAt = DateTime.UtcNow;
            workflow.OwnerId = ownerId;

            using var cmd = conn.CreateCommand();
            // Both statements run in one command, and ExecuteScalarAsync returns the
            // last_insert_rowid() result, which becomes the new Id.
            cmd.CommandText = """
                INSERT INTO Workflows (Name, GraphJson, CreatedAt, UpdatedAt, IsActive, ExecutionPolicy, TriggerConfig, LifecycleState, ValidatedAt, SafetyConfirmationRef, Version, OwnerId)
                VALUES ($name, $json, $createdAt, $updatedAt, $active, $ep, $tc, $lifecycle, $validatedAt, $safetyRef, 1, $ownerId);
                SELECT last_insert_rowid();
                """;
            cmd.Parameters.AddWithValue("$name", workflow.Name);
            cmd.Parameters.AddWithValue("$json", workflow.GraphJson);
            cmd.Parameters.AddWithValue("$createdAt", workflow.CreatedAt.ToString("O"));
            cmd.Parameters.AddWithValue("$updatedAt", workflow.UpdatedAt.ToString("O"));
            cmd.Parameters.AddWithValue("$active", workflow.IsActive ? 1 : 0);
            // ExecutionPolicyJson and TriggerConfigJson are bound as given, with no DBNull
            // fallback, unlike the nullable fields below.
            cmd.Parameters.AddWithValue("$ep", workflow.ExecutionPolicyJson);
            cmd.Parameters.AddWithValue("$tc", workflow.TriggerConfigJson);
            cmd.Parameters.AddWithValue("$lifecycle", (int)workflow.LifecycleState);
            cmd.Parameters.AddWithValue("$validatedAt", (object?)workflow.ValidatedAt?.ToString("O") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$safetyRef", (object?)workflow.SafetyConfirmationRef ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$ownerId", ownerId);
            var scalar = await cmd.ExecuteScalarAsync();
            workflow.Id = Convert.ToInt32(scalar);
            workflow.Version = 1;
            // A new workflow is recorded as version 1 in the history right away, so restoring
            // version 1 is possible from the first save.
            await SnapshotVersionAsync(conn, workflow.Id, workflow.Version, workflow.Name, workflow.GraphJson, workflow.UpdatedAt);
        }
        else
        {
            workflow.UpdatedAt = DateTime.UtcNow;
            // Because an owner id is present, this read is owner-filtered, so another owner's Id
            // ends in KeyNotFoundException before any snapshot is written.
            var existing = await GetByIdAsync(workflow.Id)
                ?? throw new KeyNotFoundException($"Workflow '{workflow.Id}' was not found for the current user.");
            // The stored state, not the incoming one, is snapshotted before the overwrite.
            // Example: a row at version 3 gets snapshot (Id, 3), then becomes version 4 with the
            // new graph. Version 4 is only copied to history at the next save or restore.
            await SnapshotVersionAsync(conn, existing.Id, existing.Version, existing.Name, existing.GraphJson, existing.UpdatedAt);
            using var cmdU = conn.CreateCommand();
            cmdU.CommandText = """
                UPDATE Workflows
                SET Name = $name, GraphJson = $json, UpdatedAt = $updatedAt,
                    Version = Version + 1,
                    LifecycleState = $lifecycle,
                    IsActive = $active,
                    ValidatedAt = $validatedAt,
                    SafetyConfirmationRef = $safetyRef
                WHERE Id = $id AND OwnerId = $ownerId;
                SELECT Version FROM Workflows WHERE Id = $id AND OwnerId = $ownerId;
                """;
            cmdU.Parameters.AddWithValue("$name", workflow.Name);
            cmdU.Parameters.AddWithValue("$json", workflow.GraphJson);
            cmdU.Parameters.AddWithValue("$updatedAt", workflow.UpdatedAt.ToString("O"));
            cmdU.Parameters.AddWithValue("$lifecycle", (int)workflow.LifecycleState);
            // On update IsActive follows the lifecycle and is set only for Published;
            // workflow.IsActive is ignored here, unlike on insert.
            cmdU.Parameters.AddWithValue("$active", workflow.LifecycleState == LifecycleState.Published ? 1 : 0);
            cmdU.Parameters.AddWithValue("$validatedAt", (object?)workflow.ValidatedAt?.ToString("O") ?? DBNull.Value);
            cmdU.Parameters.AddWithValue("$safetyRef", (object?)workflow.SafetyConfirmationRef ?? DBNull.Value);
            cmdU.Parameters.AddWithValue("$id", workflow.Id);
            cmdU.Parameters.AddWithValue("$ownerId", ownerId);
            // The scalar comes from the trailing SELECT. A null means no row matched the id and
            // owner at that point, which is reported as not found.
            var versionResult = await cmdU.ExecuteScalarAsync();
            if (versionResult is null)
                throw new KeyNotFoundException($"Workflow '{workflow.Id}' was not found for the current user.");
            workflow.Version = Convert.ToInt32(versionResult);
            workflow.OwnerId = ownerId;
        }

        return workflow;
    }

    /// <summary>
    /// The first statement removes history rows only when the workflow belongs to the caller, and
    /// it runs before the parent row is deleted. For an id the caller does not own, both statements
    /// match nothing.
    /// </summary>
    public async Task DeleteAsync(int id)
    {
        var ownerId = WorkflowOwnerContext.OwnerUserId;
        if (string.IsNullOrWhiteSpace(ownerId))
            return;

        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM WorkflowVersions WHERE WorkflowId IN (SELECT Id FROM Workflows WHERE Id = $id AND OwnerId = $ownerId); DELETE FROM Workflows WHERE Id = $id AND OwnerId = $ownerId;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$ownerId", ownerId);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<IReadOnlyList<WorkflowVersionEntry>> ListVersionsAsync(int workflowId)
    {
        // The history list is gated on the workflow being visible through GetByIdAsync; when it is
        // not, an empty list is returned instead of null.
        var existing = await GetByIdAsync(workflowId);
        if (existing is null)
            return Array.Empty<WorkflowVersionEntry>();

        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT Version, SavedAt, Name FROM WorkflowVersions
            WHERE WorkflowId = $id
            ORDER BY Version DESC;
            """;
        cmd.Parameters.AddWithValue("$id", workflowId);

        var results = new List<WorkflowVersionEntry>();
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            results.Add(new WorkflowVersionEntry(reader.GetInt32(0), reader.GetString(1), reader.GetString(2)));
        return results;
    }

    /// <summary>
    /// Returns null when the requested snapshot or the workflow is missing. Otherwise the workflow
    /// gets the snapshot's name and graph as a new version, set back to Draft and made inactive.
    /// </summary>
    public async Task<SavedWorkflow?> RestoreVersionAsync(int workflowId, int version)
    {
        using var conn = OpenConnection();

        using var getCmd = conn.CreateCommand();
        // The snapshot is read by workflow id and version only; ownership is checked afterwards
        // through GetByIdAsync.
        getCmd.CommandText = "SELECT Name, GraphJson, SavedAt FROM WorkflowVersions WHERE WorkflowId = $id AND Version = $ver;";
        getCmd.Parameters.AddWithValue("$id", workflowId);
        getCmd.Parameters.AddWithValue("$ver", version);

        string? name, graphJson;
        // The reader is closed in its own block before the next commands run on the same
        // connection.
        using (var reader = await getCmd.ExecuteReaderAsync())
        {
            if (!await reader.ReadAsync()) return null;
            name = reader.GetString(0);
            graphJson = reader.GetString(1);
        }

        var existing = await GetByIdAsync(workflowId);
        if (existing is null)
            return null;

        // The current state is saved first so the restore can itself be undone. Example: at
        // version 5, restoring 2 stores snapshot 5, and the row becomes version 6 with version 2's
        // content.
        await SnapshotVersionAsync(conn, existing.Id, existing.Version, existing.Name, existing.GraphJson, existing.UpdatedAt);

        var now = DateTime.UtcNow;
        using var updCmd = conn.CreateCommand();
        updCmd.CommandText = """
            UPDATE Workflows
            SET Name = $name, GraphJson = $json, UpdatedAt = $updatedAt,
                Version = Version + 1, LifecycleState = $draft, IsActive = 0
            WHERE Id = $id AND OwnerId = $ownerId;
            SELECT Version FROM Workflows WHERE Id = $id AND OwnerId = $ownerId;
            """;
        updCmd.Parameters.AddWithValue("$name", name);
        updCmd.Parameters.AddWithValue("$json", graphJson);
        updCmd.Parameters.AddWithValue("$updatedAt", now.ToString("O"));
        updCmd.Parameters.AddWithValue("$draft", (int)LifecycleState.Draft);
        updCmd.Parameters.AddWithValue("$id", workflowId);
        updCmd.Parameters.AddWithValue("$ownerId", WorkflowOwnerContext.OwnerUserId ?? "");
        await updCmd.ExecuteScalarAsync();

        // The row is read again so the caller gets the stored Version and UpdatedAt, not values
        // rebuilt here.
        return await GetByIdAsync(workflowId);
    }

    /// <summary>
    /// Takes the caller's open connection. INSERT OR REPLACE on the (WorkflowId, Version) key means
    /// that writing a version twice keeps only the latest copy.
    /// </summary>
    private static async Task SnapshotVersionAsync(SqliteConnection conn, int workflowId, int version, string name, string graphJson, DateTime savedAt)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT OR REPLACE INTO WorkflowVersions (WorkflowId, Version, Name, GraphJson, SavedAt)
            VALUES ($wfId, $ver, $name, $json, $savedAt);
            """;
        cmd.Parameters.AddWithValue("$wfId", workflowId);
        cmd.Parameters.AddWithValue("$ver", version);
        cmd.Parameters.AddWithValue("$name", name);
        cmd.Parameters.AddWithValue("$json", graphJson);
        // SavedAt uses the same round-trip "O" format as the Workflows timestamps.
        cmd.Parameters.AddWithValue("$savedAt", savedAt.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// The connection is returned open, and each caller disposes it with using.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Reads columns by position, so every SELECT passed here must list Id through Version in this
    /// exact order. Missing values fall back to "{}" for the JSON columns, Draft-equivalent 0 for
    /// lifecycle, and 1 for Version.
    /// </summary>
    private static SavedWorkflow Map(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(0),
        Name = r.GetString(1),
        GraphJson = r.GetString(2),
        CreatedAt = DateTime.Parse(r.GetString(3)),
        UpdatedAt = DateTime.Parse(r.GetString(4)),
        IsActive            = !r.IsDBNull(5) && r.GetInt32(5) == 1,
        ExecutionPolicyJson = r.IsDBNull(6) ? "{}" : r.GetString(6),
        TriggerConfigJson   = r.IsDBNull(7) ? "{}" : r.GetString(7),
        LifecycleState      = (LifecycleState)(r.IsDBNull(8) ? 0 : r.GetInt32(8)),
        ValidatedAt         = r.IsDBNull(9) ? null : DateTime.Parse(r.GetString(9)),
        SafetyConfirmationRef = r.IsDBNull(10) ? null : r.GetString(10),
        Version             = r.IsDBNull(11) ? 1 : r.GetInt32(11),
        OwnerId            = r.FieldCount > 12 && !r.IsDBNull(12) ? r.GetString(12) : null,
        ExportIngressConfigJson = r.FieldCount > 13 && !r.IsDBNull(13) ? r.GetString(13) : null,
    };

    /// <summary>
    /// A null argument clears the stored ingress config, since there is no COALESCE here, unlike
    /// SetActiveAsync and SetLifecycleStateAsync.
    /// </summary>
    public async Task SetExportIngressConfigAsync(int id, string? exportIngressConfigJson)
    {
        var ownerId = WorkflowOwnerContext.OwnerUserId;
        if (string.IsNullOrWhiteSpace(ownerId))
            return;

        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE Workflows
            SET ExportIngressConfig = $ingress,
                UpdatedAt           = $updatedAt
            WHERE Id = $id AND OwnerId = $ownerId;
            """;
        cmd.Parameters.AddWithValue("$ingress", (object?)exportIngressConfigJson ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$updatedAt", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$ownerId", ownerId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// IsActive is set from the new state, on only for Published, so changing lifecycle also turns
    /// execution on or off.
    /// </summary>
    public async Task SetLifecycleStateAsync(int id, LifecycleState newState, DateTime? validatedAt = null, string? safetyConfirmationRef = null)
    {
        var ownerId = WorkflowOwnerContext.OwnerUserId;
        if (string.IsNullOrWhiteSpace(ownerId))
            return;

        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE Workflows
            SET LifecycleState        = $lifecycle,
                IsActive              = $active,
                ValidatedAt           = COALESCE($validatedAt,   ValidatedAt),
                SafetyConfirmationRef = COALESCE($safetyRef,     SafetyConfirmationRef),
                UpdatedAt             = $updatedAt
            WHERE Id = $id AND OwnerId = $ownerId;
            """;
        cmd.Parameters.AddWithValue("$lifecycle", (int)newState);
        cmd.Parameters.AddWithValue("$active", newState == LifecycleState.Published ? 1 : 0);
        // Null validatedAt or safetyConfirmationRef keep the stored values, so this method can set
        // them but never clear them.
        cmd.Parameters.AddWithValue("$validatedAt", (object?)validatedAt?.ToString("O")   ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$safetyRef",  (object?)safetyConfirmationRef        ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$updatedAt", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$ownerId", ownerId);
        await cmd.ExecuteNonQueryAsync();
    }

}
