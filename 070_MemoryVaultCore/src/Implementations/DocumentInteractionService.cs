/*
 * Resolves a user's document reference to one stored memory item and answers four kinds of request
 * about it: a preview of excerpts, a model-written summary, an answer to a question, and
 * rule-based field extraction. Preview, summary and extraction locate the item through
 * ResolveAsync, while asking runs the retriever over the question and takes its first source
 * instead. Preview, summary and ask fold in notes found by LoadLinkedNotesAsync, which follows
 * "note_on" and "annotates" relations. Every path returns a DocumentInteractionResult, and
 * NotFound builds the failure shape. Extraction is the only path that writes the item back to the
 * store.
 */
using System.Text.RegularExpressions;
using MemoryVault.Core.Abstractions;
using MemoryVault.Core.Configuration;
using MemoryVault.Core.Models;

namespace MemoryVault.Core.Implementations;

/// <summary>
/// Preview / ask / summarize / extract against one stored document (not chat).
/// </summary>
public sealed class DocumentInteractionService
{
    private readonly MemorySearchService _search;
    private readonly IModelProvider _model;
    private readonly IRetriever _retriever;
    private readonly IMemoryStore _store;
    private readonly IRelationStore _relations;
    private readonly IMemoryVaultLogger _logger;
    private readonly MemoryVaultRuntimeOptions _options;

    public DocumentInteractionService(
        MemorySearchService search,
        IModelProvider model,
        IRetriever retriever,
        IMemoryStore store,
        IRelationStore relations,
        IMemoryVaultLogger logger,
        MemoryVaultRuntimeOptions options)
    {
        _search = search;
        _model = model;
        _retriever = retriever;
        _store = store;
        _relations = relations;
        _logger = logger;
        _options = options;
    }

    /// <summary>
    /// Builds a plain-text preview without any model call. It requests 12 chunks, trims their
    /// snippets and drops blank ones, appends linked notes, joins everything with "---" separators
    /// and cuts the result to maxChars.
    /// </summary>
    public async Task<DocumentInteractionResult> PreviewAsync(
        string userId,
        string workspaceId,
        string documentRef,
        int maxChars = 4000,
        CancellationToken cancellationToken = default)
    {
        var item = await ResolveAsync(userId, workspaceId, documentRef, cancellationToken).ConfigureAwait(false);
        if (item == null)
        {
            return NotFound(documentRef, "preview");
        }

        var chunks = await _search.LoadDocumentChunksAsync(userId, workspaceId, item, topN: 12, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        var excerpts = chunks.Select(h => (h.Snippet ?? string.Empty).Trim()).Where(t => t.Length > 0).ToList();
        // The whole extracted text is used only when no chunk snippet survived, so a document with
        // indexed chunks never shows its full text here.
        if (excerpts.Count == 0 && !string.IsNullOrWhiteSpace(item.ExtractedText))
        {
            excerpts.Add(item.ExtractedText.Trim());
        }

        var notes = await LoadLinkedNotesAsync(userId, workspaceId, item.Id, cancellationToken).ConfigureAwait(false);
        foreach (var n in notes)
        {
            // Notes go after the document excerpts, so when the joined text exceeds maxChars the
            // cut at the end drops notes first.
            excerpts.Add("[Your note] " + n.Title + ": " + n.ExtractedText);
        }

        var preview = string.Join("\n\n---\n\n", excerpts);
        if (preview.Length > maxChars)
        {
            // Example: with maxChars 4000 and a 5000-char joined text, the preview is the first
            // 4000 chars plus an ellipsis.
            preview = preview[..maxChars] + "…";
        }

        // Note entries are never empty because of their prefix, so HasText is false only when
        // there are no excerpts and no notes.
        var hasText = preview.Length > 0;
        var message = hasText
            ? $"Preview of \"{item.Title}\" ({excerpts.Count} excerpt(s)):\n\n{preview}"
            : $"I found \"{item.Title}\" but there is little searchable text. Try reindex, then preview again.";

        _logger.Debug($"Preview item={item.Id} chars={preview.Length}");

        return new DocumentInteractionResult
        {
            Item = item,
            Mode = "preview",
            Message = message,
            PreviewText = preview,
            Excerpts = excerpts,
            HasText = hasText
        };
    }

    /// <summary>
    /// Requests 8 chunks and wraps each linked note as a hit with a fixed 0.95 score and a
    /// "note_on" reason, so the prompt builder treats notes like retrieved excerpts; the model is
    /// called once.
    /// </summary>
    public async Task<DocumentInteractionResult> SummarizeAsync(
        string userId,
        string workspaceId,
        string documentRef,
        CancellationToken cancellationToken = default)
    {
        var item = await ResolveAsync(userId, workspaceId, documentRef, cancellationToken).ConfigureAwait(false);
        if (item == null)
        {
            return NotFound(documentRef, "summary");
        }

        var chunks = await _search.LoadDocumentChunksAsync(userId, workspaceId, item, topN: 8, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        var noteChunks = (await LoadLinkedNotesAsync(userId, workspaceId, item.Id, cancellationToken).ConfigureAwait(false))
            .Select(n => new RetrievalHit { Item = n, Score = 0.95f, Reason = "note_on", Snippet = n.ExtractedText })
            .ToList();
        var all = chunks.Concat(noteChunks).ToList();
        // The model call is skipped when nothing has snippet text; a note with blank text counts
        // as blank here.
        if (all.Count == 0 || all.All(c => string.IsNullOrWhiteSpace(c.Snippet)))
        {
            return new DocumentInteractionResult
            {
                Item = item,
                Mode = "summary",
                Message = "I found \"" + item.Title + "\" but cannot summarize — no extracted text. Try reindex.",
                HasText = false
            };
        }

        var prompt = RagPrompt.BuildUserPrompt(
            "Summarize the document \"" + item.Title + "\" in clear paragraphs. Cover main topics and key points. Include any user notes that were attached.",
            all);
        // The reply-language instruction comes from the runtime options and is appended after the
        // fixed system text.
        var system = "You summarize one document from the excerpts. Write a useful summary of the content. Do not say you merely found the file." +
                     LanguageSupport.ReplyInstruction(_options.ReplyLanguage, item.Title);
        var text = await _model.GenerateAsync(system, prompt, cancellationToken).ConfigureAwait(false);

        // Chunks come before notes in the concatenation, so the preview shows the first three
        // non-blank chunk snippets before any note, capped at 2000 chars by Truncate.
        var preview = string.Join("\n\n", all.Select(c => c.Snippet).Where(s => !string.IsNullOrWhiteSpace(s)).Take(3));
        return new DocumentInteractionResult
        {
            Item = item,
            Mode = "summary",
            Message = text.Trim(),
            PreviewText = Truncate(preview, 2000),
            Excerpts = all.Select(c => c.Snippet ?? "").Where(s => s.Length > 0).ToArray(),
            HasText = true
        };
    }

    /// <summary>
    /// Does not call ResolveAsync: the document is whatever the retriever lists first for the
    /// question, and the retriever's answer becomes the message.
    /// </summary>
    public async Task<DocumentInteractionResult> AskAboutAsync(
        string userId,
        string workspaceId,
        string question,
        string? documentRef,
        CancellationToken cancellationToken = default)
    {
        var q = question.Trim();
        // The reference is appended only when the question carries no reference of its own that
        // ExtractDocumentRef detects, e.g. "what is the total?" with ref bill.pdf becomes: what is
        // the total? (document: "bill.pdf").
        if (!string.IsNullOrWhiteSpace(documentRef) && MemorySearchService.ExtractDocumentRef(q) == null)
        {
            q = q + " (document: \"" + documentRef + "\")";
        }

        var retrieval = await _retriever.RetrieveAsync(userId, workspaceId, q, cancellationToken).ConfigureAwait(false);
        var item = retrieval.Sources.FirstOrDefault();
        if (item == null)
        {
            // When documentRef is null the question text is echoed; an empty documentRef is passed
            // as is and is shown as "that document".
            return NotFound(documentRef ?? question, "ask");
        }

        var notes = await LoadLinkedNotesAsync(userId, workspaceId, item.Id, cancellationToken).ConfigureAwait(false);
        var answer = retrieval.Answer;
        // Notes are appended only when none seems reflected in the answer, a note counting as
        // reflected if its title or the first line of its text appears in the answer,
        // case-insensitively.
        if (notes.Count > 0 && !notes.Any(n => answer.Contains(n.Title, StringComparison.OrdinalIgnoreCase) ||
                                               (!string.IsNullOrWhiteSpace(n.ExtractedText) &&
                                                answer.Contains(n.ExtractedText.Split('\n', StringSplitOptions.None)[0], StringComparison.OrdinalIgnoreCase))))
        {
            // Each note is cut to 200 chars so a long note does not swamp the answer.
            var noteLines = string.Join("\n", notes.Select(n => "- " + n.Title + ": " + Truncate(n.ExtractedText ?? "", 200)));
            answer = answer.TrimEnd() + "\n\nYour notes on this document:\n" + noteLines;
        }

        // Preview, excerpts and HasText describe the retrieval hits only; appended notes do not
        // affect them.
        return new DocumentInteractionResult
        {
            Item = item,
            Mode = "ask",
            Message = answer,
            PreviewText = Truncate(string.Join("\n\n", retrieval.Hits.Select(h => h.Snippet).Where(s => !string.IsNullOrWhiteSpace(s)).Take(4)), 2000),
            Excerpts = retrieval.Hits.Select(h => h.Snippet ?? "").Where(s => s.Length > 0).ToArray(),
            HasText = retrieval.Hits.Any(h => !string.IsNullOrWhiteSpace(h.Snippet))
        };
    }

    /// <summary>
    /// Reads every relation of the document, keeps "note_on" and "annotates" links in either
    /// direction, loads the item at the other end, and keeps it only if it is not deleted and its
    /// category is "note". Each matching relation costs one store lookup.
    /// </summary>
    public async Task<IReadOnlyList<MemoryItem>> LoadLinkedNotesAsync(
        string userId,
        string workspaceId,
        string documentId,
        CancellationToken cancellationToken = default)
    {
        var links = await _relations.GetForItemAsync(userId, workspaceId, documentId, cancellationToken).ConfigureAwait(false);
        var notes = new List<MemoryItem>();
        foreach (var rel in links)
        {
            if (!string.Equals(rel.RelationType, "note_on", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(rel.RelationType, "annotates", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // If the document is the relation's target the note is the source, otherwise the
            // target; the id comparison ignores case.
            var noteId = string.Equals(rel.ToItemId, documentId, StringComparison.OrdinalIgnoreCase)
                ? rel.FromItemId
                : rel.ToItemId;
            if (string.IsNullOrWhiteSpace(noteId))
            {
                continue;
            }

            var note = await _store.GetByIdAsync(userId, workspaceId, noteId, cancellationToken).ConfigureAwait(false);
            if (note != null && !ItemLifecycle.IsDeleted(note)
                && string.Equals(note.Category, "note", StringComparison.OrdinalIgnoreCase))
            {
                notes.Add(note);
            }
        }

        // A note linked by two relations, e.g. one "note_on" and one "annotates", appears once;
        // the results are ordered newest first.
        return notes.GroupBy(n => n.Id).Select(g => g.First()).OrderByDescending(n => n.CreatedAt).ToList();
    }

    /// <summary>
    /// The steps run in a fixed order: unprotect the metadata with the configured key, run the
    /// extractor, merge, possibly change the category, pass the metadata through
    /// PrepareMetadataForStorage, persist, then read the fields back with the same key.
    /// </summary>
    public async Task<DocumentInteractionResult> ExtractDataAsync(
        string userId,
        string workspaceId,
        string documentRef,
        string? question,
        CancellationToken cancellationToken = default)
    {
        var item = await ResolveAsync(userId, workspaceId, documentRef, cancellationToken).ConfigureAwait(false);
        if (item == null)
        {
            return NotFound(documentRef, "extract");
        }

        item.Metadata = SensitiveDataProtector.UnprotectMetadataJson(item.Metadata, _options.SensitiveDataKeyBase64);
        var extraction = await new RuleBasedEntityExtractor().ExtractAsync(item, cancellationToken).ConfigureAwait(false);
        item.Metadata = RuleBasedEntityExtractor.MergeMetadata(item.Metadata, extraction);
        if (!string.IsNullOrWhiteSpace(extraction.SuggestedCategory))
        {
            // The extractor's suggested category overwrites the item's category, and that change
            // is saved by the update below.
            item.Category = extraction.SuggestedCategory!;
        }

        item.Metadata = SensitiveDataProtector.PrepareMetadataForStorage(item.Metadata, _options.SensitiveDataKeyBase64);
        await _store.UpdateAsync(userId, workspaceId, item, cancellationToken).ConfigureAwait(false);

        var fields = StructuredDocumentData.ReadFields(item, _options.SensitiveDataKeyBase64);
        string message;
        if (!string.IsNullOrWhiteSpace(question))
        {
            // When AnswerFieldQuestion returns null, the full readable field listing is used
            // instead.
            message = StructuredDocumentData.AnswerFieldQuestion(item, question, fields)
                      ?? StructuredDocumentData.FormatHumanReadable(item, fields);
        }
        else
        {
            message = StructuredDocumentData.FormatHumanReadable(item, fields);
        }

        return new DocumentInteractionResult
        {
            Item = item,
            Mode = "extract",
            Message = message,
            PreviewText = message,
            Excerpts = fields.Select(f => $"{f.Key}={f.Value}").ToArray(),
            HasText = fields.Count > 0
        };
    }

    /// <summary>
    /// Case-insensitive, word-bounded match over preview or show phrasings in several languages.
    /// "Can you preview bill.pdf" matches, but "show the file" does not, because "file" is not one
    /// of the allowed objects after show.
    /// </summary>
    public static bool IsPreviewRequest(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        return Regex.IsMatch(
            message,
            @"\b(preview|show\s+(me\s+)?(the\s+)?(text|content|document)|arat[aă]\s+(textul|con[țt]inutul)|previzualizare|vezi\s+text|zeige|montre|muestra|mostra|toon|pokaż|покажи)\b",
            RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Matches whole words only. "tl;dr of the report" matches, but "summarized" does not, since a
    /// word boundary must follow "summarize".
    /// </summary>
    public static bool IsSummarizeRequest(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        return Regex.IsMatch(
            message,
            @"\b(summar(?:y|ise|ize)|sumar|rezumat|tl;dr|pe\s+scurt|zusammenfassung|résumé|resumen|riepilogo|resumo|samenvatting|podsumowanie|кратко|резюме)\b",
            RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Tries the document reference, then an item id, and returns null when neither matches. With a
    /// blank reference it falls back to the newest file-backed item among the first 30 non-deleted items returned.
    /// </summary>
    private async Task<MemoryItem?> ResolveAsync(
        string userId,
        string workspaceId,
        string documentRef,
        CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(documentRef))
        {
            // Up to 3 matches are requested and the first one wins.
            var byFile = await _search.FindByDocumentRefAsync(userId, workspaceId, documentRef, 3, cancellationToken)
                .ConfigureAwait(false);
            if (byFile.Count > 0)
            {
                return byFile[0];
            }

            // Next the trimmed reference is tried as an item id, and deleted items are rejected.
            var byId = await _store.GetByIdAsync(userId, workspaceId, documentRef.Trim(), cancellationToken).ConfigureAwait(false);
            if (byId != null && !ItemLifecycle.IsDeleted(byId))
            {
                return byId;
            }

            // A non-blank reference that matches nothing returns null here and never reaches the
            // recent-file fallback.
            return null;
        }

        // This fallback runs only for a blank reference and resolves to the most recent file.
        var items = await _store.QueryAsync(
                userId,
                workspaceId,
                new MemoryQuery { TopN = 30, Deleted = DeletedItemsFilter.Exclude },
                cancellationToken)
            .ConfigureAwait(false);

        // If none of the 30 items has a file path, the result is null and callers report "that
        // document" as not found.
        return items.Where(i => !string.IsNullOrWhiteSpace(i.FilePath))
            .OrderByDescending(i => i.CreatedAt)
            .FirstOrDefault();
    }

    /// <summary>
    /// The placeholder item carries only the quoted reference as its title, so callers always get a
    /// non-null Item; Found = false marks the failure.
    /// </summary>
    private static DocumentInteractionResult NotFound(string documentRef, string mode)
    {
        var name = string.IsNullOrWhiteSpace(documentRef) ? "that document" : "\"" + documentRef + "\"";
        return new DocumentInteractionResult
        {
            Item = new MemoryItem { Title = name },
            Mode = mode,
            Message = "I could not find " + name + " in your vault. Store it first, or pass the file name / path.",
            Found = false,
            HasText = false
        };
    }

    /// <summary>
    /// Carriage returns become spaces before trimming, and the length check runs on the trimmed
    /// text: a 2500-char text with max 2000 yields 2000 chars plus an ellipsis.
    /// </summary>
    private static string Truncate(string text, int max)
    {
        var t = text.Replace('\r', ' ').Trim();
        return t.Length <= max ? t : t[..max] + "…";
    }
}
