/*
 * Handles one chat turn against a user's vault in one workspace. A parked follow-up from an
 * earlier turn is served first: a cancel, a numbered note pick, or a yes that confirms it.
 * Otherwise the turn gets one action string from a keyword heuristic, a check for file and folder
 * paths, or an LLM router prompt whose JSON reply is parsed here, with the heuristic as the
 * fallback. HandleAsync then sends the turn to a handler for that action: storing files or notes,
 * listing, renaming, deleting, restoring, downloading, extracting fields or answering questions.
 * Multi-step flows share state across turns through PendingVaultActions. Every handler returns a
 * ConversationTurnResult, whose Message and Answer mostly carry the same text.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using MemoryVault.Core.Abstractions;
using MemoryVault.Core.Configuration;
using MemoryVault.Core.Models;

namespace MemoryVault.Core.Implementations;

/// <summary>
/// Holds only readonly service references. Anything that must survive between turns goes through
/// PendingVaultActions calls keyed by userId and workspaceId, never through fields of this
/// instance.
/// </summary>
public sealed class MemoryConversationService
{
    /// <summary>
    /// Number of files one store turn ingests before it offers "yes" to continue. It is also the
    /// cap used when DecideAsync and MapHeuristic probe a message for file paths, and the number
    /// quoted in the "save the next N" prompt.
    /// </summary>
    private const int IngestPageSize = 100;
    /// <summary>
    /// Passed to ResolveIngestPage as the scan limit. It is also stored as the skip offset of the
    /// first ContinueIngest entry, so a follow-up that has no saved remainder list re-runs the
    /// batch resolver starting at this offset.
    /// </summary>
    private const int IngestScanLimit = 500;

    /// <summary>
    /// System prompt for the LLM router. The JSON keys it lists are the ones TryParseDecision
    /// reads. Adding an action therefore means changing this text, the allow-list in
    /// TryParseDecision and the switch in HandleAsync together. TryParseDecision also accepts
    /// correctField and recent, which this prompt does not offer.
    /// </summary>
    private const string RouterSystem =
        "You route one private Memory Vault chat turn. Prefer natural language — no special commands.\r\n" +
        "Choose exactly one action:\r\n" +
        "- store: save one or more files from local path(s) or a whole folder (optional filters by extension/name), or save a text note\r\n" +
        "- ask: question about stored documents / memories\r\n" +
        "- preview: user wants to see/read the text of a document\r\n" +
        "- summary: user wants a summary of a document\r\n" +
        "- list: user wants an inventory of documents/notes in the vault\r\n" +
        "- listTrash: user wants soft-deleted items\r\n" +
        "- restore: restore a soft-deleted item\r\n" +
        "- rename: rename a document title\r\n" +
        "- annotate: user wants to attach a NEW note to an existing document\r\n" +
        "- updateNote: user wants to change an existing note on a document\r\n" +
        "- deleteNote: user wants to delete a note on a document\r\n" +
        "- deleteDocument: user wants to delete a stored document (and its notes)\r\n" +
        "- download: user wants a copy of a stored file written to a local path they specify\r\n" +
        "- extract: user wants structured fields from invoice / passport / ID card\r\n" +
        "- remind: future reminder\r\n" +
        "- help: greeting / how to use\r\n" +
        "Return ONLY compact JSON:\r\n" +
        "{\"action\":\"store|ask|preview|summary|list|listTrash|restore|rename|annotate|updateNote|deleteNote|deleteDocument|download|extract|remind|help\",\"title\":null,\"category\":null,\"alsoAnswer\":false,\"document\":null,\"note\":null,\"filePath\":null}\r\n" +
        "document: title/filename the user refers to.\r\n" +
        "note: the note text when action=annotate or updateNote.\r\n" +
        "title: new title when rename, or store title.\r\n" +
        "filePath: local path when store (source file) OR download (destination path); else null.";

    /// <summary>
    /// Produces the router reply in DecideAsync; no other method in this class calls the model
    /// directly.
    /// </summary>
    private readonly IModelProvider _model;
    /// <summary>
    /// Answers free-text questions and reminders, and supplies the optional answer appended after a
    /// store.
    /// </summary>
    private readonly IRetriever _retriever;
    /// <summary>
    /// Performs every write in this class except renames: file and text ingest, deletes, soft
    /// deletes, restore, export, metadata refresh, field correction and touch.
    /// </summary>
    private readonly MemoryIngestService _ingest;
    /// <summary>
    /// Used directly for lookups by id, list queries and title updates.
    /// </summary>
    private readonly IMemoryStore _store;
    /// <summary>
    /// Used only by AnnotateAsync, to link a new note to its parent item.
    /// </summary>
    private readonly IRelationStore _relations;
    /// <summary>
    /// Resolves document references, loads linked notes and runs preview, summary, ask and
    /// extraction on a single document.
    /// </summary>
    private readonly DocumentInteractionService _documents;
    /// <summary>
    /// Looks up items by document reference, for restore and field correction, and lists recent
    /// items.
    /// </summary>
    private readonly MemorySearchService _search;
    private readonly IMemoryVaultLogger _logger;
    /// <summary>
    /// Supplies SearchOnly, which skips the LLM router, and AllowChatDestructiveExecution, which
    /// gates deletes and restores. It also holds the key passed whenever structured fields are
    /// read, and the options from which the ingest path policy is built.
    /// </summary>
    private readonly MemoryVaultRuntimeOptions _options;
    /// <summary>
    /// Not read in this class except to pass it to CorrectExtractedFieldAsync.
    /// </summary>
    private readonly ExtractionCorrectionLog _corrections;

    public MemoryConversationService(
        IModelProvider model,
        IRetriever retriever,
        MemoryIngestService ingest,
        IMemoryStore store,
        IRelationStore relations,
        DocumentInteractionService documents,
        MemorySearchService search,
        IMemoryVaultLogger logger,
        MemoryVaultRuntimeOptions options,
        ExtractionCorrectionLog corrections)
    {
        _model = model;
        _retriever = retriever;
        _ingest = ingest;
        _store = store;
        _relations = relations;
        _documents = documents;
        _search = search;
        _logger = logger;
        _options = options;
        _corrections = corrections;
    }

    /// <summary>
    /// Entry point for one turn. The scope check and the request null check run first. The pending
    /// slot is consulted before any routing, so a bare "yes", "cancel" or number reaches the parked
    /// action instead of being classified as a new request. Only when no pending entry handles the
    /// message do the heuristic, the router and the dispatch switch run.
    /// </summary>
    public async Task<ConversationTurnResult> HandleAsync(
        string userId,
        string workspaceId,
        ConversationRequest request,
        CancellationToken cancellationToken = default)
    {
        // The ids are checked before the request, so invalid ids are reported even when the
        // request itself is null.
        MemoryScope.EnsureScope(userId, workspaceId);
        ArgumentNullException.ThrowIfNull(request);

        // A null message becomes an empty string, so parsing and routing never see null. An empty
        // message that the heuristic does not classify otherwise ends up as help in DecideAsync.
        var message = (request.Message ?? string.Empty).Trim();
        // An attachment means at least one file path, or a byte payload of non-zero length. A
        // zero-length FileBytes array does not count and leaves routing free to choose any action.
        var hasAttachment = request.FilePaths.Count > 0 || (request.FileBytes is { Length: > 0 });

        // A non-null result means the pending entry consumed this message, and the turn ends there
        // without routing.
        var pending = await TryHandlePendingAsync(userId, workspaceId, message, cancellationToken)
            .ConfigureAwait(false);
        if (pending is not null)
        {
            return pending;
        }

        // The heuristic parses the message once. Its result feeds both the fast paths in
        // DecideAsync and the MapHeuristic fallback.
        var heuristic = ConversationIntentParser.Parse(message, hasAttachment);
        var decision = await DecideAsync(message, hasAttachment, heuristic, cancellationToken)
            .ConfigureAwait(false);

        _logger.Info(
            $"Conversation turn user={userId} workspace={workspaceId} action={decision.Action} via={decision.Source} attachment={hasAttachment}");

        // The action strings here must match those produced by DecideAsync, MapHeuristic and
        // TryParseDecision. Any string without a branch, including "ask", falls to AskAsync, so a
        // misspelled action silently becomes a question.
        return decision.Action switch
        {
            "remind" => await RemindAsync(
                userId,
                workspaceId,
                message,
                decision.Source,
                cancellationToken).ConfigureAwait(false),
            "help" => Help(decision.Source),
            "list" => await ListAsync(userId, workspaceId, message, false, decision.Source, cancellationToken)
                .ConfigureAwait(false),
            "listTrash" => await ListAsync(userId, workspaceId, message, true, decision.Source, cancellationToken)
                .ConfigureAwait(false),
            "restore" => await RestoreAsync(userId, workspaceId, message, decision, cancellationToken)
                .ConfigureAwait(false),
            "rename" => await RenameAsync(userId, workspaceId, message, decision, cancellationToken)
                .ConfigureAwait(false),
            "preview" => await PreviewAsync(
                userId,
                workspaceId,
                message,
                decision.Source,
                cancellationToken).ConfigureAwait(false),
            "summary" => await SummarizeAsync(
                userId,
                workspaceId,
                message,
                decision.Source,
                cancellationToken).ConfigureAwait(false),
            "annotate" => await AnnotateAsync(userId, workspaceId, message, decision, cancellationToken)
                .ConfigureAwait(false),
            "updateNote" => await UpdateNoteAsync(userId, workspaceId, message, decision, cancellationToken)
                .ConfigureAwait(false),
            "deleteNote" => await DeleteNoteAsync(userId, workspaceId, message, decision, cancellationToken)
                .ConfigureAwait(false),
            "deleteDocument" => await DeleteDocumentAsync(userId, workspaceId, message, decision, cancellationToken)
                .ConfigureAwait(false),
            "download" => await DownloadAsync(userId, workspaceId, message, decision, cancellationToken)
                .ConfigureAwait(false),
            "extract" => await ExtractAsync(
                userId,
                workspaceId,
                message,
                decision,
                cancellationToken).ConfigureAwait(false),
            "correctField" => await CorrectFieldAsync(
                userId,
                workspaceId,
                message,
                decision,
                cancellationToken).ConfigureAwait(false),
            "recent" => await RecentAsync(
                userId,
                workspaceId,
                message,
                decision.Source,
                cancellationToken).ConfigureAwait(false),
            "store" => await StoreAsync(
                userId,
                workspaceId,
                request,
                message,
                decision,
                cancellationToken).ConfigureAwait(false),
            _ => await AskAsync(
                userId,
                workspaceId,
                message,
                decision.Source,
                cancellationToken).ConfigureAwait(false)
        };
    }

    /// <summary>
    /// Chooses the action with a fixed precedence. An attachment comes first, then the heuristic
    /// kinds that are trusted outright, then path detection for Ask, then help for Help or a blank
    /// message, then the search-only mode, then the LLM router, and finally the heuristic fallback.
    /// The Source label of each decision is logged and returned as DecisionSource, which shows
    /// which rule won.
    /// </summary>
    private async Task<LlmDecision> DecideAsync(
        string message,
        bool hasAttachment,
        ConversationIntent heuristic,
        CancellationToken cancellationToken)
    {
        // An attachment forces store even when the text reads like a question. AlsoAnswer is set
        // from LooksLikeQuestion so that BuildStoreResult can also answer the question after
        // saving.
        if (hasAttachment)
        {
            return new LlmDecision(
                "store",
                heuristic.SuggestedTitle,
                heuristic.SuggestedCategory,
                LooksLikeQuestion(message),
                "attachment+heuristic");
        }

        // Every kind checked from here down to Summarize returns without calling the model. Store,
        // Ask and Help, plus any kind not listed, continue to the checks below. Store is never
        // short-circuited: it goes through the router or through MapHeuristic.
        if (heuristic.Kind == ConversationKind.Remind)
        {
            return new LlmDecision("remind", null, "reminder", false, "heuristic");
        }

        if (heuristic.Kind == ConversationKind.List)
        {
            return new LlmDecision("list", null, null, false, "heuristic");
        }

        if (heuristic.Kind == ConversationKind.ListTrash)
        {
            return new LlmDecision("listTrash", null, null, false, "heuristic");
        }

        if (heuristic.Kind == ConversationKind.Restore)
        {
            // The restore reference is extracted now and carried in Document. RestoreAsync prefers
            // that value over extracting it again.
            return new LlmDecision(
                "restore",
                null,
                null,
                false,
                "heuristic",
                VaultLifecycleMentions.ExtractRestoreRef(message));
        }

        if (heuristic.Kind == ConversationKind.Rename)
        {
            // The new name goes into the Title slot and the old one into Document. This follows
            // the router JSON, where title means the new title for a rename.
            var parts = VaultLifecycleMentions.ExtractRenameParts(message);
            return new LlmDecision(
                "rename",
                parts.To,
                null,
                false,
                "heuristic",
                parts.From);
        }

        if (heuristic.Kind == ConversationKind.Download)
        {
            // The destination travels in the FilePath slot, the same field the router uses for
            // download destinations. DownloadAsync still prefers re-extracted parts over these.
            var parts = VaultLifecycleMentions.ExtractDownloadParts(message);
            return new LlmDecision(
                "download",
                null,
                null,
                false,
                "heuristic",
                parts.Document,
                null,
                parts.Destination);
        }

        if (heuristic.Kind == ConversationKind.DeleteDocument)
        {
            return new LlmDecision(
                "deleteDocument",
                null,
                null,
                false,
                "heuristic",
                VaultLifecycleMentions.ExtractDeleteDocumentRef(message));
        }

        if (heuristic.Kind == ConversationKind.DeleteNote)
        {
            // Unlike annotate and update, only a document reference is extracted here. The note to
            // delete is chosen later by hint or by number.
            return new LlmDecision(
                "deleteNote",
                null,
                "note",
                false,
                "heuristic",
                VaultLifecycleMentions.ExtractDeleteNoteDocumentRef(message));
        }

        if (heuristic.Kind == ConversationKind.UpdateNote)
        {
            var parts = VaultLifecycleMentions.ExtractUpdateNoteParts(message);
            return new LlmDecision("updateNote", null, "note", false, "heuristic", parts.Document, parts.Note);
        }

        if (heuristic.Kind == ConversationKind.Annotate)
        {
            var parts = PathMentions.ExtractAnnotationParts(message);
            return new LlmDecision("annotate", null, "note", false, "heuristic", parts.Document, parts.Note);
        }

        if (heuristic.Kind == ConversationKind.Extract)
        {
            return new LlmDecision(
                "extract",
                null,
                null,
                false,
                "heuristic",
                MemorySearchService.ExtractDocumentRef(message));
        }

        if (heuristic.Kind == ConversationKind.CorrectField)
        {
            // The Title slot carries the field name and the Note slot carries the corrected value.
            // CorrectFieldAsync reads both back from these same slots.
            var fields = ConversationIntentParser.ExtractFieldCorrection(message);
            return new LlmDecision(
                "correctField",
                fields.Field,
                null,
                false,
                "heuristic",
                MemorySearchService.ExtractDocumentRef(message),
                fields.Value);
        }

        if (heuristic.Kind == ConversationKind.Recent)
        {
            return new LlmDecision("recent", null, null, false, "heuristic");
        }

        if (heuristic.Kind == ConversationKind.Preview)
        {
            return new LlmDecision("preview", null, null, false, "heuristic");
        }

        if (heuristic.Kind == ConversationKind.Summarize)
        {
            return new LlmDecision("summary", null, null, false, "heuristic");
        }

        // Plain behavioral rule: if the user named a folder or a readable file path and
        // did not ask a question/command, that is an instruction to save it — regardless
        // of whether the heuristic classified the line as "ask" (e.g. a bare folder path).
        if (heuristic.Kind == ConversationKind.Ask)
        {
            // The first few resolved file paths are only probed here. StoreAsync resolves the full
            // page again with the ingest policy applied.
            var pathHits = PathMentions.ResolveIngestFilePaths(message, IngestPageSize, null);
            if (pathHits.Count > 0 || PathMentions.ExtractExistingFolderPaths(message).Count > 0)
            {
                // The first resolved file becomes FilePath, and StoreAsync puts it in front of its
                // page candidates. The category defaults to "document" here, while the attachment
                // branch above keeps whatever category the heuristic suggested, null included.
                return new LlmDecision(
                    "store",
                    heuristic.SuggestedTitle,
                    heuristic.SuggestedCategory ?? "document",
                    false,
                    "path+heuristic",
                    null,
                    null,
                    pathHits.FirstOrDefault());
            }
        }

        // A blank message lands here as well. So does any Help kind, since Help is not in the
        // short-circuit list above.
        if (heuristic.Kind == ConversationKind.Help || string.IsNullOrWhiteSpace(message))
        {
            return new LlmDecision("help", null, null, false, "heuristic");
        }

        // With SearchOnly the model is never called. The heuristic is mapped directly and labelled
        // "search-only".
        if (_options.SearchOnly)
        {
            return MapHeuristic(heuristic, "search-only");
        }

        try
        {
            // The attachment flag is sent lowercased. It is false whenever this point is reached,
            // because attachments return earlier.
            var routed = await _model.GenerateAsync(
                RouterSystem,
                $"hasAttachment={hasAttachment.ToString().ToLowerInvariant()}\nuserMessage:\n{message}",
                cancellationToken).ConfigureAwait(false);

            var parsed = TryParseDecision(routed);
            if (parsed is not null)
            {
                return parsed with { Source = "llm" };
            }

            // Only the first 160 characters of a reply that cannot be parsed are logged, before
            // the turn falls through to the heuristic mapping.
            _logger.Debug("LLM router returned unparseable decision: " + Truncate(routed, 160));
        }
        catch (Exception ex)
        {
            _logger.Warn("LLM router unavailable (" + ex.Message + "); using heuristic.");
        }

        return MapHeuristic(heuristic, "heuristic-fallback");
    }

    /// <summary>
    /// Builds the list of files for this turn from one page of ResolveIngestPage plus the router's
    /// FilePath. It ingests the caller's FilePaths and those candidates, then any byte attachment.
    /// When nothing was stored, it either explains why or saves the message as a text note. If more
    /// files remain, it parks a ContinueIngest entry so the next "yes" saves another page. The
    /// reply itself is built by BuildStoreResult.
    /// </summary>
    private async Task<ConversationTurnResult> StoreAsync(
        string userId,
        string workspaceId,
        ConversationRequest request,
        string message,
        LlmDecision decision,
        CancellationToken cancellationToken)
    {
        // The filters are only read to word the "with those filters" reply when a named folder
        // matched nothing; per-file categories parse the filters again.
        var filters = PathMentions.ExtractIngestFilters(message);
        var storedItems = new List<MemoryItem>();
        var duplicates = 0;
        // One policy governs both page resolution and the per-file validation below, so the two
        // agree on what counts as ingestible.
        var policy = IngestPathPolicy.FromOptions(_options);
        var rejected = new List<string>();
        // Holds the last duplicate whose ingest offered a metadata refresh. BuildStoreResult turns
        // it into an offer only when it is the single item stored.
        FileIngestResult? dupOffer = null;

        // batch is this page of paths and remainder the resolved paths beyond it. hitScanCap tells
        // whether scanning stopped at the limit. The last two together decide hasMore.
        var (batch, remainder, hitScanCap) =
            PathMentions.ResolveIngestPage(message, IngestPageSize, IngestScanLimit, policy);
        // The page is copied into a list so that the router's explicit file can be inserted in
        // front of it.
        var candidates = batch.ToList();

        // A file named explicitly is never trampled by a folder scan standing in front of it.
        if (!string.IsNullOrWhiteSpace(decision.FilePath)
            && File.Exists(decision.FilePath)
            && !candidates.Contains(decision.FilePath, StringComparer.OrdinalIgnoreCase)
            && PathMentions.ExtractExistingFolderPaths(message).Count == 0)
        {
            // The router's path is checked against the same policy as every other candidate. A
            // rejection reason is kept for the reply. A rejection that gives no reason drops the
            // file silently.
            if (policy.TryValidateFile(Path.GetFullPath(decision.FilePath), out var decisionReject))
            {
                // Index 0 places it before the page candidates, but still after request.FilePaths,
                // which the loop below reads first.
                candidates.Insert(0, decision.FilePath);
            }
            else if (decisionReject is not null)
            {
                rejected.Add(decisionReject);
            }
        }

        var hasMore = remainder.Count > 0 || hitScanCap;
        // The count is taken before the Distinct and the File.Exists checks below. For example,
        // "a.pdf" in FilePaths and "A.PDF" among the candidates give 2, so the single file that is
        // actually ingested is titled by its file name, not by the router title.
        var multiFile = candidates.Count + request.FilePaths.Count > 1;

        // Caller paths come first, then candidates. Duplicates are removed ignoring case, so one
        // file named twice with different casing is ingested once.
        foreach (var path in request.FilePaths.Concat(candidates).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A missing file is skipped without a rejection message. If nothing else is stored,
            // the turn ends in the "not readable" reply or the note fallback below.
            if (!File.Exists(path))
            {
                continue;
            }

            var fullPath = Path.GetFullPath(path);
            // Validation uses the full path, so a relative path is judged by where it actually
            // resolves.
            if (!policy.TryValidateFile(fullPath, out var reject))
            {
                if (reject is not null)
                {
                    rejected.Add(reject);
                }

                continue;
            }

            // Category precedence: the caller's hint first, then inference from the file and the
            // message filters, then the router's category. Any of them may be null, and null is
            // passed on to ingest as is.
            var category = request.CategoryHint
                ?? PathMentions.InferCategoryForFile(path, PathMentions.ExtractIngestFilters(message))
                ?? decision.Category;
            // The stream is disposed at the end of each loop pass, so only one file is open at a
            // time.
            await using var stream = File.OpenRead(path);
            var result = await _ingest.IngestFileDetailedAsync(
                userId,
                workspaceId,
                path,
                stream,
                category,
                ChatMeta(message),
                cancellationToken).ConfigureAwait(false);

            // A duplicate keeps the title of the existing vault item. Only newly created items are
            // renamed.
            if (!result.Duplicate)
            {
                // A multi-file answer is titled per file, never with one shared title.
                var title = multiFile || string.IsNullOrWhiteSpace(decision.Title) || LooksLikeBarePath(decision.Title)
                    ? Path.GetFileNameWithoutExtension(path)
                    : decision.Title;
                // TryRenameAsync does nothing when the chosen title is blank or already equals the
                // item's title.
                await TryRenameAsync(userId, workspaceId, result.Item, title, cancellationToken).ConfigureAwait(false);
            }

            // Duplicates are still added, so they appear in the reply, count toward HitCount and
            // can become the primary item.
            storedItems.Add(result.Item);
            if (result.Duplicate)
            {
                duplicates++;
                if (result.OfferMetadataRefresh)
                {
                    dupOffer = result;
                }
            }
        }

        // Byte attachments are handled after the path loop, so when both are present the
        // attachment's item is last and becomes the primary item in BuildStoreResult.
        if (request.FileBytes is { Length: > 0 })
        {
            // Never trust a caller to stay within the attachment limits.
            if (!policy.TryValidateBytes(request.FileBytes.Length, request.FileName ?? "attachment", out var byteReject))
            {
                // The null-forgiving operator relies on TryValidateBytes giving a reason whenever
                // it fails.
                rejected.Add(byteReject!);
            }
            else
            {
                // A nameless attachment is ingested as "chat-attachment.bin", and that name is
                // also what category inference sees.
                var name = string.IsNullOrWhiteSpace(request.FileName) ? "chat-attachment.bin" : request.FileName;
                // Compared with the path branch, this adds a fourth fallback: the category hint
                // parsed from the message filters.
                var category = request.CategoryHint
                    ?? PathMentions.InferCategoryForFile(name, PathMentions.ExtractIngestFilters(message))
                    ?? decision.Category
                    ?? PathMentions.ExtractIngestFilters(message).CategoryHint;
                await using var stream = new MemoryStream(request.FileBytes);
                var result = await _ingest.IngestFileDetailedAsync(
                    userId,
                    workspaceId,
                    name,
                    stream,
                    category,
                    ChatMeta(message),
                    cancellationToken).ConfigureAwait(false);

                if (!result.Duplicate)
                {
                    // The router title is used as given, without the bare-path check. A null title
                    // leaves the name ingest assigned.
                    await TryRenameAsync(userId, workspaceId, result.Item, decision.Title, cancellationToken)
                        .ConfigureAwait(false);
                }

                storedItems.Add(result.Item);
                if (result.Duplicate)
                {
                    duplicates++;
                    if (result.OfferMetadataRefresh)
                    {
                        dupOffer = result;
                    }
                }
            }
        }

        // The checks below run in order: policy rejections, then a named folder that produced no
        // files, then a drive-letter path that could not be read. Only when none of them applies
        // is the message saved as a note, so a failed file store is never reported as saved.
        if (storedItems.Count == 0)
        {
            // Nothing readable to save: either the guard rejected what was offered,
            // or the path does not exist from here — say so, never silently "store".
            if (rejected.Count > 0)
            {
                // At most three rejection reasons are joined into the reply, so a large rejected
                // batch does not flood the chat.
                var why = string.Join(" ", rejected.Take(3));
                return new ConversationTurnResult
                {
                    Intent = "store",
                    Message = why,
                    Answer = why,
                    DecisionSource = decision.Source,
                    Subject = "Ingest blocked"
                };
            }

            // The user named a folder (with optional filters) but it produced no files —
            // do NOT mistake the bare folder path for body text and "save a note".
            var namedFolders = PathMentions.ExtractExistingFolderPaths(message);
            if (namedFolders.Count > 0 && PathMentions.LooksLikeStoreFromPath(message))
            {
                // The extra wording appears only when at least one filter was parsed, to point the
                // user at the filters as the likely cause.
                var filterBits = filters.Extensions.Count > 0 || filters.NameAny.Count > 0 ||
                                 filters.PhotosOnly || filters.DocumentsOnly
                    ? " with those filters"
                    : "";
                var msg = "No files matched in " + string.Join(", ", namedFolders) + filterBits +
                          ". Try a broader filter (e.g. only pdf) or check the folder path.";
                return new ConversationTurnResult
                {
                    Intent = "store",
                    Message = msg,
                    Answer = msg,
                    DecisionSource = decision.Source,
                    Subject = "Nothing to save"
                };
            }

            // The user asked to save an explicit path we can't read from THIS machine:
            // never silently convert the path text into a note and claim success.
            var mentioned = Regex.Matches(message, @"[A-Za-z]:\\[^\s""']+")
                .Select(m => m.Value).ToList();
            if (mentioned.Count > 0 && PathMentions.LooksLikeStoreFromPath(message))
            {
                var unreadableMessage = "I couldn't upload that file — the path is not readable from this machine (" +
                            string.Join(", ", mentioned) +
                            "). Check the path, or attach the file in chat.";
                return new ConversationTurnResult
                {
                    Intent = "store",
                    Message = unreadableMessage,
                    Answer = unreadableMessage,
                    DecisionSource = decision.Source,
                    Subject = "Upload failed"
                };
            }

            // Without a router title, the title is the message cut to its first 60 characters and
            // trimmed. For example, a 75-character message becomes a 60-character title, while a
            // 40-character message is used whole.
            var title = decision.Title ?? (message.Length > 60 ? message[..60].Trim() : message) ?? "Note";
            if (string.IsNullOrWhiteSpace(title) || LooksLikeBarePath(title))
            {
                // A bare filesystem path is never a sensible note title.
                title = "Note";
            }
            // The body is the full message, or the title when the message is blank. The category
            // falls back from the caller's hint to the router's category to "note".
            storedItems.Add(await _ingest.IngestTextAsync(
                userId,
                workspaceId,
                title,
                string.IsNullOrWhiteSpace(message) ? title : message,
                request.CategoryHint ?? decision.Category ?? "note",
                ChatMeta(message),
                MemoryItemType.Unstructured,
                cancellationToken).ConfigureAwait(false));
        }

        // An entry is parked only when the page itself produced paths, so a turn whose only file
        // came from the router never parks a continuation. The entry keeps the original message,
        // IngestScanLimit as the skip offset, the remainder list and the cap flag, and
        // ExecutePendingContinueIngestAsync reads them back.
        if (hasMore && batch.Count > 0)
        {
            // Park the follow-up batch; the next "yes" runs ContinueIngest.
            PendingVaultActions.Set(
                userId,
                workspaceId,
                new PendingVaultActions.Entry(
                    PendingVaultActions.Kind.ContinueIngest,
                    string.Empty,
                    "continue ingest",
                    false,
                    Array.Empty<string>(),
                    Array.Empty<string>(),
                    null,
                    DateTimeOffset.UtcNow,
                    message,
                    IngestScanLimit,
                    remainder,
                    hitScanCap,
                    null));
        }

        return await BuildStoreResult(storedItems, duplicates, hasMore, decision, message, userId, workspaceId, dupOffer, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Turns the stored items into the store reply, for both StoreAsync and the continue-ingest
    /// path. Both callers guarantee at least one item: StoreAsync falls back to a note, and the
    /// continue path returns early when nothing was stored. The reply includes a duplicate-refresh
    /// offer when it applies, an optional retrieval answer, and either the extracted fields or an
    /// OCR text preview of the primary item.
    /// </summary>
    private async Task<ConversationTurnResult> BuildStoreResult(
        List<MemoryItem> storedItems,
        int duplicates,
        bool hasMore,
        LlmDecision decision,
        string message,
        string userId,
        string workspaceId,
        FileIngestResult? dupOffer,
        CancellationToken cancellationToken)
    {
        // The primary item is the last one stored: the byte attachment when there is one,
        // otherwise the last file ingested, or the fallback note.
        var primary = storedItems[^1];
        // The offer applies only when exactly one item was stored, that item is a duplicate, and
        // no more pages are pending. The pending lookup returns one entry per user and workspace,
        // so requiring !hasMore keeps this offer from competing with a ContinueIngest entry.
        var offerDuplicateRefresh = dupOffer is not null
            && !hasMore
            && duplicates == 1
            && storedItems.Count == 1
            && dupOffer.OfferMetadataRefresh;
        // With several items, up to eight titles are listed and an ellipsis is added past eight.
        // For example, 10 items with 2 duplicates read "Saved 10 file(s) (2 already in the vault):
        // " followed by 8 titles and "…". A single item uses FriendlyStored instead.
        var text = storedItems.Count > 1
            ? $"Saved {storedItems.Count} file(s){(duplicates > 0 ? $" ({duplicates} already in the vault)" : "")}: " +
              string.Join(", ", storedItems.Take(8).Select(s => $"\"{s.Title}\"")) +
              (storedItems.Count > 8 ? "…" : "") + "."
            : ConversationIntentParser.FriendlyStored(primary, duplicates > 0);
        // The copy sentence is added only when the primary item has a file path and no item in the
        // batch was a duplicate.
        if (!string.IsNullOrWhiteSpace(primary.FilePath) && duplicates == 0)
        {
            text += " The original file was copied into your vault (not just the path).";
        }

        if (offerDuplicateRefresh && dupOffer is not null)
        {
            // The pending entry carries the suggested metadata JSON in its note-body slot and the
            // suggested category in its category slot. ExecutePendingRefreshDuplicateAsync reads
            // them back from exactly those slots. The question itself reaches the user through
            // Subject, not through the message text.
            PendingVaultActions.Set(
                userId,
                workspaceId,
                new PendingVaultActions.Entry(
                    PendingVaultActions.Kind.RefreshDuplicateMetadata,
                    primary.Id,
                    primary.Title,
                    false,
                    Array.Empty<string>(),
                    Array.Empty<string>(),
                    dupOffer.SuggestedMetadataJson,
                    DateTimeOffset.UtcNow,
                    null,
                    0,
                    null,
                    false,
                    dupOffer.SuggestedCategory));
        }

        if (hasMore)
        {
            text += $" There are more files — reply yes to save the next {IngestPageSize}, or cancel.";
        }

        string? answer = null;
        // The retrieval runs only when the router asked for an answer and the message still looks
        // like a question. Answer then carries just the retrieval answer, while Message carries
        // the store text with the answer appended.
        if (decision.AlsoAnswer && LooksLikeQuestion(message))
        {
            var retrieval = await _retriever.RetrieveAsync(userId, workspaceId, message, cancellationToken)
                .ConfigureAwait(false);
            answer = retrieval.Answer;
            text += Environment.NewLine + Environment.NewLine + retrieval.Answer;
        }

        // The structured data and JSON describe only the primary item, even when several files
        // were saved.
        var structured = StructuredDocumentData.BuildExtractionObject(primary, _options.SensitiveDataKeyBase64);
        var extractedJson = StructuredDocumentData.ToExtractionJson(primary, _options.SensitiveDataKeyBase64, true);
        // hasFields is read from an object map, so it matters only when it holds a boolean true.
        if (structured.TryGetValue("hasFields", out var hasFields)
            && hasFields is true)
        {
            var fieldsBlock = StructuredDocumentData.FormatHumanReadable(
                primary,
                StructuredDocumentData.ReadFields(primary, _options.SensitiveDataKeyBase64));
            // The fields block is skipped when the text already contains it, so it is never shown
            // twice when FriendlyStored includes it.
            if (!string.IsNullOrWhiteSpace(fieldsBlock) && !text.Contains(fieldsBlock, StringComparison.Ordinal))
            {
                text += Environment.NewLine + Environment.NewLine + fieldsBlock.Trim();
            }
        }
        else if (!string.IsNullOrWhiteSpace(primary.ExtractedText))
        {
            var preview = primary.ExtractedText.Trim();
            // The OCR preview is capped at 400 characters plus an ellipsis, and is shown only when
            // there are no structured fields.
            if (preview.Length > 400)
            {
                preview = preview[..400] + "…";
            }

            text += Environment.NewLine + Environment.NewLine + "OCR preview: " + preview;
        }

        // Stored is true only when no item in the batch was a duplicate. HasHits is always true
        // here, because there is always at least one item.
        return new ConversationTurnResult
        {
            Intent = "store",
            Message = text,
            Answer = answer ?? text,
            Stored = duplicates == 0,
            Asked = answer is not null,
            ItemId = primary.Id,
            Title = primary.Title,
            Category = primary.Category,
            FilePath = primary.FilePath,
            FileKind = FileKinds.Describe(primary.FilePath ?? primary.Title),
            Duplicated = duplicates > 0,
            OfferMetadataRefresh = offerDuplicateRefresh,
            HasHits = true,
            HitCount = storedItems.Count,
            SourceTitles = storedItems.Select(s => s.Title).ToArray(),
            SourceIds = storedItems.Select(s => s.Id).ToArray(),
            FilePaths = storedItems.Select(s => s.FilePath).Where(p => !string.IsNullOrWhiteSpace(p)).Cast<string>()
                .ToArray(),
            DecisionSource = decision.Source,
            Subject = offerDuplicateRefresh
                ? "Already exists — update metadata?"
                : hasMore
                ? "Saved (more available)"
                : "Saved to Memory Vault",
            StructuredData = structured,
            ExtractedJson = extractedJson
        };
    }

    /// <summary>
    /// Attaches a new text note to an existing document and links them. The document reference and
    /// the note text are each taken from the first source that has them: regex parts of the
    /// message, then the router fields, then the generic extractors. When no note text is found,
    /// the message is stripped down to a body. The note is ingested under the category "note" and
    /// linked to its parent with a relation of type "note_on".
    /// </summary>
    private async Task<ConversationTurnResult> AnnotateAsync(
        string userId,
        string workspaceId,
        string message,
        LlmDecision decision,
        CancellationToken cancellationToken)
    {
        var parts = PathMentions.ExtractAnnotationParts(message);
        var docRef = parts.Document ?? decision.Document ?? MemorySearchService.ExtractDocumentRef(message);
        var noteBody = parts.Note ?? decision.Note ?? PathMentions.ExtractNoteBody(message);

        if (string.IsNullOrWhiteSpace(noteBody))
        {
            // The strip-down removes any existing file paths and the document reference first, so
            // that neither ends up inside the note text.
            var bodyStrip = message;
            foreach (var path in PathMentions.ExtractExistingFilePaths(message))
            {
                bodyStrip = bodyStrip.Replace(path, "", StringComparison.OrdinalIgnoreCase);
            }

            if (docRef is not null)
            {
                bodyStrip = bodyStrip.Replace(docRef, "", StringComparison.OrdinalIgnoreCase);
            }

            // Command words are removed as whole words. For example, "annotate report quarterly
            // totals" with the reference "report" becomes "annotate  quarterly totals" after the
            // first step, and then "quarterly totals".
            bodyStrip = Regex.Replace(
                bodyStrip,
                @"\b(add (a )?note|note that|note on|note for|annotate|write (a )?note|adaug[aă] (o )?not[iī]?[tăa]|noteaz[aă]|document with (the )?name|with name|named|called|on|about|for|pe|la|despre|pentru|:)\b",
                " ",
                RegexOptions.IgnoreCase);
            // Collapses runs of whitespace, then trims dashes, commas and colons left over at the
            // ends after the keyword removal.
            noteBody = Regex.Replace(bodyStrip, @"\s+", " ").Trim().Trim('-', ',', ':');
        }

        // A body of one character is rejected like an empty one, so a stray letter never becomes a
        // note.
        if (string.IsNullOrWhiteSpace(noteBody) || noteBody.Length < 2)
        {
            return new ConversationTurnResult
            {
                Intent = "annotate",
                Message = "Tell me the note text, e.g. \"Add a note for the document with name Pax: pricing is monthly\".",
                Answer = "Tell me the note text, e.g. \"Add a note for the document with name Pax: pricing is monthly\".",
                DecisionSource = decision.Source,
                Subject = "Note needed"
            };
        }

        // A missing reference does not fail here: the resolver then picks the newest file-backed
        // item, so the note attaches to the most recently saved file.
        var parent = await ResolveDocumentForNoteAsync(userId, workspaceId, docRef, cancellationToken)
            .ConfigureAwait(false);
        if (parent is null)
        {
            return new ConversationTurnResult
            {
                Intent = "annotate",
                Message = docRef is null
                    ? "Which document should I attach this note to? Mention its name or path."
                    : $"I couldn't find \"{docRef}\" in your vault. Save the file first, then add the note.",
                Answer = docRef is null
                    ? "Which document should I attach this note to? Mention its name or path."
                    : $"I couldn't find \"{docRef}\" in your vault. Save the file first, then add the note.",
                DecisionSource = decision.Source,
                Subject = "Document not found"
            };
        }

        // The note title is capped at 80 characters, so a long parent title is cut rather than
        // rejected.
        var noteTitle = "Note on " + parent.Title;
        if (noteTitle.Length > 80)
        {
            noteTitle = noteTitle[..80];
        }

        // The metadata records the parent id under noteOn and the whole chat message as context,
        // next to the chat source marker.
        var noteMeta = JsonSerializer.Serialize(new
        {
            source = "chat",
            noteOn = parent.Id,
            context = message
        });

        var note = await _ingest.IngestTextAsync(
            userId,
            workspaceId,
            noteTitle,
            noteBody,
            "note",
            noteMeta,
            MemoryItemType.Unstructured,
            cancellationToken).ConfigureAwait(false);

        // The note is ingested before the relation is added, because the relation needs the note's
        // id. If adding the relation fails, the note stays stored without a link.
        await _relations.AddAsync(
            new MemoryRelation
            {
                UserId = userId,
                WorkspaceId = workspaceId,
                FromItemId = note.Id,
                ToItemId = parent.Id,
                RelationType = "note_on"
            },
            cancellationToken).ConfigureAwait(false);

        var text = $"Noted on \"{parent.Title}\": {noteBody}";
        return new ConversationTurnResult
        {
            Intent = "annotate",
            Message = text,
            Answer = text,
            Stored = true,
            ItemId = note.Id,
            Title = note.Title,
            Category = "note",
            FilePath = parent.FilePath,
            HasHits = true,
            HitCount = 1,
            SourceTitles = new[] { parent.Title, note.Title },
            SourceIds = new[] { parent.Id, note.Id },
            DecisionSource = decision.Source,
            Subject = "Note saved",
            PreviewText = noteBody
        };
    }

    /// <summary>
    /// Replaces the text of one existing note on a document. The new text comes only from the
    /// message's update parts or the router's Note field. There is no generic fallback, unlike
    /// annotate. When more than one note exists and the hint does not single one out, it parks an
    /// UpdateNotePick entry carrying the new text and asks the user to choose by number.
    /// </summary>
    private async Task<ConversationTurnResult> UpdateNoteAsync(
        string userId,
        string workspaceId,
        string message,
        LlmDecision decision,
        CancellationToken cancellationToken)
    {
        var parts = VaultLifecycleMentions.ExtractUpdateNoteParts(message);
        var docRef = parts.Document ?? decision.Document ?? MemorySearchService.ExtractDocumentRef(message);
        var noteBody = parts.Note ?? decision.Note;
        if (string.IsNullOrWhiteSpace(noteBody) || noteBody.Length < 2)
        {
            return new ConversationTurnResult
            {
                Intent = "updateNote",
                Message = "Tell me the new note text, e.g. \"Update the note on Pax: pricing is yearly\".",
                Answer = "Tell me the new note text, e.g. \"Update the note on Pax: pricing is yearly\".",
                DecisionSource = decision.Source,
                Subject = "Note text needed"
            };
        }

        var parent = await ResolveDocumentForNoteAsync(userId, workspaceId, docRef, cancellationToken)
            .ConfigureAwait(false);
        if (parent is null)
        {
            return DocumentNotFoundResult("updateNote", docRef, decision.Source);
        }

        var notes = await _documents.LoadLinkedNotesAsync(userId, workspaceId, parent.Id, cancellationToken)
            .ConfigureAwait(false);
        // An update never creates a note. With no linked notes, the user is told to add one first.
        if (notes.Count == 0)
        {
            return new ConversationTurnResult
            {
                Intent = "updateNote",
                Message =
                    $"\"{parent.Title}\" has no notes yet. Add one first, e.g. \"Add a note on {parent.Title}: …\".",
                Answer =
                    $"\"{parent.Title}\" has no notes yet. Add one first, e.g. \"Add a note on {parent.Title}: …\".",
                DecisionSource = decision.Source,
                Subject = "No note to update",
                ItemId = parent.Id,
                Title = parent.Title
            };
        }

        var hint = VaultLifecycleMentions.ExtractNoteHint(message);
        var picked = PickNote(notes, hint);
        if (picked is null)
        {
            // The candidate ids are stored in the same order as the numbered list from
            // FormatNoteChoices, because both come from the same notes list. A reply of "2"
            // therefore maps to the second id. The new note text waits in the note-body slot.
            PendingVaultActions.Set(
                userId,
                workspaceId,
                new PendingVaultActions.Entry(
                    PendingVaultActions.Kind.UpdateNotePick,
                    parent.Id,
                    parent.Title,
                    false,
                    Array.Empty<string>(),
                    notes.Select(n => n.Id).ToArray(),
                    noteBody,
                    DateTimeOffset.UtcNow,
                    null,
                    0,
                    null,
                    false,
                    null));

            var listed = FormatNoteChoices(notes);
            var prompt = $"There are {notes.Count} notes on \"{parent.Title}\". Which one should I update?\n{listed}\nReply with a number (or cancel).";
            return new ConversationTurnResult
            {
                Intent = "updateNote",
                Message = prompt,
                Answer = prompt,
                DecisionSource = decision.Source,
                Subject = "Pick a note",
                ItemId = parent.Id,
                Title = parent.Title,
                HasHits = true,
                HitCount = notes.Count,
                SourceTitles = notes.Select(n => n.Title).ToArray(),
                SourceIds = notes.Select(n => n.Id).ToArray(),
                PreviewText = listed
            };
        }

        return await ApplyNoteUpdateAsync(userId, workspaceId, parent, picked, noteBody, decision.Source, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes one note on a document. Here the router's document field is preferred over the
    /// message parts, the reverse of annotate and update. The permanent flag is read before the
    /// pick, so it survives inside a parked DeleteNotePick entry. A soft delete of a picked note
    /// runs immediately. A permanent one either needs a confirming yes or, when chat execution is
    /// off, returns an approval proposal.
    /// </summary>
    private async Task<ConversationTurnResult> DeleteNoteAsync(
        string userId,
        string workspaceId,
        string message,
        LlmDecision decision,
        CancellationToken cancellationToken)
    {
        var docRef = decision.Document
            ?? VaultLifecycleMentions.ExtractDeleteNoteDocumentRef(message)
            ?? MemorySearchService.ExtractDocumentRef(message);

        var parent = await ResolveDocumentForNoteAsync(userId, workspaceId, docRef, cancellationToken)
            .ConfigureAwait(false);
        if (parent is null)
        {
            return DocumentNotFoundResult("deleteNote", docRef, decision.Source);
        }

        var notes = await _documents.LoadLinkedNotesAsync(userId, workspaceId, parent.Id, cancellationToken)
            .ConfigureAwait(false);
        if (notes.Count == 0)
        {
            return new ConversationTurnResult
            {
                Intent = "deleteNote",
                Message = $"There is no note on \"{parent.Title}\" to delete.",
                Answer = $"There is no note on \"{parent.Title}\" to delete.",
                DecisionSource = decision.Source,
                Subject = "No note found",
                ItemId = parent.Id,
                Title = parent.Title
            };
        }

        var hint = VaultLifecycleMentions.ExtractNoteHint(message);
        var picked = PickNote(notes, hint);
        var permanent = VaultLifecycleMentions.WantsPermanentDelete(message);

        if (picked is null)
        {
            PendingVaultActions.Set(
                userId,
                workspaceId,
                new PendingVaultActions.Entry(
                    PendingVaultActions.Kind.DeleteNotePick,
                    parent.Id,
                    parent.Title,
                    permanent,
                    Array.Empty<string>(),
                    notes.Select(n => n.Id).ToArray(),
                    null,
                    DateTimeOffset.UtcNow,
                    null,
                    0,
                    null,
                    false,
                    null));

            var listed = FormatNoteChoices(notes);
            var prompt = $"There are {notes.Count} notes on \"{parent.Title}\". Which one should I delete?\n{listed}\nReply with a number (or cancel).";
            return new ConversationTurnResult
            {
                Intent = "deleteNote",
                Message = prompt,
                Answer = prompt,
                DecisionSource = decision.Source,
                Subject = "Pick a note",
                ItemId = parent.Id,
                Title = parent.Title,
                HasHits = true,
                HitCount = notes.Count,
                SourceTitles = notes.Select(n => n.Title).ToArray(),
                SourceIds = notes.Select(n => n.Id).ToArray(),
                PreviewText = listed
            };
        }

        // Only permanent deletes are gated here. A soft delete of a picked note runs below without
        // confirmation, whatever AllowChatDestructiveExecution says.
        if (permanent && !_options.AllowChatDestructiveExecution)
        {
            return ProposeDestructive(
                "deleteNote",
                "delete",
                picked.Id,
                picked.Title,
                true,
                Array.Empty<string>(),
                decision.Source,
                $"Permanent delete of the note on \"{parent.Title}\" requires operator approval.");
        }

        // A permanent delete needs two steps: a HardDeleteNote entry is parked, and a later "yes"
        // runs ExecutePendingHardDeleteNoteAsync.
        if (permanent)
        {
            PendingVaultActions.Set(
                userId,
                workspaceId,
                new PendingVaultActions.Entry(
                    PendingVaultActions.Kind.HardDeleteNote,
                    picked.Id,
                    picked.Title,
                    true,
                    Array.Empty<string>(),
                    Array.Empty<string>(),
                    null,
                    DateTimeOffset.UtcNow,
                    null,
                    0,
                    null,
                    false,
                    null));

            var confirm = $"Permanently delete the note on \"{parent.Title}\"? Reply yes to confirm, or cancel.";
            return new ConversationTurnResult
            {
                Intent = "deleteNote",
                Message = confirm,
                Answer = confirm,
                DecisionSource = decision.Source,
                Subject = "Confirm permanent delete",
                ItemId = picked.Id,
                Title = picked.Title
            };
        }

        return await ApplyNoteDeleteAsync(userId, workspaceId, parent, picked, false, decision.Source, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes a document together with its linked notes. Their ids are collected now and carried
    /// through the confirmation. When chat execution is off, even a soft delete returns an approval
    /// proposal and nothing is parked. When it is on, a DeleteDocument entry is parked and the user
    /// must reply yes. Without a reference, the resolver picks the newest file-backed item, and its
    /// title is shown in the prompt.
    /// </summary>
    private async Task<ConversationTurnResult> DeleteDocumentAsync(
        string userId,
        string workspaceId,
        string message,
        LlmDecision decision,
        CancellationToken cancellationToken)
    {
        var docRef = decision.Document
            ?? VaultLifecycleMentions.ExtractDeleteDocumentRef(message)
            ?? MemorySearchService.ExtractDocumentRef(message);

        var parent = await ResolveDocumentForNoteAsync(userId, workspaceId, docRef, cancellationToken)
            .ConfigureAwait(false);
        if (parent is null)
        {
            return DocumentNotFoundResult("deleteDocument", docRef, decision.Source);
        }

        // The note ids are captured now. A note linked between this prompt and the confirmation is
        // not included in the delete.
        var notes = await _documents.LoadLinkedNotesAsync(userId, workspaceId, parent.Id, cancellationToken)
            .ConfigureAwait(false);
        var noteIds = notes.Select(n => n.Id).ToArray();
        var permanent = VaultLifecycleMentions.WantsPermanentDelete(message);
        var action = permanent ? "delete" : "softDelete";

        if (!_options.AllowChatDestructiveExecution)
        {
            // Adds the linked-note count to the message. For example, 2 linked notes give " (and 2
            // linked note(s))".
            var scope = noteIds.Length > 0 ? $" (and {noteIds.Length} linked note(s))" : "";
            var detail = permanent ? "permanent delete" : "soft-delete (trash)";
            return ProposeDestructive(
                "deleteDocument",
                action,
                parent.Id,
                parent.Title,
                permanent,
                noteIds,
                decision.Source,
                $"{detail} of \"{parent.Title}\"{scope} requires operator approval. Reply yes in chat to confirm after enabling chat destructive actions.",
                category: parent.Category,
                filePath: parent.FilePath);
        }

        PendingVaultActions.Set(
            userId,
            workspaceId,
            new PendingVaultActions.Entry(
                PendingVaultActions.Kind.DeleteDocument,
                parent.Id,
                parent.Title,
                permanent,
                noteIds,
                Array.Empty<string>(),
                null,
                DateTimeOffset.UtcNow,
                null,
                0,
                null,
                false,
                null));

        var scopeLabel = noteIds.Length > 0 ? $" (and {noteIds.Length} linked note(s))" : "";
        var verb = permanent ? "permanently delete" : "delete (move to trash)";
        return new ConversationTurnResult
        {
            Intent = "deleteDocument",
            Message = $"Confirm: {verb} \"{parent.Title}\"{scopeLabel}? Reply yes to confirm, or cancel.",
            Answer = $"Confirm: {verb} \"{parent.Title}\"{scopeLabel}? Reply yes to confirm, or cancel.",
            DecisionSource = decision.Source,
            Subject = "Confirm delete",
            ItemId = parent.Id,
            Title = parent.Title,
            Category = parent.Category,
            FilePath = parent.FilePath,
            Permanent = permanent,
            RelatedNoteIds = noteIds,
            HasHits = true,
            HitCount = 1,
            SourceTitles = new[] { parent.Title },
            SourceIds = new[] { parent.Id }
        };
    }

    /// <summary>
    /// Copies a stored file to a local destination. The destination is checked before the document
    /// lookup. Items without a file path count as text notes and cannot be downloaded. A failed
    /// export is turned into a reply instead of an exception.
    /// </summary>
    private async Task<ConversationTurnResult> DownloadAsync(
        string userId,
        string workspaceId,
        string message,
        LlmDecision decision,
        CancellationToken cancellationToken)
    {
        var parts = VaultLifecycleMentions.ExtractDownloadParts(message);
        var docRef = parts.Document ?? decision.Document ?? MemorySearchService.ExtractDocumentRef(message);
        var destination = parts.Destination ?? decision.FilePath;

        // The destination comes from the message parts or the router's FilePath slot. It is
        // checked first, so a missing destination is reported even when the document does not
        // exist.
        if (string.IsNullOrWhiteSpace(destination))
        {
            return new ConversationTurnResult
            {
                Intent = "download",
                Message =
                    "Where should I save it? Example: \"Download the document with name Pax to C:\\Temp\\pax.pdf\".",
                Answer =
                    "Where should I save it? Example: \"Download the document with name Pax to C:\\Temp\\pax.pdf\".",
                DecisionSource = decision.Source,
                Subject = "Destination needed"
            };
        }

        var parent = await ResolveDocumentForNoteAsync(userId, workspaceId, docRef, cancellationToken)
            .ConfigureAwait(false);
        if (parent is null)
        {
            return DocumentNotFoundResult("download", docRef, decision.Source);
        }

        if (string.IsNullOrWhiteSpace(parent.FilePath))
        {
            return new ConversationTurnResult
            {
                Intent = "download",
                Message = $"\"{parent.Title}\" is a text note — there is no file to download.",
                Answer = $"\"{parent.Title}\" is a text note — there is no file to download.",
                DecisionSource = decision.Source,
                Subject = "Not a file",
                ItemId = parent.Id,
                Title = parent.Title
            };
        }

        try
        {
            // The reply shows the path that ExportFileCopyAsync returns, which may differ from the
            // text the user typed.
            var saved = await _ingest.ExportFileCopyAsync(
                    userId,
                    workspaceId,
                    parent.Id,
                    destination,
                    cancellationToken)
                .ConfigureAwait(false);
            var done = $"Saved a copy of \"{parent.Title}\" to {saved}.";
            return new ConversationTurnResult
            {
                Intent = "download",
                Message = done,
                Answer = done,
                Downloaded = true,
                DestinationPath = saved,
                ItemId = parent.Id,
                Title = parent.Title,
                Category = parent.Category,
                FilePath = parent.FilePath,
                HasHits = true,
                HitCount = 1,
                SourceTitles = new[] { parent.Title },
                SourceIds = new[] { parent.Id },
                DecisionSource = decision.Source,
                Subject = "Downloaded"
            };
        }
        catch (Exception ex)
        {
            return new ConversationTurnResult
            {
                Intent = "download",
                Message = "Couldn't save the file: " + ex.Message,
                Answer = "Couldn't save the file: " + ex.Message,
                DecisionSource = decision.Source,
                Subject = "Download failed",
                ItemId = parent.Id,
                Title = parent.Title
            };
        }
    }

    /// <summary>
    /// Shared reply for a document that cannot be resolved. A null reference asks which document is
    /// meant; a non-null one names it as not found.
    /// </summary>
    private static ConversationTurnResult DocumentNotFoundResult(string intent, string? docRef, string source)
    {
        return new ConversationTurnResult
        {
            Intent = intent,
            Message = docRef is null
                ? "Which document? Mention its name or path."
                : $"I couldn't find \"{docRef}\" in your vault. Save the file first.",
            Answer = docRef is null
                ? "Which document? Mention its name or path."
                : $"I couldn't find \"{docRef}\" in your vault. Save the file first.",
            DecisionSource = source,
            Subject = "Document not found"
        };
    }

    /// <summary>
    /// Returns null when the message should be routed normally. The checks run in this order:
    /// cancel, then a numbered pick for the two pick kinds, then any message that is not a
    /// confirmation, then a confirmation, which runs the parked action. The entry is cleared before
    /// most executions, so a failure does not leave a confirm loop behind.
    /// </summary>
    private async Task<ConversationTurnResult?> TryHandlePendingAsync(
        string userId,
        string workspaceId,
        string message,
        CancellationToken cancellationToken)
    {
        var pending = PendingVaultActions.TryGet(userId, workspaceId);
        if (pending is null)
        {
            return null;
        }

        // Cancel clears the entry whatever its kind.
        if (VaultLifecycleMentions.LooksLikeCancel(message))
        {
            PendingVaultActions.Clear(userId, workspaceId);
            return new ConversationTurnResult
            {
                Intent = "cancel",
                Message = "Cancelled.",
                Answer = "Cancelled.",
                DecisionSource = "pending",
                Subject = "Cancelled"
            };
        }

        // A number counts as a pick only for the two pick kinds. For any other kind, the number
        // falls through to the confirm check.
        var pick = VaultLifecycleMentions.TryParseNotePick(message);
        if (pick is not null && (pending.Action is PendingVaultActions.Kind.DeleteNotePick
                or PendingVaultActions.Kind.UpdateNotePick))
        {
            // Picks are 1-based. An out-of-range pick keeps the entry, so the user can try again.
            // For example, with 3 notes a reply of "4" gives index 3, which is not below 3, so the
            // prompt is repeated.
            var index = pick.Value - 1;
            if (index < 0 || index >= pending.CandidateNoteIds.Count)
            {
                return new ConversationTurnResult
                {
                    Intent = pending.Action == PendingVaultActions.Kind.UpdateNotePick ? "updateNote" : "deleteNote",
                    Message = $"Pick a number between 1 and {pending.CandidateNoteIds.Count}, or cancel.",
                    Answer = $"Pick a number between 1 and {pending.CandidateNoteIds.Count}, or cancel.",
                    DecisionSource = "pending",
                    Subject = "Pick a note"
                };
            }

            var noteId = pending.CandidateNoteIds[index];
            // The note and its parent are read again, because either may have been deleted since
            // the prompt. If either is missing, the entry is cleared and the parent title is
            // reported as not found.
            var note = await _store.GetByIdAsync(userId, workspaceId, noteId, cancellationToken)
                .ConfigureAwait(false);
            var parent = await _store.GetByIdAsync(userId, workspaceId, pending.ItemId, cancellationToken)
                .ConfigureAwait(false);
            if (note is null || parent is null)
            {
                PendingVaultActions.Clear(userId, workspaceId);
                return DocumentNotFoundResult(
                    pending.Action == PendingVaultActions.Kind.UpdateNotePick ? "updateNote" : "deleteNote",
                    pending.Title,
                    "pending");
            }

            // The entry is cleared before the update or delete runs, so a failure is not retried
            // by the next message.
            PendingVaultActions.Clear(userId, workspaceId);
            if (pending.Action == PendingVaultActions.Kind.UpdateNotePick)
            {
                // The note-body slot holds the new text captured when the pick prompt was parked.
                // The fallback to "" ends in ApplyNoteUpdateAsync's "Tell me the new note text"
                // reply.
                return await ApplyNoteUpdateAsync(
                        userId,
                        workspaceId,
                        parent,
                        note,
                        pending.NoteBody ?? "",
                        "pending",
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // The permission is checked again at pick time. When it is allowed, a HardDeleteNote
            // entry is parked, so a permanent delete after a pick needs both a number and a yes.
            if (pending.Permanent)
            {
                if (!_options.AllowChatDestructiveExecution)
                {
                    return ProposeDestructive(
                        "deleteNote",
                        "delete",
                        note.Id,
                        note.Title,
                        permanent: true,
                        Array.Empty<string>(),
                        "pending",
                        $"Permanent delete of that note on \"{parent.Title}\" requires operator approval.");
                }

                PendingVaultActions.Set(
                    userId,
                    workspaceId,
                    new PendingVaultActions.Entry(
                        PendingVaultActions.Kind.HardDeleteNote,
                        note.Id,
                        note.Title,
                        true,
                        Array.Empty<string>(),
                        Array.Empty<string>(),
                        null,
                        DateTimeOffset.UtcNow,
                        null,
                        0,
                        null,
                        false,
                        null));
                return new ConversationTurnResult
                {
                    Intent = "deleteNote",
                    Message =
                        $"Permanently delete that note on \"{parent.Title}\"? Reply yes to confirm, or cancel.",
                    Answer =
                        $"Permanently delete that note on \"{parent.Title}\"? Reply yes to confirm, or cancel.",
                    DecisionSource = "pending",
                    Subject = "Confirm permanent delete",
                    ItemId = note.Id,
                    Title = note.Title
                };
            }

            // A non-permanent pick soft-deletes the note at once, with no extra confirmation.
            return await ApplyNoteDeleteAsync(userId, workspaceId, parent, note, false, "pending", cancellationToken)
                .ConfigureAwait(false);
        }

        // Any other message that is not a confirmation leaves the entry in place and is routed
        // normally. For example, a question asked while a delete is pending does not cancel the
        // delete, and a later "yes" still confirms it.
        if (!VaultLifecycleMentions.LooksLikeConfirm(message))
        {
            // A new, unrelated instruction (or a fresh store request) supersedes the pending
            // action — never strand the vault in a confirm loop over a finished question.
            if (VaultLifecycleMentions.LooksLikeDeleteDocument(message)
                || VaultLifecycleMentions.LooksLikeDeleteNote(message)
                || VaultLifecycleMentions.LooksLikeUpdateNote(message)
                || VaultLifecycleMentions.LooksLikeRestore(message)
                || VaultLifecycleMentions.LooksLikeRename(message)
                || VaultLifecycleMentions.LooksLikeList(message)
                || VaultLifecycleMentions.LooksLikeListTrash(message)
                || PathMentions.LooksLikeStoreFromPath(message))
            {
                PendingVaultActions.Clear(userId, workspaceId);
            }

            return null;
        }

        // Capture the payload before clearing.
        var originalMessage = pending.OriginalMessage;
        var skip = pending.ContinueSkip;
        var remainingPaths = pending.RemainingPaths;
        var hitScanCap = pending.HitScanCap;
        var action = pending.Action;
        // The entry is cleared before execution, so a second "yes" finds nothing pending instead
        // of running the action again.
        PendingVaultActions.Clear(userId, workspaceId);

        switch (action)
        {
            case PendingVaultActions.Kind.DeleteDocument:
                // The permission is checked again at confirm time. When it is off, an approval
                // proposal is returned and nothing is parked again.
                if (!_options.AllowChatDestructiveExecution)
                {
                    return ProposeDestructive(
                        "deleteDocument",
                        pending.Permanent ? "delete" : "softDelete",
                        pending.ItemId,
                        pending.Title,
                        pending.Permanent,
                        pending.RelatedNoteIds,
                        "pending",
                        $"{(pending.Permanent ? "Permanent delete" : "Soft-delete")} of \"{pending.Title}\" requires operator approval. Reply yes in chat after enabling destructive actions.");
                }

                return await ExecutePendingDeleteDocumentAsync(
                    userId,
                    workspaceId,
                    pending,
                    cancellationToken).ConfigureAwait(false);

            case PendingVaultActions.Kind.HardDeleteNote:
                if (!_options.AllowChatDestructiveExecution)
                {
                    return ProposeDestructive(
                        "deleteNote",
                        "delete",
                        pending.ItemId,
                        pending.Title,
                        true,
                        Array.Empty<string>(),
                        "pending",
                        $"Permanent delete of note \"{pending.Title}\" requires operator approval.");
                }

                return await ExecutePendingHardDeleteNoteAsync(
                    userId,
                    workspaceId,
                    pending,
                    cancellationToken).ConfigureAwait(false);

            case PendingVaultActions.Kind.ContinueIngest:
                return await ExecutePendingContinueIngestAsync(
                        userId,
                        workspaceId,
                        originalMessage!,
                        skip,
                        remainingPaths,
                        hitScanCap,
                        cancellationToken)
                    .ConfigureAwait(false);

            case PendingVaultActions.Kind.RefreshDuplicateMetadata:
                return await ExecutePendingRefreshDuplicateAsync(
                        userId,
                        workspaceId,
                        pending,
                        cancellationToken)
                    .ConfigureAwait(false);

            // A "yes" that arrives for a note-pick entry lands here, after the entry has already
            // been cleared, so the user must start the note request again.
            default:
                return new ConversationTurnResult
                {
                    Intent = "help",
                    Message = "Nothing to confirm. Tell me what you need.",
                    Answer = "Nothing to confirm. Tell me what you need.",
                    DecisionSource = "pending",
                    Subject = "Nothing pending"
                };
        }
    }

    /// <summary>
    /// Ingests the next page of a multi-page store. It works in one of two modes. With a saved
    /// remainder list, it takes the next page from that list and keeps the rest and the cap flag.
    /// With an empty list, it re-runs the batch resolver on the original message from the skip
    /// offset and advances the offset. The result goes through BuildStoreResult under a synthetic
    /// decision, and a further ContinueIngest entry is parked while more remain.
    /// </summary>
    private async Task<ConversationTurnResult> ExecutePendingContinueIngestAsync(
        string userId,
        string workspaceId,
        string originalMessage,
        int skip,
        IReadOnlyList<string>? remainingPaths,
        bool hitScanCap,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(originalMessage))
        {
            return new ConversationTurnResult
            {
                Intent = "store",
                Message = "Nothing left to continue.",
                Answer = "Nothing left to continue.",
                DecisionSource = "pending",
                Subject = "Nothing to save"
            };
        }

        var filters = PathMentions.ExtractIngestFilters(originalMessage);
        var limit = IngestPageSize;
        int nextSkip = skip;
        IReadOnlyList<string> stillRemaining;
        bool stillHitCap;
        IReadOnlyList<string> paths;

        var policy = IngestPathPolicy.FromOptions(_options);
        if (remainingPaths is { Count: > 0 })
        {
            // For example, a remainder of 250 paths is consumed as 100, then 100, then 50 over
            // three "yes" replies. The cap flag is carried along unchanged.
            paths = remainingPaths.Take(limit).ToList();
            stillRemaining = remainingPaths.Skip(limit).ToList();
            stillHitCap = hitScanCap;
        }
        else
        {
            (paths, stillHitCap) = PathMentions.ResolveIngestBatch(
                originalMessage,
                skip,
                limit,
                policy);
            stillRemaining = Array.Empty<string>();
            // In re-scan mode no remainder list is kept, so hasMore depends only on whether the
            // resolver hit its cap again. The offset is advanced by the page size before the
            // policy filter below, so rejected files still move the offset forward.
            nextSkip = skip + paths.Count;
        }

        // The paths are validated again because files may change between turns. Rejected paths are
        // dropped without a reason, unlike StoreAsync, which reports its rejections.
        paths = paths.Where(p => policy.TryValidateFile(p, out _)).ToList();
        if (paths.Count == 0)
        {
            return new ConversationTurnResult
            {
                Intent = "store",
                Message = "No more files to save.",
                Answer = "No more files to save.",
                DecisionSource = "pending",
                Subject = "Done"
            };
        }

        var storedItems = new List<MemoryItem>();
        var duplicates = 0;
        FileIngestResult? dupOffer = null;

        foreach (var path in paths)
        {
            if (!File.Exists(path))
            {
                continue;
            }

            // The category comes only from the original filters. Caller hints and router
            // categories from the first turn are not stored in the pending entry.
            var category = PathMentions.InferCategoryForFile(path, filters);
            await using var stream = File.OpenRead(path);
            var result = await _ingest.IngestFileDetailedAsync(
                userId,
                workspaceId,
                path,
                stream,
                category,
                ChatMeta(originalMessage),
                cancellationToken).ConfigureAwait(false);

            if (!result.Duplicate)
            {
                // Every new item in a continuation is titled by its file name, since no router
                // title applies to a whole page.
                await TryRenameAsync(
                    userId,
                    workspaceId,
                    result.Item,
                    Path.GetFileNameWithoutExtension(path),
                    cancellationToken).ConfigureAwait(false);
            }

            storedItems.Add(result.Item);
            if (result.Duplicate)
            {
                duplicates++;
                if (result.OfferMetadataRefresh)
                {
                    dupOffer = result;
                }
            }
        }

        if (storedItems.Count == 0)
        {
            return new ConversationTurnResult
            {
                Intent = "store",
                Message = "No more files to save.",
                Answer = "No more files to save.",
                DecisionSource = "pending",
                Subject = "Done"
            };
        }

        // The updated offset, remainder and cap flag are parked again, so each further "yes"
        // continues from where this page stopped.
        var hasMore = stillRemaining.Count > 0 || stillHitCap;
        if (hasMore)
        {
            PendingVaultActions.Set(
                userId,
                workspaceId,
                new PendingVaultActions.Entry(
                    PendingVaultActions.Kind.ContinueIngest,
                    string.Empty,
                    "continue ingest",
                    false,
                    Array.Empty<string>(),
                    Array.Empty<string>(),
                    null,
                    DateTimeOffset.UtcNow,
                    originalMessage,
                    nextSkip,
                    stillRemaining,
                    stillHitCap,
                    null));
        }

        // The synthetic decision has no title and AlsoAnswer is false, so BuildStoreResult neither
        // renames items nor runs a retrieval.
        var decision = new LlmDecision("store", null, null, false, "pending");
        return await BuildStoreResult(
            storedItems,
            duplicates,
            hasMore,
            decision,
            originalMessage,
            userId,
            workspaceId,
            dupOffer,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Applies the metadata that ingest suggested for a file already in the vault. It reads the
    /// category and the metadata JSON from the pending entry's category and note-body slots, then
    /// reports the refreshed fields and whether any of them fails format validation.
    /// </summary>
    private async Task<ConversationTurnResult> ExecutePendingRefreshDuplicateAsync(
        string userId,
        string workspaceId,
        PendingVaultActions.Entry pending,
        CancellationToken cancellationToken)
    {
        var updated = await _ingest.RefreshMetadataFromIngestAsync(
                userId,
                workspaceId,
                pending.ItemId,
                pending.PendingCategory,
                pending.NoteBody,
                cancellationToken)
            .ConfigureAwait(false);

        var message = "Updated metadata on existing \"" + updated.Title + "\" (same file content — no duplicate created).";
        var fields = StructuredDocumentData.ReadFields(updated, _options.SensitiveDataKeyBase64);
        // Only the warning flag is used here. The annotated field map is discarded, and
        // StructuredData is rebuilt from the updated item.
        var (_, warn) = FieldValidators.Annotate(fields);
        return new ConversationTurnResult
        {
            Intent = "store",
            Message = message,
            Answer = message,
            Updated = true,
            ItemId = updated.Id,
            Title = updated.Title,
            Category = updated.Category,
            FilePath = updated.FilePath,
            StructuredData = StructuredDocumentData.BuildExtractionObject(
                updated,
                _options.SensitiveDataKeyBase64),
            ExtractedJson = StructuredDocumentData.ToExtractionJson(updated, _options.SensitiveDataKeyBase64, true),
            HasValidationWarnings = warn,
            DecisionSource = "pending",
            Subject = "Metadata refreshed"
        };
    }

    /// <summary>
    /// Runs a confirmed document delete with the linked note ids captured at prompt time: a
    /// permanent delete or a soft delete, depending on the entry's flag. The reply counts the notes
    /// that were actually deleted, and for a soft delete it suggests how to restore the document.
    /// </summary>
    private async Task<ConversationTurnResult> ExecutePendingDeleteDocumentAsync(
        string userId,
        string workspaceId,
        PendingVaultActions.Entry pending,
        CancellationToken cancellationToken)
    {
        bool ok;
        int relatedDeleted;
        if (pending.Permanent)
        {
            (ok, relatedDeleted) = await _ingest.DeleteWithRelatedNotesAsync(
                    userId,
                    workspaceId,
                    pending.ItemId,
                    pending.RelatedNoteIds,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        else
        {
            (ok, relatedDeleted) = await _ingest.SoftDeleteWithRelatedNotesAsync(
                    userId,
                    workspaceId,
                    pending.ItemId,
                    pending.RelatedNoteIds,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        if (!ok)
        {
            return new ConversationTurnResult
            {
                Intent = "deleteDocument",
                Message = "I couldn't delete that document.",
                Answer = "I couldn't delete that document.",
                DecisionSource = "pending",
                Subject = "Delete failed"
            };
        }

        var notePart = relatedDeleted > 0 ? $" and {relatedDeleted} linked note(s)" : "";
        var suffix = pending.Permanent ? $"Permanently deleted \"{pending.Title}\"{notePart}." : $"Deleted \"{pending.Title}\"{notePart} (in trash — say \"restore {pending.Title}\" if you need it back).";
        return new ConversationTurnResult
        {
            Intent = "deleteDocument",
            Message = suffix,
            Answer = suffix,
            Deleted = true,
            ItemId = pending.ItemId,
            Title = pending.Title,
            HasHits = true,
            HitCount = 1 + relatedDeleted,
            SourceTitles = new[] { pending.Title },
            SourceIds = new[] { pending.ItemId }.Concat(pending.RelatedNoteIds).ToArray(),
            DecisionSource = "pending",
            Subject = "Document deleted"
        };
    }

    /// <summary>
    /// Permanently deletes the single item named in a HardDeleteNote entry and reports whether it
    /// worked. The entry has already been cleared by the caller.
    /// </summary>
    private async Task<ConversationTurnResult> ExecutePendingHardDeleteNoteAsync(
        string userId,
        string workspaceId,
        PendingVaultActions.Entry pending,
        CancellationToken cancellationToken)
    {
        var ok = await _ingest.DeleteAsync(userId, workspaceId, pending.ItemId, cancellationToken)
            .ConfigureAwait(false);
        var message = ok
            ? $"Permanently deleted note \"{pending.Title}\"."
            : "I couldn't delete that note.";
        return new ConversationTurnResult
        {
            Intent = "deleteNote",
            Message = message,
            Answer = message,
            Deleted = ok,
            ItemId = pending.ItemId,
            Title = pending.Title,
            DecisionSource = "pending",
            Subject = ok ? "Note deleted" : "Delete failed"
        };
    }

    /// <summary>
    /// Writes the new text into an existing note and reports it next to its parent. The length
    /// check is repeated because the pick path can pass an empty body taken from the pending entry.
    /// </summary>
    private async Task<ConversationTurnResult> ApplyNoteUpdateAsync(
        string userId,
        string workspaceId,
        MemoryItem parent,
        MemoryItem note,
        string noteBody,
        string source,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(noteBody) || noteBody.Length < 2)
        {
            return new ConversationTurnResult
            {
                Intent = "updateNote",
                Message = "Tell me the new note text.",
                Answer = "Tell me the new note text.",
                DecisionSource = source,
                Subject = "Note text needed"
            };
        }

        var updated = await _ingest.UpdateTextAsync(
                userId,
                workspaceId,
                note.Id,
                noteBody,
                null,
                cancellationToken)
            .ConfigureAwait(false);

        var message = $"Updated note on \"{parent.Title}\": {noteBody}";
        return new ConversationTurnResult
        {
            Intent = "updateNote",
            Message = message,
            Answer = message,
            Updated = true,
            ItemId = updated.Id,
            Title = updated.Title,
            Category = "note",
            FilePath = parent.FilePath,
            HasHits = true,
            HitCount = 1,
            SourceTitles = new[] { parent.Title, updated.Title },
            SourceIds = new[] { parent.Id, updated.Id },
            DecisionSource = source,
            Subject = "Note updated",
            PreviewText = noteBody
        };
    }

    /// <summary>
    /// Deletes a note, either permanently or by moving it to the trash. Every call in this class
    /// passes false; permanent note deletes go through the HardDeleteNote confirmation instead. The
    /// soft-delete reply names the note's title as the restore target.
    /// </summary>
    private async Task<ConversationTurnResult> ApplyNoteDeleteAsync(
        string userId,
        string workspaceId,
        MemoryItem parent,
        MemoryItem note,
        bool permanent,
        string source,
        CancellationToken cancellationToken)
    {
        bool ok;
        if (permanent)
        {
            ok = await _ingest.DeleteAsync(userId, workspaceId, note.Id, cancellationToken)
                .ConfigureAwait(false);
        }
        else
        {
            ok = await _ingest.SoftDeleteAsync(userId, workspaceId, note.Id, cancellationToken)
                .ConfigureAwait(false);
        }

        if (!ok)
        {
            return new ConversationTurnResult
            {
                Intent = "deleteNote",
                Message = "I couldn't delete that note.",
                Answer = "I couldn't delete that note.",
                DecisionSource = source,
                Subject = "Delete failed"
            };
        }

        var message = permanent
            ? $"Permanently deleted the note on \"{parent.Title}\"."
            : $"Deleted the note on \"{parent.Title}\" (in trash — say \"restore {note.Title}\" if needed).";
        return new ConversationTurnResult
        {
            Intent = "deleteNote",
            Message = message,
            Answer = message,
            Deleted = true,
            ItemId = note.Id,
            Title = note.Title,
            Category = "note",
            FilePath = parent.FilePath,
            HasHits = true,
            HitCount = 1,
            SourceTitles = new[] { parent.Title },
            SourceIds = new[] { parent.Id, note.Id },
            DecisionSource = source,
            Subject = "Note deleted"
        };
    }

    /// <summary>
    /// Lists vault items. The store is asked for up to 50 trashed items or up to 100 live ones.
    /// Live items are then filtered to notes or to everything except reminders, and the 30 newest
    /// are shown. Trash listings skip the scope filter and show every kind of item.
    /// </summary>
    private async Task<ConversationTurnResult> ListAsync(
        string userId,
        string workspaceId,
        string message,
        bool trashOnly,
        string source,
        CancellationToken cancellationToken)
    {
        var notesScope = VaultLifecycleMentions.WantsNotesScope(message);
        var items = await _store.QueryAsync(
                userId,
                workspaceId,
                new MemoryQuery
                {
                    TopN = trashOnly ? 50 : 100,
                    Deleted = trashOnly ? DeletedItemsFilter.Only : DeletedItemsFilter.Exclude
                },
                cancellationToken)
            .ConfigureAwait(false);

        IEnumerable<MemoryItem> scoped = items;
        if (!trashOnly && notesScope)
        {
            // Notes scope keeps items in the note category and any item without a file path, so
            // text saved under another category still counts as a note.
            scoped = items.Where(i =>
                string.Equals(i.Category, "note", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(i.FilePath));
        }
        else if (!trashOnly)
        {
            // Reminders are hidden from the plain document list. They are only reachable through
            // reminder answers or the trash.
            scoped = items.Where(i => !string.Equals(i.Category, "reminder", StringComparison.OrdinalIgnoreCase));
        }

        // Sorting and the cap of 30 apply after the filter, so the list may be shorter than 30
        // even when the vault holds more items.
        var ordered = scoped.OrderByDescending(i => i.CreatedAt).Take(30).ToList();
        string text;
        if (ordered.Count == 0)
        {
            text = trashOnly
                ? "Trash is empty."
                : notesScope
                    ? "No notes yet."
                    : "No documents yet. Save a file from a path to get started.";
        }
        else
        {
            var header = trashOnly ? "In trash:" : notesScope ? "Your notes:" : "Your documents:";
            text = header + "\n" + string.Join(
                "\n",
                ordered.Select(i =>
                {
                    // Items without a file path are labelled "note". File-backed items are
                    // described by their file kind.
                    var kind = string.IsNullOrWhiteSpace(i.FilePath) ? "note" : FileKinds.Describe(i.FilePath);
                    return $"- {i.Title} ({kind})";
                }));
        }

        return new ConversationTurnResult
        {
            Intent = trashOnly ? "listTrash" : "list",
            Message = text,
            Answer = text,
            HasHits = ordered.Count > 0,
            HitCount = ordered.Count,
            SourceTitles = ordered.Select(i => i.Title).ToArray(),
            SourceIds = ordered.Select(i => i.Id).ToArray(),
            FilePaths = ordered.Select(i => i.FilePath).Where(p => !string.IsNullOrWhiteSpace(p)).Cast<string>()
                .ToArray(),
            DecisionSource = source,
            Subject = trashOnly ? (ordered.Count == 0 ? "Trash empty" : $"{ordered.Count} in trash") :
                (ordered.Count == 0 ? "Vault empty" : $"{ordered.Count} item(s)"),
            PreviewText = text
        };
    }

    /// <summary>
    /// Restores one soft-deleted item. Only deleted items are searched, up to 5 matches, and the
    /// first match is used. Restore is gated by AllowChatDestructiveExecution just like a delete,
    /// and it runs without a separate yes when allowed.
    /// </summary>
    private async Task<ConversationTurnResult> RestoreAsync(
        string userId,
        string workspaceId,
        string message,
        LlmDecision decision,
        CancellationToken cancellationToken)
    {
        var docRef = decision.Document ?? VaultLifecycleMentions.ExtractRestoreRef(message);
        if (string.IsNullOrWhiteSpace(docRef))
        {
            return new ConversationTurnResult
            {
                Intent = "restore",
                Message = "Which item should I restore? Example: \"Restore Pax\" or \"Show trash\" first.",
                Answer = "Which item should I restore? Example: \"Restore Pax\" or \"Show trash\" first.",
                DecisionSource = decision.Source,
                Subject = "Name needed"
            };
        }

        var matches = await _search.FindByDocumentRefAsync(
                userId,
                workspaceId,
                docRef,
                DeletedItemsFilter.Only,
                5,
                cancellationToken)
            .ConfigureAwait(false);

        var item = matches.FirstOrDefault();
        if (item is null)
        {
            return new ConversationTurnResult
            {
                Intent = "restore",
                Message = $"I couldn't find \"{docRef}\" in trash. Say \"show trash\" to see deleted items.",
                Answer = $"I couldn't find \"{docRef}\" in trash. Say \"show trash\" to see deleted items.",
                DecisionSource = decision.Source,
                Subject = "Not in trash"
            };
        }

        if (!_options.AllowChatDestructiveExecution)
        {
            return ProposeDestructive(
                "restore",
                "restore",
                item.Id,
                item.Title,
                false,
                Array.Empty<string>(),
                decision.Source,
                $"Restore of \"{item.Title}\" requires operator approval.",
                item.Category,
                item.FilePath);
        }

        var restored = await _ingest.RestoreAsync(userId, workspaceId, item.Id, cancellationToken)
            .ConfigureAwait(false);
        var text = restored ? $"Restored \"{item.Title}\"." : $"Couldn't restore \"{item.Title}\".";
        return new ConversationTurnResult
        {
            Intent = "restore",
            Message = text,
            Answer = text,
            Updated = restored,
            ItemId = item.Id,
            Title = item.Title,
            Category = item.Category,
            FilePath = item.FilePath,
            HasHits = restored,
            HitCount = restored ? 1 : 0,
            SourceTitles = new[] { item.Title },
            SourceIds = new[] { item.Id },
            DecisionSource = decision.Source,
            Subject = restored ? "Restored" : "Restore failed"
        };
    }

    /// <summary>
    /// Builds the approval-required reply that is returned whenever chat execution is disabled. It
    /// parks no pending entry. SourceIds lists the item followed by any related note ids, while
    /// HitCount stays at 1.
    /// </summary>
    private static ConversationTurnResult ProposeDestructive(
        string intent,
        string proposedAction,
        string itemId,
        string title,
        bool permanent,
        IReadOnlyList<string> relatedNoteIds,
        string source,
        string message,
        string? category = null,
        string? filePath = null)
    {
        return new ConversationTurnResult
        {
            Intent = intent,
            Message = message,
            Answer = message,
            RequiresApproval = true,
            ProposedAction = proposedAction,
            Permanent = permanent,
            ItemId = itemId,
            Title = title,
            Category = category,
            FilePath = filePath,
            RelatedNoteIds = relatedNoteIds,
            HasHits = true,
            HitCount = 1,
            SourceTitles = new[] { title },
            SourceIds = new[] { itemId }.Concat(relatedNoteIds).ToArray(),
            DecisionSource = source,
            Subject = "Requires approval"
        };
    }

    /// <summary>
    /// Renames a document. The old and new names from the message are preferred over the router's
    /// Document and Title. Both must be present, and the old name is resolved through the same
    /// lookup that notes use. The item is changed in place and written back with UpdateAsync.
    /// </summary>
    private async Task<ConversationTurnResult> RenameAsync(
        string userId,
        string workspaceId,
        string message,
        LlmDecision decision,
        CancellationToken cancellationToken)
    {
        var parts = VaultLifecycleMentions.ExtractRenameParts(message);
        var from = parts.From ?? decision.Document;
        var to = parts.To ?? decision.Title;
        if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to))
        {
            return new ConversationTurnResult
            {
                Intent = "rename",
                Message = "Say it like: \"Rename Pax to Pax Agent overview\".",
                Answer = "Say it like: \"Rename Pax to Pax Agent overview\".",
                DecisionSource = decision.Source,
                Subject = "Rename needed"
            };
        }

        var parent = await ResolveDocumentForNoteAsync(userId, workspaceId, from, cancellationToken)
            .ConfigureAwait(false);
        if (parent is null)
        {
            return DocumentNotFoundResult("rename", from, decision.Source);
        }

        var oldTitle = parent.Title;
        // The new title is trimmed before saving, and the reply shows the trimmed form.
        parent.Title = to.Trim();
        await _store.UpdateAsync(userId, workspaceId, parent, cancellationToken).ConfigureAwait(false);
        var renamed = $"Renamed \"{oldTitle}\" → \"{parent.Title}\".";
        return new ConversationTurnResult
        {
            Intent = "rename",
            Message = renamed,
            Answer = renamed,
            Updated = true,
            ItemId = parent.Id,
            Title = parent.Title,
            Category = parent.Category,
            FilePath = parent.FilePath,
            HasHits = true,
            HitCount = 1,
            SourceTitles = new[] { parent.Title },
            SourceIds = new[] { parent.Id },
            DecisionSource = decision.Source,
            Subject = "Renamed"
        };
    }

    /// <summary>
    /// Chooses the note to act on without asking. A single note is picked even without a hint. With
    /// several notes, the hint must match exactly one, in its text or its title, ignoring case. For
    /// example, notes reading "pricing monthly" and "pricing yearly" with the hint "pricing" give
    /// two matches, so the method returns null and the caller asks.
    /// </summary>
    private static MemoryItem? PickNote(IReadOnlyList<MemoryItem> notes, string? hint)
    {
        if (notes.Count == 0)
        {
            return null;
        }

        if (notes.Count == 1)
        {
            return notes[0];
        }

        if (string.IsNullOrWhiteSpace(hint))
        {
            return null;
        }

        var matched = notes.Where(n =>
                (!string.IsNullOrWhiteSpace(n.ExtractedText) &&
                 n.ExtractedText!.Contains(hint, StringComparison.OrdinalIgnoreCase)) ||
                n.Title.Contains(hint, StringComparison.OrdinalIgnoreCase))
            .ToList();

        return matched.Count == 1 ? matched[0] : null;
    }

    /// <summary>
    /// Numbers the notes from 1, in the same order as the candidate ids stored in pick entries.
    /// Line breaks are flattened, and each preview is cut to 80 characters plus an ellipsis. A note
    /// without text shows just its number.
    /// </summary>
    private static string FormatNoteChoices(IReadOnlyList<MemoryItem> notes)
    {
        var lines = new List<string>();
        for (var i = 0; i < notes.Count; i++)
        {
            var preview = (notes[i].ExtractedText ?? "").Replace('\n', ' ').Trim();
            if (preview.Length > 80)
            {
                preview = preview[..80] + "…";
            }

            lines.Add($"{i + 1}. {preview}");
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Turns a document reference into an item. It is used by annotate, note update and delete,
    /// document delete, download and rename. A blank reference returns the newest non-deleted item
    /// with a file path among 30 fetched, so text notes are never chosen implicitly. Otherwise the
    /// document service's preview lookup is used, with 8 as its numeric argument, and its item is
    /// returned only when Found.
    /// </summary>
    private async Task<MemoryItem?> ResolveDocumentForNoteAsync(
        string userId,
        string workspaceId,
        string? docRef,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(docRef))
        {
            var recent = await _store.QueryAsync(
                    userId,
                    workspaceId,
                    new MemoryQuery { TopN = 30, Deleted = DeletedItemsFilter.Exclude },
                    cancellationToken)
                .ConfigureAwait(false);
            return recent
                .Where(i => !string.IsNullOrWhiteSpace(i.FilePath))
                .OrderByDescending(i => i.CreatedAt)
                .FirstOrDefault();
        }

        var interaction = await _documents.PreviewAsync(userId, workspaceId, docRef, 8, cancellationToken)
            .ConfigureAwait(false);
        return interaction.Found ? interaction.Item : null;
    }

    /// <summary>
    /// Treats text as a path when it starts with a drive letter, colon and backslash, or contains
    /// any slash or backslash. A title such as "Q1/Q2 report" therefore counts as a path, and
    /// StoreAsync replaces it with the file name or "Note".
    /// </summary>
    private static bool LooksLikeBarePath(string text)
    {
        return !string.IsNullOrWhiteSpace(text) &&
               (Regex.IsMatch(text, "^[A-Za-z]:\\\\", RegexOptions.IgnoreCase) ||
                text.Contains('\\') ||
                text.Contains('/'));
    }

    /// <summary>
    /// Extracts a document reference, which may be null, and asks the document service for a
    /// preview with 4000 as its numeric argument. The reply is then mapped through
    /// FromDocumentInteraction.
    /// </summary>
    private async Task<ConversationTurnResult> PreviewAsync(
        string userId,
        string workspaceId,
        string message,
        string decisionSource,
        CancellationToken cancellationToken)
    {
        var docRef = MemorySearchService.ExtractDocumentRef(message);
        var result = await _documents.PreviewAsync(userId, workspaceId, docRef, 4000, cancellationToken)
            .ConfigureAwait(false);
        return FromDocumentInteraction(result, decisionSource);
    }

    /// <summary>
    /// Same flow as PreviewAsync, but asks the document service for a summary.
    /// </summary>
    private async Task<ConversationTurnResult> SummarizeAsync(
        string userId,
        string workspaceId,
        string message,
        string decisionSource,
        CancellationToken cancellationToken)
    {
        var docRef = MemorySearchService.ExtractDocumentRef(message);
        var result = await _documents.SummarizeAsync(userId, workspaceId, docRef, cancellationToken)
            .ConfigureAwait(false);
        return FromDocumentInteraction(result, decisionSource);
    }

    /// <summary>
    /// Maps a document-service result to a turn reply. Item details, structured data and extracted
    /// JSON are filled in only when Found; the null-forgiving uses rely on Item being set in that
    /// case. Asked is true for the ask, summary and extract modes, and Subject is chosen by mode.
    /// </summary>
    private ConversationTurnResult FromDocumentInteraction(DocumentInteractionResult result, string decisionSource)
    {
        return new ConversationTurnResult
        {
            Intent = result.Mode,
            Message = result.Message,
            Answer = result.Message,
            Asked = result.Mode is "ask" or "summary" or "extract",
            IsPreview = result.Mode == "preview",
            IsSummary = result.Mode == "summary",
            PreviewText = result.PreviewText,
            StructuredData = result.Found
                ? StructuredDocumentData.BuildExtractionObject(result.Item, _options.SensitiveDataKeyBase64)
                : null,
            ExtractedJson = result.Found
                ? StructuredDocumentData.ToExtractionJson(result.Item, _options.SensitiveDataKeyBase64, true)
                : null,
            ItemId = result.Found ? result.Item!.Id : null,
            Title = result.Found ? result.Item!.Title : null,
            Category = result.Found ? result.Item!.Category : null,
            FilePath = result.Found ? result.Item!.FilePath : null,
            FileKind = result.Found && !string.IsNullOrWhiteSpace(result.Item!.FilePath)
                ? FileKinds.Describe(result.Item!.FilePath!)
                : null,
            HasHits = result.Found,
            HitCount = result.Found ? 1 : 0,
            SourceTitles = result.Found ? new[] { result.Item!.Title } : Array.Empty<string>(),
            SourceIds = result.Found ? new[] { result.Item!.Id } : Array.Empty<string>(),
            FilePaths = result.Found && !string.IsNullOrWhiteSpace(result.Item!.FilePath)
                ? new[] { result.Item!.FilePath! }
                : Array.Empty<string>(),
            DecisionSource = decisionSource,
            Subject = result.Mode switch
            {
                "preview" => "Document preview",
                "summary" => "Document summary",
                "extract" => "Extracted document data",
                _ => "Memory Vault"
            }
        };
    }

    /// <summary>
    /// Extracts structured fields from one document. The item is touched when found. The fields are
    /// then validated, and a warning is added to Message when any field fails format checks. Answer
    /// keeps the service's original text. A result that was not found is returned exactly as
    /// FromDocumentInteraction mapped it.
    /// </summary>
    private async Task<ConversationTurnResult> ExtractAsync(
        string userId,
        string workspaceId,
        string message,
        LlmDecision decision,
        CancellationToken cancellationToken)
    {
        var docRef = decision.Document ?? MemorySearchService.ExtractDocumentRef(message);
        var result = await _documents.ExtractDataAsync(userId, workspaceId, docRef, message, cancellationToken)
            .ConfigureAwait(false);
        if (result.Found)
        {
            await _ingest.TouchAsync(userId, workspaceId, result.Item!.Id, cancellationToken).ConfigureAwait(false);
        }

        var mapped = FromDocumentInteraction(result, decision.Source);
        if (result.Found)
        {
            var fields = StructuredDocumentData.ReadFields(result.Item!, _options.SensitiveDataKeyBase64);
            var (annotated, warn) = FieldValidators.Annotate(fields);
            // The warning is appended only to Message, so consumers that read Answer do not see
            // it.
            var note = warn
                ? mapped.Message + "\n(Warning: some fields failed format validation — check CNP/IBAN/dates.)"
                : mapped.Message;
            return new ConversationTurnResult
            {
                Intent = mapped.Intent,
                Message = note,
                Answer = mapped.Answer,
                Asked = mapped.Asked,
                ItemId = mapped.ItemId,
                Title = mapped.Title,
                Category = mapped.Category,
                FilePath = mapped.FilePath,
                HasHits = mapped.HasHits,
                HitCount = mapped.HitCount,
                SourceTitles = mapped.SourceTitles,
                SourceIds = mapped.SourceIds,
                FilePaths = mapped.FilePaths,
                DecisionSource = mapped.DecisionSource,
                Subject = mapped.Subject,
                PreviewText = mapped.PreviewText,
                IsPreview = mapped.IsPreview,
                IsSummary = mapped.IsSummary,
                StructuredData = mapped.StructuredData ?? annotated,
                ExtractedJson = mapped.ExtractedJson
                    ?? StructuredDocumentData.ToExtractionJson(result.Item!, _options.SensitiveDataKeyBase64, true),
                HasValidationWarnings = warn
            };
        }

        return mapped;
    }

    /// <summary>
    /// Overwrites one extracted field with a value given by the user. The field and value come from
    /// the decision's Title and Note slots, or are parsed from the message. The target is the item
    /// matching the document reference, or the most recently updated item when no reference is
    /// given. The correction goes through ingest together with the correction log and the original
    /// message.
    /// </summary>
    private async Task<ConversationTurnResult> CorrectFieldAsync(
        string userId,
        string workspaceId,
        string message,
        LlmDecision decision,
        CancellationToken cancellationToken)
    {
        var field = decision.Title ?? ConversationIntentParser.ExtractFieldCorrection(message).Field;
        var value = decision.Note ?? ConversationIntentParser.ExtractFieldCorrection(message).Value;
        if (string.IsNullOrWhiteSpace(field) || string.IsNullOrWhiteSpace(value))
        {
            return new ConversationTurnResult
            {
                Intent = "correctField",
                Message =
                    "Which field should I fix? Example: \"No, the total is 125\" or \"CNP is 1234567890123\".",
                Answer =
                    "Which field should I fix? Example: \"No, the total is 125\" or \"CNP is 1234567890123\".",
                DecisionSource = decision.Source,
                Subject = "Field needed"
            };
        }

        var docRef = decision.Document ?? MemorySearchService.ExtractDocumentRef(message);
        MemoryItem? target = null;
        if (!string.IsNullOrWhiteSpace(docRef))
        {
            // When a reference is given but matches nothing, target stays null and the reply is
            // not-found. There is no fallback to the latest item.
            var matches = await _search.FindByDocumentRefAsync(userId, workspaceId, docRef, 1, cancellationToken)
                .ConfigureAwait(false);
            target = matches.FirstOrDefault();
        }

        if (string.IsNullOrWhiteSpace(docRef))
        {
            // With no reference, the single most recently updated item is corrected.
            target = (await _store.QueryAsync(
                    userId,
                    workspaceId,
                    new MemoryQuery { TopN = 1, SortBy = "updated" },
                    cancellationToken)
                .ConfigureAwait(false)).FirstOrDefault();
        }
        if (target is null)
        {
            return DocumentNotFoundResult("correctField", docRef, decision.Source);
        }

        var updated = await _ingest.CorrectExtractedFieldAsync(
                userId,
                workspaceId,
                target.Id,
                field,
                value,
                _corrections,
                message,
                cancellationToken)
            .ConfigureAwait(false);

        // The reply reads the fields back from the updated item, so the validation warning
        // reflects the corrected value.
        var fields = StructuredDocumentData.ReadFields(updated, _options.SensitiveDataKeyBase64);
        var (_, warn) = FieldValidators.Annotate(fields);
        var reply =
            $"Corrected {field} on \"{updated.Title}\" to {value}. " +
            "Logged for extraction review (extraction-corrections.jsonl).";

        return new ConversationTurnResult
        {
            Intent = "correctField",
            Message = reply,
            Answer = reply,
            Updated = true,
            ItemId = updated.Id,
            Title = updated.Title,
            Category = updated.Category,
            StructuredData = fields,
            HasValidationWarnings = warn,
            DecisionSource = decision.Source,
            Subject = "Field corrected"
        };
    }

    /// <summary>
    /// Lists recent or filtered items using StructuredSearchFilters, with 10 as the default count,
    /// and touches the top three results. The header reads "Most recent:" only when the filters ask
    /// for recent items and exactly one item. A category filter that matches nothing names that
    /// category in the reply.
    /// </summary>
    private async Task<ConversationTurnResult> RecentAsync(
        string userId,
        string workspaceId,
        string message,
        string source,
        CancellationToken cancellationToken)
    {
        var parsed = StructuredSearchFilters.Parse(message, 10);
        var items = await _search.ListRecentAsync(userId, workspaceId, parsed, cancellationToken)
            .ConfigureAwait(false);
        if (items.Count == 0)
        {
            var msg = parsed.Category is not null
                ? $"No {parsed.Category} items matched."
                : "Nothing recent in your vault yet.";
            return new ConversationTurnResult
            {
                Intent = "recent",
                Message = msg,
                Answer = msg,
                DecisionSource = source,
                Subject = "No matches"
            };
        }

        // For example, a request that parses as recent-only with a count of 1 gets "Most recent:";
        // every other request gets "Matches:".
        var header = parsed.RecentOnly && parsed.TopN == 1
            ? "Most recent:"
            : "Matches:";

        var body = header + "\n" + string.Join(
            "\n",
            items.Select(i =>
            {
                // Items without a file path show their category instead of a file kind.
                var kind = string.IsNullOrWhiteSpace(i.FilePath) ? i.Category : FileKinds.Describe(i.FilePath);
                return $"- {i.Title} ({kind})";
            }));

        foreach (var item in items.Take(3))
        {
            await _ingest.TouchAsync(userId, workspaceId, item.Id, cancellationToken).ConfigureAwait(false);
        }

        return new ConversationTurnResult
        {
            Intent = "recent",
            Message = body,
            Answer = body,
            HasHits = true,
            HitCount = items.Count,
            ItemId = items[0].Id,
            Title = items[0].Title,
            Category = items[0].Category,
            FilePath = items[0].FilePath,
            SourceTitles = items.Select(i => i.Title).ToArray(),
            SourceIds = items.Select(i => i.Id).ToArray(),
            FilePaths = items.Select(i => i.FilePath).Where(p => !string.IsNullOrWhiteSpace(p)).Cast<string>()
                .ToArray(),
            DecisionSource = source,
            Subject = $"{items.Count} item(s)",
            PreviewText = body
        };
    }

    /// <summary>
    /// Answers a question at one of three levels. An extraction request, or a field question that
    /// names a document or mentions a document-type keyword, goes to field extraction. A question
    /// with a named document goes to that document. Everything else goes to general retrieval. A
    /// retrieval hit marked as a reminder turns the reply into a reminder result.
    /// </summary>
    private async Task<ConversationTurnResult> AskAsync(
        string userId,
        string workspaceId,
        string message,
        string decisionSource,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return Help(decisionSource);
        }

        var docRef = MemorySearchService.ExtractDocumentRef(message);
        // For example, a field question that contains "invoice" goes to extraction even when no
        // document is named, and the document service then has to choose the item.
        if (StructuredDocumentData.LooksLikeExtractRequest(message)
            || (StructuredDocumentData.LooksLikeFieldQuestion(message)
                && (docRef is not null || Regex.IsMatch(message, @"\b(invoice|factur|passport|pa[sș]aport|buletin|identity|cnp)\b",
                    RegexOptions.IgnoreCase))))
        {
            var extracted = await _documents.ExtractDataAsync(userId, workspaceId, docRef, message, cancellationToken)
                .ConfigureAwait(false);
            return FromDocumentInteraction(extracted, decisionSource);
        }

        if (docRef is not null)
        {
            var interaction = await _documents.AskAboutAsync(userId, workspaceId, message, docRef, cancellationToken)
                .ConfigureAwait(false);
            return FromDocumentInteraction(interaction, decisionSource);
        }

        var retrieval = await _retriever.RetrieveAsync(userId, workspaceId, message, cancellationToken)
            .ConfigureAwait(false);
        // If any retrieval hit has reason "reminder", the turn is reported as a saved reminder
        // with its due date, not as an answer.
        var isReminder = retrieval.Hits.Any(h => h.Reason == "reminder");
        // The preview joins at most four non-blank snippets with blank lines between them.
        var previewText = string.Join("\n\n",
            retrieval.Hits.Select(h => h.Snippet).Where(s => !string.IsNullOrWhiteSpace(s)).Take(4));

        return new ConversationTurnResult
        {
            Intent = isReminder ? "remind" : "ask",
            Message = retrieval.Answer,
            Answer = retrieval.Answer,
            Stored = isReminder,
            Asked = !isReminder,
            IsReminder = isReminder,
            ReminderDueAt = isReminder ? TryDue(retrieval.Sources.FirstOrDefault()) : null,
            ItemId = retrieval.Sources.FirstOrDefault()?.Id,
            Title = retrieval.Sources.FirstOrDefault()?.Title,
            PreviewText = string.IsNullOrWhiteSpace(previewText) ? null : previewText,
            HasHits = retrieval.Sources.Count > 0,
            HitCount = retrieval.Sources.Count,
            SourceTitles = retrieval.Sources.Select(s => s.Title).ToArray(),
            SourceIds = retrieval.Sources.Select(s => s.Id).ToArray(),
            FilePaths = retrieval.Sources.Select(s => s.FilePath).Where(p => !string.IsNullOrWhiteSpace(p))
                .Cast<string>().ToArray(),
            DecisionSource = decisionSource,
            Subject = isReminder ? "Reminder saved" : "Memory Vault"
        };
    }

    /// <summary>
    /// Sends the reminder message to the retriever and reports it as stored. Stored and IsReminder
    /// are set whatever the retrieval returns. The due date is read from the first source's
    /// metadata.
    /// </summary>
    private async Task<ConversationTurnResult> RemindAsync(
        string userId,
        string workspaceId,
        string message,
        string decisionSource,
        CancellationToken cancellationToken)
    {
        var retrieval = await _retriever.RetrieveAsync(userId, workspaceId, message, cancellationToken)
            .ConfigureAwait(false);
        return new ConversationTurnResult
        {
            Intent = "remind",
            Message = retrieval.Answer,
            Answer = retrieval.Answer,
            Stored = true,
            IsReminder = true,
            ItemId = retrieval.Sources.FirstOrDefault()?.Id,
            Title = retrieval.Sources.FirstOrDefault()?.Title,
            Category = "reminder",
            ReminderDueAt = TryDue(retrieval.Sources.FirstOrDefault()),
            HasHits = retrieval.Sources.Count > 0,
            HitCount = retrieval.Sources.Count,
            SourceTitles = retrieval.Sources.Select(s => s.Title).ToArray(),
            SourceIds = retrieval.Sources.Select(s => s.Id).ToArray(),
            DecisionSource = decisionSource,
            Subject = "Reminder saved"
        };
    }

    /// <summary>
    /// Returns the parser's help text; no service is called.
    /// </summary>
    private static ConversationTurnResult Help(string source)
    {
        var text = ConversationIntentParser.HelpText();
        return new ConversationTurnResult
        {
            Intent = "help",
            Message = text,
            Answer = text,
            DecisionSource = source,
            Subject = "How Memory Vault works"
        };
    }

    /// <summary>
    /// Renames a newly stored item, skipping blank titles and titles equal to the current one
    /// (ordinal comparison). The item is changed in place, so titles in the caller's stored-item
    /// list already show the new name when the reply is built.
    /// </summary>
    private async Task TryRenameAsync(
        string userId,
        string workspaceId,
        MemoryItem item,
        string? title,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(title) || string.Equals(item.Title, title, StringComparison.Ordinal))
        {
            return;
        }

        item.Title = title.Trim();
        await _store.UpdateAsync(userId, workspaceId, item, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps a heuristic kind to a decision when the router is skipped or fails. It mirrors
    /// DecideAsync's short-circuit mappings and also handles Store, whose first resolved path
    /// becomes FilePath. Any kind not listed becomes "ask".
    /// </summary>
    private static LlmDecision MapHeuristic(ConversationIntent heuristic, string source)
    {
        return heuristic.Kind switch
        {
            ConversationKind.Store => new LlmDecision(
                "store",
                heuristic.SuggestedTitle,
                heuristic.SuggestedCategory,
                false,
                source,
                FilePath: PathMentions.ResolveIngestFilePaths(heuristic.Message, IngestPageSize, null).FirstOrDefault()),
            ConversationKind.Remind => new LlmDecision("remind", null, "reminder", false, source),
            ConversationKind.Preview => new LlmDecision("preview", null, null, false, source),
            ConversationKind.Summarize => new LlmDecision("summary", null, null, false, source),
            ConversationKind.Annotate => new LlmDecision(
                "annotate",
                null,
                "note",
                false,
                source,
                PathMentions.ExtractAnnotationParts(heuristic.Message).Document
                    ?? MemorySearchService.ExtractDocumentRef(heuristic.Message),
                PathMentions.ExtractAnnotationParts(heuristic.Message).Note
                    ?? PathMentions.ExtractNoteBody(heuristic.Message)),
            ConversationKind.UpdateNote => new LlmDecision(
                "updateNote",
                null,
                "note",
                false,
                source,
                VaultLifecycleMentions.ExtractUpdateNoteParts(heuristic.Message).Document,
                VaultLifecycleMentions.ExtractUpdateNoteParts(heuristic.Message).Note),
            ConversationKind.DeleteNote => new LlmDecision(
                "deleteNote",
                null,
                "note",
                false,
                source,
                VaultLifecycleMentions.ExtractDeleteNoteDocumentRef(heuristic.Message)),
            ConversationKind.DeleteDocument => new LlmDecision(
                "deleteDocument",
                null,
                null,
                false,
                source,
                VaultLifecycleMentions.ExtractDeleteDocumentRef(heuristic.Message)),
            ConversationKind.Download => new LlmDecision(
                "download",
                null,
                null,
                false,
                source,
                VaultLifecycleMentions.ExtractDownloadParts(heuristic.Message).Document,
                null,
                VaultLifecycleMentions.ExtractDownloadParts(heuristic.Message).Destination),
            ConversationKind.List => new LlmDecision("list", null, null, false, source),
            ConversationKind.ListTrash => new LlmDecision("listTrash", null, null, false, source),
            ConversationKind.Restore => new LlmDecision(
                "restore",
                null,
                null,
                false,
                source,
                VaultLifecycleMentions.ExtractRestoreRef(heuristic.Message)),
            ConversationKind.Rename => new LlmDecision(
                "rename",
                VaultLifecycleMentions.ExtractRenameParts(heuristic.Message).To,
                null,
                false,
                source,
                VaultLifecycleMentions.ExtractRenameParts(heuristic.Message).From),
            ConversationKind.Extract => new LlmDecision(
                "extract",
                null,
                null,
                false,
                source,
                MemorySearchService.ExtractDocumentRef(heuristic.Message)),
            ConversationKind.CorrectField => new LlmDecision(
                "correctField",
                ConversationIntentParser.ExtractFieldCorrection(heuristic.Message).Field,
                null,
                false,
                source,
                MemorySearchService.ExtractDocumentRef(heuristic.Message),
                ConversationIntentParser.ExtractFieldCorrection(heuristic.Message).Value),
            ConversationKind.Recent => new LlmDecision("recent", null, null, false, source),
            ConversationKind.Help => new LlmDecision("help", null, null, false, source),
            _ => new LlmDecision("ask", null, null, false, source)
        };
    }

    /// <summary>
    /// Reads the router reply. It takes the span from the first "{" to the last "}", so prose or
    /// code fences around the JSON are ignored. The action is lowercased, and camelCase is restored
    /// for the compound names. Unknown actions are rejected, fields are read only when they are
    /// strings, and alsoAnswer accepts true or "true". Returns null when the reply cannot be used.
    /// </summary>
    private static LlmDecision? TryParseDecision(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var json = raw.Trim();
        var start = json.IndexOf('{');
        var end = json.LastIndexOf('}');
        // A reply without a closing brace after an opening brace is rejected before any JSON
        // parsing.
        if (start < 0 || end <= start)
        {
            return null;
        }

        json = json[start..(end + 1)];

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var action = root.TryGetProperty("action", out var actionEl)
                ? actionEl.GetString()?.Trim().ToLowerInvariant()
                : null;
            // For example, "DeleteNote" becomes "deletenote" and is mapped back to "deleteNote",
            // the form HandleAsync switches on.
            action = action switch
            {
                "updatenote" => "updateNote",
                "deletenote" => "deleteNote",
                "deletedocument" => "deleteDocument",
                "correctfield" => "correctField",
                "listtrash" => "listTrash",
                _ => action
            };
            // Only these actions pass. Anything else returns null, and DecideAsync falls back to
            // the heuristic.
            if (action is not ("store" or "ask" or "remind" or "recent" or "rename" or "help" or "list" or "preview"
                or "summary" or "extract" or "restore" or "annotate" or "download" or "updateNote" or "deleteNote"
                or "deleteDocument" or "correctField" or "listTrash"))
            {
                return null;
            }

            var title = root.TryGetProperty("title", out var titleEl) && titleEl.ValueKind == JsonValueKind.String
                ? titleEl.GetString()
                : null;
            var category = root.TryGetProperty("category", out var catEl) && catEl.ValueKind == JsonValueKind.String
                ? catEl.GetString()
                : null;
            var alsoAnswer = root.TryGetProperty("alsoAnswer", out var alsoEl) &&
                             (alsoEl.ValueKind == JsonValueKind.True ||
                              (alsoEl.ValueKind == JsonValueKind.String &&
                               bool.TryParse(alsoEl.GetString(), out var b) && b));

            var document = root.TryGetProperty("document", out var docEl)
                           && docEl.ValueKind == JsonValueKind.String
                ? docEl.GetString()
                : null;
            var note = root.TryGetProperty("note", out var noteEl)
                       && noteEl.ValueKind == JsonValueKind.String
                ? noteEl.GetString()
                : null;
            var filePath = root.TryGetProperty("filePath", out var fpEl)
                           && fpEl.ValueKind == JsonValueKind.String
                ? fpEl.GetString()
                : null;

            // The category is normalised here, so the router's synonyms reach handlers as
            // canonical names or as null.
            return new LlmDecision(action, title, NormalizeCategory(category), alsoAnswer, "llm", document, note, filePath);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Maps router category synonyms to canonical names. For example, " Receipt" becomes "invoice".
    /// Unrecognised categories become null, so handlers fall back to their own defaults, such as
    /// "note" or "document".
    /// </summary>
    private static string? NormalizeCategory(string? category)
    {
        if (string.IsNullOrWhiteSpace(category))
        {
            return null;
        }

        return category.Trim().ToLowerInvariant() switch
        {
            "document" or "doc" or "pdf" => "document",
            "photo" or "image" or "picture" => "photo",
            "invoice" or "receipt" or "bill" => "invoice",
            "contract" or "lease" => "contract",
            "passport" or "pasaport" or "pașaport" => "passport",
            "identity" or "buletin" or "id-card" or "id" or "idcard" => "identity",
            "note" or "text" => "note",
            "reminder" => "reminder",
            _ => null
        };
    }

    /// <summary>
    /// A question mark anywhere, or any of the listed words, counts as a question. For example,
    /// "show my files" counts because of "show". This decides whether an attachment store also runs
    /// a retrieval.
    /// </summary>
    private static bool LooksLikeQuestion(string message)
    {
        return !string.IsNullOrWhiteSpace(message) &&
               (message.Contains('?', StringComparison.Ordinal) ||
                Regex.IsMatch(
                    message,
                    @"\b(what|where|when|which|who|how|find|show|tell|ce|cât|unde|când|care|cum)\b",
                    RegexOptions.IgnoreCase));
    }

    /// <summary>
    /// Ingest metadata for chat-driven saves: a chat source marker plus the full message as
    /// context.
    /// </summary>
    private static string ChatMeta(string message)
    {
        return JsonSerializer.Serialize(new { source = "chat", context = message });
    }

    /// <summary>
    /// Reads dueDate from the item's metadata JSON. A missing item, missing metadata, malformed
    /// JSON or a missing property all give null.
    /// </summary>
    private static string? TryDue(MemoryItem? item)
    {
        if (item?.Metadata is null)
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(item.Metadata);
            return doc.RootElement.TryGetProperty("dueDate", out var due) ? due.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// For example, a 200-character reply cut to 160 keeps 160 characters plus an ellipsis.
    /// </summary>
    private static string Truncate(string text, int max)
    {
        return text.Length <= max ? text : text[..max] + "…";
    }

    /// <summary>
    /// One decision shape shared by all actions, so some slots change meaning with the action.
    /// Title is the new name for a rename or the field name for correctField. Note is the note text
    /// or the corrected value. FilePath is the source file for store or the destination for
    /// download. Document is the referenced item.
    /// </summary>
    private sealed record LlmDecision(
        string Action,
        string? Title,
        string? Category,
        bool AlsoAnswer,
        string Source,
        string? Document = null,
        string? Note = null,
        string? FilePath = null);
}
