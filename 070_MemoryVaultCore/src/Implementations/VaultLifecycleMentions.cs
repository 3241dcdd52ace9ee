/*
 * Recognizes vault management requests in English and Romanian chat messages with case-insensitive
 * regular expressions, and extracts names, note text and paths from them. The LooksLike and Wants
 * methods are yes/no intent tests. The Extract methods return the values a matched intent needs,
 * falling back to MemorySearchService.ExtractDocumentRef or PathMentions.ExtractAnnotationParts
 * when their own patterns miss. Extracted names go through CleanDoc. Every public method returns
 * false, null or a null pair on null, empty or whitespace input.
 */
using System.Text.RegularExpressions;

namespace MemoryVault.Core.Implementations;

public static class VaultLifecycleMentions
{
    /// <summary>
    /// Matches a verb-plus-note phrase anywhere in the message; ExtractUpdateNoteParts reuses this
    /// pattern to rewrite that phrase.
    /// </summary>
    private static readonly Regex UpdateNoteCue = new(
        @"\b(update (the )?note|edit (the )?note|change (the )?note|replace (the )?note|revise (the )?note|actualizeaz[aă] (nota|noti[țt]a)|modific[aă] (nota|noti[țt]a)|schimb[aă] (nota|noti[țt]a)|editeaz[aă] (nota|noti[țt]a)|înlocuie[sș]te (nota|noti[țt]a)|inlocuieste (nota|noti[țt]a))\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex DeleteNoteCue = new(
        @"\b(delete (the )?note|remove (the )?note|erase (the )?note|[șs]terge (nota|noti[țt]a)|elimin[aă] (nota|noti[țt]a))\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex DeleteDocumentCue = new(
        @"\b(delete (the )?(document|file|pdf|presentation|invoice|contract|photo)|remove (the )?(document|file|pdf|presentation|invoice|contract|photo)|erase (the )?(document|file)|[șs]terge (documentul|fi[șs]ierul|pdf-ul|factura|contractul|poza)|elimin[aă] (documentul|fi[șs]ierul))\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex DownloadCue = new(
        @"\b(download|save (a )?copy|copy (the )?(document|file)|export (the )?(document|file|pdf|presentation)|descarc[aă]|salveaz[aă] (o )?copie|copiaz[aă] (documentul|fi[șs]ierul)|export[aă] (documentul|fi[șs]ierul|pdf))\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex PermanentCue = new(
        @"\b(permanently|forever|hard[- ]?delete|definitiv|permanent|ireversibil)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex RestoreCue = new(
        @"\b(restore|undelete|bring back|put back|restaur[ae]az[aă]|recupereaz[aă]|scoate din (trash|cos|coș|gunoi))\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex ListTrashCue = new(
        @"\b(show trash|list trash|show deleted|list deleted|what's in (the )?trash|what is in (the )?trash|arat[aă] trash|arat[aă] cosul|arat[aă] coșul|ce e in trash|ce e în (trash|cos|coș)|documente [șs]terse|fi[șs]iere [șs]terse)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex ListCue = new(
        @"\b(list (my )?(documents|files|notes|items|vault)|show (my )?(documents|files|notes|vault)|what (documents|files|notes) do i have|what('?s| is) in (my )?vault|ce documente am|ce fi[șs]iere am|ce note am|arat[aă] (documentele|fi[șs]ierele|vault-ul|vaultul)|listeaz[aă]|inventarul)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex RenameCue = new(
        @"\b(rename|retitle|redenum[eē][șs]te|redenumește|schimb[aă] (titlul|numele))\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Anchored to the whole message, so "next." counts as confirmation but "yes please" does not;
    /// "more" and "next" are accepted as confirmations too.
    /// </summary>
    private static readonly Regex ConfirmCue = new(
        @"^\s*(yes|y|ok|okay|sure|confirm|confirmed|do it|proceed|continue|more|next|da|confirm[aă]|sigur|continu[aă]|mai\s+departe|urm[aă]toarele)\s*[.!]?\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex CancelCue = new(
        @"^\s*(no|n|cancel|never\s*mind|abort|stop|nu|anuleaz[aă]|renun[țt])\s*[.!]?\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Accepts a bare one- or two-digit number, optionally preceded by "note" and/or "#", such as
    /// "note #3" or "12"; a three-digit number fails.
    /// </summary>
    private static readonly Regex NotePickCue = new(
        @"^\s*(?:note\s*)?#?(?<n>\d{1,2})\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static bool LooksLikeUpdateNote(string message)
        => !string.IsNullOrWhiteSpace(message) && UpdateNoteCue.IsMatch(message);

    /// <summary>
    /// Returns false whenever the document-delete cue also matches, so "delete the note and remove
    /// the file" is treated as a document deletion.
    /// </summary>
    public static bool LooksLikeDeleteNote(string message)
        => !string.IsNullOrWhiteSpace(message)
           && DeleteNoteCue.IsMatch(message)
           && !DeleteDocumentCue.IsMatch(message);

    public static bool LooksLikeDeleteDocument(string message)
        => !string.IsNullOrWhiteSpace(message) && DeleteDocumentCue.IsMatch(message);

    public static bool LooksLikeDownload(string message)
        => !string.IsNullOrWhiteSpace(message) && DownloadCue.IsMatch(message);

    public static bool LooksLikeRestore(string message)
        => !string.IsNullOrWhiteSpace(message) && RestoreCue.IsMatch(message);

    public static bool LooksLikeListTrash(string message)
        => !string.IsNullOrWhiteSpace(message) && ListTrashCue.IsMatch(message);

    /// <summary>
    /// A message that matches the trash-listing cue is never treated as a plain listing.
    /// </summary>
    public static bool LooksLikeList(string message)
        => !string.IsNullOrWhiteSpace(message) && ListCue.IsMatch(message) && !ListTrashCue.IsMatch(message);

    public static bool LooksLikeRename(string message)
        => !string.IsNullOrWhiteSpace(message) && RenameCue.IsMatch(message);

    public static bool LooksLikeConfirm(string message)
        => !string.IsNullOrWhiteSpace(message) && ConfirmCue.IsMatch(message);

    public static bool LooksLikeCancel(string message)
        => !string.IsNullOrWhiteSpace(message) && CancelCue.IsMatch(message);

    public static int? TryParseNotePick(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return null;
        }

        var m = NotePickCue.Match(message);
        // With at most two digits int.TryParse cannot overflow; the number is returned as typed,
        // including 0.
        return m.Success && int.TryParse(m.Groups["n"].Value, out var n) ? n : null;
    }

    public static bool WantsPermanentDelete(string message)
        => !string.IsNullOrWhiteSpace(message) && PermanentCue.IsMatch(message);

    public static bool WantsNotesScope(string message)
        => !string.IsNullOrWhiteSpace(message)
           && Regex.IsMatch(message, @"\b(notes|notele|noti[țt]e)\b", RegexOptions.IgnoreCase);

    public static string? ExtractNoteHint(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return null;
        }

        // Takes 2 to 60 characters after a cue such as "that says" or "containing", stopping at a
        // colon, quote or newline. "delete the note that says buy milk." yields "buy milk" after
        // the trailing period is trimmed.
        var hint = Regex.Match(
            message,
            @"\b(?:that (?:says|mentions|about)|containing|despre|cu textul|care (?:zice|spune|con[țt]ine))\s+[""']?(?<hint>[^:""'\n]{2,60})",
            RegexOptions.IgnoreCase);

        return hint.Success ? hint.Groups["hint"].Value.Trim().Trim('"', '\'', ',', '.') : null;
    }

    public static string? ExtractRestoreRef(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return null;
        }

        // Captures the rest of the message after the verb and any optional noun and naming words.
        // "restore the file named report.pdf" gives "report.pdf". Cues such as "put back" are not
        // in this pattern and go to the fallback.
        var match = Regex.Match(
            message,
            @"\b(?:restore|undelete|bring back|restaur[ae]az[aă]|recupereaz[aă])\s+(?:the\s+)?(?:document|file|note|documentul|fi[șs]ierul|nota)?\s*(?:with\s+(?:the\s+)?(?:name|title)|named|called)?\s*[""']?(?<name>.+)$",
            RegexOptions.IgnoreCase);

        return match.Success ? CleanDoc(match.Groups["name"].Value) : MemorySearchService.ExtractDocumentRef(message);
    }

    public static (string? From, string? To) ExtractRenameParts(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return (null, null);
        }

        // The source name is matched greedily so the last "to/as/in" separator is used, and the
        // new name lazily so the closing quotes stay outside the names.
        var match = Regex.Match(
            message,
            @"\b(?:rename|retitle|redenum[eē]?[șs]?te|redenumește|schimb[aă] (?:titlul|numele)(?:\s+(?:pentru|la|for))?)\s+[""']?(?<from>.+)[""']?\s+(?:to|as|în|in|ca)\s+[""']?(?<to>.+?)[""']?\s*$",
            RegexOptions.IgnoreCase);

        // Only CleanDoc strips a colon suffix, so the new name keeps any colon in it. With the
        // input rename "Q1 notes" to "Q1 summary", the greedy source group picks up the closing
        // quote, CleanDoc trims it, and the result is ("Q1 notes", "Q1 summary").
        return match.Success
            ? (CleanDoc(match.Groups["from"].Value), match.Groups["to"].Value.Trim().Trim('"', '\'', '.', '!'))
            : (null, null);
    }

    public static (string? Document, string? Note) ExtractUpdateNoteParts(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return (null, null);
        }

        // Requires the form verb, note, preposition, document name, colon, new text. "update the
        // note for report.pdf: call back Monday" gives ("report.pdf", "call back Monday").
        var match = Regex.Match(
            message,
            @"\b(?:update|edit|change|replace|revise|actualizeaz[aă]|modific[aă]|schimb[aă]|editeaz[aă])\s+(?:the\s+)?(?:nota|noti[țt]a|note)\s+(?:for|on|to|about|pe|la|despre|pentru)\s+(?:the\s+)?(?:document|file|pdf|presentation)?\s*(?:with\s+(?:the\s+)?(?:name|title)|named|called)?\s*[""']?(?<doc>[^:""'\n]{1,80}?)[""']?\s*:\s*(?<body>.+)$",
            RegexOptions.IgnoreCase);

        if (match.Success)
        {
            return (CleanDoc(match.Groups["doc"].Value), CleanNote(match.Groups["body"].Value));
        }

        // Otherwise the matched update phrase is replaced with "add a note", and the result of
        // PathMentions.ExtractAnnotationParts on the rewritten message is returned as is.
        var stripped = UpdateNoteCue.Replace(message, "add a note");
        return PathMentions.ExtractAnnotationParts(stripped);
    }

    public static string? ExtractDeleteDocumentRef(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return null;
        }

        // First tries the explicit "document with the name X" form; the name stops at a colon,
        // quote, newline or comma, or after 80 characters.
        var match = Regex.Match(
            message,
            @"\b(?:document|file|pdf|presentation|invoice|contract|photo)\s+with\s+(?:the\s+)?(?:name|title)\s+[""']?(?<name>[^:""'\n,]{1,80})",
            RegexOptions.IgnoreCase);

        if (match.Success)
        {
            return CleanDoc(match.Groups["name"].Value);
        }

        // Next tries verb plus a required noun, where a question mark also ends the name. "delete
        // the file invoice-07.pdf?" gives "invoice-07.pdf", while "delete report.pdf" falls
        // through to the search-service fallback.
        var afterVerb = Regex.Match(
            message,
            @"\b(?:delete|remove|erase|[șs]terge|elimin[aă])\s+(?:the\s+)?(?:document|file|pdf|presentation|invoice|contract|photo|documentul|fi[șs]ierul)\s+(?:with\s+(?:the\s+)?(?:name|title)|named|called)?\s*[""']?(?<name>[^:""'\n?]{1,80})",
            RegexOptions.IgnoreCase);

        return afterVerb.Success ? CleanDoc(afterVerb.Groups["name"].Value) : MemorySearchService.ExtractDocumentRef(message);
    }

    public static string? ExtractDeleteNoteDocumentRef(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return null;
        }

        // Looks for the document after a note word and a preposition. "delete the note on file
        // budget.xlsx" gives "budget.xlsx".
        var onDoc = Regex.Match(
            message,
            @"\b(?:note|nota|noti[țt]a)\s+(?:for|on|about|pe|la|despre|pentru)\s+(?:the\s+)?(?:document|file)?\s*(?:with\s+(?:the\s+)?(?:name|title)|named|called)?\s*[""']?(?<name>[^:""'\n?]{1,80})",
            RegexOptions.IgnoreCase);

        if (onDoc.Success)
        {
            return CleanDoc(onDoc.Groups["name"].Value);
        }

        return MemorySearchService.ExtractDocumentRef(message);
    }

    public static (string? Document, string? Destination) ExtractDownloadParts(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return (null, null);
        }

        // The destination is found first and cut out of the message, along with any preposition it
        // leaves at the end. "download report.pdf to D:\Backup" becomes "download report.pdf",
        // with destination "D:\Backup".
        var destination = ExtractDestinationPath(message);
        var working = message;
        if (!string.IsNullOrWhiteSpace(destination))
        {
            working = working.Replace(destination, " ", StringComparison.OrdinalIgnoreCase);
            working = Regex.Replace(working, @"\b(?:to|into|at|pe|la|în|in)\s*$", "", RegexOptions.IgnoreCase).Trim();
        }

        string? doc = null;
        var withName = Regex.Match(
            working,
            @"\b(?:document|file|pdf|presentation)\s+with\s+(?:the\s+)?(?:name|title)\s+[""']?(?<name>[^:""'\n,]{1,80})",
            RegexOptions.IgnoreCase);
        if (withName.Success)
        {
            doc = CleanDoc(withName.Groups["name"].Value);
        }
        else
        {
            // The name is captured lazily, so an optional trailing preposition and closing quote
            // stay outside it.
            var afterVerb = Regex.Match(
                working,
                @"\b(?:download|export|descarc[aă]|export[aă]|copy|copiaz[aă]|save (?:a )?copy of)\s+(?:the\s+)?(?:documentul|fi[șs]ierul|document|file|pdf)?\s*(?:with\s+(?:the\s+)?(?:name|title)|named|called)?\s*[""']?(?<name>.+?)[""']?(?:\s+(?:to|into|at|pe|la|în|in))?\s*$",
                RegexOptions.IgnoreCase);
            if (afterVerb.Success)
            {
                doc = CleanDoc(afterVerb.Groups["name"].Value);
            }
            else
            {
                doc = MemorySearchService.ExtractDocumentRef(working);
            }
        }

        if (doc is not null)
        {
            // Whichever branch produced the name, a trailing preposition is removed and runs of
            // whitespace become single spaces.
            doc = Regex.Replace(doc, @"\s+(?:to|into|at|pe|la|în|in)\s*$", "", RegexOptions.IgnoreCase).Trim();
            doc = Regex.Replace(doc, @"\s+", " ").Trim();
        }

        // The destination is returned even when no document name was found.
        return (string.IsNullOrWhiteSpace(doc) ? null : doc, destination);
    }

    public static bool HasDestinationPath(string message) => ExtractDestinationPath(message) is not null;

    public static string? ExtractDestinationPath(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return null;
        }

        // Matches a path right after an English or Romanian preposition. A drive-letter path runs
        // to the next quote or line end, so it may contain spaces, while a slash-rooted path stops
        // at whitespace.
        var explicitPath = Regex.Match(
            message,
            @"\b(?:to|into|at|pe|la|în|in)\s+[""']?(?<path>[A-Za-z]:\\[^""'\r\n]+|/(?:[^""'\s]+/)*[^""'\s]*)[""']?",
            RegexOptions.IgnoreCase);
        if (explicitPath.Success)
        {
            return explicitPath.Groups["path"].Value.Trim().TrimEnd('.', ',', ';');
        }

        _ = PathMentions.ExtractExistingFilePaths(message).Count;
        // Without a preposition, takes the first drive-letter path in the message, stopping at
        // characters not allowed in Windows file names.
        var windowsFolder = Regex.Match(
            message,
            @"[""']?(?<path>[A-Za-z]:\\(?:[^""'\r\n:*?<>|]+\\)*[^""'\r\n:*?<>|]*)[""']?",
            RegexOptions.IgnoreCase);
        return windowsFolder.Success ? windowsFolder.Groups["path"].Value.Trim().TrimEnd('.', ',', ';') : null;
    }

    /// <summary>
    /// Strips quotes and separators, a leading noun such as "the file" or "documentul", a naming
    /// phrase, a leading "ul " and everything from the first colon on. "the file named Plan: draft"
    /// becomes "Plan".
    /// </summary>
    private static string CleanDoc(string doc)
    {
        var trimmed = doc.Trim().Trim('"', '\'', ',', ';');
        trimmed = Regex.Replace(trimmed, @"^(?:the\s+)?(?:documentul|fi[șs]ierul|document|file|pdf|presentation)\s+", "", RegexOptions.IgnoreCase).Trim();
        trimmed = Regex.Replace(trimmed, @"^(?:with\s+(?:the\s+)?(?:name|title)|named|called)\s+", "", RegexOptions.IgnoreCase).Trim();
        trimmed = Regex.Replace(trimmed, @"^ul\s+", "", RegexOptions.IgnoreCase).Trim();
        var colon = trimmed.IndexOf(':');
        // A colon at position 0 is kept, because cutting there would leave an empty name.
        if (colon > 0)
        {
            trimmed = trimmed[..colon].Trim();
        }

        return trimmed;
    }

    private static string CleanNote(string body)
    {
        var trimmed = body.Trim().Trim('"', '\'');
        // If stripping quotes leaves nothing, as with a body of only quotes, the trimmed original
        // is returned instead.
        return trimmed.Length >= 1 ? trimmed : body.Trim();
    }
}
