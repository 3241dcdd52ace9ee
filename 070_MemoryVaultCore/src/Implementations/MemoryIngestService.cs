/*
 * Turns text and uploaded files into stored memory items for one user and workspace, and later
 * edits, trashes, restores, exports and deletes them. New content goes through the entity
 * extractor for classification, then chunking and per-chunk embedding. After that a store row is
 * created and the chunk index and relation store are filled; if filling them fails, the row,
 * chunks and relations are removed again. A file upload is first copied to a temp file, so one
 * upload can be size-checked, hashed for duplicate detection, saved through file storage and
 * parsed. Soft delete and restore only rewrite metadata, while hard delete removes chunks,
 * relations, the row and then the stored file.
 */
using System.Text.Json;
using MemoryVault.Core.Abstractions;
using MemoryVault.Core.Configuration;
using MemoryVault.Core.Models;

namespace MemoryVault.Core.Implementations;

/// <summary>
/// Ingest, embed, classify and store memories — per user and workspace.
/// PDFs/photos are written through <see cref="IFileStorage"/>.
/// Every read/write path must pass both <c>userId</c> and <c>workspaceId</c>.
/// Detection uses <see cref="IEntityExtractor"/>.
/// </summary>
public sealed class MemoryIngestService
{
    private readonly IMemoryStore _store;
    private readonly IChunkIndex _chunks;
    private readonly IFileStorage _files;
    private readonly IDocumentProcessor _documents;
    private readonly IEmbeddingProvider _embeddings;
    private readonly IEntityExtractor _entities;
    private readonly IRelationStore _relations;
    private readonly IMemoryVaultLogger _logger;
    /// <summary>
    /// Supplies the chunk size and overlap, the preview length, the metadata protection key and the
    /// ingest size policy used throughout the class.
    /// </summary>
    private readonly MemoryVaultRuntimeOptions _options;

    public MemoryIngestService(
        IMemoryStore store,
        IChunkIndex chunks,
        IFileStorage files,
        IDocumentProcessor documents,
        IEmbeddingProvider embeddings,
        IEntityExtractor entities,
        IRelationStore relations,
        IMemoryVaultLogger logger,
        MemoryVaultRuntimeOptions options)
    {
        _store = store;
        _chunks = chunks;
        _files = files;
        _documents = documents;
        _embeddings = embeddings;
        _entities = entities;
        _relations = relations;
        _logger = logger;
        _options = options;
    }

    /// <summary>Store plain text (voice transcript, ChatGPT export, note). No file on disk.</summary>
    public async Task<MemoryItem> IngestTextAsync(
        string userId,
        string workspaceId,
        string title,
        string text,
        string? category = null,
        string? metadataJson = null,
        MemoryItemType type = MemoryItemType.Unstructured,
        CancellationToken cancellationToken = default)
    {
        // The category falls back to "note" when none is given, but classification in
        // FinalizeAsync may still replace it with a suggested category.
        var item = new MemoryItem
        {
            Title = title,
            ExtractedText = text,
            Category = category ?? "note",
            Type = type,
            Metadata = metadataJson
        };

        // No extraction is passed, so BuildChunks has no pages and splits the full text before
        // FinalizeAsync shortens ExtractedText to a preview.
        return await FinalizeAsync(userId, workspaceId, item, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Store a PDF/photo under the user's workspace and index it.
    /// If the same SHA-256 already exists for this user+workspace, returns the existing row and <see cref="Stream"/> is not stored again.
    /// </summary>
    public async Task<MemoryItem> IngestFileAsync(
        string userId,
        string workspaceId,
        string fileName,
        Stream content,
        string? category = null,
        string? metadataJson = null,
        CancellationToken cancellationToken = default)
    {
        // Callers of this overload cannot tell a duplicate from a new ingest; on a duplicate they
        // get the existing or restored item.
        var detailed = await IngestFileDetailedAsync(userId, workspaceId, fileName, content, category, metadataJson, cancellationToken)
            .ConfigureAwait(false);
        return detailed.Item;
    }

    /// <summary>PDF/photo ingest plus duplicate signaling for speech / UI flows.</summary>
    public async Task<FileIngestResult> IngestFileDetailedAsync(
        string userId,
        string workspaceId,
        string fileName,
        Stream content,
        string? category = null,
        string? metadataJson = null,
        CancellationToken cancellationToken = default)
    {
        // The upload stream is copied once into a uniquely named temp file that keeps the original
        // extension. The later steps (size check, hash, save, parse) each reopen that file, so the
        // caller's stream only has to be readable once.
        var temp = Path.Combine(Path.GetTempPath(), "mv-" + Guid.NewGuid().ToString("N") + Path.GetExtension(fileName));
        // Stays null until SaveAsync returns, so the catch block removes a stored file only when
        // this call created it.
        string? savedPath = null;
        try
        {
            await using (var output = File.Create(temp))
            {
                await content.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
            }

            // The size policy runs on the byte count of the staged copy, before any hashing or
            // store access, and rejects the upload with an InvalidOperationException.
            var policy = IngestPathPolicy.FromOptions(_options);
            var bytes = new FileInfo(temp).Length;
            if (!policy.TryValidateBytes(bytes, fileName, out var policyError))
            {
                throw new InvalidOperationException(policyError);
            }

            var hash = await FileHash.Sha256FileAsync(temp, cancellationToken).ConfigureAwait(false);

            // A live item with the same hash in this user and workspace is returned as is. Because
            // savedPath is still null, nothing is written to file storage and nothing is cleaned
            // up.
            var existing = await _store.FindByFileHashAsync(userId, workspaceId, hash, cancellationToken).ConfigureAwait(false);
            if (existing is not null)
            {
                _logger.Info($"Duplicate file hash {hash} → existing {existing.Id} (no second copy).");
                // The caller's category and metadata are passed back as suggestions so a later
                // RefreshMetadataFromIngestAsync call can apply them to the existing item.
                return new FileIngestResult
                {
                    Item = existing,
                    Duplicate = true,
                    OfferMetadataRefresh = true,
                    SuggestedCategory = category,
                    SuggestedMetadataJson = metadataJson
                };
            }

            // A trashed match is only reused if its stored file still exists; then it is restored
            // and re-read, falling back to the trashed copy if the re-read returns null.
            var trashed = await _store.FindSoftDeletedByFileHashAsync(userId, workspaceId, hash, cancellationToken)
                .ConfigureAwait(false);
            if (trashed is not null)
            {
                if (!string.IsNullOrWhiteSpace(trashed.FilePath) && File.Exists(trashed.FilePath))
                {
                    await RestoreAsync(userId, workspaceId, trashed.Id, cancellationToken).ConfigureAwait(false);
                    var restored = await _store.GetByIdAsync(userId, workspaceId, trashed.Id, cancellationToken).ConfigureAwait(false)
                                  ?? trashed;
                    _logger.Info($"Duplicate file hash {hash} matched trash {trashed.Id} → restored.");
                    return new FileIngestResult
                    {
                        Item = restored,
                        Duplicate = true,
                        OfferMetadataRefresh = true,
                        SuggestedCategory = category,
                        SuggestedMetadataJson = metadataJson
                    };
                }

                // A trashed row whose file is gone is hard-deleted, and ingest then continues as
                // for a new file.
                _logger.Warn($"Trash item {trashed.Id} matched hash {hash} but file is missing; hard-deleting stale row.");
                await DeleteAsync(userId, workspaceId, trashed.Id, cancellationToken).ConfigureAwait(false);
            }

            // The new id is created before saving so file storage can place the original under it,
            // and the same id is reused for the item row.
            var itemId = Guid.NewGuid().ToString("N");

            await using (var stage = File.OpenRead(temp))
            {
                savedPath = await _files.SaveAsync(userId, itemId, fileName, stage, cancellationToken).ConfigureAwait(false);
            }

            // This stream is disposed when the try block exits, which happens before the finally
            // block deletes the temp file.
            await using var readForParse = File.OpenRead(temp);
            var extraction = await _documents.ProcessAsync(readForParse, fileName, cancellationToken).ConfigureAwait(false);
            // The extractor's title wins when it is non-blank; otherwise the file name without
            // extension is used, for example "scan_01.pdf" gives "scan_01".
            var item = new MemoryItem
            {
                Id = itemId,
                Title = string.IsNullOrWhiteSpace(extraction.Title)
                    ? Path.GetFileNameWithoutExtension(fileName)
                    : extraction.Title,
                FilePath = savedPath,
                ExtractedText = extraction.Text,
                Category = category ?? FileKinds.InferCategory(fileName),
                Type = MemoryItemType.Unstructured,
                Metadata = MergeFileMetadata(metadataJson, extraction, hash)
            };

            // The extraction is passed on so page-aware chunking can use its pages instead of
            // splitting the flat text.
            var stored = await FinalizeAsync(userId, workspaceId, item, extraction, cancellationToken).ConfigureAwait(false);
            return new FileIngestResult { Item = stored, Duplicate = false };
        }
        catch
        {
            // Covers failures after the save, such as parsing or FinalizeAsync, so the stored
            // original is not left behind. CancellationToken.None lets this cleanup run even when
            // the failure was a cancellation.
            if (!string.IsNullOrWhiteSpace(savedPath))
            {
                try
                {
                    await _files.DeleteAsync(savedPath, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception cleanupEx)
                {
                    // A failed cleanup is only logged, so the original exception is still the one
                    // rethrown.
                    _logger.Warn($"Orphan file left after failed ingest: {savedPath} ({cleanupEx.Message})");
                }
            }

            throw;
        }
        finally
        {
            // Runs on success, on duplicate returns and on failure, so the staged copy never
            // outlives the call.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>Move to trash; document stays on disk until <see cref="DeleteAsync"/>.</summary>
    public async Task<bool> SoftDeleteAsync(
        string userId,
        string workspaceId,
        string itemId,
        CancellationToken cancellationToken = default)
    {
        // Returns false when the item is not found in this user and workspace. Only the metadata
        // is changed; the stored file, chunks and relations stay in place.
        var item = await _store.GetByIdAsync(userId, workspaceId, itemId, cancellationToken).ConfigureAwait(false);
        if (item is null)
        {
            return false;
        }

        item.Metadata = ItemLifecycle.MarkDeleted(item.Metadata);
        await _store.UpdateAsync(userId, workspaceId, item, cancellationToken).ConfigureAwait(false);
        _logger.Info($"Soft-deleted memory {itemId} for {userId}/{workspaceId} (file + chunks kept; hidden from search).");
        return true;
    }

    /// <summary>
    /// Replaces the document body with user-corrected text, re-chunks, and refreshes embeddings.
    /// The on-disk file (if any) is not modified — the index is what changes.
    /// </summary>
    public async Task<MemoryItem> UpdateTextAsync(
        string userId,
        string workspaceId,
        string itemId,
        string text,
        string? title = null,
        CancellationToken cancellationToken = default)
    {
        // Blank or null text is rejected before any store access.
        ArgumentException.ThrowIfNullOrWhiteSpace(text);

        var item = await _store.GetByIdAsync(userId, workspaceId, itemId, cancellationToken).ConfigureAwait(false)
                   ?? throw new InvalidOperationException($"Memory item '{itemId}' was not found.");
        // Trashed items are refused, so a restore has to happen before the text can be edited.
        if (ItemLifecycle.IsDeleted(item))
        {
            throw new InvalidOperationException($"Cannot update '{itemId}' while it is in trash. Restore it first.");
        }

        if (!string.IsNullOrWhiteSpace(title))
        {
            item.Title = title.Trim();
        }

        item.ExtractedText = text.Trim();
        // This extraction has no pages, so re-chunking splits the whole corrected text rather than
        // using the page layout of the original file.
        var extraction = new DocumentExtraction { Text = item.ExtractedText, Title = item.Title };

        var updated = await ReplaceChunksFromTextAsync(userId, workspaceId, item, extraction, cancellationToken)
            .ConfigureAwait(false);
        _logger.Info($"Updated text for '{updated.Title}' ({updated.Id}).");
        return updated;
    }

    /// <summary>Soft-delete the parent note and every linked note in one step.</summary>
    public async Task<(bool Deleted, int Cascaded)> SoftDeleteWithRelatedNotesAsync(
        string userId,
        string workspaceId,
        string itemId,
        IReadOnlyList<string> relatedNoteIds,
        CancellationToken cancellationToken = default)
    {
        var cascaded = 0;
        // Ids that differ only in letter case are processed once. If itemId is also in the list,
        // it is soft-deleted here as well and counted in Cascaded.
        foreach (var id in relatedNoteIds.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (await SoftDeleteAsync(userId, workspaceId, id, cancellationToken).ConfigureAwait(false))
            {
                cascaded++;
            }
        }

        // The parent is handled after the linked notes, and its own result is returned separately
        // from the cascade count.
        var parentDeleted = await SoftDeleteAsync(userId, workspaceId, itemId, cancellationToken).ConfigureAwait(false);
        return (parentDeleted, cascaded);
    }

    /// <summary>Hard-delete the parent note and every linked note (see <see cref="DeleteAsync"/>).</summary>
    public async Task<(bool Deleted, int Cascaded)> DeleteWithRelatedNotesAsync(
        string userId,
        string workspaceId,
        string itemId,
        IReadOnlyList<string> relatedNoteIds,
        CancellationToken cancellationToken = default)
    {
        var cascaded = 0;
        // Duplicates are removed case-insensitively. If itemId is in this list, it is already gone
        // when the parent step runs, so Deleted comes back false while Cascaded includes it.
        foreach (var id in relatedNoteIds.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (await DeleteAsync(userId, workspaceId, id, cancellationToken).ConfigureAwait(false))
            {
                cascaded++;
            }
        }

        var parentDeleted = await DeleteAsync(userId, workspaceId, itemId, cancellationToken).ConfigureAwait(false);
        return (parentDeleted, cascaded);
    }

    /// <summary>Permanently remove every item in this workspace (chunks, files, rows).</summary>
    public async Task<int> PurgeWorkspaceAsync(
        string userId,
        string workspaceId,
        CancellationToken cancellationToken = default)
    {
        // The scope check runs before any query, so an invalid user or workspace pair stops the
        // purge before anything is removed.
        MemoryScope.EnsureScope(userId, workspaceId);

        // The query includes trashed items and asks for up to 100,000 of them, so both live and
        // trashed items go through DeleteAsync.
        var items = await _store.QueryAsync(
            userId,
            workspaceId,
            new MemoryQuery
            {
                TopN = 100_000,
                Deleted = DeletedItemsFilter.Include
            },
            cancellationToken).ConfigureAwait(false);

        var removed = 0;
        foreach (var item in items)
        {
            // Counts only the items that DeleteAsync reports as removed from the store.
            if (await DeleteAsync(userId, workspaceId, item.Id, cancellationToken).ConfigureAwait(false))
            {
                removed++;
            }
        }

        _logger.Info($"Purged workspace {userId}/{workspaceId}: {removed} item(s) removed.");
        return removed;
    }

    /// <summary>Copy a stored original (PDF/photo) to a path of your choosing; DB stays as-is.</summary>
    public async Task<string> ExportFileCopyAsync(
        string userId,
        string workspaceId,
        string itemId,
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);

        var item = await _store.GetByIdAsync(userId, workspaceId, itemId, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidOperationException($"Memory item '{itemId}' was not found.");

        // Export is refused for trashed items and for text notes without a stored original.
        if (ItemLifecycle.IsDeleted(item))
        {
            throw new InvalidOperationException($"Cannot export '{itemId}' while it is in trash. Restore it first.");
        }

        if (string.IsNullOrWhiteSpace(item.FilePath))
        {
            throw new InvalidOperationException($"'{item.Title}' is a text note — there is no file to download.");
        }

        // The destination is normalized first and its directory is created, so a nested target
        // folder that does not exist yet still works.
        var dest = ResolveExportDestination(destinationPath, item);
        var dir = Path.GetDirectoryName(dest);
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }

        await using var src = await _files.OpenReadAsync(item.FilePath, cancellationToken).ConfigureAwait(false);
        // FileMode.Create overwrites an existing file at the destination. The copy uses a 64 KiB
        // buffer with async I/O.
        await using var dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
        await src.CopyToAsync(dst, cancellationToken).ConfigureAwait(false);

        _logger.Info($"Exported '{item.Title}' ({item.Id}) → {dest}");
        return dest;
    }

    /// <summary>
    /// Normalizes export paths from CLI/voice text: strips quotes, fixes dash characters, and appends the
    /// memory file extension when the caller gave a directory.
    /// </summary>
    private static string ResolveExportDestination(string destinationPath, MemoryItem item)
    {
        // Whitespace is trimmed before quotes, so a quoted path keeps any spaces inside the
        // quotes. En and em dashes become plain hyphens, so "a–b" turns into "a-b".
        var normalized = destinationPath.Trim().Trim('"', '\'')
            .Replace('\u2013', '-')
            .Replace('\u2014', '-');
        // The output name comes from the metadata "fileName" first, then from the stored file's
        // name, and last from the sanitized title plus ".bin".
        var fileName = TryOriginalFileName(item)
                        ?? (string.IsNullOrWhiteSpace(item.FilePath) ? null : Path.GetFileName(item.FilePath))
                        ?? $"{SanitizeFileName(item.Title)}.bin";

        // An existing directory or a path ending in a slash or backslash is treated as a folder.
        // For example, "exports/" plus "scan.pdf" resolves to the full path of "exports/scan.pdf".
        if (Directory.Exists(normalized) || normalized.EndsWith('\\') || normalized.EndsWith('/'))
        {
            return Path.GetFullPath(Path.Combine(normalized.TrimEnd('\\', '/'), fileName));
        }

        // Windows tree output drops extensions (e.g. "Draft Shopping List" instead of "Draft Shopping List.pdf").
        if (string.IsNullOrWhiteSpace(Path.GetExtension(normalized)) && !File.Exists(normalized))
        {
            // The extension is only added when the parent folder exists and the path has no
            // extension. For example, "exports/Draft" with file name "list.pdf" becomes
            // "exports/Draft.pdf".
            var parent = Path.GetDirectoryName(normalized) ?? string.Empty;
            if (Directory.Exists(parent))
            {
                var ext = Path.GetExtension(fileName);
                if (!string.IsNullOrWhiteSpace(ext) && !normalized.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                {
                    return Path.GetFullPath(normalized + ext);
                }
            }
        }

        return Path.GetFullPath(normalized);
    }

    /// <summary>
    /// Replaces every character that is invalid in a file name with '_' and trims dots and spaces
    /// from the ends. For example, "a/b." becomes "a_b", and "..." falls back to "document".
    /// </summary>
    private static string SanitizeFileName(string title)
    {
        var safe = string.IsNullOrWhiteSpace(title) ? "document" : title.Trim();
        var invalid = Path.GetInvalidFileNameChars();
        var chars = safe.Select(c => invalid.Contains(c) ? '_' : c).ToArray();
        var name = new string(chars).Trim('.', ' ');
        return string.IsNullOrWhiteSpace(name) ? "document" : name;
    }

    /// <summary>Clear soft-delete so the note returns to default lists and search.</summary>
    public async Task<bool> RestoreAsync(
        string userId,
        string workspaceId,
        string itemId,
        CancellationToken cancellationToken = default)
    {
        // Returns false for a missing item. An item that is not in trash counts as restored and is
        // not written again.
        var item = await _store.GetByIdAsync(userId, workspaceId, itemId, cancellationToken).ConfigureAwait(false);
        if (item is null)
        {
            return false;
        }

        if (!ItemLifecycle.IsDeleted(item))
        {
            return true;
        }

        item.Metadata = ItemLifecycle.MarkRestored(item.Metadata);
        await _store.UpdateAsync(userId, workspaceId, item, cancellationToken).ConfigureAwait(false);
        _logger.Info($"Restored memory {itemId} for {userId}/{workspaceId}");
        return true;
    }

    /// <summary>
    /// Re-extracts text from the stored original on disk and refreshes chunks + embeddings.
    /// Use when OCR was off, the PDF had no text layer, or the converter version changed.
    /// </summary>
    public async Task<MemoryItem> ReindexAsync(
        string userId,
        string workspaceId,
        string itemId,
        CancellationToken cancellationToken = default)
    {
        // Reindexing needs a live item whose stored file still exists on disk; a text note or a
        // missing file throws.
        var item = await _store.GetByIdAsync(userId, workspaceId, itemId, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidOperationException($"Memory item '{itemId}' was not found.");

        if (ItemLifecycle.IsDeleted(item))
        {
            throw new InvalidOperationException($"Cannot reindex '{itemId}' while it is in trash. Restore it first.");
        }

        if (string.IsNullOrWhiteSpace(item.FilePath) || !File.Exists(item.FilePath))
        {
            throw new InvalidOperationException(
                $"Cannot reindex '{itemId}': no source file on disk. Store a file (PDF/photo) first.");
        }

        // The processor gets the original file name from metadata when present, and the stored
        // file's name otherwise.
        var originalName = TryOriginalFileName(item) ?? Path.GetFileName(item.FilePath);

        await using var stream = await _files.OpenReadAsync(item.FilePath, cancellationToken).ConfigureAwait(false);
        var extraction = await _documents.ProcessAsync(stream, originalName, cancellationToken).ConfigureAwait(false);

        item.ExtractedText = extraction.Text;
        // New extraction metadata is merged into the existing metadata. The title is kept as it
        // is, even if the new extraction reports another one.
        item.Metadata = ItemLifecycle.MergeExtraction(item.Metadata, extraction);

        var updated = await ReplaceChunksFromTextAsync(userId, workspaceId, item, extraction, cancellationToken)
            .ConfigureAwait(false);
        _logger.Info($"Reindexed '{updated.Title}' ({updated.Id}) from disk file.");
        return updated;
    }

    /// <summary>
    /// Permanently remove a memory, its chunks and relations, and its on-disk original (if any).
    /// </summary>
    public async Task<bool> DeleteAsync(
        string userId,
        string workspaceId,
        string itemId,
        CancellationToken cancellationToken = default)
    {
        // Returns false without touching anything when the item is not found in this user and
        // workspace.
        var item = await _store.GetByIdAsync(userId, workspaceId, itemId, cancellationToken).ConfigureAwait(false);
        if (item is null)
        {
            return false;
        }

        // Chunks and relations are removed before the row. The stored file is deleted only after
        // the store reports the row as removed.
        await _chunks.DeleteForItemAsync(userId, workspaceId, itemId, cancellationToken).ConfigureAwait(false);
        await _relations.DeleteForItemAsync(userId, workspaceId, itemId, cancellationToken).ConfigureAwait(false);
        var removed = await _store.DeleteAsync(userId, workspaceId, itemId, cancellationToken).ConfigureAwait(false);
        if (removed && !string.IsNullOrWhiteSpace(item.FilePath))
        {
            await _files.DeleteAsync(item.FilePath, cancellationToken).ConfigureAwait(false);
        }

        _logger.Info($"Hard-deleted memory {itemId} for {userId}/{workspaceId}");
        return removed;
    }

    private Task<MemoryItem> FinalizeAsync(
        string userId,
        string workspaceId,
        MemoryItem item,
        CancellationToken cancellationToken)
        => FinalizeAsync(userId, workspaceId, item, extraction: null, cancellationToken);

    /// <summary>
    /// Classification runs first because it can change Category, Type and Metadata before the row
    /// is created. Chunks are then built and embedded from the full text.
    /// </summary>
    private async Task<MemoryItem> FinalizeAsync(
        string userId,
        string workspaceId,
        MemoryItem item,
        DocumentExtraction? extraction,
        CancellationToken cancellationToken)
    {
        var classified = await ApplyClassificationAsync(item, cancellationToken).ConfigureAwait(false);
        var chunks = await EmbedChunksAsync(userId, workspaceId, item, extraction, cancellationToken).ConfigureAwait(false);

        // The stored ExtractedText is cut to PreviewChars only after chunking, so the search index
        // still covers the whole text. The item-level vector is cleared because the vectors live
        // on the chunks.
        item.ExtractedText = TextChunker.Preview(item.ExtractedText, _options.PreviewChars);
        item.EmbeddingVector = null;

        // The row is created first, so the chunk index and relations can use the id the store
        // returns.
        var stored = await _store.CreateAsync(userId, workspaceId, item, cancellationToken).ConfigureAwait(false);
        try
        {
            await _chunks.ReplaceAsync(userId, workspaceId, stored.Id, chunks, cancellationToken).ConfigureAwait(false);
            await PersistRelationsAsync(userId, workspaceId, stored.Id, classified, cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // The rollback removes the chunks, relations and row with CancellationToken.None, so a
            // cancelled ingest leaves no half-written item. The original error is then rethrown,
            // and the file-ingest catch block also deletes the stored file.
            try
            {
                await _chunks.DeleteForItemAsync(userId, workspaceId, stored.Id, CancellationToken.None).ConfigureAwait(false);
                await _relations.DeleteForItemAsync(userId, workspaceId, stored.Id, CancellationToken.None).ConfigureAwait(false);
                await _store.DeleteAsync(userId, workspaceId, stored.Id, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception cleanupEx)
            {
                _logger.Warn($"Partial ingest rollback failed for {stored.Id}: {cleanupEx.Message}");
            }

            throw;
        }

        var location = string.IsNullOrWhiteSpace(stored.FilePath) ? "text note, embeddings in SQLite" : "file on disk, embeddings in SQLite";
        _logger.Info($"Ingested '{stored.Title}' as {stored.Category} ({stored.Id}) chunks={chunks.Count} ({location}).");
        return stored;
    }

    /// <summary>Drop the current index, re-chunk from <paramref name="item"/>, embed, and persist.</summary>
    private async Task<MemoryItem> ReplaceChunksFromTextAsync(
        string userId,
        string workspaceId,
        MemoryItem item,
        DocumentExtraction? extraction,
        CancellationToken cancellationToken)
    {
        // The classification result is not used here, so reindexing and text edits refresh
        // category, type and metadata but add no new relations.
        await ApplyClassificationAsync(item, cancellationToken).ConfigureAwait(false);
        var chunks = await EmbedChunksAsync(userId, workspaceId, item, extraction, cancellationToken).ConfigureAwait(false);

        item.ExtractedText = TextChunker.Preview(item.ExtractedText, _options.PreviewChars);
        item.EmbeddingVector = null;

        // The row is updated before the chunk set is replaced. Unlike FinalizeAsync, there is no
        // rollback if the chunk replacement fails.
        var updated = await _store.UpdateAsync(userId, workspaceId, item, cancellationToken).ConfigureAwait(false);
        await _chunks.ReplaceAsync(userId, workspaceId, updated.Id, chunks, cancellationToken).ConfigureAwait(false);
        return updated;
    }

    private async Task<EntityExtractionResult> ApplyClassificationAsync(MemoryItem item, CancellationToken cancellationToken)
    {
        var classified = await _entities.ExtractAsync(item, cancellationToken).ConfigureAwait(false);
        // A non-blank suggested category overrides whatever the caller or an earlier step set.
        if (!string.IsNullOrWhiteSpace(classified.SuggestedCategory))
        {
            item.Category = classified.SuggestedCategory!;
        }

        // "vehicle-cost" and "invoice" (any letter case) switch the type to Structured. No branch
        // here switches an item back to Unstructured.
        if (string.Equals(item.Category, "vehicle-cost", StringComparison.OrdinalIgnoreCase)
            || string.Equals(item.Category, "invoice", StringComparison.OrdinalIgnoreCase))
        {
            item.Type = MemoryItemType.Structured;
        }

        // Metadata is unprotected, merged with the extraction result, and then prepared for
        // storage again, so the merge works on the readable form.
        item.Metadata = SensitiveDataProtector.UnprotectMetadataJson(item.Metadata, _options.SensitiveDataKeyBase64);
        item.Metadata = RuleBasedEntityExtractor.MergeMetadata(item.Metadata, classified);
        item.Metadata = SensitiveDataProtector.PrepareMetadataForStorage(item.Metadata, _options.SensitiveDataKeyBase64);

        return classified;
    }

    /// <summary>
    /// Apply classification after a duplicate file ingest (new voice <paramref name="category"/> /
    /// <paramref name="metadataJson"/> may add fields).
    /// </summary>
    public async Task<MemoryItem> RefreshMetadataFromIngestAsync(
        string userId,
        string workspaceId,
        string itemId,
        string? category,
        string? metadataJson,
        CancellationToken cancellationToken = default)
    {
        var item = await _store.GetByIdAsync(userId, workspaceId, itemId, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidOperationException($"Memory item '{itemId}' was not found.");

        // The caller's category is applied first, but ApplyClassificationAsync below replaces it
        // whenever the extractor suggests a category.
        if (!string.IsNullOrWhiteSpace(category))
        {
            item.Category = category;
        }

        item.Metadata = SensitiveDataProtector.UnprotectMetadataJson(item.Metadata, _options.SensitiveDataKeyBase64);

        // New caller metadata is parsed loosely and merged as structured fields before
        // classification runs, so those fields go through the same merge and storage preparation.
        if (!string.IsNullOrWhiteSpace(metadataJson))
        {
            item.Metadata = RuleBasedEntityExtractor.MergeMetadata(
                item.Metadata,
                new EntityExtractionResult
                {
                    StructuredFields = ParseLooseFields(metadataJson)
                });
        }

        await ApplyClassificationAsync(item, cancellationToken).ConfigureAwait(false);
        // UpdatedAt is set here explicitly, unlike the text update and reindex paths.
        item.UpdatedAt = DateTimeOffset.UtcNow;
        return await _store.UpdateAsync(userId, workspaceId, item, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Single-field correction applied after capture: update the field on the memory item, re-run validation,
    /// and append an entry to the per-user correction log so the UI can show a timeline.
    /// </summary>
    public async Task<MemoryItem> CorrectExtractedFieldAsync(
        string userId,
        string workspaceId,
        string itemId,
        string field,
        string newValue,
        ExtractionCorrectionLog corrections,
        string? utterance,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(field);

        var item = await _store.GetByIdAsync(userId, workspaceId, itemId, cancellationToken).ConfigureAwait(false)
                     ?? throw new InvalidOperationException($"Memory item '{itemId}' was not found.");

        var fields = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        // Falls back to the raw metadata when unprotecting yields null.
        var plaintextMeta = SensitiveDataProtector.UnprotectMetadataJson(item.Metadata, _options.SensitiveDataKeyBase64) ?? item.Metadata;
        if (!string.IsNullOrWhiteSpace(plaintextMeta))
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(plaintextMeta);
                foreach (var el in doc.RootElement.EnumerateObject())
                {
                    // Each JSON property becomes a plain value. Numbers become decimal when they
                    // fit and double otherwise; objects, arrays and null keep their raw JSON text.
                    fields[el.Name] = el.Value.ValueKind switch
                    {
                        System.Text.Json.JsonValueKind.String => el.Value.GetString(),
                        System.Text.Json.JsonValueKind.Number => el.Value.TryGetDecimal(out var d) ? (object?)d : el.Value.GetDouble(),
                        System.Text.Json.JsonValueKind.True => true,
                        System.Text.Json.JsonValueKind.False => false,
                        _ => el.Value.GetRawText()
                    };
                }
            }
            catch (System.Text.Json.JsonException)
            {
                // Metadata wasn't JSON — start from an empty field set.
            }
        }

        // The previous value is taken before it is overwritten, and is recorded as null when the
        // field did not exist.
        var previousValue = fields.TryGetValue(field, out var prev) ? prev?.ToString() : null;
        fields[field] = newValue;

        // Each correction also stamps the round-trip UTC time and the corrected field name into
        // the metadata.
        fields["lastCorrectionUtc"] = DateTimeOffset.UtcNow.ToString("O");
        fields["lastCorrectedField"] = field;

        // Only the normalized field set from the validators is kept; the second tuple value is
        // discarded. The result is serialized and protected before it is stored.
        var (normalized, _) = FieldValidators.Annotate(fields);
        item.Metadata = SensitiveDataProtector.ProtectMetadataJson(
            System.Text.Json.JsonSerializer.Serialize(normalized),
            _options.SensitiveDataKeyBase64);

        // The log's document type is the normalized "documentType" field when present, and the
        // item's category otherwise.
        var docType = normalized.TryGetValue("documentType", out var dt) ? dt?.ToString() : item.Category;
        // The correction log entry is appended before the store update runs.
        corrections.Append(userId, workspaceId, itemId, field, previousValue, newValue, docType, utterance);

        return await _store.UpdateAsync(userId, workspaceId, item, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only bumps UpdatedAt. A missing item is ignored without an error.
    /// </summary>
    public async Task TouchAsync(
        string userId,
        string workspaceId,
        string itemId,
        CancellationToken cancellationToken = default)
    {
        var item = await _store.GetByIdAsync(userId, workspaceId, itemId, cancellationToken).ConfigureAwait(false);
        if (item is null)
        {
            return;
        }

        item.UpdatedAt = DateTimeOffset.UtcNow;
        await _store.UpdateAsync(userId, workspaceId, item, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a case-insensitive field map from caller JSON and skips "entities" and "relations".
    /// Non-string values are kept as raw JSON text, so {"liters": 40} stores the string "40".
    /// </summary>
    private static Dictionary<string, object?> ParseLooseFields(string metadataJson)
    {
        var fields = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var doc = JsonDocument.Parse(metadataJson);
            foreach (var el in doc.RootElement.EnumerateObject())
            {
                if (el.Name is "entities" or "relations")
                {
                    continue;
                }

                fields[el.Name] = el.Value.ValueKind == JsonValueKind.String
                    ? el.Value.GetString()
                    : el.Value.GetRawText();
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // Input that is not JSON, like "fuel 40 euros", or a root that is not an object, like
            // "[1,2]", is kept whole as an "utterance" field. Parsing finishes before any property
            // is enumerated, so no fields are stored before the fallback.
            fields["utterance"] = metadataJson;
        }

        return fields;
    }

    private async Task PersistRelationsAsync(
        string userId,
        string workspaceId,
        string itemId,
        EntityExtractionResult classified,
        CancellationToken cancellationToken)
    {
        // Each relation is written in its own call, in extractor order, all starting from the new
        // item's id.
        foreach (var relation in classified.Relations)
        {
            await _relations.AddAsync(
                new MemoryRelation
                {
                    UserId = userId,
                    WorkspaceId = workspaceId,
                    FromItemId = itemId,
                    RelationType = relation.RelationType,
                    ToEntity = relation.ToEntity,
                    ToItemId = relation.ToItemId
                },
                cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Split into chunks (page-aware for PDFs) and embed each one with the configured provider.</summary>
    private async Task<List<MemoryChunk>> EmbedChunksAsync(
        string userId,
        string workspaceId,
        MemoryItem item,
        DocumentExtraction? extraction,
        CancellationToken cancellationToken)
    {
        // Every chunk is stamped with the user and workspace, then embedded one at a time with the
        // item title prepended. For example, title "Invoice 42" and chunk "Total 120" embed as
        // "Invoice 42\nTotal 120".
        var chunks = BuildChunks(item, extraction);
        foreach (var chunk in chunks)
        {
            chunk.UserId = userId;
            chunk.WorkspaceId = workspaceId;
            var blob = item.Title + "\n" + chunk.Text;
            chunk.EmbeddingVector = await _embeddings.EmbedAsync(blob, cancellationToken).ConfigureAwait(false);
        }

        return chunks;
    }

    private List<MemoryChunk> BuildChunks(MemoryItem item, DocumentExtraction? extraction)
    {
        var pages = extraction?.Pages;
        // Page-aware chunks are used only when the extraction has pages and produces at least one
        // chunk; otherwise the flat text is split.
        if (pages is not null && pages.Count > 0)
        {
            var paged = TextChunker.FromPages(
                pages.Select(p => (p.Number, p.Text)).ToList(),
                _options.ChunkChars,
                _options.ChunkOverlap);

            if (paged.Count > 0)
            {
                return paged.ToList();
            }
        }

        var list = TextChunker.Split(item.ExtractedText, _options.ChunkChars, _options.ChunkOverlap).ToList();
        // When the text yields no chunks, for example when it is empty, a single chunk holding the
        // title is added, so every item gets at least one index entry.
        if (list.Count == 0)
        {
            list.Add(new MemoryChunk { Index = 0, Text = item.Title });
        }

        return list;
    }

    private static string? MergeFileMetadata(string? metadataJson, DocumentExtraction extraction, string fileHash)
    {
        var fields = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        // Extractor metadata is copied first, so the "fileHash" and "storedAs" values written next
        // replace any keys with the same name in any letter case.
        foreach (var kv in extraction.Metadata)
        {
            fields[kv.Key] = kv.Value;
        }

        fields["fileHash"] = fileHash;
        fields["storedAs"] = "file";

        if (!string.IsNullOrWhiteSpace(metadataJson))
        {
            // Caller metadata is not merged key by key; it is kept as one nested string under
            // "callerMetadata".
            fields["callerMetadata"] = metadataJson;
        }

        return JsonSerializer.Serialize(fields);
    }

    /// <summary>
    /// Returns null when metadata is empty, is not valid JSON, or has no non-empty string
    /// "fileName" property.
    /// </summary>
    private static string? TryOriginalFileName(MemoryItem item)
    {
        if (string.IsNullOrWhiteSpace(item.Metadata))
        {
            return null;
        }

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(item.Metadata);
            if (doc.RootElement.TryGetProperty("fileName", out var fn)
                && fn.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                var value = fn.GetString();
                if (!string.IsNullOrEmpty(value))
                {
                    return value;
                }
            }
        }
        catch (System.Text.Json.JsonException)
        {
            // Not JSON — ignore.
        }

        return null;
    }
}
