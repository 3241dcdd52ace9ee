/*
 * Stores memory items in a SQLite memory_items table and answers lookups, filtered queries,
 * keyword, embedding-similarity, reminder and file-hash searches over it, always limited to one
 * user and workspace pair. Each public method opens its own connection from the factory, runs
 * parameterized SQL and maps rows back through ReadItem, whose column positions match the SELECT
 * list shared by every query. Some filters run in SQL while others run in memory after rows are
 * loaded, such as soft-delete checks, metadata JSON matching and due-date parsing. The
 * Task-returning methods do their work synchronously and return completed tasks, and only the two
 * file-hash lookups look at the cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using MemoryVault.Core.Abstractions;
using System.Linq;
using MemoryVault.Core.Models;

namespace MemoryVault.Core.Implementations;

/// <summary>
/// Write methods overwrite the item's UserId and WorkspaceId with the arguments, so a row's scope
/// always comes from the arguments and never from the item the caller built.
/// </summary>
public sealed class SqliteMemoryStore : IMemoryStore
{
    /// <summary>
    /// Supplies a fresh connection for each call; every method disposes it before returning, so no
    /// connection is kept between calls.
    /// </summary>
    private readonly SqliteConnectionFactory _factory;
    private readonly IMemoryVaultLogger _logger;

    public SqliteMemoryStore(SqliteConnectionFactory factory, IMemoryVaultLogger logger)
    {
        _factory = factory;
        _logger = logger;
    }

    public Task<MemoryItem> CreateAsync(string userId, string workspaceId, MemoryItem item, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        ArgumentNullException.ThrowIfNull(item);

        // A blank or whitespace id is replaced by a new GUID in "N" form (32 hex digits, no
        // hyphens); a supplied id is kept as is.
        item.Id = string.IsNullOrWhiteSpace(item.Id) ? Guid.NewGuid().ToString("N") : item.Id;
        // These assignments change the caller's own item object; the value returned at the end is
        // a separate copy.
        item.UserId = userId;
        item.WorkspaceId = workspaceId;
        // CreatedAt keeps any value the caller set and is stamped with the current time only when
        // it is default; UpdatedAt is stamped on every create.
        item.CreatedAt = item.CreatedAt == default ? DateTimeOffset.UtcNow : item.CreatedAt;
        item.UpdatedAt = DateTimeOffset.UtcNow;

        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = @"INSERT INTO memory_items
    (id, user_id, workspace_id, type, category, title, file_path, extracted_text, embedding_vector, metadata, created_at, updated_at, file_hash, search_blob)
VALUES
    ($id, $user_id, $workspace_id, $type, $category, $title, $file_path, $extracted_text, $embedding_vector, $metadata, $created_at, $updated_at, $file_hash, $search_blob);";
        // Besides the item's own fields, BindItem fills file_hash and search_blob, which are
        // derived from metadata, title and text.
        BindItem(command, item);
        command.ExecuteNonQuery();
        _logger.Debug($"Created memory item {item.Id} for {userId}/{workspaceId}");
        // Returning a clone means the caller gets an object whose embedding array is not shared
        // with the item that was just written.
        return Task.FromResult(Clone(item));
    }

    public Task<MemoryItem?> GetByIdAsync(string userId, string workspaceId, string id, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(id);

        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = @"SELECT id, user_id, workspace_id, type, category, title, file_path, extracted_text, embedding_vector, metadata, created_at, updated_at
FROM memory_items
WHERE id = $id AND user_id = $user_id AND workspace_id = $workspace_id
LIMIT 1;";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$user_id", userId);
        command.Parameters.AddWithValue("$workspace_id", workspaceId);

        using var reader = command.ExecuteReader();
        // Only the first row is read, and no lifecycle check is applied, so a soft-deleted item is
        // still returned by id.
        return Task.FromResult(reader.Read() ? ReadItem(reader) : null);
    }

    public Task<MemoryItem> UpdateAsync(string userId, string workspaceId, MemoryItem item, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        ArgumentNullException.ThrowIfNull(item);
        if (string.IsNullOrWhiteSpace(item.Id))
        {
            throw new ArgumentException("Item id is required for update.", nameof(item));
        }

        // Scope is forced from the arguments, so the WHERE clause below can only reach a row in
        // this user's workspace.
        item.UserId = userId;
        item.WorkspaceId = workspaceId;
        item.UpdatedAt = DateTimeOffset.UtcNow;

        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        // created_at is not in the SET list, so the stored creation time is kept while the
        // returned copy carries whatever CreatedAt the caller's item held.
        command.CommandText = @"UPDATE memory_items SET
    type = $type,
    category = $category,
    title = $title,
    file_path = $file_path,
    extracted_text = $extracted_text,
    embedding_vector = $embedding_vector,
    metadata = $metadata,
    updated_at = $updated_at,
    file_hash = $file_hash,
    search_blob = $search_blob
WHERE id = $id AND user_id = $user_id AND workspace_id = $workspace_id;";
        BindItem(command, item);
        var affected = command.ExecuteNonQuery();
        // Zero rows means no row with this id exists in this user's workspace, including the case
        // where the id exists under another scope; the update then throws instead of inserting.
        if (affected == 0)
        {
            throw new InvalidOperationException($"Memory item '{item.Id}' was not found in workspace '{workspaceId}' for user '{userId}'.");
        }

        return Task.FromResult(Clone(item));
    }

    public Task<bool> DeleteAsync(string userId, string workspaceId, string id, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        using var connection = _factory.Open();
        // All three deletes share one transaction; if any throws, Commit is never reached and
        // disposing the uncommitted transaction rolls back the earlier deletes.
        using var tx = connection.BeginTransaction();

        // Chunks and relations are removed before the item row, each matched by item id inside the
        // same user and workspace.
        ExecuteDelete(connection, tx, "DELETE FROM memory_chunks WHERE item_id = $id AND user_id = $user_id AND workspace_id = $workspace_id;", id, userId, workspaceId);
        // Relations are removed where the item is at either end, the from side or the to side.
        ExecuteDelete(connection, tx, @"DELETE FROM relations
WHERE user_id = $user_id AND workspace_id = $workspace_id
  AND (from_item_id = $id OR IFNULL(to_item_id, '') = $id);", id, userId, workspaceId);
        var affected = ExecuteDelete(connection, tx, "DELETE FROM memory_items WHERE id = $id AND user_id = $user_id AND workspace_id = $workspace_id;", id, userId, workspaceId);

        tx.Commit();
        // The result reflects only the item row, so chunk or relation rows may have been removed
        // even when this returns false.
        return Task.FromResult(affected > 0);
    }

    public Task<IReadOnlyList<MemoryItem>> QueryAsync(string userId, string workspaceId, MemoryQuery query, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        ArgumentNullException.ThrowIfNull(query);

        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        var sql = @"SELECT id, user_id, workspace_id, type, category, title, file_path, extracted_text, embedding_vector, metadata, created_at, updated_at
FROM memory_items
WHERE user_id = $user_id AND workspace_id = $workspace_id";
        // Each optional filter appends its clause and binds its parameter together, keeping the
        // SQL text and the parameters in step.
        if (!string.IsNullOrWhiteSpace(query.Category))
        {
            sql += " AND category = $category";
            command.Parameters.AddWithValue("$category", query.Category);
        }

        if (query.Type is not null)
        {
            sql += " AND type = $type";
            // The type is compared as the enum name text, the same form BindItem writes.
            command.Parameters.AddWithValue("$type", query.Type.Value.ToString());
        }

        if (query.CreatedAfter is not null)
        {
            sql += " AND created_at >= $created_after";
            // Date bounds are compared as text and are inclusive; this orders correctly because
            // every timestamp is stored in UTC "O" form with a +00:00 offset, whose fixed width
            // makes text order match time order.
            command.Parameters.AddWithValue("$created_after", query.CreatedAfter.Value.ToUniversalTime().ToString("O"));
        }

        if (query.CreatedBefore is not null)
        {
            sql += " AND created_at <= $created_before";
            command.Parameters.AddWithValue("$created_before", query.CreatedBefore.Value.ToUniversalTime().ToString("O"));
        }

        // Soft-delete handling is a SQL fragment chosen by query.Deleted and appended before the
        // ORDER BY.
        sql += ItemLifecycle.SoftDeleteSqlPredicate("metadata", query.Deleted);

        // Metadata filters and text search are not expressed in SQL, so when either is present
        // LIMIT is dropped and every scoped row is loaded first.
        var filterInMemory = query.MetadataFilters is { Count: > 0 } || !string.IsNullOrWhiteSpace(query.Text);
        // Any SortBy other than "updated" in any case, including null, sorts by creation time,
        // newest first.
        sql += string.Equals(query.SortBy, "updated", StringComparison.OrdinalIgnoreCase)
            ? " ORDER BY updated_at DESC"
            : " ORDER BY created_at DESC";
        sql += filterInMemory ? ";" : " LIMIT $top;";

        command.CommandText = sql;
        command.Parameters.AddWithValue("$user_id", userId);
        command.Parameters.AddWithValue("$workspace_id", workspaceId);
        // $top is bound even when the SQL has no LIMIT; a TopN of zero or below becomes 1.
        command.Parameters.AddWithValue("$top", Math.Max(1, query.TopN));

        // When metadata or text filters are present, they run in memory and the row count is
        // capped after them instead of by LIMIT.
        var items = ReadAll(command);
        if (query.MetadataFilters is { Count: > 0 })
        {
            // Every filter pair has to match the item's metadata JSON for the item to stay.
            items = items.Where(item => MatchesMetadata(item, query.MetadataFilters)).ToList();
        }

        if (!string.IsNullOrWhiteSpace(query.Text))
        {
            // The needle is trimmed, and a hit in the title, the extracted text or the raw
            // metadata JSON, keys included, keeps the item.
            var needle = query.Text.Trim();
            items = items.Where(item =>
                ContainsIgnoreCase(item.Title, needle)
                || ContainsIgnoreCase(item.ExtractedText, needle)
                || ContainsIgnoreCase(item.Metadata, needle)).ToList();
        }

        // Example: TopN 5 with a text filter loads every scoped row in sort order, keeps those
        // containing the text, then returns the first 5 of them.
        return Task.FromResult<IReadOnlyList<MemoryItem>>(items.Take(Math.Max(1, query.TopN)).ToList());
    }

    public Task<IReadOnlyList<MemoryItem>> SearchByKeywordAsync(string userId, string workspaceId, string keyword, int topN = 10, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        // A blank keyword returns an empty list without opening a connection.
        if (string.IsNullOrWhiteSpace(keyword))
        {
            return Task.FromResult<IReadOnlyList<MemoryItem>>(Array.Empty<MemoryItem>());
        }

        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        // The LEFT JOIN keeps items that have no chunks, and DISTINCT collapses an item repeated
        // by several matching chunks; soft-deleted items are excluded and the newest update comes
        // first.
        command.CommandText = @"SELECT DISTINCT i.id, i.user_id, i.workspace_id, i.type, i.category, i.title, i.file_path, i.extracted_text, i.embedding_vector, i.metadata, i.created_at, i.updated_at
FROM memory_items i
LEFT JOIN memory_chunks c
  ON c.item_id = i.id AND c.user_id = i.user_id AND c.workspace_id = i.workspace_id
WHERE i.user_id = $user_id AND i.workspace_id = $workspace_id
  AND (
        i.title LIKE $like ESCAPE '\'
     OR IFNULL(i.extracted_text, '') LIKE $like ESCAPE '\'
     OR IFNULL(i.metadata, '') LIKE $like ESCAPE '\'
     OR IFNULL(i.search_blob, '') LIKE $like ESCAPE '\'
     OR IFNULL(c.text, '') LIKE $like ESCAPE '\'
     OR IFNULL(c.text_search, '') LIKE $like ESCAPE '\'
  )" + ItemLifecycle.SoftDeleteSqlPredicate("i.metadata", DeletedItemsFilter.Exclude) + @"ORDER BY i.updated_at DESC
LIMIT $top;";
        command.Parameters.AddWithValue("$user_id", userId);
        command.Parameters.AddWithValue("$workspace_id", workspaceId);
        // The keyword is trimmed and normalized before escaping, so normalization never touches
        // the backslashes EscapeLike adds; the surrounding % signs make it a substring match.
        command.Parameters.AddWithValue("$like", "%" + EscapeLike(TextNormalize.ForSearch(keyword.Trim())) + "%");
        command.Parameters.AddWithValue("$top", Math.Max(1, topN));
        return Task.FromResult<IReadOnlyList<MemoryItem>>(ReadAll(command));
    }

    public Task<IReadOnlyList<SimilarityMatch>> SearchBySimilarityAsync(string userId, string workspaceId, float[] queryEmbedding, int topN = 10, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        ArgumentNullException.ThrowIfNull(queryEmbedding);

        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        // Every item with a stored embedding is loaded and scored in memory, so the work grows
        // with the workspace size.
        command.CommandText = @"SELECT id, user_id, workspace_id, type, category, title, file_path, extracted_text, embedding_vector, metadata, created_at, updated_at
FROM memory_items
WHERE user_id = $user_id AND workspace_id = $workspace_id AND embedding_vector IS NOT NULL;";
        command.Parameters.AddWithValue("$user_id", userId);
        command.Parameters.AddWithValue("$workspace_id", workspaceId);

        var items = ReadAll(command);
        // Soft-deleted items are dropped, and vectors whose length differs from the query are
        // skipped rather than compared, so an empty query embedding matches nothing; scores are
        // ranked highest first and cut to topN, at least 1.
        var results = items
            .Where(item => !ItemLifecycle.IsDeleted(item))
            .Where(item => item.EmbeddingVector is { Length: > 0 } && item.EmbeddingVector.Length == queryEmbedding.Length)
            .Select(item => new SimilarityMatch
            {
                Item = item,
                Score = VectorMath.CosineSimilarity(queryEmbedding, item.EmbeddingVector!)
            })
            .OrderByDescending(match => match.Score)
            .Take(Math.Max(1, topN))
            .ToList();

        return Task.FromResult<IReadOnlyList<SimilarityMatch>>(results);
    }

    public Task<IReadOnlyList<MemoryItem>> GetDueRemindersAsync(
        string userId,
        string workspaceId,
        DateTimeOffset asOfUtc,
        DateTimeOffset? untilUtc = null,
        CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        // Without untilUtc the window runs from asOfUtc to seven days later, with both ends
        // inclusive.
        var until = untilUtc ?? asOfUtc.AddDays(7);

        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = @"SELECT id, user_id, workspace_id, type, category, title, file_path, extracted_text, embedding_vector, metadata, created_at, updated_at
FROM memory_items
WHERE user_id = $user_id AND workspace_id = $workspace_id AND category = $category;";
        command.Parameters.AddWithValue("$user_id", userId);
        command.Parameters.AddWithValue("$workspace_id", workspaceId);
        // Only items whose category is exactly "reminder" are candidates; due date and status live
        // in metadata and are checked in memory.
        command.Parameters.AddWithValue("$category", "reminder");

        var due = ReadAll(command)
            .Where(item => IsDue(item, asOfUtc, until))
            .OrderBy(item => TryGetDueDate(item) ?? DateTimeOffset.MaxValue)
            .ToList();

        return Task.FromResult<IReadOnlyList<MemoryItem>>(due);
    }

    public Task<MemoryItem?> FindByFileHashAsync(
        string userId,
        string workspaceId,
        string fileHash,
        CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        // Cancellation is checked once before any work and is not observed during the query.
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(fileHash))
        {
            return Task.FromResult<MemoryItem?>(null);
        }

        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = @"SELECT id, user_id, workspace_id, type, category, title, file_path, extracted_text, embedding_vector, metadata, created_at, updated_at
FROM memory_items
WHERE user_id = $user_id AND workspace_id = $workspace_id AND file_hash = $file_hash
ORDER BY updated_at DESC;";
        command.Parameters.AddWithValue("$user_id", userId);
        command.Parameters.AddWithValue("$workspace_id", workspaceId);
        // The hash is lowercased for the lookup, while the column holds the metadata fileHash
        // value as written, so a match needs that value to be lowercase too.
        command.Parameters.AddWithValue("$file_hash", fileHash.ToLowerInvariant());

        using var reader = command.ExecuteReader();
        // Rows come newest update first, and the first one that is not soft-deleted is returned,
        // so among several live copies the most recently updated wins.
        while (reader.Read())
        {
            var item = ReadItem(reader);
            if (!ItemLifecycle.IsDeleted(item))
            {
                return Task.FromResult<MemoryItem?>(item);
            }
        }

        return Task.FromResult<MemoryItem?>(null);
    }

    public Task<MemoryItem?> FindSoftDeletedByFileHashAsync(
        string userId,
        string workspaceId,
        string fileHash,
        CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(fileHash))
        {
            return Task.FromResult<MemoryItem?>(null);
        }

        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = @"SELECT id, user_id, workspace_id, type, category, title, file_path, extracted_text, embedding_vector, metadata, created_at, updated_at
FROM memory_items
WHERE user_id = $user_id AND workspace_id = $workspace_id AND file_hash = $file_hash
ORDER BY updated_at DESC;";
        command.Parameters.AddWithValue("$user_id", userId);
        command.Parameters.AddWithValue("$workspace_id", workspaceId);
        command.Parameters.AddWithValue("$file_hash", fileHash.ToLowerInvariant());

        using var reader = command.ExecuteReader();
        // This is the mirror of the live lookup: live rows are skipped and the newest soft-deleted
        // row is returned.
        while (reader.Read())
        {
            var item = ReadItem(reader);
            if (ItemLifecycle.IsDeleted(item))
            {
                return Task.FromResult<MemoryItem?>(item);
            }
        }

        return Task.FromResult<MemoryItem?>(null);
    }

    /// <summary>
    /// Binds every parameter the INSERT names, which covers those the UPDATE uses; null optional
    /// fields are bound as DBNull.
    /// </summary>
    private static void BindItem(SqliteCommand command, MemoryItem item)
    {
        command.Parameters.AddWithValue("$id", item.Id);
        command.Parameters.AddWithValue("$user_id", item.UserId);
        command.Parameters.AddWithValue("$workspace_id", item.WorkspaceId);
        command.Parameters.AddWithValue("$type", item.Type.ToString());
        command.Parameters.AddWithValue("$category", item.Category);
        command.Parameters.AddWithValue("$title", item.Title);
        command.Parameters.AddWithValue("$file_path", (object?)item.FilePath ?? DBNull.Value);
        command.Parameters.AddWithValue("$extracted_text", (object?)item.ExtractedText ?? DBNull.Value);
        var embedding = EmbeddingSerializer.ToBytes(item.EmbeddingVector);
        command.Parameters.AddWithValue("$embedding_vector", (object?)embedding ?? DBNull.Value);
        command.Parameters.AddWithValue("$metadata", (object?)item.Metadata ?? DBNull.Value);
        // file_hash is copied from the string "fileHash" property of the metadata; a missing or
        // non-string property, or metadata that is not valid JSON, stores null.
        command.Parameters.AddWithValue("$file_hash", (object?)TryGetMetadataString(item, "fileHash") ?? DBNull.Value);
        // The blob joins title, text and metadata with newlines, and a null part adds an empty
        // string because C# concatenation treats null that way.
        command.Parameters.AddWithValue("$search_blob", TextNormalize.ForSearch(item.Title + "\n" + item.ExtractedText + "\n" + item.Metadata));
        // Timestamps are converted to UTC and written in round-trip "O" form, which the date
        // filters and ORDER BY clauses rely on for text ordering.
        command.Parameters.AddWithValue("$created_at", item.CreatedAt.ToUniversalTime().ToString("O"));
        command.Parameters.AddWithValue("$updated_at", item.UpdatedAt.ToUniversalTime().ToString("O"));
    }

    /// <summary>
    /// Every row is read into memory before returning, and the reader is disposed on exit.
    /// </summary>
    private static List<MemoryItem> ReadAll(SqliteCommand command)
    {
        var results = new List<MemoryItem>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            results.Add(ReadItem(reader));
        }

        return results;
    }

    private static MemoryItem ReadItem(SqliteDataReader reader)
    {
        byte[]? embeddingBytes = null;
        // Ordinals are fixed: each SELECT in this class lists its columns in the same order, with
        // the embedding blob at 8, so any change to a SELECT list has to match this mapping.
        if (!reader.IsDBNull(8))
        {
            embeddingBytes = (byte[])reader.GetValue(8);
        }

        return new MemoryItem
        {
            Id = reader.GetString(0),
            UserId = reader.GetString(1),
            WorkspaceId = reader.GetString(2),
            Type = Enum.TryParse<MemoryItemType>(reader.GetString(3), out var parsedType)
                ? parsedType
                : MemoryItemType.Note,
            Category = reader.GetString(4),
            Title = reader.GetString(5),
            FilePath = reader.IsDBNull(6) ? null : reader.GetString(6),
            ExtractedText = reader.IsDBNull(7) ? null : reader.GetString(7),
            EmbeddingVector = EmbeddingSerializer.FromBytes(embeddingBytes),
            Metadata = reader.IsDBNull(9) ? null : reader.GetString(9),
            CreatedAt = DateTimeOffset.Parse(reader.GetString(10)),
            UpdatedAt = DateTimeOffset.Parse(reader.GetString(11))
        };
    }

    /// <summary>
    /// Copies every mapped field; the embedding array is cloned, while strings are immutable and
    /// can be shared.
    /// </summary>
    private static MemoryItem Clone(MemoryItem item)
    {
        return new MemoryItem
        {
            Id = item.Id,
            UserId = item.UserId,
            WorkspaceId = item.WorkspaceId,
            Type = item.Type,
            Category = item.Category,
            Title = item.Title,
            FilePath = item.FilePath,
            ExtractedText = item.ExtractedText,
            EmbeddingVector = item.EmbeddingVector is null ? null : (float[])item.EmbeddingVector.Clone(),
            Metadata = item.Metadata,
            CreatedAt = item.CreatedAt,
            UpdatedAt = item.UpdatedAt
        };
    }

    /// <summary>
    /// The backslash is escaped first so the backslashes added for % and _ are not doubled; for
    /// example "50%_off" becomes "50\%\_off", which the ESCAPE '\' clause reads literally.
    /// </summary>
    private static string EscapeLike(string value)
    {
        return value
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("%", "\\%", StringComparison.Ordinal)
            .Replace("_", "\\_", StringComparison.Ordinal);
    }

    /// <summary>
    /// Both sides pass through ForSearch and are compared ordinally, so any case folding comes from
    /// ForSearch; a null or empty haystack never matches.
    /// </summary>
    private static bool ContainsIgnoreCase(string? haystack, string needle)
    {
        return !string.IsNullOrEmpty(haystack)
            && TextNormalize.ForSearch(haystack).Contains(TextNormalize.ForSearch(needle), StringComparison.Ordinal);
    }

    /// <summary>
    /// Filters combine with AND: the metadata must hold every key with a value equal ignoring case.
    /// Non-string JSON values are compared by their raw text, so the number 3 matches "3" and true
    /// matches "true". Missing metadata or metadata that is not valid JSON never matches.
    /// </summary>
    private static bool MatchesMetadata(MemoryItem item, IReadOnlyDictionary<string, string> filters)
    {
        if (string.IsNullOrWhiteSpace(item.Metadata))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(item.Metadata);
            foreach (var filter in filters)
            {
                if (!document.RootElement.TryGetProperty(filter.Key, out var value))
                {
                    return false;
                }

                var actual = value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
                if (!string.Equals(actual, filter.Value, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// A reminder is due when it is not soft-deleted, has a parseable due date, has no status of
    /// done, cancelled, sent or deleted in any case, and falls inside the inclusive window; a
    /// missing status counts as open.
    /// </summary>
    private static bool IsDue(MemoryItem item, DateTimeOffset asOfUtc, DateTimeOffset untilUtc)
    {
        if (ItemLifecycle.IsDeleted(item))
        {
            return false;
        }

        var dueUtc = TryGetDueDate(item);
        if (dueUtc is null)
        {
            return false;
        }

        var status = TryGetMetadataString(item, "status");
        if (string.Equals(status, "done", StringComparison.OrdinalIgnoreCase)
            || string.Equals(status, "cancelled", StringComparison.OrdinalIgnoreCase)
            || string.Equals(status, "sent", StringComparison.OrdinalIgnoreCase)
            || string.Equals(status, "deleted", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return dueUtc >= asOfUtc && dueUtc <= untilUtc;
    }

    private static DateTimeOffset? TryGetDueDate(MemoryItem item)
    {
        // "dueDate" is preferred over "due", and only string values count; an absent or
        // unparseable value gives null, and a parsed one is converted to UTC.
        var raw = TryGetMetadataString(item, "dueDate") ?? TryGetMetadataString(item, "due");
        return DateTimeOffset.TryParse(raw, out var parsed) ? parsed.ToUniversalTime() : null;
    }

    /// <summary>
    /// The metadata JSON is parsed again on every call, and only string values are returned;
    /// numbers, objects, JSON null or malformed metadata all yield null.
    /// </summary>
    private static string? TryGetMetadataString(MemoryItem item, string property)
    {
        if (string.IsNullOrWhiteSpace(item.Metadata))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(item.Metadata);
            return document.RootElement.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Each statement gets all three parameters, and the command is attached to the transaction
    /// explicitly, which Microsoft.Data.Sqlite requires while a transaction is open; the affected
    /// row count is returned.
    /// </summary>
    private static int ExecuteDelete(SqliteConnection connection, SqliteTransaction tx, string sql, string id, string userId, string workspaceId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$user_id", userId);
        command.Parameters.AddWithValue("$workspace_id", workspaceId);
        return command.ExecuteNonQuery();
    }
}
