using System.Data.Common;
using MemoryVault.Core.Abstractions;
using MemoryVault.Core.Models;
using Microsoft.Data.Sqlite;

namespace MemoryVault.Core.Implementations;

/// <summary>The SQLite counterpart of <see cref="MySqlChunkIndex"/>: chunks and their embeddings in memory_chunks.</summary>
public sealed class SqliteChunkIndex : IChunkIndex
{
    private readonly SqliteConnectionFactory _factory;

    public SqliteChunkIndex(SqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Deletes and inserts run in one transaction. If any insert throws, the transaction is
    /// disposed uncommitted, so the item keeps its old chunks.
    /// </summary>
    public Task ReplaceAsync(string userId, string workspaceId, string itemId, IReadOnlyList<MemoryChunk> chunks, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = _factory.Open();
        using var transaction = connection.BeginTransaction();
        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM memory_chunks WHERE item_id = $item_id AND user_id = $user_id AND workspace_id = $workspace_id;";
            delete.Parameters.AddWithValue("$item_id", itemId);
            delete.Parameters.AddWithValue("$user_id", userId);
            delete.Parameters.AddWithValue("$workspace_id", workspaceId);
            delete.ExecuteNonQuery();
        }

        foreach (var chunk in chunks)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"INSERT INTO memory_chunks (id, user_id, workspace_id, item_id, chunk_index, page, text, text_search, embedding_vector)
VALUES ($id, $user_id, $workspace_id, $item_id, $chunk_index, $page, $text, $text_search, $embedding_vector);";
            // A blank chunk id gets a fresh 32-char hex GUID.
            command.Parameters.AddWithValue("$id", string.IsNullOrWhiteSpace(chunk.Id) ? Guid.NewGuid().ToString("N") : chunk.Id);
            command.Parameters.AddWithValue("$user_id", userId);
            command.Parameters.AddWithValue("$workspace_id", workspaceId);
            command.Parameters.AddWithValue("$item_id", itemId);
            command.Parameters.AddWithValue("$chunk_index", chunk.Index);
            command.Parameters.AddWithValue("$page", (object?)chunk.Page ?? DBNull.Value);
            command.Parameters.AddWithValue("$text", chunk.Text);
            command.Parameters.AddWithValue("$text_search", TextNormalize.ForSearch(chunk.Text));
            var bytes = EmbeddingSerializer.ToBytes(chunk.EmbeddingVector);
            // A chunk whose vector serializes to null is stored as NULL, which keeps it out of
            // similarity search.
            command.Parameters.AddWithValue("$embedding_vector", bytes ?? (object)DBNull.Value);
            command.ExecuteNonQuery();
        }

        transaction.Commit();
        return Task.CompletedTask;
    }

    public Task DeleteForItemAsync(string userId, string workspaceId, string itemId, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        // This runs without a transaction. Deleting an item with no chunks affects zero rows and
        // does not fail.
        command.CommandText = "DELETE FROM memory_chunks WHERE item_id = $item_id AND user_id = $user_id AND workspace_id = $workspace_id;";
        command.Parameters.AddWithValue("$item_id", itemId);
        command.Parameters.AddWithValue("$user_id", userId);
        command.Parameters.AddWithValue("$workspace_id", workspaceId);
        command.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<ChunkMatch>> SearchByKeywordAsync(string userId, string workspaceId, string keyword, int topN, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(keyword))
        {
            return Task.FromResult<IReadOnlyList<ChunkMatch>>(Array.Empty<ChunkMatch>());
        }

        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        // The join to items lets the soft-delete predicate exclude chunks of deleted items.
        command.CommandText = @"SELECT c.id, c.user_id, c.workspace_id, c.item_id, c.chunk_index, c.page, c.text, c.embedding_vector
FROM memory_chunks c
INNER JOIN memory_items i
  ON i.id = c.item_id AND i.user_id = c.user_id AND i.workspace_id = c.workspace_id
WHERE c.user_id = $user_id AND c.workspace_id = $workspace_id
  AND (
        IFNULL(c.text_search, c.text) LIKE $like ESCAPE '\'
     OR c.text LIKE $like ESCAPE '\'
  )" + ItemLifecycle.SoftDeleteSqlPredicate("i.metadata", DeletedItemsFilter.Exclude) + @"ORDER BY c.chunk_index
LIMIT $top;";
        command.Parameters.AddWithValue("$user_id", userId);
        command.Parameters.AddWithValue("$workspace_id", workspaceId);
        var normalizedKeyword = TextNormalize.ForSearch(keyword);
        // LIKE wildcards in the keyword are escaped so they match literally. For example,
        // "50%_off" becomes "%50\%\_off%".
        command.Parameters.AddWithValue("$like", "%" + normalizedKeyword.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%");
        // topN is clamped to at least 1, so zero or negative values still return up to one row.
        command.Parameters.AddWithValue("$top", Math.Max(1, topN));

        // Keyword hits get a fixed score of 0.45 and are ordered by chunk_index, not by relevance.
        var results = ReadAll(command).Select(chunk => new ChunkMatch { Chunk = chunk, Score = 0.45f, Reason = "keyword" }).ToList();
        return Task.FromResult<IReadOnlyList<ChunkMatch>>(results);
    }

    public Task<IReadOnlyList<ChunkMatch>> SearchBySimilarityAsync(
        string userId,
        string workspaceId,
        float[] queryEmbedding,
        int topN,
        CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        // All embedded chunks in the workspace are loaded, and scoring happens in process, so cost
        // grows with workspace size.
        command.CommandText = @"SELECT c.id, c.user_id, c.workspace_id, c.item_id, c.chunk_index, c.page, c.text, c.embedding_vector
FROM memory_chunks c
INNER JOIN memory_items i
  ON i.id = c.item_id AND i.user_id = c.user_id AND i.workspace_id = c.workspace_id
WHERE c.user_id = $user_id AND c.workspace_id = $workspace_id AND c.embedding_vector IS NOT NULL" + ItemLifecycle.SoftDeleteSqlPredicate("i.metadata", DeletedItemsFilter.Exclude) + ";";
        command.Parameters.AddWithValue("$user_id", userId);
        command.Parameters.AddWithValue("$workspace_id", workspaceId);

        // Vectors of a different length are skipped, such as those made by the lexical fallback
        // against a model query, or the reverse.
        var scored = ReadAll(command)
            .Where(chunk => chunk.EmbeddingVector is { Length: > 0 } && chunk.EmbeddingVector.Length == queryEmbedding.Length)
            .Select(chunk => new ChunkMatch
            {
                Chunk = chunk,
                Score = VectorMath.CosineSimilarity(queryEmbedding, chunk.EmbeddingVector),
                Reason = "semantic"
            })
            .Where(match => match.Score >= 0.08f)
            .OrderByDescending(match => match.Score)
            .Take(Math.Max(1, topN))
            .ToList();

        return Task.FromResult<IReadOnlyList<ChunkMatch>>(scored);
    }

    public Task<IReadOnlyList<MemoryChunk>> ListByItemAsync(string userId, string workspaceId, string itemId, int topN = 12, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        // Unlike the searches, this listing does not filter out soft-deleted items.
        command.CommandText = @"SELECT c.id, c.user_id, c.workspace_id, c.item_id, c.chunk_index, c.page, c.text, c.embedding_vector
FROM memory_chunks c
WHERE c.user_id = $user_id AND c.workspace_id = $workspace_id AND c.item_id = $item_id
ORDER BY c.chunk_index
LIMIT $top;";
        command.Parameters.AddWithValue("$user_id", userId);
        command.Parameters.AddWithValue("$workspace_id", workspaceId);
        command.Parameters.AddWithValue("$item_id", itemId);
        command.Parameters.AddWithValue("$top", Math.Max(1, topN));
        return Task.FromResult<IReadOnlyList<MemoryChunk>>(ReadAll(command));
    }

    private static List<MemoryChunk> ReadAll(SqliteCommand command)
    {
        var chunks = new List<MemoryChunk>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The ordinals here follow the SELECT column order, which every query in this class
            // must keep.
            byte[]? bytes = reader.IsDBNull(7) ? null : (byte[])reader.GetValue(7);
            chunks.Add(new MemoryChunk
            {
                Id = reader.GetString(0),
                UserId = reader.GetString(1),
                WorkspaceId = reader.GetString(2),
                ItemId = reader.GetString(3),
                Index = reader.GetInt32(4),
                Page = reader.IsDBNull(5) ? null : reader.GetInt32(5),
                Text = reader.GetString(6),
                EmbeddingVector = EmbeddingSerializer.FromBytes(bytes)
            });
        }

        return chunks;
    }
}
