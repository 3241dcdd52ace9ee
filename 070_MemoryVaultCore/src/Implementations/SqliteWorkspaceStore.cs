/*
 * Manages per-user workspace records in a SQLite workspaces table. It can create one with a
 * generated id, create one on demand under a caller-chosen id, and list, fetch, rename and delete
 * them. Every lookup and change matches both id and user_id, so a call only reaches rows stored
 * under the given user. Each public method opens its own connection from the factory. CreateAsync
 * and EnsureAsync share the private Insert helper, while all reads share Read, which depends on
 * the column order id, user_id, name, created_at, updated_at. Calls run synchronously; RenameAsync
 * alone awaits, on GetByIdAsync.
 */
using MemoryVault.Core.Abstractions;
using MemoryVault.Core.Models;
using Microsoft.Data.Sqlite;

namespace MemoryVault.Core.Implementations;

public sealed class SqliteWorkspaceStore : IWorkspaceStore
{
    /// <summary>
    /// Opens a new connection for each call; no connection is kept between calls.
    /// </summary>
    private readonly SqliteConnectionFactory _factory;
    public SqliteWorkspaceStore(SqliteConnectionFactory factory) => _factory = factory;

    public Task<Workspace> CreateAsync(string userId, string name, CancellationToken cancellationToken = default)
    {
        // Only userId is checked here because no workspace id exists yet. Methods that take an id
        // check the pair with MemoryScope.EnsureScope.
        if (string.IsNullOrWhiteSpace(userId)) throw new ArgumentException("userId is required.", nameof(userId));
        // Null, empty or whitespace names are rejected. The name is trimmed before storing, so "
        // Notes " is stored as "Notes".
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // CreatedAt and UpdatedAt read the clock separately, so they can differ slightly.
        var workspace = new Workspace { Id = Guid.NewGuid().ToString("N"), UserId = userId, Name = name.Trim(), CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow };
        using var connection = _factory.Open();
        Insert(connection, workspace);
        // Returns the object that was just inserted, not a re-read row.
        return Task.FromResult(workspace);
    }

    /// <summary>
    /// Get-or-create under a caller-supplied id. If a row with this id and user already exists,
    /// nothing changes and name is ignored. Unlike CreateAsync, this path neither trims nor
    /// validates name.
    /// </summary>
    public Task EnsureAsync(string userId, string workspaceId, string name, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM workspaces WHERE id = $id AND user_id = $user_id LIMIT 1;";
        command.Parameters.AddWithValue("$id", workspaceId);
        command.Parameters.AddWithValue("$user_id", userId);
        // ExecuteScalar yields null when no row matches; only then is a new row inserted.
        if (command.ExecuteScalar() is not null) return Task.CompletedTask;
        Insert(connection, new Workspace { Id = workspaceId, UserId = userId, Name = name, CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow });
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<Workspace>> ListAsync(string userId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(userId)) throw new ArgumentException("userId is required.", nameof(userId));
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        // Lists only this user's workspaces, sorted by name; an unknown user gives an empty list.
        command.CommandText = "SELECT id, user_id, name, created_at, updated_at FROM workspaces WHERE user_id = $user_id ORDER BY name;";
        command.Parameters.AddWithValue("$user_id", userId);
        var results = new List<Workspace>();
        using var reader = command.ExecuteReader();
        while (reader.Read()) results.Add(Read(reader));
        return Task.FromResult<IReadOnlyList<Workspace>>(results);
    }

    /// <summary>
    /// Returns null when no row has this id under this user, including an id stored under another
    /// user.
    /// </summary>
    public Task<Workspace?> GetByIdAsync(string userId, string workspaceId, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id, user_id, name, created_at, updated_at FROM workspaces WHERE id = $id AND user_id = $user_id LIMIT 1;";
        command.Parameters.AddWithValue("$id", workspaceId);
        command.Parameters.AddWithValue("$user_id", userId);
        using var reader = command.ExecuteReader();
        // LIMIT 1 and a single Read() map at most one row.
        return Task.FromResult(reader.Read() ? Read(reader) : null);
    }

    /// <summary>
    /// Updates name and updated_at, then re-reads the row, so the result carries the stored values,
    /// including the unchanged created_at.
    /// </summary>
    public async Task<Workspace> RenameAsync(string userId, string workspaceId, string newName, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(newName);
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE workspaces SET name = $name, updated_at = $updated_at
            WHERE id = $id AND user_id = $user_id;
            """;
        // The new name is trimmed like in CreateAsync; whitespace-only names were rejected above.
        command.Parameters.AddWithValue("$name", newName.Trim());
        command.Parameters.AddWithValue("$updated_at", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$id", workspaceId);
        command.Parameters.AddWithValue("$user_id", userId);
        // Zero affected rows means the id does not exist under this user; this throws rather than
        // returning null.
        if (command.ExecuteNonQuery() == 0) throw new InvalidOperationException($"Workspace '{workspaceId}' was not found for user '{userId}'.");
        // The re-read opens a second connection while the first stays open until the method
        // returns. The throw covers a row that is gone by the time of the read.
        return await GetByIdAsync(userId, workspaceId, cancellationToken).ConfigureAwait(false) ?? throw new InvalidOperationException($"Workspace '{workspaceId}' was not found for user '{userId}'.");
    }

    public Task<bool> DeleteAsync(string userId, string workspaceId, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM workspaces WHERE id = $id AND user_id = $user_id;";
        command.Parameters.AddWithValue("$id", workspaceId);
        command.Parameters.AddWithValue("$user_id", userId);
        // True if a row was removed, false if nothing matched the id and user.
        return Task.FromResult(command.ExecuteNonQuery() > 0);
    }

    /// <summary>
    /// Runs on the caller's connection, which the caller owns and disposes. Both times are
    /// converted to UTC before "O" formatting, so the stored text carries a +00:00 offset.
    /// </summary>
    private static void Insert(SqliteConnection connection, Workspace workspace)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO workspaces (id, user_id, name, created_at, updated_at)
            VALUES ($id, $user_id, $name, $created_at, $updated_at);
            """;
        command.Parameters.AddWithValue("$id", workspace.Id);
        command.Parameters.AddWithValue("$user_id", workspace.UserId);
        command.Parameters.AddWithValue("$name", workspace.Name);
        command.Parameters.AddWithValue("$created_at", workspace.CreatedAt.ToUniversalTime().ToString("O"));
        command.Parameters.AddWithValue("$updated_at", workspace.UpdatedAt.ToUniversalTime().ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Maps columns by position. Any SELECT that feeds it must list id, user_id, name, created_at,
    /// updated_at in that order.
    /// </summary>
    private static Workspace Read(SqliteDataReader reader) => new()
    {
        Id = reader.GetString(0), UserId = reader.GetString(1), Name = reader.GetString(2),
        CreatedAt = DateTimeOffset.Parse(reader.GetString(3)), UpdatedAt = DateTimeOffset.Parse(reader.GetString(4))
    };
}
