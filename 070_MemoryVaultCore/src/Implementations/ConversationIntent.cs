/*
 * Classifies one chat message into a single conversation kind, with optional title and category
 * hints, and builds the fixed reply and help texts. Parse trims the message and runs a fixed
 * sequence of detectors, and the first one that matches decides the kind, so the order settles any
 * overlap between phrasings. Apart from the reminder check, every detector is skipped when a file
 * is attached, so an attachment falls through to a Store result. The private regexes StoreCue,
 * AskCue and DocKind are shared by Parse and SuggestTitle. LooksLikeFieldCorrection relies on
 * ExtractFieldCorrection to decide whether a message corrects a field.
 */
using System.Text.RegularExpressions;
using MemoryVault.Core.Models;

namespace MemoryVault.Core.Implementations;

/// <summary>Lightweight intent detected from free-form chat input.</summary>
public sealed record ConversationIntent(
    ConversationKind Kind,
    string Message,
    string? SuggestedTitle,
    string? SuggestedCategory,
    bool HasAttachment);

public static class ConversationIntentParser
{
    /// <summary>
    /// Reminder phrasing is tested before the attachment gate, so a reminder sent with a file still
    /// yields Remind with category "reminder" rather than Store.
    /// </summary>
    public static ConversationIntent Parse(string message, bool hasAttachment)
    {
        // A null or whitespace-only message becomes the empty string here, and that is the only
        // input that can reach the Help result further down.
        var m = (message ?? string.Empty).Trim();

        if (ReminderIntent.TryParse(m, out _))
            return new ConversationIntent(ConversationKind.Remind, m, null, "reminder", hasAttachment);

        // Confirm and Cancel come before all the list, delete and store detectors, so a short
        // reply to a pending question is taken as the answer if those detectors accept it; moving
        // a check lower lets an earlier detector claim the message instead.
        if (!hasAttachment && VaultLifecycleMentions.LooksLikeConfirm(m))
            return new ConversationIntent(ConversationKind.Confirm, m, null, null, hasAttachment);

        if (!hasAttachment && VaultLifecycleMentions.LooksLikeCancel(m))
            return new ConversationIntent(ConversationKind.Cancel, m, null, null, hasAttachment);

        if (!hasAttachment && VaultLifecycleMentions.TryParseNotePick(m) is not null)
            return new ConversationIntent(ConversationKind.NotePick, m, null, null, hasAttachment);

        if (!hasAttachment && VaultLifecycleMentions.LooksLikeListTrash(m))
            return new ConversationIntent(ConversationKind.ListTrash, m, null, null, hasAttachment);

        if (!hasAttachment && VaultLifecycleMentions.LooksLikeRestore(m))
            return new ConversationIntent(ConversationKind.Restore, m, null, null, hasAttachment);

        if (!hasAttachment && VaultLifecycleMentions.LooksLikeRename(m))
            return new ConversationIntent(ConversationKind.Rename, m, null, null, hasAttachment);

        if (!hasAttachment && VaultLifecycleMentions.LooksLikeList(m))
            return new ConversationIntent(ConversationKind.List, m, null, null, hasAttachment);

        // Recent and structured listing sits after the plain List check and before Download, so a
        // message that both detectors accept becomes List.
        if (!hasAttachment && StructuredSearchFilters.LooksLikeRecentOrStructuredList(m))
            return new ConversationIntent(ConversationKind.Recent, m, null, null, hasAttachment);

        if (!hasAttachment && VaultLifecycleMentions.LooksLikeDownload(m))
            return new ConversationIntent(ConversationKind.Download, m, null, null, hasAttachment);

        if (!hasAttachment && VaultLifecycleMentions.LooksLikeDeleteDocument(m))
            return new ConversationIntent(ConversationKind.DeleteDocument, m, null, null, hasAttachment);

        // Note-related kinds (DeleteNote, UpdateNote and Annotate below) carry the category "note"
        // so later handling knows the target is a note, not a file.
        if (!hasAttachment && VaultLifecycleMentions.LooksLikeDeleteNote(m))
            return new ConversationIntent(ConversationKind.DeleteNote, m, null, "note", hasAttachment);

        if (!hasAttachment && VaultLifecycleMentions.LooksLikeUpdateNote(m))
            return new ConversationIntent(ConversationKind.UpdateNote, m, null, "note", hasAttachment);

        if (!hasAttachment && PathMentions.LooksLikeAnnotate(m))
            return new ConversationIntent(ConversationKind.Annotate, m, null, "note", hasAttachment);

        if (!hasAttachment && StructuredDocumentData.LooksLikeExtractRequest(m))
            return new ConversationIntent(ConversationKind.Extract, m, null, null, hasAttachment);

        // Field corrections are checked after Extract, so a message that the extract detector also
        // accepts is handled as Extract.
        if (!hasAttachment && LooksLikeFieldCorrection(m))
            return new ConversationIntent(ConversationKind.CorrectField, m, null, null, hasAttachment);

        if (!hasAttachment && PathMentions.LooksLikeStoreFromPath(m))
        {
            var batchPaths = PathMentions.ResolveIngestFilePaths(m, 100, null);
            // When no file path resolves, the first existing folder named in the message stands in
            // as the reference for the title.
            var first = batchPaths.FirstOrDefault() ?? PathMentions.ExtractExistingFolderPaths(m).FirstOrDefault();
            // Title choice, traced: one file "C:\docs\lease.pdf" gives "lease"; three files give
            // "3 files"; no files but the folder "C:\Invoices" gives "Invoices"; nothing resolved
            // falls back to SuggestTitle on the text.
            var suggested = batchPaths.Count == 1 && first is not null ? Path.GetFileNameWithoutExtension(first) :
                batchPaths.Count > 1 ? $"{batchPaths.Count} files" :
                first is null ? SuggestTitle(m, false) : Path.GetFileName(first);
            // The category comes from keywords in the text, defaulting to "document" because a
            // path store always concerns a file.
            return new ConversationIntent(ConversationKind.Store, m, suggested, SuggestCategory(m) ?? "document", hasAttachment);
        }

        if (!hasAttachment && DocumentInteractionService.IsPreviewRequest(m))
            return new ConversationIntent(ConversationKind.Preview, m, null, null, hasAttachment);

        if (!hasAttachment && DocumentInteractionService.IsSummarizeRequest(m))
            return new ConversationIntent(ConversationKind.Summarize, m, null, null, hasAttachment);

        // Both cues are computed once: wantsStore drives the Store branch, and wantsAsk drives the
        // Ask branch.
        var wantsStore = !string.IsNullOrEmpty(m) && StoreCue.IsMatch(m);
        var wantsAsk = !string.IsNullOrEmpty(m) && AskCue.IsMatch(m);

        // With an attachment this is always Store; the title comes from the accompanying text and
        // is null when that text is blank.
        if (hasAttachment)
            return new ConversationIntent(ConversationKind.Store, m, SuggestTitle(m, true), SuggestCategory(m), hasAttachment);

        // A message that opens with a question word asks about what was stored ("where did I save
        // my passport?") even though it names a store verb.
        if (wantsStore && !string.IsNullOrWhiteSpace(m) && AskCue.Match(m) is not { Success: true, Index: 0 })
            return new ConversationIntent(ConversationKind.Store, m, SuggestTitle(m), SuggestCategory(m) ?? "note", hasAttachment);

        // Anything with an ask cue, or at least 8 characters long, becomes Ask: "passport" (8
        // characters) is Ask, and "hello" (5) is still Ask through the last line.
        if (wantsAsk || m.Length >= 8)
            return new ConversationIntent(ConversationKind.Ask, m, null, null, hasAttachment);

        // Only an empty message gets here; a short non-empty one such as "hi" falls through to
        // Ask.
        if (string.IsNullOrWhiteSpace(m))
            return new ConversationIntent(ConversationKind.Help, m, null, null, hasAttachment);

        return new ConversationIntent(ConversationKind.Ask, m, null, null, hasAttachment);
    }

    /// <summary>
    /// Builds the confirmation text; ext is "note" for items without a file path, otherwise
    /// FileKinds.Describe's wording for that path. A duplicate prompts the user to answer yes or
    /// cancel.
    /// </summary>
    public static string FriendlyStored(MemoryItem item, bool duplicate)
    {
        var ext = string.IsNullOrWhiteSpace(item.FilePath) ? "note" : FileKinds.Describe(item.FilePath);
        return duplicate
            ? $"I already have that {ext} saved as \"{item.Title}\". Update metadata (category / extracted fields) from this save? Reply yes or cancel."
            : $"Got it — I saved your {ext} as \"{item.Title}\". You can ask me about it in plain language anytime.";
    }

    /// <summary>Matches corrections like "total is 500" or "not 650 but 500" for known fields.</summary>
    public static bool LooksLikeFieldCorrection(string message)
    {
        // A correction counts only when both a field and a non-blank value were extracted.
        if (string.IsNullOrWhiteSpace(message)) return false;
        var parsed = ExtractFieldCorrection(message);
        return !string.IsNullOrWhiteSpace(parsed.Field) && !string.IsNullOrWhiteSpace(parsed.Value);
    }

    /// <summary>Extracts (fieldKey, newValue) from natural language such as "total is 500", "CNP: 1990101123456", "not 650 but 500".</summary>
    public static (string? Field, string? Value) ExtractFieldCorrection(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return (null, null);
        // Needs a known field name, then at most 40 characters, then a linking word (is, e, este,
        // to, la), "=" or ":", then a value of up to 80 characters that a newline or comma ends.
        // So "the total is 500." gives value "500." (trimmed to "500"), and "total is 1,250" gives
        // "1".
        var m = System.Text.RegularExpressions.Regex.Match(message,
            @"\b(?<field>total|cost|amount|cnp|nationalId|iban|invoiceNumber|currency|vendor|expiryDate|documentNumber)\b.{0,40}?(?:\b(?:is|e|este|to|la)\b|=|:)\s*(?<val>[^\n,]{1,80})",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (m.Success)
        {
            var field = m.Groups["field"].Value;
            // "cnp" is folded into "nationalId" so both spellings update the same key; other field
            // names keep the casing the user typed, for example "Total".
            if (field.Equals("cnp", StringComparison.OrdinalIgnoreCase)) field = "nationalId";
            return (field, m.Groups["val"].Value.Trim().Trim('.', '!', '?'));
        }

        // The second form needs "not"/"nu", a number, at most 20 characters, then another number:
        // "not 650 but 500" yields ("total", "500"), and the old value is ignored.
        m = System.Text.RegularExpressions.Regex.Match(message, @"\b(?:not|nu)\s+(?<old>\d[\d.,]*)\b.{0,20}?\b(?<val>\d[\d.,]*)\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (m.Success)
            return ("total", m.Groups["val"].Value);

        return (null, null);
    }

    public static string HelpText() =>
        "Talk to me in plain language — your files stay private to you.\n" +
        "• \"Save C:\\docs\\lease.pdf — this is my apartment lease\"\n" +
        "• \"Save C:\\docs\\a.pdf, C:\\docs\\b.pdf\" (several paths)\n" +
        "• \"Save all files from C:\\Invoices\" / \"only pdf\" / \"containing invoice\"\n" +
        "• \"Save photos from C:\\Pics\" / \"save invoices from C:\\Docs\" / \"de tip contract\"\n" +
        "• \"What documents do I have?\" / \"Show trash\" / \"Last invoice\" / \"Facturi peste 500 lei\"\n" +
        "• \"What's in my lease about rent?\" / \"Summarize Pax\"\n" +
        "• \"Add a note on the lease: landlord called\" / \"Update the note on the lease: …\"\n" +
        "• \"Delete the note on the lease\" / \"Delete the document with name lease\" (asks to confirm)\n" +
        "• \"Restore lease\" / \"Rename lease to Apartment lease 2026\"\n" +
        "• \"Download the document with name lease to C:\\Temp\\lease.pdf\"\n" +
        "• \"Extract the data from my invoice\" / \"No, the total is 125\"\n" +
        "• \"Remind me to renew next Friday\" / voice notes (.wav/.mp3) when STT is configured\n" +
        "• \"Check due reminders\" / \"Acknowledge reminders\" (scheduled notify workflows)";

    /// <summary>
    /// Tries three sources in turn (an introducing phrase, the text with store cues removed, then a
    /// document-kind word) and keeps the first that gives a title of 3 to 80 characters.
    /// </summary>
    private static string? SuggestTitle(string text, bool fromAttachment = false)
    {
        // Blank text gives no title for an attachment and the generic "Note" for a typed note.
        if (string.IsNullOrWhiteSpace(text)) return fromAttachment ? null : "Note";
        // Takes everything after "this is my", "here is the" and similar phrases: "this is my
        // apartment lease" gives "apartment lease", capitalised to "Apartment lease".
        var intro = Regex.Match(text,
            @"\b(?:uite[,:\s]+)?(?:asta e|acesta e|this is|here'?s|here is|voici|hier ist|este es)\s+(?:my |the |our |mon |le |mein |der |mi |el )?(?<title>.+)$",
            RegexOptions.IgnoreCase);
        if (intro.Success)
        {
            var t = intro.Groups["title"].Value.Trim().Trim(':', '-', ',', '.', '!', '?');
            t = Regex.Replace(t, @"\s+", " ");
            if (t.Length is >= 3 and <= 80)
                return char.ToUpperInvariant(t[0]) + t[1..];
        }
        // Removing store cues turns "save lease renewal" into "Lease renewal"; "save it" leaves
        // "it", which is too short and goes on to DocKind.
        var cleaned = StoreCue.Replace(text, " ");
        cleaned = Regex.Replace(cleaned, @"\s+", " ").Trim().Trim(':', '-', ',', '.', '!', '?');
        if (cleaned.Length is >= 3 and <= 80)
            return char.ToUpperInvariant(cleaned[0]) + cleaned[1..];
        var match = DocKind.Match(text);
        // Last resort: a long message that mentions "invoice" gives "Invoice"; with no kind word
        // the title is null.
        return match.Success ? char.ToUpperInvariant(match.Value[0]) + match.Value[1..].ToLowerInvariant() : null;
    }

    /// <summary>
    /// The checks run in a fixed order and the first hit wins, so "photo of my passport" is
    /// "photo"; null means no keyword was found.
    /// </summary>
    private static string? SuggestCategory(string text)
    {
        if (Regex.IsMatch(text, @"\b(photo|image|picture|poz[aă]|foto)\b", RegexOptions.IgnoreCase)) return "photo";
        if (Regex.IsMatch(text, @"\b(passport|pa[sș]aport)\b", RegexOptions.IgnoreCase)) return "passport";
        if (Regex.IsMatch(text, @"\b(buletin|identity|id card|carte de identitate|cnp)\b", RegexOptions.IgnoreCase))
            return "identity";
        if (Regex.IsMatch(text, @"\b(invoice|receipt|bill|factur[aă]|chitan[țt]a)\b", RegexOptions.IgnoreCase)) return "invoice";
        if (Regex.IsMatch(text, @"\b(contract|lease|contractul)\b", RegexOptions.IgnoreCase)) return "contract";
        if (Regex.IsMatch(text, @"\b(document|pdf|file)\b", RegexOptions.IgnoreCase)) return "document";
        return null;
    }

    /// <summary>
    /// Matches store verbs and "this is my contract"-style phrases in several languages. Parse uses
    /// it to detect a store request, and SuggestTitle deletes its matches to leave the title words.
    /// </summary>
    private static readonly Regex StoreCue = new(
        @"\b(save|store|keep|remember|archive|file this|put this|add this|" +
        @"this is (my |the |our )?(contract|lease|invoice|receipt|photo|document|passport|warranty|bill)|" +
        @"here('?s| is) (my |the )?(contract|lease|invoice|receipt|photo|document)|" +
        @"salveaz[aă]|ține minte|tine minte|păstreaz[aă]|pastreaza|uite|asta e|acesta e|contractul|factura|chitan[țt]a|" +
        @"voici|c'?est (mon |le )?(contrat|facture|reçu)|hier ist|das ist (mein |der )?(vertrag|rechnung|beleg)|" +
        @"aquí (está|tienes)|este es (mi |el )?(contrato|recibo)|" +
        @"salva|conserva|questo è|questa è|guardar|isto é|este é|" +
        @"bewaar|dit is|" +
        @"zapisz|to jest|" +
        @"сохрани|это|" +
        @"збережи|це)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Besides the question words, any "?" matches. Parse checks only whether the first match
    /// starts at index 0, so "save my passport?" matches first at the trailing "?" and stays Store.
    /// </summary>
    private static readonly Regex AskCue = new(
        @"\b(what|where|when|which|who|how much|how many|find|search|show|look up|tell me|does my|did i|" +
        @"ce|cât|cat|unde|când|cand|care|cum|găsește|gaseste|caut[aă]|arată|arata|" +
        @"quel|combien|où|montre|cherche|" +
        @"was|wo|wann|wie viel|zeig|suche|" +
        @"qué|cuánto|dónde|busca|muestra|" +
        @"cosa|dove|quando|quanto|cerca|mostra|" +
        @"o que|onde|quando|quanto|procura|mostra|" +
        @"wat|waar|wanneer|zoek|toon|" +
        @"co|gdzie|kiedy|szukaj|pokaż|" +
        @"что|где|когда|найди|покажи|" +
        @"що|де|коли|знайди|покажи)\b|\?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Used only as SuggestTitle's last fallback, turning the first document-kind word into a
    /// capitalised title.
    /// </summary>
    private static readonly Regex DocKind = new(
        @"\b(contract|lease|invoice|receipt|passport|warranty|bill|photo|document|contract|factur[aă]|chitan[țt]a|garan[țt]ie|pașaport|pasaport)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
