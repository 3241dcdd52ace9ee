/*
 * Turns workflow node inputs into calls on a vault runtime and flattens each result into a
 * string-keyed output dictionary for later pipeline nodes. Every public operation reads its inputs
 * through the same helpers (ReadString, ReadInt, ReadPaths, ReadIds), builds a fresh runtime
 * through DalsavikRuntimeFactory, makes one service call and maps the reply to keys such as ok,
 * message and subject. Operations that need models use CreateWithModelBinding and report the model
 * source, profile and download state, and ChatAsync can run EnsureModelsAsync first. Reminder
 * state lives in each item's JSON Metadata: TryDue reads dueDate and MarkSent writes status and
 * notifiedAt. No state is shared between calls.
 */
using System.Text;
using System.Text.Json;
using MemoryVault.Core.Implementations;
using Dalsavik.Core;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.MemoryVault.Internal;

/// <summary>Operation implementations.</summary>
internal static class MemoryVaultOperations
{
    /// <summary>
    /// Ingests every existing path, then an optional inline base64 upload, and creates a text note
    /// only when neither stored anything. The outputs describe the last stored item in detail and
    /// list the ids of all stored items.
    /// </summary>
    public static async Task<Dictionary<string, object?>> StoreAsync(
        NodeExecutionContext context,
        CancellationToken cancellationToken)
    {
        // The runtime is built from the node's config on each call, so config changes take effect
        // on the next run without any cached instance.
        var runtime = DalsavikRuntimeFactory.Create(context.Config, context.Logger);

        // Category and metadata are passed unchanged to every ingest call below and may be null
        // when the inputs are absent.
        var category = ReadString(context, "category");
        var metadata = ReadString(context, "metadata");

        // Multi-file batch: filePaths / paths / files may point to many uploads.
        var requestedPath = ReadString(context, "filePath", "path", "sourcePath", "file");
        // A single path that was given but does not exist fails the whole call before anything is
        // ingested. Missing entries in the filePaths/paths/files lists are instead dropped
        // silently by ReadPaths.
        if (!string.IsNullOrWhiteSpace(requestedPath) && !File.Exists(requestedPath))
        {
            throw new FileNotFoundException($"File not found: {requestedPath}", requestedPath);
        }

        // ReadPaths reads the same single path again and merges it with the list inputs, keeping
        // only files that exist and dropping case-insensitive duplicates, so each file is ingested
        // once.
        var paths = ReadPaths(context).ToList();
        var stored = new List<global::MemoryVault.Core.Models.MemoryItem>();
        var duplicates = 0;

        foreach (var path in paths)
        {
            // The stream is declared inside the loop body, so each file handle is closed before
            // the next file is opened.
            await using var stream = File.OpenRead(path);
            // The detailed result carries both the item and a Duplicate flag. A duplicate's item
            // is still appended to stored, so itemIds can name items that existed before this
            // call.
            var r = await runtime.Ingest.IngestFileDetailedAsync(
                context.UserId,
                context.WorkspaceId,
                path,
                stream,
                category,
                metadata,
                cancellationToken).ConfigureAwait(false);
            stored.Add(r.Item);
            if (r.Duplicate)
            {
                duplicates++;
            }
        }

        // Inline base64 file upload.
        var fileBase64 = ReadString(context, "fileBase64", "base64", "contentBase64");
        if (!string.IsNullOrWhiteSpace(fileBase64))
        {
            // Convert.FromBase64String throws FormatException on malformed input. Nothing catches
            // it here, so files ingested from paths above stay stored when the upload data is bad.
            var bytes = Convert.FromBase64String(fileBase64);
            // The name stands in as the path argument to ingest, so it is what FileKinds and the
            // stored FilePath later see. With no name given, the data is stored as upload.bin.
            var fileName = ReadString(context, "fileName", "name") ?? "upload.bin";
            await using var ms = new MemoryStream(bytes);
            // This uses the same ingest call as on-disk files, so duplicate detection and
            // extraction behave alike for both sources.
            var r = await runtime.Ingest.IngestFileDetailedAsync(
                context.UserId,
                context.WorkspaceId,
                fileName,
                ms,
                category,
                metadata,
                cancellationToken).ConfigureAwait(false);
            stored.Add(r.Item);
            if (r.Duplicate)
            {
                duplicates++;
            }
        }

        // Plain text / note fallback when no files were provided.
        if (stored.Count == 0)
        {
            // Title and text both have defaults, so a Store call with no files and no text still
            // creates an empty "Untitled" note rather than throwing.
            var title = ReadString(context, "title") ?? "Untitled";
            var text = ReadString(context, "text", "body", "content") ?? string.Empty;
            // The item is created as a Note type. It has no Duplicate flag, so a fallback note
            // never raises duplicateCount.
            var item = await runtime.Ingest.IngestTextAsync(
                context.UserId,
                context.WorkspaceId,
                title,
                text,
                category,
                metadata,
                global::MemoryVault.Core.Models.MemoryItemType.Note,
                cancellationToken).ConfigureAwait(false);
            stored.Add(item);
        }

        // The fallback above guarantees at least one item, so indexing from the end is safe here.
        // With two paths plus a base64 upload, the primary item is the upload, because it was
        // added last.
        var primary = stored[^1];

        var primaryText = primary.ExtractedText ?? string.Empty;
        // Both extraction views are built from the primary item alone, using the configured
        // sensitive-data key, so fields of earlier items in a batch never reach the outputs.
        var structuredDict = StructuredDocumentData.BuildExtractionObject(primary, runtime.Options.SensitiveDataKeyBase64);
        var extractedJson = StructuredDocumentData.ToExtractionJson(primary, runtime.Options.SensitiveDataKeyBase64, indented: true);

        // hasStructuredData is true only when hasFields or hasOcr holds a boxed boolean true; a
        // string "true" does not count. hasExtractedText trims first, so whitespace-only text
        // reports false.
        var outputs = new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["itemId"] = primary.Id,
            ["itemIds"] = stored.Select(s => s.Id).ToArray(),
            ["title"] = primary.Title,
            ["category"] = primary.Category,
            ["filePath"] = primary.FilePath,
            ["fileKind"] = FileKinds.Describe(primary.FilePath ?? primary.Title),
            // Legacy nodes that read extractedText keep working; prefer structuredData.
            ["extractedText"] = primaryText,
            ["hasExtractedText"] = primaryText.Trim().Length > 0,
            ["structuredData"] = structuredDict,
            ["extractedJson"] = extractedJson,
            ["hasExtractedJson"] = !string.IsNullOrWhiteSpace(extractedJson),
            ["hasStructuredData"] = (structuredDict.TryGetValue("hasFields", out var hf) && hf is true) ||
                (structuredDict.TryGetValue("hasOcr", out var ho) && ho is true),
            ["duplicated"] = duplicates > 0,
            ["duplicateCount"] = duplicates,
        };
        // Runs after the literal is built, so field names outside the reserved list replace
        // entries of the same name. For example, a field called fileKind would overwrite the
        // FileKinds description.
        MergeFieldOutputs(outputs, structuredDict);
        return outputs;
    }

    public static async Task<Dictionary<string, object?>> SearchAsync(
        NodeExecutionContext context,
        CancellationToken cancellationToken)
    {
        // The first non-empty alias among query/question/text/search is used, and a blank value is
        // rejected before any runtime or model work starts.
        var query = ReadString(context, "query", "question", "text", "search");
        if (string.IsNullOrWhiteSpace(query))
        {
            throw new ArgumentException("Input 'query' is required.");
        }

        // The binding tuple describes where the model files come from. Its values are copied to
        // the outputs so pipelines can react when models are missing.
        var (runtime, bound) = DalsavikRuntimeFactory.CreateWithModelBinding(context.Config, context.Logger, context);
        // With no topN input, or one that does not parse as an int, up to 8 hits are requested.
        var topN = ReadInt(context, "topN") ?? 8;
        // filesOnly stays true unless the input reads exactly "false" in any case. A boolean false
        // works because ReadString gives "False", but "0" or "no" still leave it true.
        var filesOnly = !string.Equals(ReadString(context, "filesOnly"), "false", StringComparison.OrdinalIgnoreCase);

        // Scope and Category go through as null when absent, which leaves filtering on those axes
        // to the search service.
        var hits = await runtime.Search.SearchAsync(
            context.UserId,
            context.WorkspaceId,
            query,
            new MemorySearchOptions
            {
                Scope = ReadString(context, "scope"),
                Category = ReadString(context, "category"),
                TopN = topN,
                FilesOnly = filesOnly,
            },
            cancellationToken).ConfigureAwait(false);

        // SearchOutputs builds the hit-related keys, and the model keys are added afterwards so
        // they can never be shadowed by hit data.
        var outputs = SearchOutputs(query, hits);
        outputs["modelSource"] = bound.Source;
        outputs["modelProfile"] = bound.Profile;
        outputs["needsModelDownload"] = bound.NeedsDownload;
        // The modelDownloadAction key appears only when models are missing; pipelines should test
        // for its presence rather than for an empty value.
        if (bound.NeedsDownload)
        {
            outputs["modelDownloadAction"] = "ensureModels";
        }

        return outputs;
    }

    public static async Task<Dictionary<string, object?>> QueryAsync(
        NodeExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Accepts the same aliases as Search but in a different priority, with question first, so
        // a node that sets both question and query gets the question here.
        var question = ReadString(context, "question", "query", "text");
        if (string.IsNullOrWhiteSpace(question))
        {
            throw new ArgumentException("Input 'question' is required.");
        }

        var (runtime, bound) = DalsavikRuntimeFactory.CreateWithModelBinding(context.Config, context.Logger, context);

        // The retriever produces both the answer text and the source list used for every output
        // key below.
        var retrieval = await runtime.Retriever.RetrieveAsync(
            context.UserId,
            context.WorkspaceId,
            question,
            cancellationToken).ConfigureAwait(false);

        // The reminder check compares Reason with "reminder" exactly and case-sensitively; one
        // such hit marks the whole answer as a reminder.
        var isReminder = retrieval.Hits.Any(h => h.Reason == "reminder");
        // The due date is read from the metadata of the first source in retrieval.Sources and is
        // null when the answer is not a reminder.
        var dueAt = isReminder ? TryDue(retrieval.Sources.FirstOrDefault()) : null;

        // hasHits and hitCount count sources, not raw hits. The itemId and reminder keys are
        // filled only for reminder answers and are null otherwise.
        var outputs = new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["answer"] = retrieval.Answer,
            ["hasHits"] = retrieval.Sources.Count > 0,
            ["hitCount"] = retrieval.Sources.Count,
            ["sourceIds"] = retrieval.Sources.Select(s => s.Id).ToArray(),
            ["sourceTitles"] = retrieval.Sources.Select(s => s.Title).ToArray(),
            ["filePaths"] = retrieval.Sources.Select(s => s.FilePath).Where(p => !string.IsNullOrWhiteSpace(p)).ToArray(),
            ["isReminder"] = isReminder,
            ["hasReminder"] = isReminder,
            ["reminderId"] = isReminder ? retrieval.Sources.FirstOrDefault()?.Id : null,
            ["reminderTitle"] = isReminder ? retrieval.Sources.FirstOrDefault()?.Title : null,
            ["reminderDueAt"] = dueAt,
            // Neutral aliases for automations.
            ["itemId"] = isReminder ? retrieval.Sources.FirstOrDefault()?.Id : null,
            ["subject"] = isReminder ? "Reminder saved" : "Memory Vault answer",
            ["message"] = retrieval.Answer,
            ["modelSource"] = bound.Source,
            ["modelProfile"] = bound.Profile,
            ["needsModelDownload"] = bound.NeedsDownload,
        };
        // This is the same conditional key as in SearchAsync, so both operations signal missing
        // models identically.
        if (bound.NeedsDownload)
        {
            outputs["modelDownloadAction"] = "ensureModels";
        }

        return outputs;
    }

    /// <summary>Normal chat operation: intent + attachment + retrieval in one step.</summary>
    public static async Task<Dictionary<string, object?>> ChatAsync(
        NodeExecutionContext context,
        CancellationToken cancellationToken)
    {
        // The message aliases are tried in order, and a missing message becomes empty so the
        // attachment checks below can decide what to do.
        var message = ReadString(context, "message", "text", "question", "utterance", "query") ?? string.Empty;
        // Paths go through the same existence filter as Store, so paths that do not exist leave
        // hasAttachment false.
        var filePaths = ReadPaths(context).ToList();
        byte[]? fileBytes = null;
        var fileBase64 = ReadString(context, "fileBase64", "base64", "contentBase64", "attachmentBase64");
        if (!string.IsNullOrWhiteSpace(fileBase64))
        {
            // Invalid base64 throws FormatException before any runtime is built. Whitespace-only
            // input is skipped above, so it never reaches the decoder.
            fileBytes = Convert.FromBase64String(fileBase64);
        }

        // Decoded bytes count only when non-empty; base64 that decodes to zero bytes does not
        // count as an attachment.
        var hasAttachment = filePaths.Count > 0 || (fileBytes is { Length: > 0 });
        if (string.IsNullOrWhiteSpace(message) && hasAttachment)
        {
            // Attachment-only turn from a pipeline (no chat text): ingest without the handler erroring.
            message = "Save this document and extract key fields (supplier, number, date, total, currency).";
        }

        // After the substitution above, this throws only when there is neither text nor an
        // attachment.
        if (string.IsNullOrWhiteSpace(message) && !hasAttachment)
        {
            throw new ArgumentException("Provide a message and/or a file (filePath / fileBase64). Empty chat with no attachment cannot run.");
        }

        // Deterministic reminder triggers for automations (don't depend on LLM intent parsing).
        if (IsDueRemindersUtterance(message))
        {
            // The due-reminders check runs before the acknowledge check. "check due reminders and
            // mark as sent" therefore lists reminders without marking them, and any attachment on
            // such a turn is not ingested.
            return await DueRemindersAsync(context, cancellationToken).ConfigureAwait(false);
        }

        if (IsAcknowledgeRemindersUtterance(message))
        {
            // Like the due branch, this returns before a model-bound runtime is created, so these
            // outputs carry no modelSource or needsModelDownload keys.
            return await AcknowledgeRemindersAsync(context, cancellationToken).ConfigureAwait(false);
        }

        // Reminder phrases have already returned, so the model binding is resolved only for turns
        // that need the conversation service.
        var (runtime, binding) = DalsavikRuntimeFactory.CreateWithModelBinding(context.Config, context.Logger, context);

        // Download missing model files before LLM/OCR work.
        if (binding.NeedsDownload)
        {
            // The download result is discarded. The runtime and binding are rebuilt so the binding
            // reflects files now on disk. If the download failed, NeedsDownload can still be true
            // and the turn carries on anyway.
            await EnsureModelsAsync(context, cancellationToken).ConfigureAwait(false);
            (runtime, binding) = DalsavikRuntimeFactory.CreateWithModelBinding(context.Config, context.Logger, context);
        }

        // One call covers intent detection, attachment ingest and retrieval. The category input is
        // passed only as a hint.
        var turn = await runtime.Conversation.HandleAsync(
            context.UserId,
            context.WorkspaceId,
            new ConversationRequest
            {
                Message = message,
                FilePaths = filePaths,
                FileBytes = fileBytes,
                FileName = ReadString(context, "fileName", "name", "attachmentName"),
                CategoryHint = ReadString(context, "category"),
            },
            cancellationToken).ConfigureAwait(false);

        // Preview text wins over OCR text, so the extractedText key always carries the most
        // readable text available for older templates.
        var resolvedExtracted = ResolveExtractedText(turn);
        // Unlike Search and Query, chat outputs never add modelDownloadAction, because missing
        // models were already downloaded above.
        var outputs = new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["intent"] = turn.Intent,
            ["stored"] = turn.Stored,
            ["asked"] = turn.Asked,
            ["isReminder"] = turn.IsReminder,
            ["hasReminder"] = turn.IsReminder,
            ["reminderId"] = turn.IsReminder ? turn.ItemId : null,
            ["reminderTitle"] = turn.IsReminder ? turn.Title : null,
            ["reminderDueAt"] = turn.ReminderDueAt,
            ["itemId"] = turn.ItemId,
            ["title"] = turn.Title,
            ["category"] = turn.Category,
            ["filePath"] = turn.FilePath,
            ["fileKind"] = turn.FileKind,
            ["duplicated"] = turn.Duplicated,
            ["hasHits"] = turn.HasHits,
            ["hitCount"] = turn.HitCount,
            ["sourceTitles"] = turn.SourceTitles.ToArray(),
            ["sourceIds"] = turn.SourceIds.ToArray(),
            ["filePaths"] = turn.FilePaths.ToArray(),
            ["decisionSource"] = turn.DecisionSource,
            ["answer"] = turn.Answer,
            ["subject"] = turn.Subject,
            ["message"] = turn.Message,
            ["isPreview"] = turn.IsPreview,
            ["isSummary"] = turn.IsSummary,
            ["preview"] = turn.PreviewText,
            ["hasPreview"] = !string.IsNullOrWhiteSpace(turn.PreviewText),
            ["structuredData"] = turn.StructuredData,
            ["extractedJson"] = turn.ExtractedJson,
            ["hasExtractedJson"] = !string.IsNullOrWhiteSpace(turn.ExtractedJson),
            ["hasStructuredData"] = HasUsefulStructuredData(turn.StructuredData),
            // Compat: many templates already wire extractedText from older Chat nodes.
            ["extractedText"] = resolvedExtracted,
            ["hasExtractedText"] = resolvedExtracted.Length > 0,
            ["updated"] = turn.Updated,
            ["deleted"] = turn.Deleted,
            ["downloaded"] = turn.Downloaded,
            ["destinationPath"] = turn.DestinationPath,
            ["requiresApproval"] = turn.RequiresApproval,
            ["proposedAction"] = turn.ProposedAction,
            ["permanent"] = turn.Permanent,
            ["relatedNoteIds"] = turn.RelatedNoteIds.ToArray(),
            ["modelSource"] = binding.Source,
            ["modelProfile"] = binding.Profile,
            ["needsModelDownload"] = binding.NeedsDownload,
        };

        // Field values from the turn's structured data are lifted to top-level keys after the main
        // literal, under the same reserved-key rules as Store.
        MergeFieldOutputs(outputs, turn.StructuredData);
        return outputs;
    }

    public static async Task<Dictionary<string, object?>> EnsureModelsAsync(
        NodeExecutionContext context,
        CancellationToken cancellationToken)
    {
        // With no profile input, the "default" profile is requested.
        var profile = ReadString(context, "modelProfile", "profile") ?? "default";
        var result = await ModelCatalogDownloader.EnsureProfileModelsAsync(
            profile,
            progress: null,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        // ok needs both no error and nothing left to download. Skipped models that leave
        // NeedsDownload true therefore make ok false even without an error.
        var ok = result.Error is null && !result.NeedsDownload;
        var messageParts = new List<string>();
        // Each non-empty group adds one part, and the parts are joined with spaces. For example,
        // one downloaded and one skipped model give "Downloaded: m1 Skipped: m2".
        if (result.Downloaded.Count > 0)
        {
            messageParts.Add("Downloaded: " + string.Join(", ", result.Downloaded));
        }

        if (result.AlreadyPresent.Count > 0)
        {
            messageParts.Add("Already present: " + string.Join(", ", result.AlreadyPresent));
        }

        if (result.Skipped.Count > 0)
        {
            messageParts.Add("Skipped: " + string.Join(", ", result.Skipped));
        }

        if (!string.IsNullOrWhiteSpace(result.Error))
        {
            messageParts.Add(result.Error!);
        }

        // The fallback message is used only when no group and no error produced text. modelSource
        // is always "download" here, whatever the profile resolves to.
        return new Dictionary<string, object?>
        {
            ["ok"] = ok,
            ["downloaded"] = result.Downloaded.ToArray(),
            ["alreadyPresent"] = result.AlreadyPresent.ToArray(),
            ["skipped"] = result.Skipped.ToArray(),
            ["needsModelDownload"] = result.NeedsDownload,
            ["modelProfile"] = profile,
            ["message"] = messageParts.Count > 0 ? string.Join(" ", messageParts) : (ok ? "Models ready." : "Model download incomplete."),
            ["modelSource"] = "download",
        };
    }

    public static async Task<Dictionary<string, object?>> DownloadAsync(
        NodeExecutionContext context,
        CancellationToken cancellationToken)
    {
        // An item id takes precedence: the document reference is used only when no id was given.
        var itemId = ReadString(context, "itemId", "id");
        var documentRef = ReadString(context, "document", "title", "name");
        var destination = ReadString(context, "destination", "path", "destinationPath");

        // The destination is checked before the runtime is built, so a missing destination fails
        // without touching the store.
        if (string.IsNullOrWhiteSpace(destination))
        {
            throw new ArgumentException("Input 'destination' is required (folder or file path).");
        }

        var runtime = DalsavikRuntimeFactory.Create(context.Config, context.Logger);
        global::MemoryVault.Core.Models.MemoryItem? item;

        if (!string.IsNullOrWhiteSpace(itemId))
        {
            item = await runtime.Store.GetByIdAsync(context.UserId, context.WorkspaceId, itemId!, cancellationToken).ConfigureAwait(false);
        }
        else if (!string.IsNullOrWhiteSpace(documentRef))
        {
            // The reference lookup asks for at most one match and takes it, so an ambiguous
            // reference copies whichever item the search ranks first.
            var matches = await runtime.Search.FindByDocumentRefAsync(context.UserId, context.WorkspaceId, documentRef!, 1, cancellationToken).ConfigureAwait(false);
            item = matches.FirstOrDefault();
        }
        else
        {
            item = null;
        }

        // A missing item returns ok=false instead of throwing, so pipelines can branch on the
        // result.
        if (item is null)
        {
            return new Dictionary<string, object?>
            {
                ["ok"] = false,
                ["downloaded"] = false,
                ["message"] = "Document not found.",
            };
        }

        // The export gets the item's id rather than its stored path, and the returned path is the
        // one actually written, which may differ from the destination when a folder was given.
        var exported = await runtime.Ingest.ExportFileCopyAsync(
            context.UserId,
            context.WorkspaceId,
            item.Id,
            destination!,
            cancellationToken).ConfigureAwait(false);

        return new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["downloaded"] = true,
            ["itemId"] = item.Id,
            ["title"] = item.Title,
            ["destinationPath"] = exported,
            ["message"] = $"Saved a copy of \"{item.Title}\" to {exported}.",
        };
    }

    public static async Task<Dictionary<string, object?>> DueRemindersAsync(
        NodeExecutionContext context,
        CancellationToken cancellationToken)
    {
        var runtime = DalsavikRuntimeFactory.Create(context.Config, context.Logger);
        var asOfRaw = ReadString(context, "asOf");
        var untilRaw = ReadString(context, "until");
        // An unparseable or missing asOf falls back to the Unix epoch, which opens the window at
        // its earliest point. TryParse uses the current culture.
        var asOfOffset = DateTimeOffset.TryParse(asOfRaw, out var asOfParsed) ? asOfParsed : DateTimeOffset.UnixEpoch;
        // until defaults to seven days after the current UTC time, so reminders due within the
        // next week are included as well as overdue ones.
        var untilOffset = DateTimeOffset.TryParse(untilRaw, out var untilParsed) ? untilParsed : DateTimeOffset.UtcNow.AddDays(7);

        var due = await runtime.Store.GetDueRemindersAsync(
            context.UserId,
            context.WorkspaceId,
            asOfOffset,
            untilOffset,
            cancellationToken).ConfigureAwait(false);

        // IsTruthy accepts only a boolean true, "true" in any case, or "1".
        if (IsTruthy(context.Get("markSent")))
        {
            foreach (var item in due)
            {
                // Soft-deleted reminders are never marked sent, but they still appear in the
                // outputs below.
                if (global::MemoryVault.Core.Implementations.ItemLifecycle.IsDeleted(item))
                {
                    continue;
                }

                // The metadata is replaced in place on the same object that stays in the due list,
                // so the returned metadata already shows status "sent" when markSent is set.
                item.Metadata = MarkSent(item.Metadata);
                await runtime.Store.UpdateAsync(context.UserId, context.WorkspaceId, item, cancellationToken).ConfigureAwait(false);
            }
        }

        var titles = due.Select(item => item.Title).ToArray();
        var dueDates = due.Select(TryDue).ToArray();

        // The lines are built lazily and are evaluated only by string.Join below, once for each
        // due item.
        var lines = due.Select(item =>
        {
            var dueText = TryDue(item);
            return !string.IsNullOrWhiteSpace(dueText)
                ? $"- {item.Title} (due {dueText})"
                : $"- {item.Title}";
        });
        // One reminder with a due date gives "Reminders:\n- Title (due value)". A reminder without
        // a dueDate is listed by title only.
        var body = due.Count == 0
            ? "No due reminders."
            : "Reminders:\n" + string.Join("\n", lines);

        // The first* keys are null when nothing is due, so pipelines can test firstReminderId
        // without indexing the arrays.
        var first = due.FirstOrDefault();

        return new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["hasDueReminders"] = due.Count > 0,
            ["dueCount"] = due.Count,
            ["titles"] = titles,
            ["dueDates"] = dueDates,
            ["reminderIds"] = due.Select(item => item.Id).ToArray(),
            ["firstReminderId"] = first?.Id,
            ["firstReminderTitle"] = first?.Title,
            ["firstReminderDueAt"] = first is null ? null : TryDue(first),
            ["reminders"] = due.Select(item => new Dictionary<string, object?>
            {
                ["id"] = item.Id,
                ["title"] = item.Title,
                ["dueDate"] = TryDue(item),
                ["metadata"] = item.Metadata,
            }).ToArray(),
            // Neutral aliases for automations (email/schedule).
            ["subject"] = due.Count == 0 ? "No Memory Vault reminders" : $"{due.Count} Memory Vault reminder(s)",
            ["message"] = body,
        };
    }

    public static async Task<Dictionary<string, object?>> DeleteAsync(
        NodeExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Blank ids are rejected before the runtime is built.
        var itemId = ReadString(context, "itemId", "id");
        if (string.IsNullOrWhiteSpace(itemId))
        {
            throw new ArgumentException("Input 'itemId' is required.");
        }

        // Related note ids may come as arrays, JSON array strings, or strings separated by ';',
        // '|' or newlines. An empty list is passed when none are given.
        var relatedNoteIds = ReadStringList(context, "relatedNoteIds", "relatedNotes", "noteIds");
        var runtime = DalsavikRuntimeFactory.Create(context.Config, context.Logger);
        // The related notes in the result are passed out unchanged under relatedNotes.
        var (deleted, notes) = await runtime.Ingest.DeleteWithRelatedNotesAsync(
            context.UserId,
            context.WorkspaceId,
            itemId!,
            relatedNoteIds,
            cancellationToken).ConfigureAwait(false);
        // ok mirrors the deleted flag, so an id that matched nothing reports ok=false rather than
        // throwing.
        return new Dictionary<string, object?>
        {
            ["ok"] = deleted,
            ["deleted"] = deleted,
            ["itemId"] = itemId,
            ["relatedNotes"] = notes,
        };
    }

    public static async Task<Dictionary<string, object?>> BackupAsync(
        NodeExecutionContext context,
        CancellationToken cancellationToken)
    {
        var runtime = DalsavikRuntimeFactory.Create(context.Config, context.Logger);
        // With no destination input, backups go to a backups folder under the configured data
        // directory.
        var dest = ReadString(context, "destination", "path")
                   ?? Path.Combine(runtime.Config.DataDirectory, "backups");
        // The path returned by the backup service, not the requested folder, is reported as
        // backupPath.
        var path = await runtime.Backup.BackupAsync(dest, cancellationToken).ConfigureAwait(false);
        return new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["backupPath"] = path,
            ["message"] = "Backup written (SQLite index + files folder). Original documents were never stored as DB blobs.",
        };
    }

    public static async Task<Dictionary<string, object?>> ExportAsync(
        NodeExecutionContext context,
        CancellationToken cancellationToken)
    {
        var runtime = DalsavikRuntimeFactory.Create(context.Config, context.Logger);
        // Exports default to an exports folder under the data directory, next to backups.
        var dest = ReadString(context, "destination", "path")
                   ?? Path.Combine(runtime.Config.DataDirectory, "exports");
        // The store is passed in so the export covers only this user's workspace items.
        var path = await runtime.Backup.ExportWorkspaceZipAsync(
            context.UserId,
            context.WorkspaceId,
            dest,
            runtime.Store,
            cancellationToken).ConfigureAwait(false);
        return new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["exportPath"] = path,
            ["message"] = $"Workspace export ZIP written: {path}",
        };
    }

    public static async Task<Dictionary<string, object?>> SoftDeleteAsync(
        NodeExecutionContext context,
        CancellationToken cancellationToken)
    {
        // This checks the same input as hard delete, but the call below keeps the file and chunks
        // so RestoreAsync can bring the item back.
        var itemId = ReadString(context, "itemId", "id");
        if (string.IsNullOrWhiteSpace(itemId))
        {
            throw new ArgumentException("Input 'itemId' is required.");
        }

        var relatedNoteIds = ReadStringList(context, "relatedNoteIds", "relatedNotes", "noteIds");
        var runtime = DalsavikRuntimeFactory.Create(context.Config, context.Logger);
        // The related note ids are handled by the same soft-delete call as the main item.
        var (deleted, notes) = await runtime.Ingest.SoftDeleteWithRelatedNotesAsync(
            context.UserId,
            context.WorkspaceId,
            itemId!,
            relatedNoteIds,
            cancellationToken).ConfigureAwait(false);
        // ok and softDeleted share one flag, and the message switches between the restore hint and
        // "Item not found.".
        return new Dictionary<string, object?>
        {
            ["ok"] = deleted,
            ["softDeleted"] = deleted,
            ["itemId"] = itemId,
            ["relatedNotes"] = notes,
            ["message"] = deleted
                ? "Item soft-deleted (hidden from search; file + chunks kept). Use restore to bring it back."
                : "Item not found.",
        };
    }

    public static async Task<Dictionary<string, object?>> PurgeWorkspaceAsync(
        NodeExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Takes no inputs beyond the context's user and workspace and purges that whole workspace.
        var runtime = DalsavikRuntimeFactory.Create(context.Config, context.Logger);
        // The returned count is reported as given, including zero for an empty workspace.
        var n = await runtime.Ingest.PurgeWorkspaceAsync(context.UserId, context.WorkspaceId, cancellationToken).ConfigureAwait(false);
        return new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["purgedCount"] = n,
            ["message"] = $"Purged {n} item(s) for {context.UserId}/{context.WorkspaceId}.",
        };
    }

    public static async Task<Dictionary<string, object?>> RestoreAsync(
        NodeExecutionContext context,
        CancellationToken cancellationToken)
    {
        var itemId = ReadString(context, "itemId", "id");
        if (string.IsNullOrWhiteSpace(itemId))
        {
            throw new ArgumentException("Input 'itemId' is required.");
        }

        var runtime = DalsavikRuntimeFactory.Create(context.Config, context.Logger);
        // A false result is reported as "Item not found." with ok=false; no exception is raised
        // for an unknown id.
        var restored = await runtime.Ingest.RestoreAsync(context.UserId, context.WorkspaceId, itemId!, cancellationToken).ConfigureAwait(false);
        return new Dictionary<string, object?>
        {
            ["ok"] = restored,
            ["restored"] = restored,
            ["itemId"] = itemId,
            ["message"] = restored ? "Item restored (chunks were preserved)." : "Item not found.",
        };
    }

    public static async Task<Dictionary<string, object?>> ReindexAsync(
        NodeExecutionContext context,
        CancellationToken cancellationToken)
    {
        var itemId = ReadString(context, "itemId", "id");
        if (string.IsNullOrWhiteSpace(itemId))
        {
            throw new ArgumentException("Input 'itemId' is required.");
        }

        var runtime = DalsavikRuntimeFactory.Create(context.Config, context.Logger);
        // The reindex call returns the refreshed item, so the outputs reflect the text extracted
        // from disk again rather than the stored copy.
        var item = await runtime.Ingest.ReindexAsync(context.UserId, context.WorkspaceId, itemId!, cancellationToken).ConfigureAwait(false);
        // As in Store, hasExtractedText trims first, so whitespace-only text reports false.
        var reindexedText = item.ExtractedText ?? string.Empty;
        return new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["itemId"] = item.Id,
            ["title"] = item.Title,
            ["category"] = item.Category,
            ["filePath"] = item.FilePath,
            ["extractedText"] = reindexedText,
            ["hasExtractedText"] = reindexedText.Trim().Length > 0,
            ["message"] = $"Reindexed '{item.Title}' from disk (OCR/chunks refreshed).",
        };
    }

    /// <summary>Marks due reminders as already sent so poll triggers fire once.</summary>
    public static async Task<Dictionary<string, object?>> AcknowledgeRemindersAsync(
        NodeExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Ids are resolved in three tiers: the list inputs, then a single itemId, then every
        // reminder due in the default window.
        var runtime = DalsavikRuntimeFactory.Create(context.Config, context.Logger);
        // ReadIds flattens arrays, JSON array strings and separated strings, and drops blanks and
        // case-insensitive duplicates.
        var ids = ReadIds(context, "itemIds", "reminderIds", "ids").ToList();
        if (ids.Count == 0)
        {
            var itemId = ReadString(context, "itemId", "id");
            if (!string.IsNullOrWhiteSpace(itemId))
            {
                ids.Add(itemId!);
            }
        }

        // This window matches DueRemindersAsync's defaults, from the Unix epoch to seven days
        // ahead, so with no ids it acknowledges exactly what an unfiltered due check would list.
        if (ids.Count == 0)
        {
            var asOf = DateTimeOffset.UnixEpoch;
            var until = DateTimeOffset.UtcNow.AddDays(7);
            var due = await runtime.Store.GetDueRemindersAsync(context.UserId, context.WorkspaceId, asOf, until, cancellationToken).ConfigureAwait(false);
            ids.AddRange(due.Select(item => item.Id));
        }

        // An empty result still reports ok=true, so a poll with nothing pending is not a failure.
        if (ids.Count == 0)
        {
            return new Dictionary<string, object?>
            {
                ["ok"] = true,
                ["acknowledgedCount"] = 0,
                ["reminderIds"] = Array.Empty<string>(),
                ["message"] = "No due reminders to acknowledge.",
            };
        }

        var marked = new List<string>();
        // Each id is looked up again so that missing and soft-deleted items are skipped, which
        // means acknowledgedCount can be lower than the number of ids supplied.
        foreach (var id in ids.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var item = await runtime.Store.GetByIdAsync(context.UserId, context.WorkspaceId, id, cancellationToken).ConfigureAwait(false);
            if (item is null || global::MemoryVault.Core.Implementations.ItemLifecycle.IsDeleted(item))
            {
                continue;
            }

            // MarkSent keeps the other metadata keys, such as dueDate, and adds status and
            // notifiedAt.
            item.Metadata = MarkSent(item.Metadata);
            await runtime.Store.UpdateAsync(context.UserId, context.WorkspaceId, item, cancellationToken).ConfigureAwait(false);
            marked.Add(item.Id);
        }

        return new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["acknowledgedCount"] = marked.Count,
            ["reminderIds"] = marked.ToArray(),
            ["message"] = marked.Count == 0 ? "No reminders to acknowledge." : $"Marked {marked.Count} reminder(s) as sent.",
        };
    }

    public static async Task<Dictionary<string, object?>> ListAsync(
        NodeExecutionContext context,
        CancellationToken cancellationToken)
    {
        var runtime = DalsavikRuntimeFactory.Create(context.Config, context.Logger);
        // With no topN input, or one that does not parse, up to 20 items are listed.
        var topN = ReadInt(context, "topN") ?? 20;
        // The scope is normalised to trimmed lower case, so "Photos " and "photos" pick the same
        // branch of the switch below.
        var scope = ReadString(context, "scope")?.Trim().ToLowerInvariant();
        // "trash" and "deleted" are synonyms for listing only soft-deleted items.
        var trashScope = scope is "trash" or "deleted";
        var includeDeleted = IsTruthy(context.Get("includeDeleted"));
        var items = await runtime.Store.QueryAsync(
            context.UserId,
            context.WorkspaceId,
            new global::MemoryVault.Core.Models.MemoryQuery
            {
                // Non-trash queries over-fetch because the filters below drop rows. topN 20
                // fetches 100 and topN 30 fetches 150. Trash skips filtering, so it fetches at
                // least 1 row and at most topN.
                TopN = trashScope ? Math.Max(1, topN) : Math.Max(topN * 5, 100),
                Category = ReadString(context, "category"),
                // Scope=trash always targets soft-deleted rows regardless of includeDeleted.
                Deleted = trashScope
                    ? global::MemoryVault.Core.Models.DeletedItemsFilter.Only
                    : (includeDeleted ? global::MemoryVault.Core.Models.DeletedItemsFilter.Include : global::MemoryVault.Core.Models.DeletedItemsFilter.Exclude),
            },
            cancellationToken).ConfigureAwait(false);
        // The default rule is the same as in Search: only "false" disables it. Because items
        // without a FilePath are dropped before the scope switch, scope "notes" returns items only
        // when filesOnly is "false".
        var filesOnly = !string.Equals(ReadString(context, "filesOnly"), "false", StringComparison.OrdinalIgnoreCase);
        var filtered = items
            .Where(item =>
            {
                // Trash rows skip both the filesOnly and the scope checks.
                if (trashScope)
                {
                    return true;
                }

                if (filesOnly && string.IsNullOrWhiteSpace(item.FilePath))
                {
                    return false;
                }

                // Photos match either by the "photo" category or by an image file. Documents are
                // non-image files, notes have no file, and any other or null scope keeps the item.
                return scope switch
                {
                    "photo" or "image" or "photos" or "images" =>
                        string.Equals(item.Category, "photo", StringComparison.OrdinalIgnoreCase) ||
                        FileKinds.IsImage(item.FilePath),
                    "document" or "documents" =>
                        !string.IsNullOrWhiteSpace(item.FilePath) && !FileKinds.IsImage(item.FilePath),
                    "notes" or "note" => string.IsNullOrWhiteSpace(item.FilePath),
                    _ => true,
                };
            })
            .Take(Math.Max(1, topN))
            .ToList();

        // The take below is capped at topN with a minimum of 1, so topN 0 still lists one item.
        var titles = filtered.Select(item => item.Title).ToArray();
        var lines = filtered.Select(item => $"- {item.Title} ({item.Category})");
        var body = filtered.Count == 0 ? "No stored items." : "Recent items:\n" + string.Join("\n", lines);

        // createdAt uses the round-trip "O" format so downstream nodes can parse it back exactly.
        return new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["hasItems"] = filtered.Count > 0,
            ["itemCount"] = filtered.Count,
            ["itemIds"] = filtered.Select(item => item.Id).ToArray(),
            ["titles"] = titles,
            ["filePaths"] = filtered.Select(item => item.FilePath).Where(p => !string.IsNullOrWhiteSpace(p)).ToArray(),
            ["items"] = filtered.Select(item => new Dictionary<string, object?>
            {
                ["id"] = item.Id,
                ["title"] = item.Title,
                ["category"] = item.Category,
                ["filePath"] = item.FilePath,
                ["fileKind"] = FileKinds.Describe(item.FilePath ?? item.Title),
                ["createdAt"] = item.CreatedAt.ToString("O"),
            }).ToArray(),
            ["subject"] = filtered.Count == 0 ? "Memory Vault is empty" : $"{filtered.Count} stored item(s)",
            ["message"] = body,
        };
    }

    public static async Task<Dictionary<string, object?>> PreviewAsync(
        NodeExecutionContext context,
        CancellationToken cancellationToken)
    {
        // This needs the model binding only to report model state. The preview itself may work
        // without it.
        var (runtime, binding) = DalsavikRuntimeFactory.CreateWithModelBinding(context.Config, context.Logger, context);
        // The reference may be null and is passed through as is, leaving the document service to
        // decide what a missing reference means.
        var documentRef = ReadString(context, "document", "itemId", "title", "documentRef");
        // With no maxChars input, or one that does not parse, the preview is capped at 4000
        // characters.
        var maxChars = ReadInt(context, "maxChars") ?? 4000;
        var result = await runtime.DocumentInteraction.PreviewAsync(
            context.UserId,
            context.WorkspaceId,
            documentRef,
            maxChars,
            cancellationToken).ConfigureAwait(false);

        // The shared mapper gives Preview, Summarize, AskAbout and Extract the same output keys.
        return FromDocumentInteraction(result, binding);
    }

    public static async Task<Dictionary<string, object?>> SummarizeAsync(
        NodeExecutionContext context,
        CancellationToken cancellationToken)
    {
        var (runtime, binding) = DalsavikRuntimeFactory.CreateWithModelBinding(context.Config, context.Logger, context);
        var documentRef = ReadString(context, "document", "itemId", "title", "documentRef");
        // Summarize takes only the document reference, with no length or question input.
        var result = await runtime.DocumentInteraction.SummarizeAsync(
            context.UserId,
            context.WorkspaceId,
            documentRef,
            cancellationToken).ConfigureAwait(false);

        return FromDocumentInteraction(result, binding);
    }

    public static async Task<Dictionary<string, object?>> AskAboutAsync(
        NodeExecutionContext context,
        CancellationToken cancellationToken)
    {
        // A blank question is rejected before any runtime or model binding is built.
        var question = ReadString(context, "question", "message", "query", "text");
        if (string.IsNullOrWhiteSpace(question))
        {
            throw new ArgumentException("Input 'question' is required.");
        }

        var (runtime, binding) = DalsavikRuntimeFactory.CreateWithModelBinding(context.Config, context.Logger, context);
        // The question is required but the document reference is not, and it may be null.
        var documentRef = ReadString(context, "document", "itemId", "title", "documentRef");
        var result = await runtime.DocumentInteraction.AskAboutAsync(
            context.UserId,
            context.WorkspaceId,
            question,
            documentRef,
            cancellationToken).ConfigureAwait(false);

        return FromDocumentInteraction(result, binding);
    }

    public static async Task<Dictionary<string, object?>> ExtractAsync(
        NodeExecutionContext context,
        CancellationToken cancellationToken)
    {
        var (runtime, binding) = DalsavikRuntimeFactory.CreateWithModelBinding(context.Config, context.Logger, context);
        var documentRef = ReadString(context, "document", "itemId", "title", "documentRef");
        // The question is optional here and is passed through as null when absent.
        var question = ReadString(context, "question", "field", "message");
        var result = await runtime.DocumentInteraction.ExtractDataAsync(
            context.UserId,
            context.WorkspaceId,
            documentRef,
            question,
            cancellationToken).ConfigureAwait(false);

        return FromDocumentInteraction(result, binding);
    }

    public static Task<Dictionary<string, object?>> HealthAsync(
        NodeExecutionContext context,
        CancellationToken cancellationToken)
    {
        // The method runs synchronously and returns a completed Task, so a cancellation is
        // honoured only before the runtime is built.
        cancellationToken.ThrowIfCancellationRequested();
        var runtime = DalsavikRuntimeFactory.Create(context.Config, context.Logger);

        var models = runtime.Models.List();
        // ok depends only on the SQLite file existing. A missing files root shows up in the
        // message and filesRootExists but still reports ok=true.
        var sqliteExists = File.Exists(runtime.Config.SqlitePath);
        var filesRootExists = Directory.Exists(runtime.Config.FilesRoot);
        // The one-line summary repeats the main options so a single message field is enough for an
        // alert.
        var message = $"Memory Vault health: gpu={runtime.Options.GpuBackend} layers={runtime.Options.EffectiveGpuLayers} " +
            $"ocr={runtime.Options.OcrLanguages} lazyChat={runtime.Options.LazyChat} searchOnly={runtime.Options.SearchOnly} " +
            $"sqlite={(sqliteExists ? "ok" : "missing")} files={(filesRootExists ? "ok" : "missing")}.";

        return Task.FromResult(new Dictionary<string, object?>
        {
            ["ok"] = sqliteExists,
            ["gpuBackend"] = runtime.Options.GpuBackend,
            ["gpuLayerCount"] = runtime.Options.EffectiveGpuLayers,
            ["ocrLanguages"] = runtime.Options.OcrLanguages,
            ["replyLanguage"] = runtime.Options.ReplyLanguage,
            ["timeZone"] = runtime.Options.TimeZone.Id,
            ["lazyChat"] = runtime.Options.LazyChat,
            ["searchOnly"] = runtime.Options.SearchOnly,
            ["sqlitePath"] = runtime.Config.SqlitePath,
            ["filesRoot"] = runtime.Config.FilesRoot,
            ["sqliteExists"] = sqliteExists,
            ["filesRootExists"] = filesRootExists,
            ["models"] = models.Select(m => $"{m.Id} ({m.Role})").ToArray(),
            ["maxPdfOcrPages"] = runtime.Options.MaxPdfOcrPages,
            ["maxPdfOcrImagesPerPage"] = runtime.Options.MaxPdfOcrImagesPerPage,
            ["subject"] = sqliteExists ? "Memory Vault is healthy" : "Memory Vault index is missing",
            ["message"] = message,
        });
    }

    /// <summary>
    /// Whatever context.Get returns for the key list is converted with ToString, so non-string
    /// inputs arrive in their ToString form; for example, a boolean false becomes "False".
    /// </summary>
    internal static string? ReadString(NodeExecutionContext context, params string[] keys) =>
        context.Get(keys)?.ToString();

    private static Dictionary<string, object?> SearchOutputs(
        string query,
        IReadOnlyList<global::MemoryVault.Core.Models.RetrievalHit> hits)
    {
        // Hit order is kept throughout, so titles, ids and the hits array line up index by index.
        var titles = hits.Select(h => h.Item.Title).ToArray();
        // The paths drop hits without a file, so filePaths can be shorter than sourceTitles and is
        // not index-aligned with it.
        var paths = hits.Select(h => h.Item.FilePath).Where(p => !string.IsNullOrWhiteSpace(p)).ToArray()!;
        var sb = new StringBuilder();
        // The header plus one line per hit gives for example "Search 'rent': 1 hit(s).\n- Lease
        // (document)". The whole text is trimmed before it is returned.
        sb.AppendLine($"Search '{query}': {hits.Count} hit(s).");
        foreach (var hit in hits)
        {
            sb.AppendLine($"- {hit.Item.Title} ({hit.Item.Category})");
        }

        // A snippet falls back from the hit snippet to the item's extracted text, then to its
        // title, and Truncate cuts it to 280 characters.
        return new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["hasHits"] = hits.Count > 0,
            ["hitCount"] = hits.Count,
            ["sourceIds"] = hits.Select(h => h.Item.Id).ToArray(),
            ["sourceTitles"] = titles,
            ["filePaths"] = paths.ToArray(),
            ["hits"] = hits.Select(h => new Dictionary<string, object?>
            {
                ["id"] = h.Item.Id,
                ["title"] = h.Item.Title,
                ["category"] = h.Item.Category,
                ["filePath"] = h.Item.FilePath,
                ["fileKind"] = FileKinds.Describe(h.Item.FilePath ?? h.Item.Title),
                ["page"] = h.Page,
                ["snippet"] = Truncate(h.Snippet ?? h.Item.ExtractedText ?? h.Item.Title, 280),
                ["score"] = h.Score,
                ["reason"] = h.Reason,
            }).ToArray(),
            ["subject"] = hits.Count == 0 ? "No documents found" : $"Found {hits.Count} document(s)/photo(s)",
            ["message"] = sb.ToString().Trim(),
        };
    }

    /// <summary>
    /// Values from every key are merged, then blanks are removed and case-insensitive duplicates
    /// dropped, keeping the order in which ids first appear.
    /// </summary>
    private static IReadOnlyList<string> ReadStringList(NodeExecutionContext context, params string[] keys)
    {
        var found = new List<string>();
        foreach (var key in keys)
        {
            CollectPaths(context.Get(key), found);
        }

        return found
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Only existing files are kept. The single path comes first, so in Store it also ends up
    /// before list entries in ingest order.
    /// </summary>
    private static IEnumerable<string> ReadPaths(NodeExecutionContext context)
    {
        var found = new List<string>();

        // The single path is not split, so a value with ';' in it is checked as one file name.
        var filePath = ReadString(context, "filePath", "path", "sourcePath", "file");
        if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
        {
            found.Add(filePath!);
        }

        // List entries go through CollectPaths, so JSON arrays and strings separated by ';', '|'
        // or newlines all work. A list entry equal to the single path, ignoring case, is not added
        // twice.
        foreach (var path in EnumeratePaths(context.Get("filePaths", "paths", "files")))
        {
            if (File.Exists(path) && !found.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                found.Add(path);
            }
        }

        return found;
    }

    /// <summary>
    /// Works like ReadStringList but returns a lazy sequence, which AcknowledgeRemindersAsync
    /// materialises with ToList.
    /// </summary>
    private static IEnumerable<string> ReadIds(NodeExecutionContext context, params string[] keys)
    {
        var found = new List<string>();
        foreach (var key in keys)
        {
            CollectPaths(context.Get(key), found);
        }

        return found.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A wrapper that gives CollectPaths a fresh list, for callers reading a single input value.
    /// </summary>
    private static IEnumerable<string> EnumeratePaths(object? value)
    {
        var found = new List<string>();
        CollectPaths(value, found);
        return found;
    }

    /// <summary>
    /// Recursively flattens one input value into strings. Null and whitespace strings add nothing,
    /// and values that are neither strings nor collections, such as numbers, are ignored.
    /// </summary>
    private static void CollectPaths(object? value, List<string> found)
    {
        if (value is null || (value is string se && string.IsNullOrWhiteSpace(se)))
        {
            return;
        }

        // The string case must come before the IEnumerable check, because a string is itself
        // enumerable and would otherwise be walked character by character.
        if (value is string s)
        {
            // Workflow input fields are strings — support arrays by JSON or separators.
            if (s.StartsWith('['))
            {
                try
                {
                    // For example, "[\"a.pdf\",\"b.pdf\"]" yields two entries. Null array elements
                    // reach the null check in the recursive call and are skipped.
                    var items = JsonSerializer.Deserialize<string[]>(s) ?? [];
                    foreach (var item in items)
                    {
                        CollectPaths(item, found);
                    }

                    return;
                }
                catch (JsonException)
                {
                }
            }

            // Text starting with '[' that is not a valid string array falls through to here, so
            // "[x" becomes one entry. Commas are not separators, and "a.pdf; b.pdf|c.pdf" yields
            // three trimmed entries.
            foreach (var part in s.Split([';', '|', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                found.Add(part);
            }

            return;
        }

        // Lists and arrays recurse element by element. A dictionary yields key-value pairs, which
        // match neither branch and are ignored.
        if (value is System.Collections.IEnumerable enumerable)
        {
            foreach (var item in enumerable)
            {
                CollectPaths(item, found);
            }
        }
    }

    private static int? ReadInt(NodeExecutionContext context, string key)
    {
        var raw = context.Get(key);
        // A boxed int is used directly. Any other value is parsed from its ToString, so "12" works
        // but 3.5 or "abc" give null and the caller's default applies.
        if (raw is int i)
        {
            return i;
        }

        return int.TryParse(raw?.ToString(), out var parsed) ? parsed : null;
    }

    private static bool IsTruthy(object? value)
    {
        // Only a boxed boolean true counts here; the number 1 is not truthy, although the string
        // "1" is.
        if (value is bool b && b)
        {
            return true;
        }

        // The string must match exactly apart from case, so " true" with surrounding spaces is
        // false.
        return value is string s &&
            (s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1");
    }

    private static string ResolveExtractedText(global::MemoryVault.Core.Implementations.ConversationTurnResult turn)
    {
        // Preview text wins, then the OCR text nested under ocr.text, and anything else gives an
        // empty string rather than null.
        if (!string.IsNullOrWhiteSpace(turn.PreviewText))
        {
            return turn.PreviewText!;
        }

        if (turn.StructuredData is null)
        {
            return string.Empty;
        }

        // The OCR value must be a read-only dictionary holding a non-blank string under "text".
        // Any other shape is treated as having no text.
        if (turn.StructuredData.TryGetValue("ocr", out var ocr) && ocr is IReadOnlyDictionary<string, object?> ocrMap &&
            ocrMap.TryGetValue("text", out var text) && text is string ocrText && !string.IsNullOrWhiteSpace(ocrText))
        {
            return ocrText;
        }

        return string.Empty;
    }

    private static bool IsDueRemindersUtterance(string message)
    {
        // A whitespace-only message never matches, but callers have already replaced empty
        // messages or thrown before this is reached.
        var text = message.Trim();
        if (text.Length == 0)
        {
            return false;
        }

        // The match can be anywhere in the message thanks to word boundaries, and it includes
        // non-English phrasings. "please check my due reminders" matches, and so does any message
        // that contains "due reminder".
        return System.Text.RegularExpressions.Regex.IsMatch(
            text,
            @"\b(check\s+(my\s+)?due\s+reminders?|due\s+reminders?|what\s+reminders?\s+(are\s+)?due|list\s+due\s+reminders?|reminders?\s+due|poll\s+reminders?|verific[aă]\s+remindere|ce\s+remindere\s+(am|sunt)|remindere\s+(scadente|due))\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }

    private static bool IsAcknowledgeRemindersUtterance(string message)
    {
        var text = message.Trim();
        if (text.Length == 0)
        {
            return false;
        }

        // "mark as sent" on its own matches, so any chat text containing that phrase acknowledges
        // reminders instead of reaching the conversation service.
        return System.Text.RegularExpressions.Regex.IsMatch(
            text,
            @"\b(acknowledge\s+reminders?|mark\s+reminders?\s+(as\s+)?sent|mark\s+(as\s+)?sent|reminders?\s+sent|confirma\s+remindere|marcheaz[aă]\s+(ca\s+)?trimise)\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }

    private static bool HasUsefulStructuredData(IReadOnlyDictionary<string, object?>? data)
    {
        // Null or empty data is never useful.
        if (data is null || data.Count == 0)
        {
            return false;
        }

        // The flags count only as boxed boolean true, the same test that StoreAsync applies
        // inline.
        if (data.TryGetValue("hasFields", out var hf) && hf is true)
        {
            return true;
        }

        if (data.TryGetValue("hasOcr", out var ho) && ho is true)
        {
            return true;
        }

        // Otherwise the data counts as useful only if some key is outside the identity and
        // container keys. For example, {itemId, title, fields} is false, but adding "total" makes
        // it true.
        return data.Keys.Any(k => !k.Equals("itemId", StringComparison.OrdinalIgnoreCase)
            && !k.Equals("title", StringComparison.OrdinalIgnoreCase)
            && !k.Equals("category", StringComparison.OrdinalIgnoreCase)
            && !k.Equals("filePath", StringComparison.OrdinalIgnoreCase)
            && !k.Equals("fileKind", StringComparison.OrdinalIgnoreCase)
            && !k.Equals("hasFields", StringComparison.OrdinalIgnoreCase)
            && !k.Equals("hasOcr", StringComparison.OrdinalIgnoreCase)
            && !k.Equals("ocr", StringComparison.OrdinalIgnoreCase)
            && !k.Equals("fields", StringComparison.OrdinalIgnoreCase)
            && !k.Equals("documentType", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Pipeline-friendly top-level keys from a field bundle (strings, numbers, bools —
    /// never a plain .NET object that would serialize as [object Object] in templates).
    /// </summary>
    private static void MergeFieldOutputs(Dictionary<string, object?> outputs, IReadOnlyDictionary<string, object?>? structured)
    {
        if (structured is null)
        {
            return;
        }

        // documentType is copied even when there are no fields, so a classified document with no
        // extracted values still exposes its type.
        if (structured.TryGetValue("documentType", out var docType) && docType is not null)
        {
            outputs["documentType"] = docType;
        }

        // fields must be a read-only string-keyed dictionary. Any other shape, or an empty one, is
        // reported as hasFields=false with no field keys.
        if (!structured.TryGetValue("fields", out var fieldsObj) || fieldsObj is not IReadOnlyDictionary<string, object?> fields || fields.Count == 0)
        {
            outputs["hasFields"] = false;
            return;
        }

        // The whole bundle is kept under fields as well as spread out below, so templates can use
        // either form.
        outputs["fields"] = fields;
        outputs["hasFields"] = true;

        foreach (var pair in fields)
        {
            // Null values and reserved keys are skipped. The reserved check ignores case, but the
            // outputs dictionary uses the default comparer, so "Total" and "total" can both
            // appear.
            if (pair.Value is null || IsReservedPipelineKey(pair.Key))
            {
                continue;
            }

            outputs[pair.Key] = pair.Value;
        }

        // Common aliases used by invoice-style automation nodes.
        AliasField(outputs, fields, "totalAmount", "total", "amount", "cost");
        // Aliases run after the spread, so a canonical key already copied from fields is kept. The
        // generic field "number" is tried last for the invoice number.
        AliasField(outputs, fields, "invoiceNumber", "invoiceNo", "invoice_number", "number");
        AliasField(outputs, fields, "invoiceDate", "date", "issuedAt", "issueDate");
        AliasField(outputs, fields, "supplier", "vendor", "seller", "merchant");
    }

    /// <summary>
    /// Fills one canonical output key from fields only when it is missing or null. The canonical
    /// field is tried first, then the alternates in the order given. For example, with {amount:120,
    /// cost:90} and no total field, totalAmount becomes 120.
    /// </summary>
    private static void AliasField(
        Dictionary<string, object?> outputs,
        IReadOnlyDictionary<string, object?> fields,
        string canonical,
        params string[] alternates)
    {
        // An existing non-null output wins, so operation-level values and fields copied earlier
        // are never replaced by an alias.
        if (outputs.ContainsKey(canonical) && outputs[canonical] is not null)
        {
            return;
        }

        if (fields.TryGetValue(canonical, out var v) && v is not null)
        {
            outputs[canonical] = v;
            return;
        }

        foreach (var alt in alternates)
        {
            if (fields.TryGetValue(alt, out var av) && av is not null)
            {
                outputs[canonical] = av;
                return;
            }
        }
    }

    private static bool IsReservedPipelineKey(string key)
    {
        // These names keep the operation's own values, so a document field called message or title
        // cannot overwrite them.
        return key.Equals("ok", StringComparison.OrdinalIgnoreCase)
            || key.Equals("message", StringComparison.OrdinalIgnoreCase)
            || key.Equals("intent", StringComparison.OrdinalIgnoreCase)
            || key.Equals("answer", StringComparison.OrdinalIgnoreCase)
            || key.Equals("itemId", StringComparison.OrdinalIgnoreCase)
            || key.Equals("title", StringComparison.OrdinalIgnoreCase)
            || key.Equals("category", StringComparison.OrdinalIgnoreCase)
            || key.Equals("filePath", StringComparison.OrdinalIgnoreCase)
            || key.Equals("structuredData", StringComparison.OrdinalIgnoreCase)
            || key.Equals("extractedJson", StringComparison.OrdinalIgnoreCase)
            || key.Equals("extractedText", StringComparison.OrdinalIgnoreCase)
            || key.Equals("fields", StringComparison.OrdinalIgnoreCase)
            || key.Equals("modelSource", StringComparison.OrdinalIgnoreCase)
            || key.Equals("modelProfile", StringComparison.OrdinalIgnoreCase);
    }

    private static string? TryDue(global::MemoryVault.Core.Models.MemoryItem? item)
    {
        // Missing or blank metadata yields null without attempting a parse.
        if (item is null || string.IsNullOrWhiteSpace(item.Metadata))
        {
            return null;
        }

        try
        {
            // Metadata that is not valid JSON is swallowed by the catch below and treated as
            // having no due date.
            using var doc = JsonDocument.Parse(item.Metadata);
            if (doc.RootElement.TryGetProperty("dueDate", out var due))
            {
                // The value is returned as the raw string stored in metadata and is not parsed as
                // a date.
                return due.GetString();
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }

    private static Dictionary<string, object?> FromDocumentInteraction(
        DocumentInteractionResult result,
        ModelBindingSettings.Resolved binding)
    {
        // answer duplicates message so templates written for Query or Chat work unchanged. ok
        // equals found, so a document that is not found reports ok=false.
        var outputs = new Dictionary<string, object?>
        {
            ["ok"] = result.Found,
            ["found"] = result.Found,
            ["mode"] = result.Mode,
            ["message"] = result.Message,
            ["answer"] = result.Message,
            ["preview"] = result.PreviewText,
            ["hasPreview"] = !string.IsNullOrWhiteSpace(result.PreviewText),
            ["hasText"] = result.HasText,
            ["excerpts"] = result.Excerpts.ToArray(),
            ["itemId"] = result.Item?.Id,
            ["title"] = result.Item?.Title,
            ["category"] = result.Item?.Category,
            ["filePath"] = result.Item?.FilePath,
            ["modelSource"] = binding.Source,
            ["modelProfile"] = binding.Profile,
            ["needsModelDownload"] = binding.NeedsDownload,
        };

        // This is the same conditional download hint as in Search and Query, so all model-bound
        // document operations signal missing models alike.
        if (binding.NeedsDownload)
        {
            outputs["modelDownloadAction"] = "ensureModels";
        }

        return outputs;
    }

    private static string? MarkSent(string? metadata)
    {
        Dictionary<string, object?> root;
        try
        {
            // Blank metadata, or the JSON literal null, starts an empty object. Existing keys such
            // as dueDate are deserialized and written back unchanged.
            root = string.IsNullOrWhiteSpace(metadata)
                ? new Dictionary<string, object?>()
                : JsonSerializer.Deserialize<Dictionary<string, object?>>(metadata) ?? new Dictionary<string, object?>();
        }
        catch (JsonException)
        {
            // Metadata that is not a JSON object, including a JSON array, is kept as a string
            // under "raw" so the sent marker can still be added.
            root = new Dictionary<string, object?> { ["raw"] = metadata };
        }

        // Writing the status and timestamp again is harmless, so acknowledging twice only
        // refreshes notifiedAt.
        root["status"] = "sent";
        root["notifiedAt"] = DateTimeOffset.UtcNow.ToString("O");
        return JsonSerializer.Serialize(root);
    }

    private static string Truncate(string text, int max)
    {
        // Line breaks become spaces so a snippet stays on one line. With max 280, a 300-character
        // text comes back as 280 characters plus "…".
        var t = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return t.Length <= max ? t : t[..max] + "…";
    }
}
