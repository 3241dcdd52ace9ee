/*
 * Stores vault workspaces and relations in MySQL. MySqlVaultSchema holds the table names and the
 * CREATE TABLE IF NOT EXISTS statements. MySqlConnectionFactory opens a new connection for each
 * call and runs that schema the first time it opens one. The two stores get a connection from the
 * factory in each method, run parameterized commands synchronously, and return already-completed
 * tasks. Timestamps are stored as round-trip ("O") strings in VARCHAR columns and parsed back with
 * DateTimeOffset.Parse. Every workspace read, update and delete filters by user_id, and every
 * relation query or delete also filters by workspace_id.
 */
using System.Text.Json;
using MemoryVault.Core.Abstractions;
using MemoryVault.Core.Models;
using MySqlConnector;

namespace MemoryVault.Core.Implementations;

/// <summary>
/// Holds the DDL for all four vault tables. No table declares foreign keys, so deleting a row never
/// cascades to rows in other tables.
/// </summary>
internal static class MySqlVaultSchema
{
    /// <summary>
    /// Only the DDL and MySqlRelationStore.QueryAsync use these constants. The other SQL in this
    /// file spells the table names out literally, so changing a constant does not change those
    /// statements.
    /// </summary>
    public const string WorkspacesTable = "MemoryVault_workspaces";
    public const string ItemsTable = "MemoryVault_memory_items";
    public const string ChunksTable = "MemoryVault_memory_chunks";
    public const string RelationsTable = "MemoryVault_relations";

    /// <summary>
    /// Each statement is CREATE TABLE IF NOT EXISTS, so running this again leaves existing tables
    /// as they are. It also means a column added to the DDL never reaches a table that already
    /// exists.
    /// </summary>
    public static void EnsureCreated(MySqlConnection connection)
    {
        Execute(connection, WorkspacesDdl);
        Execute(connection, ItemsDdl);
        Execute(connection, ChunksDdl);
        Execute(connection, RelationsDdl);
    }

    /// <summary>
    /// Runs one statement per command and disposes the command afterwards. The connection is left
    /// open for the caller.
    /// </summary>
    private static void Execute(MySqlConnection connection, string sql)
    {
        using MySqlCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// user_id is indexed on its first 191 characters. Under utf8mb4 that is 764 bytes, which keeps
    /// the key inside InnoDB's 767-byte index prefix limit. created_at and updated_at are text, so
    /// any ordering on them is lexical.
    /// </summary>
    private static string WorkspacesDdl => $"""
        CREATE TABLE IF NOT EXISTS {WorkspacesTable} (
            id VARCHAR(64) NOT NULL PRIMARY KEY,
            user_id VARCHAR(450) NOT NULL,
            name VARCHAR(500) NOT NULL,
            created_at VARCHAR(64) NOT NULL,
            updated_at VARCHAR(64) NOT NULL,
            INDEX idx_mv_workspaces_user (user_id(191))
        );
        """;

    /// <summary>
    /// Items are indexed by user and workspace, with a second index that adds category for category
    /// lookups. Embeddings are stored as LONGBLOB and metadata as LONGTEXT.
    /// </summary>
    private static string ItemsDdl => $"""
        CREATE TABLE IF NOT EXISTS {ItemsTable} (
            id VARCHAR(64) NOT NULL PRIMARY KEY,
            user_id VARCHAR(450) NOT NULL,
            workspace_id VARCHAR(64) NOT NULL,
            type VARCHAR(64) NOT NULL,
            category VARCHAR(128) NOT NULL,
            title VARCHAR(1000) NOT NULL,
            file_path VARCHAR(2000) NULL,
            extracted_text LONGTEXT NULL,
            embedding_vector LONGBLOB NULL,
            metadata LONGTEXT NULL,
            created_at VARCHAR(64) NOT NULL,
            updated_at VARCHAR(64) NOT NULL,
            file_hash VARCHAR(128) NULL,
            search_blob LONGTEXT NULL,
            INDEX idx_mv_items_user_ws (user_id(191), workspace_id),
            INDEX idx_mv_items_category (user_id(191), workspace_id, category)
        );
        """;

    /// <summary>
    /// Chunks are linked to their item through item_id, which has its own index, with chunk_index
    /// giving their position within the item. page may be null.
    /// </summary>
    private static string ChunksDdl => $"""
        CREATE TABLE IF NOT EXISTS {ChunksTable} (
            id VARCHAR(64) NOT NULL PRIMARY KEY,
            user_id VARCHAR(450) NOT NULL,
            workspace_id VARCHAR(64) NOT NULL,
            item_id VARCHAR(64) NOT NULL,
            chunk_index INT NOT NULL,
            page INT NULL,
            text LONGTEXT NOT NULL,
            embedding_vector LONGBLOB NULL,
            text_search LONGTEXT NULL,
            INDEX idx_mv_chunks_scope (user_id(191), workspace_id),
            INDEX idx_mv_chunks_item (item_id)
        );
        """;

    /// <summary>
    /// to_item_id and to_entity are both nullable, so a relation can point to another item, to a
    /// named entity, or to both. The to_entity index also uses a 191-character prefix.
    /// </summary>
    private static string RelationsDdl => $"""
        CREATE TABLE IF NOT EXISTS {RelationsTable} (
            id VARCHAR(64) NOT NULL PRIMARY KEY,
            user_id VARCHAR(450) NOT NULL,
            workspace_id VARCHAR(64) NOT NULL,
            from_item_id VARCHAR(64) NOT NULL,
            relation_type VARCHAR(128) NOT NULL,
            to_item_id VARCHAR(64) NULL,
            to_entity VARCHAR(500) NULL,
            created_at VARCHAR(64) NOT NULL,
            INDEX idx_mv_rel_user_ws (user_id(191), workspace_id),
            INDEX idx_mv_rel_from (user_id(191), workspace_id, from_item_id),
            INDEX idx_mv_rel_entity (user_id(191), workspace_id, to_entity(191))
        );
        """;
}

/// <summary>
/// Shares one connection string and a run-once schema check across every connection it opens.
/// </summary>
public sealed class MySqlConnectionFactory
{
    private readonly string _connectionString;
    /// <summary>
    /// Becomes true only after EnsureCreated returns. If EnsureCreated throws, it stays false and
    /// the next Open tries again.
    /// </summary>
    private bool _schemaReady;
    private readonly object _gate = new();

    public MySqlConnectionFactory(string connectionString)
    {
        _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
    }

    /// <summary>
    /// The caller owns the returned connection and must dispose it. The outer check lets later
    /// calls skip the lock entirely. The inner check stops a second thread that was waiting on the
    /// lock from running the DDL again. The DDL runs on the connection that was just opened.
    /// </summary>
    public MySqlConnection Open()
    {
        var connection = new MySqlConnection(_connectionString);
        connection.Open();
        if (!_schemaReady)
        {
            lock (_gate)
            {
                if (!_schemaReady)
                {
                    MySqlVaultSchema.EnsureCreated(connection);
                    _schemaReady = true;
                }
            }
        }

        return connection;
    }
}

/// <summary>
/// Creates the schema on a connection of its own, separate from any factory. A factory created
/// afterwards still runs its own first-open check, which is harmless because the DDL is idempotent.
/// </summary>
public static class MemoryVaultMySqlBootstrap
{
    public static void EnsureSchema(string connectionString)
    {
        using var connection = new MySqlConnection(connectionString);
        connection.Open();
        MySqlVaultSchema.EnsureCreated(connection);
    }
}

public sealed class MySqlWorkspaceStore : IWorkspaceStore
{
    private readonly MySqlConnectionFactory _factory;

    public MySqlWorkspaceStore(MySqlConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// The id is the GUID as 32 hex digits without dashes, and the name is trimmed. CreatedAt and
    /// UpdatedAt come from two separate UtcNow reads. The work runs synchronously and the
    /// cancellation token is never checked.
    /// </summary>
    public Task<Workspace> CreateAsync(string userId, string name, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(userId))
        {
            throw new ArgumentException("userId is required.", nameof(userId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var workspace = new Workspace
        {
            Id = Guid.NewGuid().ToString("N"),
            UserId = userId,
            Name = name.Trim(),
            CreatedAt = DateTimeOffset.UtcNow,
            UpdatedAt = DateTimeOffset.UtcNow
        };
        using var connection = _factory.Open();
        Insert(connection, workspace);
        return Task.FromResult(workspace);
    }

    /// <summary>
    /// Checks for the row first and inserts only if it is missing. The name is stored exactly as
    /// given, without the trim or validation that CreateAsync applies. If the id already belongs to
    /// another user, the SELECT finds nothing and the INSERT then fails on the primary key.
    /// </summary>
    public Task EnsureAsync(string userId, string workspaceId, string name, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        using var connection = _factory.Open();
        using (var existing = connection.CreateCommand())
        {
            existing.CommandText = "SELECT 1 FROM MemoryVault_workspaces WHERE id = @id AND user_id = @user_id LIMIT 1;";
            existing.Parameters.AddWithValue("@id", workspaceId);
            existing.Parameters.AddWithValue("@user_id", userId);
            if (existing.ExecuteScalar() is not null)
            {
                return Task.CompletedTask;
            }
        }

        var workspace = new Workspace { Id = workspaceId, UserId = userId, Name = name, CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow };
        Insert(connection, workspace);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the user's workspaces sorted by name. A user with no workspaces gets an empty list.
    /// </summary>
    public Task<IReadOnlyList<Workspace>> ListAsync(string userId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(userId))
        {
            throw new ArgumentException("userId is required.", nameof(userId));
        }

        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id, user_id, name, created_at, updated_at FROM MemoryVault_workspaces WHERE user_id = @user_id ORDER BY name;";
        command.Parameters.AddWithValue("@user_id", userId);
        var list = new List<Workspace>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            list.Add(Read(reader));
        }

        return Task.FromResult<IReadOnlyList<Workspace>>(list);
    }

    /// <summary>
    /// Returns null when no row matches both the id and the user, so another user's workspace is
    /// indistinguishable from one that does not exist.
    /// </summary>
    public Task<Workspace?> GetByIdAsync(string userId, string workspaceId, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id, user_id, name, created_at, updated_at FROM MemoryVault_workspaces WHERE id = @id AND user_id = @user_id LIMIT 1;";
        command.Parameters.AddWithValue("@id", workspaceId);
        command.Parameters.AddWithValue("@user_id", userId);
        using var reader = command.ExecuteReader();
        return Task.FromResult(reader.Read() ? Read(reader) : null);
    }

    /// <summary>
    /// Writes updated_at in the same "O" format that Insert uses. After the update, the workspace
    /// is read again through GetByIdAsync, which opens a second connection.
    /// </summary>
    public async Task<Workspace> RenameAsync(string userId, string workspaceId, string newName, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(newName);
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE MemoryVault_workspaces SET name = @name, updated_at = @updated_at
            WHERE id = @id AND user_id = @user_id;
            """;
        command.Parameters.AddWithValue("@name", newName.Trim());
        command.Parameters.AddWithValue("@updated_at", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("@id", workspaceId);
        command.Parameters.AddWithValue("@user_id", userId);
        var updated = command.ExecuteNonQuery();
        // Zero affected rows means no workspace with this id belongs to this user.
        if (updated == 0)
        {
            throw new InvalidOperationException($"Workspace '{workspaceId}' was not found for user '{userId}'.");
        }

        return await GetByIdAsync(userId, workspaceId, cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidOperationException($"Workspace '{workspaceId}' was not found for user '{userId}'.");
    }

    /// <summary>
    /// Deletes only the workspace row and leaves items, chunks and relations in their own tables.
    /// Returns true when a row was removed.
    /// </summary>
    public Task<bool> DeleteAsync(string userId, string workspaceId, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM MemoryVault_workspaces WHERE id = @id AND user_id = @user_id;";
        command.Parameters.AddWithValue("@id", workspaceId);
        command.Parameters.AddWithValue("@user_id", userId);
        return Task.FromResult(command.ExecuteNonQuery() > 0);
    }

    /// <summary>
    /// Timestamps are converted to UTC before formatting, so the stored text always carries a
    /// +00:00 offset.
    /// </summary>
    private static void Insert(MySqlConnection connection, Workspace workspace)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO MemoryVault_workspaces (id, user_id, name, created_at, updated_at)
            VALUES (@id, @user_id, @name, @created_at, @updated_at);
            """;
        command.Parameters.AddWithValue("@id", workspace.Id);
        command.Parameters.AddWithValue("@user_id", workspace.UserId);
        command.Parameters.AddWithValue("@name", workspace.Name);
        command.Parameters.AddWithValue("@created_at", workspace.CreatedAt.ToUniversalTime().ToString("O"));
        command.Parameters.AddWithValue("@updated_at", workspace.UpdatedAt.ToUniversalTime().ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The column ordinals must match the SELECT column order used in ListAsync and GetByIdAsync.
    /// </summary>
    private static Workspace Read(MySqlDataReader reader)
    {
        return new Workspace
        {
            Id = reader.GetString(0),
            UserId = reader.GetString(1),
            Name = reader.GetString(2),
            CreatedAt = DateTimeOffset.Parse(reader.GetString(3)),
            UpdatedAt = DateTimeOffset.Parse(reader.GetString(4))
        };
    }
}

/// <summary>
/// Every relation it reads or deletes is scoped to a user and a workspace.
/// </summary>
public sealed class MySqlRelationStore : IRelationStore
{
    private readonly MySqlConnectionFactory _factory;

    public MySqlRelationStore(MySqlConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Changes the relation that was passed in, filling in a new id and the current UTC time when
    /// those are missing, so the caller sees the values that were stored. A null target item or
    /// entity is written as SQL NULL.
    /// </summary>
    public Task AddAsync(MemoryRelation relation, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(relation.UserId, relation.WorkspaceId);
        relation.Id = string.IsNullOrWhiteSpace(relation.Id) ? Guid.NewGuid().ToString("N") : relation.Id;
        relation.CreatedAt = relation.CreatedAt == default ? DateTimeOffset.UtcNow : relation.CreatedAt;
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO MemoryVault_relations (id, user_id, workspace_id, from_item_id, relation_type, to_item_id, to_entity, created_at)
            VALUES (@id, @user_id, @workspace_id, @from_item_id, @relation_type, @to_item_id, @to_entity, @created_at);
            """;
        command.Parameters.AddWithValue("@id", relation.Id);
        command.Parameters.AddWithValue("@user_id", relation.UserId);
        command.Parameters.AddWithValue("@workspace_id", relation.WorkspaceId);
        command.Parameters.AddWithValue("@from_item_id", relation.FromItemId);
        command.Parameters.AddWithValue("@relation_type", relation.RelationType);
        command.Parameters.AddWithValue("@to_item_id", relation.ToItemId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@to_entity", relation.ToEntity ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@created_at", relation.CreatedAt.ToUniversalTime().ToString("O"));
        command.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Matches relations that start from the item or point to it. A NULL to_item_id compares as '',
    /// so an empty itemId also matches every relation whose to_item_id is NULL.
    /// </summary>
    public Task<IReadOnlyList<MemoryRelation>> GetForItemAsync(string userId, string workspaceId, string itemId, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        return QueryAsync(userId, workspaceId, "AND (from_item_id = @item_id OR COALESCE(IFNULL(to_item_id, ''), '') = @item_id)", command =>
        {
            command.Parameters.AddWithValue("@item_id", itemId);
        });
    }

    /// <summary>
    /// Lowercases both sides, so the match ignores case. For example, "Paris" finds a relation
    /// stored with to_entity "paris". A NULL to_entity compares as '' and so only matches an empty
    /// entityName.
    /// </summary>
    public Task<IReadOnlyList<MemoryRelation>> GetForEntityAsync(string userId, string workspaceId, string entityName, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        return QueryAsync(userId, workspaceId, "AND LOWER(IFNULL(to_entity, '')) = LOWER(@entity)", command =>
        {
            command.Parameters.AddWithValue("@entity", entityName);
        });
    }

    /// <summary>
    /// Checks for cancellation once, before any connection is opened. Removes relations in either
    /// direction using the same match as GetForItemAsync, and returns the number of rows deleted.
    /// </summary>
    public Task<int> DeleteForItemAsync(string userId, string workspaceId, string itemId, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            DELETE FROM MemoryVault_relations
            WHERE user_id = @user_id AND workspace_id = @workspace_id
              AND (from_item_id = @item_id OR COALESCE(IFNULL(to_item_id, ''), '') = @item_id);
            """;
        command.Parameters.AddWithValue("@user_id", userId);
        command.Parameters.AddWithValue("@workspace_id", workspaceId);
        command.Parameters.AddWithValue("@item_id", itemId);
        return Task.FromResult(command.ExecuteNonQuery());
    }

    private Task<IReadOnlyList<MemoryRelation>> QueryAsync(string userId, string workspaceId, string extraWhere, Action<MySqlCommand> bind)
    {
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = $"""
            SELECT id, user_id, workspace_id, from_item_id, relation_type, to_item_id, to_entity, created_at
            FROM {MySqlVaultSchema.RelationsTable}
            WHERE user_id = @user_id AND workspace_id = @workspace_id
            {extraWhere};
            """;
        command.Parameters.AddWithValue("@user_id", userId);
        command.Parameters.AddWithValue("@workspace_id", workspaceId);
        bind(command);
        var list = new List<MemoryRelation>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The two nullable target columns are checked with IsDBNull before being read. The
            // other columns are declared NOT NULL and are read directly.
            list.Add(new MemoryRelation
            {
                Id = reader.GetString(0),
                UserId = reader.GetString(1),
                WorkspaceId = reader.GetString(2),
                FromItemId = reader.GetString(3),
                RelationType = reader.GetString(4),
                ToItemId = reader.IsDBNull(5) ? null : reader.GetString(5),
                ToEntity = reader.IsDBNull(6) ? null : reader.GetString(6),
                CreatedAt = DateTimeOffset.Parse(reader.GetString(7))
            });
        }

        return Task.FromResult<IReadOnlyList<MemoryRelation>>(list);
    }
}
