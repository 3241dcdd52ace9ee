/*
 * Stores links from a memory item to another item or to a named entity in a SQLite relations
 * table, and constrains every statement to one user and workspace pair. Each public method checks
 * that scope with MemoryScope.EnsureScope, then opens its own connection from the shared factory
 * and disposes it before returning, so no connection or transaction spans calls. Both reads go
 * through one private helper. It appends a fixed filter fragment to a scoped SELECT and lets the
 * caller bind that fragment's parameter. All work runs synchronously and returns already-completed
 * tasks.
 */
using MemoryVault.Core.Abstractions;
using MemoryVault.Core.Models;
using Microsoft.Data.Sqlite;

namespace MemoryVault.Core.Implementations;

/// <summary>
/// SQLite-backed <see cref="IRelationStore"/>. All queries are filtered by
/// <c>user_id</c> AND <c>workspace_id</c>.
/// </summary>
public sealed class SqliteRelationStore : IRelationStore
{
    /// <summary>
    /// Opens a fresh connection for each call; the store itself holds no connection.
    /// </summary>
    private readonly SqliteConnectionFactory _factory;

    public SqliteRelationStore(SqliteConnectionFactory factory) => _factory = factory;

    public Task AddAsync(MemoryRelation relation, CancellationToken cancellationToken = default)
    {
        // The scope is checked before the relation object is modified below.
        MemoryScope.EnsureScope(relation.UserId, relation.WorkspaceId);
        // An empty or whitespace Id gets a new GUID in "N" form (32 hex digits, no hyphens). It is
        // written back onto the passed object, so the caller sees the stored id.
        if (string.IsNullOrWhiteSpace(relation.Id))
        {
            relation.Id = Guid.NewGuid().ToString("N");
        }
        // default(DateTimeOffset) marks an unset time, and only then is the current UTC time
        // filled in, so an explicit CreatedAt is kept.
        if (relation.CreatedAt == default)
        {
            relation.CreatedAt = DateTimeOffset.UtcNow;
        }

        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO relations (id, user_id, workspace_id, from_item_id, relation_type, to_item_id, to_entity, created_at)
            VALUES ($id, $user_id, $workspace_id, $from_item_id, $relation_type, $to_item_id, $to_entity, $created_at);
            """;
        command.Parameters.AddWithValue("$id", relation.Id);
        command.Parameters.AddWithValue("$user_id", relation.UserId);
        command.Parameters.AddWithValue("$workspace_id", relation.WorkspaceId);
        command.Parameters.AddWithValue("$from_item_id", relation.FromItemId);
        command.Parameters.AddWithValue("$relation_type", relation.RelationType);
        // Null optional targets are swapped for DBNull.Value so they are stored as SQL NULL.
        command.Parameters.AddWithValue("$to_item_id", (object?)relation.ToItemId ?? DBNull.Value);
        command.Parameters.AddWithValue("$to_entity", (object?)relation.ToEntity ?? DBNull.Value);
        // Stored as UTC round-trip "O" text, which QueryAsync parses back with
        // DateTimeOffset.Parse.
        command.Parameters.AddWithValue("$created_at", relation.CreatedAt.ToUniversalTime().ToString("O"));
        // Runs synchronously, so exceptions throw from AddAsync itself rather than surfacing
        // through the returned task.
        command.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<MemoryRelation>> GetForItemAsync(string userId, string workspaceId, string itemId, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        // Matches the item as source or target. IFNULL turns a NULL to_item_id into '', so the
        // comparison is false rather than NULL; with an itemId of "", rows with no target item
        // also match.
        return QueryAsync(userId, workspaceId, "AND (from_item_id = $item_id OR IFNULL(to_item_id, '') = $item_id)",
            command => command.Parameters.AddWithValue("$item_id", itemId));
    }

    public Task<IReadOnlyList<MemoryRelation>> GetForEntityAsync(string userId, string workspaceId, string entityName, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        // Lowering both sides makes the entity match case-insensitive. SQLite's built-in LOWER
        // folds ASCII letters only.
        return QueryAsync(userId, workspaceId, "AND LOWER(IFNULL(to_entity, '')) = LOWER($entity)",
            command => command.Parameters.AddWithValue("$entity", entityName));
    }

    /// <summary>
    /// Returns the number of deleted rows, counting relations in either direction for the item
    /// within the scope.
    /// </summary>
    public Task<int> DeleteForItemAsync(string userId, string workspaceId, string itemId, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        // Cancellation is honored only before the connection opens; once started, the delete runs
        // to completion.
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            DELETE FROM relations
            WHERE user_id = $user_id AND workspace_id = $workspace_id
              AND (from_item_id = $item_id OR IFNULL(to_item_id, '') = $item_id);
            """;
        command.Parameters.AddWithValue("$user_id", userId);
        command.Parameters.AddWithValue("$workspace_id", workspaceId);
        command.Parameters.AddWithValue("$item_id", itemId);
        return Task.FromResult(command.ExecuteNonQuery());
    }

    /// <summary>
    /// extraWhere is spliced into the SQL text verbatim, so it must be a constant fragment starting
    /// with AND. Values reach the query only through parameters added by bind.
    /// </summary>
    private Task<IReadOnlyList<MemoryRelation>> QueryAsync(string userId, string workspaceId, string extraWhere, Action<SqliteCommand> bind)
    {
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = $"""
            SELECT id, user_id, workspace_id, from_item_id, relation_type, to_item_id, to_entity, created_at
            FROM relations
            WHERE user_id = $user_id AND workspace_id = $workspace_id
            {extraWhere};
            """;
        command.Parameters.AddWithValue("$user_id", userId);
        command.Parameters.AddWithValue("$workspace_id", workspaceId);
        // bind runs after the scope parameters are added, and the parameter name it adds must
        // match the one used in extraWhere.
        bind(command);
        var results = new List<MemoryRelation>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Columns are read by position in SELECT order; NULL targets map back to null.
            results.Add(new MemoryRelation
            {
                Id = reader.GetString(0), UserId = reader.GetString(1), WorkspaceId = reader.GetString(2),
                FromItemId = reader.GetString(3), RelationType = reader.GetString(4),
                ToItemId = reader.IsDBNull(5) ? null : reader.GetString(5),
                ToEntity = reader.IsDBNull(6) ? null : reader.GetString(6),
                CreatedAt = DateTimeOffset.Parse(reader.GetString(7)),
            });
        }
        // The list is fully built before the reader and connection are disposed at method exit.
        return Task.FromResult<IReadOnlyList<MemoryRelation>>(results);
    }
}
