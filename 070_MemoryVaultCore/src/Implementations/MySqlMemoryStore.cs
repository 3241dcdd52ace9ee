/*
 * Stores memory items in MySQL, scoped to a user and a workspace, and answers lookups, filtered
 * listings, keyword, similarity and reminder queries over them. Every public method first checks
 * the scope with MemoryScope.EnsureScope and opens its own connection from the factory. Each then
 * runs parameterized SQL: one statement, or three inside a transaction for a delete. Results are
 * returned through Task.FromResult, so the work finishes synchronously. Writes go through
 * BindItem, which also derives the file_hash and search_blob columns, and reads go through
 * ReadItem, whose fixed column order every SELECT here repeats. Metadata JSON matching, cosine
 * scoring, due-date checks and most soft-delete checks run in memory on loaded rows.
 */
using MySqlConnector;
using MemoryVault.Core.Abstractions;
using MemoryVault.Core.Models;

namespace MemoryVault.Core.Implementations;


public sealed class MySqlMemoryStore : IMemoryStore
{
    /// <summary>
    /// Supplies a freshly opened connection to each method; no connection is kept between calls.
    /// </summary>
    private readonly MySqlConnectionFactory _factory;
    /// <summary>
    /// Used only by CreateAsync, to log a debug line after each insert.
    /// </summary>
    private readonly IMemoryVaultLogger _logger;

    public MySqlMemoryStore(MySqlConnectionFactory factory, IMemoryVaultLogger logger)
    {
        _factory = factory;
        _logger = logger;
    }

    /// <summary>Inserts one item; generates missing id, timestamps, and copies user/workspace scope. Returns a clone of the stored row.</summary>
    public Task<MemoryItem> CreateAsync(string userId, string workspaceId, MemoryItem item, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        ArgumentNullException.ThrowIfNull(item);
        // The caller's object is changed in place: a blank id is replaced by a 32-character hex
        // GUID (format "N"), and a given id is kept as is.
        item.Id = string.IsNullOrWhiteSpace(item.Id) ? Guid.NewGuid().ToString("N") : item.Id;
        item.UserId = userId;
        item.WorkspaceId = workspaceId;
        // A default CreatedAt (DateTimeOffset.MinValue) is treated as unset and replaced with the
        // current UTC time, while UpdatedAt is always reset.
        item.CreatedAt = item.CreatedAt == default ? DateTimeOffset.UtcNow : item.CreatedAt;
        item.UpdatedAt = DateTimeOffset.UtcNow;

        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO MemoryVault_memory_items
                (id, user_id, workspace_id, type, category, title, file_path, extracted_text, embedding_vector, metadata, created_at, updated_at, file_hash, search_blob)
            VALUES
                (@id, @user_id, @workspace_id, @type, @category, @title, @file_path, @extracted_text, @embedding_vector, @metadata, @created_at, @updated_at, @file_hash, @search_blob);
            """;
        // BindItem adds all fourteen parameters the INSERT names, including the derived file_hash
        // and search_blob.
        BindItem(command, item);
        command.ExecuteNonQuery();
        _logger.Debug($"Created memory item {item.Id} for {userId}/{workspaceId}");
        // A copy is returned, so later edits to the result do not touch the item object the caller
        // passed in.
        return Task.FromResult(Clone(item));
    }

    /// <summary>Loads one item by id if it exists under the given user and workspace; otherwise returns null.</summary>
    public Task<MemoryItem?> GetByIdAsync(string userId, string workspaceId, string id, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(id);

        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        // The user_id and workspace_id conditions mean an id that exists under another scope
        // yields null, just like a missing id.
        command.CommandText =
            """
            SELECT id, user_id, workspace_id, type, category, title, file_path, extracted_text, embedding_vector, metadata, created_at, updated_at
            FROM MemoryVault_memory_items
            WHERE id = @id AND user_id = @user_id AND workspace_id = @workspace_id
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("@id", id);
        command.Parameters.AddWithValue("@user_id", userId);
        command.Parameters.AddWithValue("@workspace_id", workspaceId);

        using var reader = command.ExecuteReader();
        // ReadItem maps columns by position, so this SELECT must keep the same twelve columns in
        // the same order.
        return Task.FromResult(reader.Read() ? ReadItem(reader) : null);
    }

    /// <summary>Replaces all mutable columns for an existing row (same id, user, workspace). Throws if no row matched.</summary>
    public Task<MemoryItem> UpdateAsync(string userId, string workspaceId, MemoryItem item, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        ArgumentNullException.ThrowIfNull(item);
        if (string.IsNullOrWhiteSpace(item.Id))
        {
            throw new ArgumentException("Item id is required for update.", nameof(item));
        }

        // Scope is overwritten from the arguments, so an item cannot be moved to another user or
        // workspace through this method.
        item.UserId = userId;
        item.WorkspaceId = workspaceId;
        item.UpdatedAt = DateTimeOffset.UtcNow;

        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        // created_at is not in the SET list, so the stored creation time stays and the returned
        // copy carries whatever CreatedAt the caller's item held.
        command.CommandText =
            """
            UPDATE MemoryVault_memory_items SET
                type = @type,
                category = @category,
                title = @title,
                file_path = @file_path,
                extracted_text = @extracted_text,
                embedding_vector = @embedding_vector,
                metadata = @metadata,
                updated_at = @updated_at,
                file_hash = @file_hash,
                search_blob = @search_blob
            WHERE id = @id AND user_id = @user_id AND workspace_id = @workspace_id;
            """;
        BindItem(command, item);
        var rows = command.ExecuteNonQuery();
        // Zero affected rows means no row had this id within this user and workspace.
        if (rows == 0)
        {
            throw new InvalidOperationException($"Memory item '{item.Id}' was not found in workspace '{workspaceId}' for user '{userId}'.");
        }

        return Task.FromResult(Clone(item));
    }

    /// <summary>Deletes one item with its chunk and relation rows in a transaction. Returns false if nothing was deleted (wrong id or scope).</summary>
    public Task<bool> DeleteAsync(string userId, string workspaceId, string id, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        using var connection = _factory.Open();
        // The three deletes share one transaction: if any of them throws, disposing the
        // uncommitted transaction rolls back the others.
        using var tx = connection.BeginTransaction();
        // Chunks go first and the item row last; the count from the final delete alone decides the
        // return value.
        ExecuteDelete(connection, tx, "DELETE FROM MemoryVault_memory_chunks WHERE item_id = @id AND user_id = @user_id AND workspace_id = @workspace_id;", id, userId, workspaceId);
        // Relations are removed whether the item is their source or their target; a null target is
        // turned into an empty string so the comparison still yields a plain true or false.
        ExecuteDelete(
            connection,
            tx,
            """
            DELETE FROM MemoryVault_relations
            WHERE user_id = @user_id AND workspace_id = @workspace_id
              AND (from_item_id = @id OR COALESCE(IFNULL(to_item_id, ''), '') = @id);
            """,
            id,
            userId,
            workspaceId);
        var deleted = ExecuteDelete(connection, tx, "DELETE FROM MemoryVault_memory_items WHERE id = @id AND user_id = @user_id AND workspace_id = @workspace_id;", id, userId, workspaceId);
        tx.Commit();
        return Task.FromResult(deleted > 0);
    }

    /// <summary>Returns the newest non-deleted item with the given file hash within user + workspace; null if none.</summary>
    public Task<MemoryItem?> FindByFileHashAsync(string userId, string workspaceId, string fileHash, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        // Cancellation is checked once, before any database work; the query itself does not
        // observe the token.
        cancellationToken.ThrowIfCancellationRequested();

        // A blank hash returns null without opening a connection.
        if (string.IsNullOrWhiteSpace(fileHash))
        {
            return Task.FromResult<MemoryItem?>(null);
        }

        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT id, user_id, workspace_id, type, category, title, file_path, extracted_text, embedding_vector, metadata, created_at, updated_at
            FROM MemoryVault_memory_items
            WHERE user_id = @user_id AND workspace_id = @workspace_id AND file_hash = @file_hash
            ORDER BY updated_at DESC;
            """;
        command.Parameters.AddWithValue("@user_id", userId);
        command.Parameters.AddWithValue("@workspace_id", workspaceId);
        // The argument is lowercased before comparison with file_hash, which BindItem copies from
        // the metadata "fileHash" string.
        command.Parameters.AddWithValue("@file_hash", fileHash.ToLowerInvariant());

        using var reader = command.ExecuteReader();
        // Rows arrive newest first, so the first row that is not soft-deleted is the most recently
        // updated live match.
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

    /// <summary>
    /// Mirror of FindByFileHashAsync that returns the most recently updated row with this hash that
    /// ItemLifecycle.IsDeleted reports as deleted, or null when the hash is blank or no such row
    /// exists.
    /// </summary>
    public Task<MemoryItem?> FindSoftDeletedByFileHashAsync(string userId, string workspaceId, string fileHash, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(fileHash))
        {
            return Task.FromResult<MemoryItem?>(null);
        }

        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT id, user_id, workspace_id, type, category, title, file_path, extracted_text, embedding_vector, metadata, created_at, updated_at
            FROM MemoryVault_memory_items
            WHERE user_id = @user_id AND workspace_id = @workspace_id AND file_hash = @file_hash
            ORDER BY updated_at DESC;
            """;
        command.Parameters.AddWithValue("@user_id", userId);
        command.Parameters.AddWithValue("@workspace_id", workspaceId);
        command.Parameters.AddWithValue("@file_hash", fileHash.ToLowerInvariant());
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var item = ReadItem(reader);
            // Only the deletion test is inverted; the scope, hash normalization and newest-first
            // order match the live lookup.
            if (ItemLifecycle.IsDeleted(item))
            {
                return Task.FromResult<MemoryItem?>(item);
            }
        }

        return Task.FromResult<MemoryItem?>(null);
    }

    /// <summary>
    /// Filter by category, type, creation dates and deletion state in SQL; metadata filters and <see cref="MemoryQuery.Text"/> (substring, case-insensitive) apply in memory.
    /// </summary>
    public Task<IReadOnlyList<MemoryItem>> QueryAsync(string userId, string workspaceId, MemoryQuery query, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        ArgumentNullException.ThrowIfNull(query);

        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        // SQL is built by appending conditions; every value goes through a parameter, and only
        // fixed fragments are concatenated.
        var sql =
            """
            SELECT id, user_id, workspace_id, type, category, title, file_path, extracted_text, embedding_vector, metadata, created_at, updated_at
            FROM MemoryVault_memory_items
            WHERE user_id = @user_id AND workspace_id = @workspace_id
            """;
        if (!string.IsNullOrWhiteSpace(query.Category))
        {
            sql += " AND category = @category";
            command.Parameters.AddWithValue("@category", query.Category);
        }

        if (query.Type is not null)
        {
            sql += " AND type = @type";
            // The enum is stored and compared by its name, matching how BindItem writes the type
            // column.
            command.Parameters.AddWithValue("@type", query.Type.ToString());
        }

        if (query.CreatedAfter is not null)
        {
            sql += " AND created_at >= @created_after";
            // Both bounds are inclusive and are converted to UTC round-trip ("O") strings, the
            // same form BindItem writes to created_at.
            command.Parameters.AddWithValue("@created_after", query.CreatedAfter.Value.ToUniversalTime().ToString("O"));
        }

        if (query.CreatedBefore is not null)
        {
            sql += " AND created_at <= @created_before";
            command.Parameters.AddWithValue("@created_before", query.CreatedBefore.Value.ToUniversalTime().ToString("O"));
        }

        // The deleted-items condition comes from ItemLifecycle as a SQL fragment over the metadata
        // column, chosen by query.Deleted.
        sql += ItemLifecycle.SoftDeleteMySqlPredicate("metadata", query.Deleted);
        // With in-memory filters present, LIMIT is left off so that matches are not cut off before
        // filtering; all scoped rows are read instead.
        var filterInMemory = query.MetadataFilters is { Count: > 0 } || !string.IsNullOrWhiteSpace(query.Text);
        // Only "updated", in any letter case, sorts by updated_at; any other value, including
        // null, sorts by creation time.
        sql += string.Equals(query.SortBy, "updated", StringComparison.OrdinalIgnoreCase)
            ? " ORDER BY updated_at DESC"
            : " ORDER BY created_at DESC";
        sql += filterInMemory ? ";" : " LIMIT @top;";
        command.CommandText = sql;
        command.Parameters.AddWithValue("@user_id", userId);
        command.Parameters.AddWithValue("@workspace_id", workspaceId);
        // Zero or negative TopN still returns one row. When metadata or text filters are present,
        // the row count is capped after those in-memory filters instead of by LIMIT.
        command.Parameters.AddWithValue("@top", Math.Max(1, query.TopN));

        var rows = ReadAll(command);
        if (query.MetadataFilters is { Count: > 0 })
        {
            // Each filter must match (logical AND); see MatchesMetadata for how values are
            // compared.
            rows = rows.Where(item => MatchesMetadata(item, query.MetadataFilters)).ToList();
        }

        if (!string.IsNullOrWhiteSpace(query.Text))
        {
            // The trimmed text must appear in the title, the extracted text or the raw metadata
            // JSON; a hit in any one keeps the item.
            var needle = query.Text.Trim();
            rows = rows.Where(item =>
                ContainsIgnoreCase(item.Title, needle) ||
                ContainsIgnoreCase(item.ExtractedText, needle) ||
                ContainsIgnoreCase(item.Metadata, needle)).ToList();
        }

        // The cap is applied again here so that in-memory filtering cannot return more than TopN
        // rows; for example, TopN of 5 with 40 rows left after filtering returns the first 5 in
        // SQL sort order.
        return Task.FromResult<IReadOnlyList<MemoryItem>>(rows.Take(Math.Max(1, query.TopN)).ToList());
    }

    /// <summary>Deterministic keyword search: whole-phrase LIKE over item text and linked chunks, newest items first.</summary>
    public Task<IReadOnlyList<MemoryItem>> SearchByKeywordAsync(string userId, string workspaceId, string keyword, int topN = 10, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        // A blank keyword returns an empty list without querying.
        if (string.IsNullOrWhiteSpace(keyword))
        {
            return Task.FromResult<IReadOnlyList<MemoryItem>>(Array.Empty<MemoryItem>());
        }

        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        // The LEFT JOIN keeps items that have no chunks, and DISTINCT collapses the duplicate rows
        // that several matching chunks of one item would produce.
        command.CommandText =
            """
            SELECT DISTINCT i.id, i.user_id, i.workspace_id, i.type, i.category, i.title, i.file_path, i.extracted_text, i.embedding_vector, i.metadata, i.created_at, i.updated_at
            FROM MemoryVault_memory_items i
            LEFT JOIN MemoryVault_memory_chunks c
              ON c.item_id = i.id AND c.user_id = i.user_id AND c.workspace_id = i.workspace_id
            WHERE i.user_id = @user_id AND i.workspace_id = @workspace_id
              AND (
                    i.title LIKE @like ESCAPE '\\'
                 OR IFNULL(i.extracted_text, '') LIKE @like ESCAPE '\\'
                 OR IFNULL(i.metadata, '') LIKE @like ESCAPE '\\'
                 OR IFNULL(i.search_blob, '') LIKE @like ESCAPE '\\'
                 OR IFNULL(c.text, '') LIKE @like ESCAPE '\\'
                 OR IFNULL(c.text_search, '') LIKE @like ESCAPE '\\'
              )
            """ + ItemLifecycle.SoftDeleteMySqlPredicate("i.metadata", DeletedItemsFilter.Exclude) +
            """
            ORDER BY i.updated_at DESC
            LIMIT @top;
            """;
        command.Parameters.AddWithValue("@user_id", userId);
        command.Parameters.AddWithValue("@workspace_id", workspaceId);
        // The keyword is normalized the same way as search_blob, then escaped so that %, _ and
        // backslash match literally; "50%_off" becomes "%50\%\_off%" if normalization leaves those
        // characters unchanged.
        command.Parameters.AddWithValue("@like", "%" + EscapeLike(TextNormalize.ForSearch(keyword.Trim())) + "%");
        command.Parameters.AddWithValue("@top", Math.Max(1, topN));
        return Task.FromResult<IReadOnlyList<MemoryItem>>(ReadAll(command));
    }

    /// <summary>
    /// Ranks every live item that has an embedding by cosine similarity to the query vector and
    /// returns the topN best, highest score first; all scoped rows with embeddings are loaded and
    /// scored in memory.
    /// </summary>
    public Task<IReadOnlyList<SimilarityMatch>> SearchBySimilarityAsync(string userId, string workspaceId, float[] queryEmbedding, int topN = 10, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        ArgumentNullException.ThrowIfNull(queryEmbedding);

        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT id, user_id, workspace_id, type, category, title, file_path, extracted_text, embedding_vector, metadata, created_at, updated_at
            FROM MemoryVault_memory_items
            WHERE user_id = @user_id AND workspace_id = @workspace_id AND embedding_vector IS NOT NULL;
            """;
        command.Parameters.AddWithValue("@user_id", userId);
        command.Parameters.AddWithValue("@workspace_id", workspaceId);
        return Task.FromResult<IReadOnlyList<SimilarityMatch>>(ReadAll(command)
            .Where(item => !ItemLifecycle.IsDeleted(item))
            .Where(item => item.EmbeddingVector is { Length: > 0 } && item.EmbeddingVector.Length == queryEmbedding.Length)
            .Select(item => new SimilarityMatch
            {
                Item = item,
                Score = VectorMath.CosineSimilarity(queryEmbedding, item.EmbeddingVector!),
            })
            .OrderByDescending(match => match.Score)
            .Take(Math.Max(1, topN))
            .ToList());
    }

    /// <summary>
    /// Lists items in category <c>reminder</c> for the scope, with due date in [asOfUtc, untilUtc],
    /// excluding <c>metadata.status</c> done/cancelled/sent/deleted. Sorted by due date ascending.
    /// </summary>
    public Task<IReadOnlyList<MemoryItem>> GetDueRemindersAsync(string userId, string workspaceId, DateTimeOffset asOfUtc, DateTimeOffset? untilUtc = null, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        // When no end is given, the window is seven days from asOfUtc.
        var until = untilUtc ?? asOfUtc.AddDays(7);
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();

        // Only the category is filtered in SQL; deletion, due date and status are checked per row
        // by IsDue.
        command.CommandText =
            """
            SELECT id, user_id, workspace_id, type, category, title, file_path, extracted_text, embedding_vector, metadata, created_at, updated_at
            FROM MemoryVault_memory_items
            WHERE user_id = @user_id AND workspace_id = @workspace_id AND category = @category;
            """;
        command.Parameters.AddWithValue("@user_id", userId);
        command.Parameters.AddWithValue("@workspace_id", workspaceId);
        command.Parameters.AddWithValue("@category", "reminder");

        var items = ReadAll(command);
        return Task.FromResult<IReadOnlyList<MemoryItem>>(items
            .Where(item => IsDue(item, asOfUtc, until))
            .OrderBy(item => TryGetDueDate(item) ?? DateTimeOffset.MaxValue)
            .ToList());
    }

    private static void BindItem(MySqlCommand command, MemoryItem item)
    {
        command.Parameters.AddWithValue("@id", item.Id);
        command.Parameters.AddWithValue("@user_id", item.UserId);
        command.Parameters.AddWithValue("@workspace_id", item.WorkspaceId);
        command.Parameters.AddWithValue("@type", item.Type.ToString());
        command.Parameters.AddWithValue("@category", item.Category);
        command.Parameters.AddWithValue("@title", item.Title);
        command.Parameters.AddWithValue("@file_path", (object?)item.FilePath ?? DBNull.Value);
        command.Parameters.AddWithValue("@extracted_text", (object?)item.ExtractedText ?? DBNull.Value);
        var embeddingBytes = EmbeddingSerializer.ToBytes(item.EmbeddingVector);
        command.Parameters.AddWithValue("@embedding_vector", (object?)embeddingBytes ?? DBNull.Value);
        command.Parameters.AddWithValue("@metadata", (object?)item.Metadata ?? DBNull.Value);
        // file_hash is derived from the metadata JSON "fileHash" property, and only when that
        // property is a string.
        command.Parameters.AddWithValue("@file_hash", (object?)TryGetMetadataString(item, "fileHash") ?? DBNull.Value);
        // A null title, extracted text or metadata adds an empty segment, so the blob is always a
        // string and lines up with keyword search's LIKE on search_blob.
        command.Parameters.AddWithValue("@search_blob", TextNormalize.ForSearch(item.Title + "\n" + item.ExtractedText + "\n" + item.Metadata));
        // Timestamps are stored as UTC round-trip strings, which ReadItem parses back with
        // DateTimeOffset.Parse.
        command.Parameters.AddWithValue("@created_at", item.CreatedAt.ToUniversalTime().ToString("O"));
        command.Parameters.AddWithValue("@updated_at", item.UpdatedAt.ToUniversalTime().ToString("O"));
    }

    /// <summary>
    /// Reads every row into a list before returning, so the reader is disposed before the caller
    /// filters or sorts.
    /// </summary>
    private static List<MemoryItem> ReadAll(MySqlCommand command)
    {
        var rows = new List<MemoryItem>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(ReadItem(reader));
        }

        return rows;
    }

    /// <summary>
    /// Maps one row by column position 0 to 11, which every SELECT in this class lists in the same
    /// order.
    /// </summary>
    private static MemoryItem ReadItem(MySqlDataReader reader)
    {
        byte[]? embedding = null;
        if (!reader.IsDBNull(8))
        {
            // The embedding column is read as raw bytes and decoded by
            // EmbeddingSerializer.FromBytes; a NULL column passes null through.
            embedding = (byte[])reader.GetValue(8);
        }

        return new MemoryItem
        {
            Id = reader.GetString(0),
            UserId = reader.GetString(1),
            WorkspaceId = reader.GetString(2),
            Type = Enum.TryParse<MemoryItemType>(reader.GetString(3), out var type) ? type : MemoryItemType.Note,
            Category = reader.GetString(4),
            Title = reader.GetString(5),
            FilePath = reader.IsDBNull(6) ? null : reader.GetString(6),
            ExtractedText = reader.IsDBNull(7) ? null : reader.GetString(7),
            EmbeddingVector = EmbeddingSerializer.FromBytes(embedding),
            Metadata = reader.IsDBNull(9) ? null : reader.GetString(9),
            CreatedAt = DateTimeOffset.Parse(reader.GetString(10)),
            UpdatedAt = DateTimeOffset.Parse(reader.GetString(11)),
        };
    }

    /// <summary>
    /// Copies every field; the embedding array is cloned so the copy and the original never share a
    /// mutable vector, while the strings can be shared safely because they are immutable.
    /// </summary>
    private static MemoryItem Clone(MemoryItem item) => new()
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
        UpdatedAt = item.UpdatedAt,
    };

    /// <summary>
    /// Backslash is escaped first so that the backslashes added for % and _ are not doubled again:
    /// "a_b\c" becomes "a\_b\\c".
    /// </summary>
    private static string EscapeLike(string value) => value
        .Replace("\\", "\\\\", StringComparison.Ordinal)
        .Replace("%", "\\%", StringComparison.Ordinal)
        .Replace("_", "\\_", StringComparison.Ordinal);

    /// <summary>
    /// Letter-case handling comes from running TextNormalize.ForSearch on both sides; the
    /// comparison itself is ordinal, and a null or empty haystack never matches.
    /// </summary>
    private static bool ContainsIgnoreCase(string? haystack, string needle) =>
        !string.IsNullOrEmpty(haystack) &&
        TextNormalize.ForSearch(haystack).Contains(TextNormalize.ForSearch(needle), StringComparison.Ordinal);

    /// <summary>
    /// Returns true only when the metadata is a JSON object holding every filter key with an equal
    /// value, compared case-insensitively; empty or invalid JSON, or any missing key, gives false.
    /// </summary>
    private static bool MatchesMetadata(MemoryItem item, IReadOnlyDictionary<string, string> filters)
    {
        if (string.IsNullOrWhiteSpace(item.Metadata))
        {
            return false;
        }

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(item.Metadata);
            foreach (var filter in filters)
            {
                if (!doc.RootElement.TryGetProperty(filter.Key, out var value))
                {
                    return false;
                }

                // Non-string values are compared through JsonElement.ToString, so a filter "3"
                // matches a number 3, and a filter "true" matches a JSON true through the
                // case-insensitive comparison.
                var actual = value.ValueKind == System.Text.Json.JsonValueKind.String
                    ? value.GetString()
                    : value.ToString();
                if (!string.Equals(actual, filter.Value, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Keeps an item when it is not soft-deleted, has a parseable due date, has none of the closed
    /// statuses, and its due date falls in the window with both ends inclusive.
    /// </summary>
    private static bool IsDue(MemoryItem item, DateTimeOffset asOfUtc, DateTimeOffset untilUtc)
    {
        if (ItemLifecycle.IsDeleted(item))
        {
            return false;
        }

        var due = TryGetDueDate(item);
        if (due is null)
        {
            return false;
        }

        // Status is read only from a string "status" property; a missing or non-string status
        // counts as open.
        var status = TryGetMetadataString(item, "status");
        if (string.Equals(status, "done", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(status, "cancelled", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(status, "sent", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(status, "deleted", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // With asOfUtc at 09:00 and the default seven-day window, an item due at exactly 09:00 is
        // included, and so is one due at 09:00 seven days later.
        return due >= asOfUtc && due <= untilUtc;
    }

    /// <summary>
    /// Runs one scoped delete inside the given transaction and returns the affected row count.
    /// </summary>
    private static int ExecuteDelete(MySqlConnection connection, MySqlTransaction tx, string sql, string id, string userId, string workspaceId)
    {
        using var command = connection.CreateCommand();
        // MySqlConnector rejects commands on a connection with an open transaction unless they are
        // attached to it, so this assignment is required.
        command.Transaction = tx;
        command.CommandText = sql;
        command.Parameters.AddWithValue("@id", id);
        command.Parameters.AddWithValue("@user_id", userId);
        command.Parameters.AddWithValue("@workspace_id", workspaceId);
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads "dueDate" first and "due" only when "dueDate" is missing or not a string; an
    /// unparseable value gives null.
    /// </summary>
    private static DateTimeOffset? TryGetDueDate(MemoryItem item)
    {
        var raw = TryGetMetadataString(item, "dueDate") ?? TryGetMetadataString(item, "due");
        return DateTimeOffset.TryParse(raw, out var parsed) ? parsed.ToUniversalTime() : null;
    }

    /// <summary>
    /// Returns the named top-level property only when it holds a JSON string, so "status": 1 yields
    /// null; empty metadata or invalid JSON also yields null.
    /// </summary>
    private static string? TryGetMetadataString(MemoryItem item, string property)
    {
        if (string.IsNullOrWhiteSpace(item.Metadata))
        {
            return null;
        }

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(item.Metadata);
            return doc.RootElement.TryGetProperty(property, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
