/*
 * Reads free-form chat text (mostly English and Romanian, with cue words in several other
 * languages) to find filesystem paths, ingest filters and note annotations. Path candidates come
 * from four regexes, are trimmed word by word until they name something that exists on disk, and
 * are then returned directly or expanded into folder listings. Those listings are filtered by
 * extension, name tokens and photo/document flags parsed from the same message. The paging methods
 * call ResolveIngestFilePaths with a cap just above the requested slice and cut the sorted result,
 * so each call rescans from the start and keeps no state between calls. Annotation parsing tries
 * looser and looser patterns to split a message into a document label and a note body.
 */
using System.Text.RegularExpressions;
using MemoryVault.Core.Implementations;

namespace MemoryVault.Core.Implementations;

/// <summary>Resolve Windows/Unix paths and folders mentioned in natural-language chat.</summary>
public static class PathMentions
{
    /// <summary>Default cap per chat turn for directory-wide ingest.</summary>
    public const int DefaultMaxIngestFiles = 100;

    /// <summary>Max files returned per resolve call (each turn can resume from cursor).</summary>
    public const int IngestScanCap = 500;

    /// <summary>
    /// Tries four strategies from strictest to loosest and returns the first that matches. On the
    /// last fallback the document and the note are found independently, so either may be null.
    /// </summary>
    public static (string? Document, string? Note) ExtractAnnotationParts(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return (null, null);

        // Needs a note verb, a preposition, an optional document noun and an explicit naming
        // phrase, then a colon before the body. Example: "add a note to the file named Lease 2:
        // renew in May" gives doc "Lease 2" and body "renew in May". The lazy doc group stops at a
        // colon, quote or newline and holds at most 80 characters.
        var m = Regex.Match(
            message,
            @"\b(?:add (?:a )?note|write (?:a )?note|attach (?:a )?note|adaug[aă] (?:o )?not[iī]?[tăa]|noteaz[aă])\s+(?:for|on|to|about|pe|la|despre|pentru)\s+(?:the\s+)?(?:document|file|pdf|presentation|invoice|contract|photo)?\s*(?:with\s+(?:the\s+)?(?:name|title)|named|called|intitulat[aă]?)\s+[""']?(?<doc>[^:\""'\n]{1,80}?)[""']?\s*:\s*(?<body>.+)$",
            RegexOptions.IgnoreCase);
        if (m.Success)
            return (CleanDoc(m.Groups["doc"].Value), CleanNote(m.Groups["body"].Value));

        // Drops the naming phrase and also accepts a bare "note" or "annotate". The doc group here
        // needs at least 2 characters.
        m = Regex.Match(
            message,
            @"\b(?:add (?:a )?note|write (?:a )?note|note|adaug[aă] (?:o )?not[iī]?[tăa]|noteaz[aă]|annotate)\s+(?:for|on|to|about|pe|la|despre|pentru)\s+(?:the\s+)?(?:document|file|pdf)?\s*[""']?(?<doc>[^:\""'\n]{2,80}?)[""']?\s*:\s*(?<body>.+)$",
            RegexOptions.IgnoreCase);
        if (m.Success)
        {
            var doc = CleanDoc(m.Groups["doc"].Value);
            doc = Regex.Replace(doc, @"^(?:with\s+(?:the\s+)?(?:name|title)|named|called)\s+", "", RegexOptions.IgnoreCase).Trim();
            return (doc, CleanNote(m.Groups["body"].Value));
        }

        // Matches a document given "with the name/title" when there is no colon structure. The
        // label ends at a comma, colon, quote or newline, so the body has to be searched for
        // separately and may be null.
        var namePick = Regex.Match(
            message,
            @"\b(?:document|file|pdf|presentation)\s+with\s+(?:the\s+)?(?:name|title)\s+[""']?(?<doc>[^:\""'\n,]{1,80})",
            RegexOptions.IgnoreCase);
        if (namePick.Success)
        {
            var doc = CleanDoc(namePick.Groups["doc"].Value);
            var body = ExtractNoteBody(message);
            return (doc, body);
        }

        // Last resort: the document reference comes from MemorySearchService and the body from
        // ExtractNoteBody, each on its own.
        var fallbackDoc = MemorySearchService.ExtractDocumentRef(message);
        var fallbackBody = ExtractNoteBody(message);
        return (fallbackDoc, fallbackBody);
    }

    /// <summary>
    /// True only when a store/import cue appears and at least one mentioned path resolves to an
    /// existing file or folder. The cue is checked first, so messages without one never touch the
    /// disk.
    /// </summary>
    public static bool LooksLikeStoreFromPath(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return false;
        if (!StoreFromPathCue.IsMatch(message)) return false;
        return ExtractExistingFilePaths(message).Count > 0 || ExtractExistingFolderPaths(message).Count > 0;
    }

    /// <summary>
    /// Checks only the cue words; it does not require a document or a body to be extractable.
    /// </summary>
    public static bool LooksLikeAnnotate(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return false;
        return AnnotateCue.IsMatch(message);
    }

    /// <summary>
    /// First page of matching files plus whether more exist beyond the scan window.
    /// </summary>
    public static (IReadOnlyList<string> ToImport, IReadOnlyList<string> ScanRemainder, bool More) ResolveIngestPage(
        string? message,
        int take = DefaultMaxIngestFiles,
        int scanCap = IngestScanCap,
        IngestPathPolicy? policy = null)
    {
        // Unlike ResolveIngestBatch, this always starts from the first file. ScanRemainder holds
        // the files the scan found beyond the page.
        take = Math.Clamp(take, 1, IngestScanCap);
        // The scan window is forced above the page size so one extra file can show that more
        // exist. Example: take = 100 with the default scanCap gives a window of 500, take = 500
        // gives 501.
        scanCap = Math.Clamp(Math.Max(scanCap, take + 1), take + 1, Math.Max(take + 1, IngestScanCap));

        var ordered = ResolveIngestFilePaths(message, scanCap, policy);
        var toImport = ordered.Take(take).ToList();
        var remainder = ordered.Skip(take).ToList();
        // The window is at least take + 1, so reaching it means at least one file lies past the
        // page.
        var more = ordered.Count >= scanCap;
        return (toImport, remainder, more);
    }

    /// <summary>Next slice after <paramref name="skip" /> (scans deeper each call, capped).</summary>
    public static (IReadOnlyList<string> Batch, bool More) ResolveIngestBatch(
        string? message,
        int skip = 0,
        int take = DefaultMaxIngestFiles,
        IngestPathPolicy? policy = null)
    {
        // A negative skip is treated as 0.
        skip = Math.Max(0, skip);
        take = Math.Clamp(take, 1, IngestScanCap);
        // Example: skip = 200 and take = 100 scan up to 301 files. The batch is files 201 to 300,
        // and more is true when a 301st exists. Each call rescans from the start, so the cost
        // grows with skip.
        var scanCap = skip + take + 1;
        var ordered = ResolveIngestFilePaths(message, scanCap, policy);
        var batch = ordered.Skip(skip).Take(take).ToList();
        var more = ordered.Count > skip + take;
        return (batch, more);
    }

    /// <summary>
    /// Infer Memory Vault category for a file picked up from disk (filename kind guesses first,
    /// then chat hints like "save all invoices").
    /// </summary>
    public static string InferCategoryForFile(string filePath, IngestFilters filters)
    {
        // Images are always "photo", and so is every file when the message asked for photos. This
        // happens before any name or hint check.
        if (filters.PhotosOnly || FileKinds.IsImage(filePath))
            return "photo";

        var name = Path.GetFileNameWithoutExtension(filePath) ?? "";
        // Filename synonyms win over the chat hint, so "factura_03.pdf" is "invoice" even if the
        // message said "save all contracts". Categories are tried in order and the first substring
        // hit wins: "invoice_contract" is "invoice".
        foreach (var (cat, synonyms) in DocumentKindSynonyms())
        {
            if (synonyms.Any(s => name.Contains(s, StringComparison.OrdinalIgnoreCase)))
                return cat;
        }

        // The hint from ExtractIngestFilters applies only when the file name gives no kind;
        // otherwise FileKinds decides from the path.
        if (!string.IsNullOrWhiteSpace(filters.CategoryHint))
            return filters.CategoryHint!;

        return FileKinds.InferCategory(filePath);
    }

    /// <summary>
    /// Holds the same lists MapDocumentKind returns, without the photo kind.
    /// </summary>
    private static IEnumerable<(string Category, string[] Synonyms)> DocumentKindSynonyms()
    {
        yield return ("invoice", ["invoice", "factur", "receipt", "chitan"]);
        yield return ("contract", ["contract", "lease", "chirie", "rental"]);
        yield return ("passport", ["passport", "pasaport", "pașaport"]);
        yield return ("identity", ["buletin", "identity", "cnp", "idcard", "id-card"]);
    }

    /// <summary>Resolve explicit file paths and every file inside mentioned folders (recursive, filtered).</summary>
    public static IReadOnlyList<string> ResolveIngestFilePaths(
        string? message,
        int maxFiles = DefaultMaxIngestFiles,
        IngestPathPolicy? policy = null)
    {
        // A blank message gives an empty list without touching the disk.
        if (string.IsNullOrWhiteSpace(message))
            return Array.Empty<string>();

        // A cap below 1 is raised to 1 rather than rejected; a batch scans past its skip, so the
        // cap may exceed the 500 files a call returns.
        maxFiles = Math.Max(maxFiles, 1);
        // Filters come from the same message, so a folder path and "only pdf" in one sentence
        // combine.
        var filters = ExtractIngestFilters(message);
        var ordered = new List<string>();
        // Deduplicates case-insensitively across explicit files and folder listings, so a file
        // that is both named and inside a named folder appears once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Candidates arrive in pattern order (Windows file, Windows any, Unix file, Unix any),
        // already existing and deduplicated.
        foreach (var raw in ExtractPathCandidates(message))
        {
            try
            {
                var full = Path.GetFullPath(raw);
                // A disallowed folder is skipped whole; files found inside allowed folders are
                // still validated one by one below.
                if (policy != null && !policy.IsPathAllowed(full))
                    continue;

                if (File.Exists(full))
                {
                    // Explicit files pass through the same validation and filters as folder
                    // contents, so "C:\a\b.png" is dropped if the message also says "only pdf".
                    if (policy != null && !policy.TryValidateFile(full, out _))
                        continue;
                    if (PassesFilter(full, filters) && seen.Add(full))
                        ordered.Add(full);
                    continue;
                }

                // Skips a candidate that no longer exists as either a file or a folder.
                if (!Directory.Exists(full)) continue;

                // Unreadable subfolders are skipped; hidden ones are still scanned.
                var option = new EnumerationOptions { RecurseSubdirectories = filters.Recursive, IgnoreInaccessible = true, AttributesToSkip = 0 };
                IEnumerable<string> files;
                try
                {
                    // Enumeration is lazy, so only errors raised when the scan starts are caught
                    // here. Files come in name order, so a smaller cap keeps a prefix of a larger
                    // one and batches resume where the last one stopped.
                    files = Directory.EnumerateFiles(full, "*", option).Order(StringComparer.OrdinalIgnoreCase);
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
                {
                    continue;
                }

                // Files are validated and filtered as the lazy enumeration is consumed, so the cap
                // check below stops a large folder early.
                foreach (var file in files)
                {
                    if (policy != null && !policy.TryValidateFile(file, out _))
                        continue;
                    if (!PassesFilter(file, filters)) continue;
                    if (!seen.Add(file)) continue;
                    ordered.Add(file);
                    if (ordered.Count >= maxFiles)
                    {
                        // The early return sorts too, so both exits hand back the same ordering.
                        // The kept files are the first in name order of each folder.
                        ordered.Sort(StringComparer.OrdinalIgnoreCase);
                        return ordered;
                    }
                }
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
            }

            // Also stops once an explicit file fills the cap, so no later candidate is opened.
            if (ordered.Count >= maxFiles)
                break;
        }

        // The sort covers the whole list, so explicit files and folder files are interleaved by
        // full path rather than kept in mention order.
        ordered.Sort(StringComparer.OrdinalIgnoreCase);
        return ordered;
    }

    /// <summary>Parse "only pdf", "*.png", "extension: .docx", "type of invoices / poze" hints.</summary>
    public static IngestFilters ExtractIngestFilters(string? message)
    {
        // Empty filters: no extension or name restriction, no photo or document mode, not
        // recursive.
        if (string.IsNullOrWhiteSpace(message))
            return new IngestFilters(Array.Empty<string>(), Array.Empty<string>(), null, false, false, false);

        var exts = new List<string>();
        var names = new List<string>();

        // Normalises a raw token by trimming, dropping a leading '*', lowercasing and adding a
        // dot. Example: "*.PDF" becomes ".pdf".
        void AddExt(string raw)
        {
            var e = raw.Trim().TrimStart('*').Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(e)) return;
            if (!e.StartsWith('.'))
                e = "." + e;
            // Only known extensions are kept. A plural such as "pdfs" is read as ".pdf"; a word
            // caught by "only the" becomes ".the" and is dropped here.
            if (!KnownExtensions.Contains(e) && e.EndsWith('s') && KnownExtensions.Contains(e[..^1]))
                e = e[..^1];
            if (!KnownExtensions.Contains(e)) return;
            // Skips repeats, so extensions keep the order they were first mentioned.
            if (!exts.Contains(e, StringComparer.OrdinalIgnoreCase))
                exts.Add(e);
        }

        // Trims quotes and punctuation, then cuts at the first following filter word, so "report
        // only pdf" keeps "report". Names shorter than 2 characters are dropped.
        void AddName(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return;
            var t = raw.Trim().Trim('"', '\'', '.', ';', ',');
            t = Regex.Replace(t, @"\s+(?:only|files|documents|recursively|from|in|to|pe|din|fi[șs]iere|documente|photos?|poze)\b.*$", "", RegexOptions.IgnoreCase).Trim();
            if (t.Length < 2) return;
            if (!names.Contains(t, StringComparer.OrdinalIgnoreCase))
                names.Add(t);
        }

        // Glob form such as "*.png".
        foreach (Match m in Regex.Matches(message, @"\*\.([A-Za-z0-9]{1,8})\b", RegexOptions.IgnoreCase))
            AddExt(m.Groups[1].Value);

        // Explicit form such as "extension: docx" or "ext=.pdf".
        foreach (Match m in Regex.Matches(
                     message,
                     @"\b(?:extension|extensie|ext)\s*[:=]\s*\.?([A-Za-z0-9]{1,8})\b",
                     RegexOptions.IgnoreCase))
            AddExt(m.Groups[1].Value);

        // The greedy group takes the whole of "pngs", so the optional s matches nothing and AddExt
        // removes the plural.
        foreach (Match m in Regex.Matches(
                     message,
                     @"\b(?:only|just|doar|numai)\s+\.?([A-Za-z0-9]{1,8})s?\b",
                     RegexOptions.IgnoreCase))
            AddExt(m.Groups[1].Value);

        // Form such as "pdf files" or "docx documente".
        foreach (Match m in Regex.Matches(
                     message,
                     @"\b\.?(pdf|png|jpe?g|webp|gif|docx?|xlsx?|pptx?|txt|csv|zip)\s+(?:files|documents|fi[șs]iere|documente)\b",
                     RegexOptions.IgnoreCase))
            AddExt(m.Groups[1].Value);

        // Lists like "only pdf, docx and xlsx" hold 2 to 7 items. Re-splitting them also yields
        // joining words such as "and", which AddExt drops as unknown extensions.
        var onlyList = Regex.Match(
            message,
            @"\b(?:only|doar|numai|filter(?:ed)?(?:\s+by)?|extension|extensie)\s+((?:\.?[A-Za-z0-9]{1,8})(?:\s*(?:,|and|și|si|/|\+)\s*\.?[A-Za-z0-9]{1,8}){1,6})\b",
            RegexOptions.IgnoreCase);
        if (onlyList.Success)
        {
            foreach (Match m in Regex.Matches(onlyList.Groups[1].Value, @"\.?([A-Za-z0-9]{1,8})"))
                AddExt(m.Groups[1].Value);
        }

        // Name and kind hints are matched against a copy with paths removed, so a folder like
        // "D:\poze\invoices" does not turn on the photo or invoice filters. The extension and
        // recursion patterns still read the raw message.
        var scrubbed = ScrubPathsForFilters(message);
        foreach (Match m in Regex.Matches(
                     scrubbed,
                     @"\b(?:named|called|containing|contains|name\s+contains|filename|with\s+name|cu\s+numele|care\s+con[țt]in(?:e)?(?:\s+[îi]n\s+nume)?|con[țt]in(?:e)?\s+[îi]n\s+nume|cu\s+(?<early>[A-Za-z0-9_-]{2,40})\s+[îi]n\s+nume|nume)\s+[""']?(?<name>[^""'\n,]{2,60})",
                     RegexOptions.IgnoreCase))
        {
            // For "cu factura in nume" the early group holds "factura"; the trailing name group is
            // added as well.
            if (m.Groups["early"].Success)
                AddName(m.Groups["early"].Value);
            AddName(m.Groups["name"].Value);
        }

        // Example: "that contain 2024 in the name" adds the token "2024".
        var containsNamed = Regex.Match(
            scrubbed,
            @"\b(?:that\s+contain|which\s+contain|care\s+(?:au|con[țt]in))\s+[""']?(?<name>[A-Za-z0-9_-]{2,40})[""']?\s+(?:in\s+(?:the\s+)?(?:file\s+)?name|[îi]n\s+nume)\b",
            RegexOptions.IgnoreCase);
        if (containsNamed.Success)
            AddName(containsNamed.Groups["name"].Value);

        // Only the first "*stem*" is used; "*invoice*" adds "invoice".
        var starStem = Regex.Match(scrubbed, @"\*(?<stem>[A-Za-z0-9][^\\/\s*]{1,40})\*", RegexOptions.IgnoreCase);
        if (starStem.Success)
            AddName(starStem.Groups["stem"].Value);

        // Any photo word left in the scrubbed text turns on photo mode.
        var photosOnly = Regex.IsMatch(
            scrubbed,
            @"\b(photos?|images?|pictures?|poze|poz[aă]|fotografii|foto|imagini)\b",
            RegexOptions.IgnoreCase);

        var documentsOnly = !photosOnly && Regex.IsMatch(
            scrubbed,
            @"\b(office\s+documents?|pdf\s+documents?|non[- ]?image|f[aă]r[aă]\s+poze|doar\s+documente(?:le)?(?:\s+(?:pdf|text|office))?)\b",
            RegexOptions.IgnoreCase);

        string? categoryHint = null;
        // A kind word sets the category hint. With no explicit extension it also excludes images.
        // Example: "save all invoices from D:\scan" gives hint "invoice" and documentsOnly.
        if (TryExtractDocumentKind(scrubbed, out var kind, out var kindSynonyms))
        {
            categoryHint = kind;
            if (string.Equals(kind, "photo", StringComparison.OrdinalIgnoreCase))
                photosOnly = true;
            if (exts.Count == 0 && !photosOnly)
                documentsOnly = true;
        }

        // Image extensions are appended to any found earlier; PassesFilter still rejects
        // non-images through PhotosOnly.
        if (photosOnly)
        {
            categoryHint ??= "photo";
            foreach (var imgExt in new[] { ".png", ".jpg", ".jpeg", ".webp", ".gif", ".bmp", ".tif", ".tiff" })
                AddExt(imgExt);
        }

        // Recursion into subfolders is opt-in.
        var recursive = Regex.IsMatch(
            message,
            @"\b(recursively|recursive|including\s+subfolders?|subfolders?|subfoldere|inclusiv\s+subfoldere)\b",
            RegexOptions.IgnoreCase);

        return new IngestFilters(exts, names, categoryHint, photosOnly, documentsOnly, recursive);
    }

    /// <summary>
    /// Removes the exact path candidates first, then anything path-shaped even if it does not
    /// exist. The slash pattern also strips fragments such as the "/or" of "and/or".
    /// </summary>
    private static string ScrubPathsForFilters(string message)
    {
        var scrub = message;
        foreach (var p in ExtractPathCandidates(message))
            scrub = scrub.Replace(p, " ", StringComparison.OrdinalIgnoreCase);

        scrub = Regex.Replace(scrub, @"[A-Za-z]:\\[^\s""']+", " ");
        scrub = Regex.Replace(scrub, @"/(?:[^\s""']+/)*[^\s""']+", " ");
        return scrub;
    }

    /// <summary>Infer invoice / contract / passport / identity / photo from natural cues.</summary>
    private static bool TryExtractDocumentKind(
        string scrubbed,
        out string category,
        out string[] synonyms)
    {
        // Defaults left in place when no kind word is found.
        category = "document";
        synonyms = Array.Empty<string>();

        // Needs a lead-in such as "type of", "de tipul", "only" or "import" before the kind word,
        // e.g. "import invoices".
        var m = Regex.Match(
            scrubbed,
            @"\b(?:(?:type|tip|kind|category|categorie)\s+(?:of\s+)?|(?:documente?|files?|fi[șs]iere)\s+(?:de\s+tip(?:ul)?|of\s+type)\s+|(?:only|doar|numai|save|store|salveaz[aă]|import)\s+)(?<kind>invoices?|factur[aăi]|facturi|receipts?|chitan[țt]e|contracts?|leases?|contracte|passports?|pa[sș]aport|buletin|identity|id\s*cards?|photos?|poze)\b",
            RegexOptions.IgnoreCase);

        var kindWord = m.Success ? m.Groups["kind"].Value : null;
        if (kindWord is null)
        {
            // The fallback accepts bare plural kind words anywhere, so "the contracts" counts but
            // a singular "contract" alone does not.
            var plural = Regex.Match(
                scrubbed,
                @"\b(?:the\s+)?(?<kind>invoices|facturi|receipts|chitan[țt]e|contracts|leases|contracte|passports|photos|poze|fotografii)\b",
                RegexOptions.IgnoreCase);
            if (plural.Success)
                kindWord = plural.Groups["kind"].Value;
        }

        if (kindWord is null) return false;
        (category, synonyms) = MapDocumentKind(kindWord.ToLowerInvariant());
        return true;
    }

    /// <summary>
    /// The photo words are tested first, then prefixes. "idcard" and "id cards" reach identity
    /// through StartsWith("id"), "leases" maps to contract, and any other word gives "document".
    /// </summary>
    private static (string Category, string[] Synonyms) MapDocumentKind(string kind)
    {
        kind = kind.Trim().ToLowerInvariant();
        if (kind is "photo" or "photos" or "poze" or "fotografii")
            return ("photo", Array.Empty<string>());
        if (kind.StartsWith("invoice", StringComparison.Ordinal) || kind.StartsWith("factur", StringComparison.Ordinal)
            || kind.StartsWith("receipt", StringComparison.Ordinal) || kind.StartsWith("chitan", StringComparison.Ordinal))
            return ("invoice", new[] { "invoice", "factur", "receipt", "chitan" });
        if (kind.StartsWith("contract", StringComparison.Ordinal) || kind.StartsWith("lease", StringComparison.Ordinal))
            return ("contract", new[] { "contract", "lease", "chirie", "rental" });
        if (kind.Contains("passport", StringComparison.Ordinal) || kind.Contains("pasaport", StringComparison.Ordinal)
            || kind.Contains("pașaport", StringComparison.Ordinal))
            return ("passport", new[] { "passport", "pasaport", "pașaport" });
        if (kind.Contains("buletin", StringComparison.Ordinal) || kind.Contains("identity", StringComparison.Ordinal)
            || kind.StartsWith("id", StringComparison.Ordinal))
            return ("identity", new[] { "buletin", "identity", "cnp", "idcard", "id-card" });
        return ("document", Array.Empty<string>());
    }

    /// <summary>Existing on-disk file paths mentioned anywhere in the message (Windows and/or Unix).</summary>
    public static IReadOnlyList<string> ExtractExistingFilePaths(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return Array.Empty<string>();
        var found = new List<string>();
        foreach (var raw in ExtractPathCandidates(message))
        {
            try
            {
                var full = Path.GetFullPath(raw);
                if (File.Exists(full) && !found.Contains(full, StringComparer.OrdinalIgnoreCase))
                    found.Add(full);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
            }
        }
        return found;
    }

    /// <summary>Existing directory paths (Windows drive or Unix absolute) — used for batch ingest.</summary>
    public static IReadOnlyList<string> ExtractExistingFolderPaths(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return Array.Empty<string>();
        var found = new List<string>();
        foreach (var raw in ExtractPathCandidates(message))
        {
            try
            {
                var full = Path.GetFullPath(raw);
                if (Directory.Exists(full) && !found.Contains(full, StringComparer.OrdinalIgnoreCase))
                    found.Add(full);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
            }
        }
        return found;
    }

    /// <summary>
    /// Windows patterns run before Unix ones. Each raw match is cleaned, then cut back to a path
    /// that exists at the moment of the check, so the list holds only resolved full paths.
    /// </summary>
    private static IReadOnlyList<string> ExtractPathCandidates(string message)
    {
        var found = new List<string>();
        void Consider(string raw)
        {
            // Example: "\"C:\Docs\a.pdf\"," becomes C:\Docs\a.pdf. Typographic dashes are turned
            // into '-' so they can match names on disk.
            var p = raw.Trim().Trim('"').Trim('\'').TrimEnd(',', ';', '.');
            p = p.Replace('–', '-').Replace('—', '-');
            if (p.Length < 3) return;

            p = TrimToExistingPath(p);
            if (p is null) return;

            if (!found.Contains(p, StringComparer.OrdinalIgnoreCase))
                found.Add(p);
        }

        // The Windows patterns allow spaces, so a match can run into the words after the path;
        // TrimToExistingPath drops them.
        foreach (Match m in WindowsFilePath.Matches(message))
            Consider(m.Groups["path"].Value);

        foreach (Match m in WindowsAnyPath.Matches(message))
            Consider(m.Groups["path"].Value);

        foreach (Match m in UnixFilePath.Matches(message))
            Consider(m.Groups["path"].Value);

        foreach (Match m in UnixAnyPath.Matches(message))
            Consider(m.Groups["path"].Value);

        return found;
    }

    /// <summary>
    /// Removes one trailing word at a time, up to 8 tries, until the path exists. Example: "C:\My
    /// Docs and more" tries "C:\My Docs and more", then "C:\My Docs and", then "C:\My Docs".
    /// </summary>
    private static string? TrimToExistingPath(string path)
    {
        var p = path.Trim().TrimEnd('\\', '/');
        for (var i = 0; i < 8; i++)
        {
            try
            {
                var full = Path.GetFullPath(p);
                if (File.Exists(full) || Directory.Exists(full))
                    return full;
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // An invalid path gives up at once rather than trying shorter forms.
                return null;
            }

            var cut = p.LastIndexOf(' ');
            // Stops when the last space sits within the first three characters, since nothing
            // useful would be left.
            if (cut <= 2) break;
            p = p[..cut].TrimEnd('\\', '/', ' ', ',', ';');
        }

        return null;
    }

    /// <summary>
    /// Only these extensions survive AddExt; lookups ignore case.
    /// </summary>
    private static readonly HashSet<string> KnownExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".png", ".jpg", ".jpeg", ".webp", ".gif", ".bmp", ".tif", ".tiff",
        ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".txt", ".csv", ".rtf", ".json", ".xml",
        ".html", ".htm", ".md", ".odt", ".ods", ".zip", ".7z", ".eml", ".msg",
        ".wav", ".mp3", ".m4a", ".ogg", ".flac"
    };

    // Full path ending in a file: C:\dir\file.pdf
    private static readonly Regex WindowsFilePath = new(
        @"[""']?(?<path>[A-Za-z]:\\(?:[^""'\r\n,*?<>|:]+\\)*[^""'\r\n,*?<>|:]+\.[A-Za-z0-9]{1,8})[""']?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Full path ending in a folder: C:\dir\work\pics_v2
    private static readonly Regex WindowsAnyPath = new(
        @"[""']?(?<path>[A-Za-z]:\\(?:[^""'\r\n,*?<>|:]+\\)*[^""'\r\n,*?<>|:\\]+\\?)[""']?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Unix file or folder: /home/user/file.pdf or /srv/docs/folder
    private static readonly Regex UnixFilePath = new(
        @"[""']?(?<path>/(?:[^""'\s,]+/)*[^""'\s,]+\.[A-Za-z0-9]{1,8})[""']?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches any slash-led token without spaces; the existence check later discards words like
    /// "/or".
    /// </summary>
    private static readonly Regex UnixAnyPath = new(
        @"[""']?(?<path>/(?:[^""'\s,]+/)*[^""'\s,]+)[""']?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Includes broad words such as "add", "put" and "folder", so on its own it matches many
    /// messages; LooksLikeStoreFromPath also requires an existing path.
    /// </summary>
    private static readonly Regex StoreFromPathCue = new(
        @"\b(save|store|upload|ingest|import|add|keep|archive|put|salveaz[aă]|încarc[aă]|incarca|adaug[aă]|ține|tine|enregistrer|speichern|guardar|salva|bewaar|zapisz|сохрани|збережи|from\s+(path|disk|folder)|de\s+pe\s+(disk|cale|folder)|vom\s+pfad|depuis\s+le\s+chemin|all (the )?(files|documents)|every (file|document)|toate (documentele|fi[șs]ierele)|tot (din|de pe)|folder(ul)?|save (the )?folder|import (the )?folder|salveaz[aă] folder)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Matches note or annotate phrasing only; it does not check for a colon or a document name.
    /// </summary>
    private static readonly Regex AnnotateCue = new(
        @"\b(add (a )?note|note that|note on|note for|annotate|write (a )?note|attach (a )?note|adaug[aă] (o )?not[iī]?[tăa]|noteaz[aă]|not[iī][tăa] (pe|la|despre|pentru)|ajoute (une )?note|notiz|añade (una )?nota|aggiungi (una )?nota|voeg (een )?notitie|dodaj notatkę|добавь заметку|додай нотатку)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>Extension, name and kind hints for folder ingest.</summary>
    public sealed record IngestFilters(
        IReadOnlyList<string> Extensions,
        IReadOnlyList<string> NameAny,
        string? CategoryHint,
        bool PhotosOnly,
        bool DocumentsOnly,
        bool Recursive)
    {
        /// <summary>First name token when exactly one "named/called/*stem*" hint exists.</summary>
        public string? NameContains => NameAny.Count == 1 ? NameAny[0] : null;
    }

    /// <summary>
    /// Files whose names start with a dot are always rejected, even when mentioned explicitly. The
    /// checks run in order: kind, then extension, then name tokens.
    /// </summary>
    private static bool PassesFilter(string filePath, IngestFilters filters)
    {
        var name = Path.GetFileName(filePath);
        if (string.IsNullOrWhiteSpace(name) || name.StartsWith('.'))
            return false;

        if (filters.PhotosOnly && !FileKinds.IsImage(filePath))
            return false;
        if (filters.DocumentsOnly && FileKinds.IsImage(filePath))
            return false;

        if (filters.Extensions.Count > 0)
        {
            var ext = Path.GetExtension(filePath);
            if (string.IsNullOrWhiteSpace(ext) || !filters.Extensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
                return false;
        }

        // Name tokens are any-of and are tested against the file name including its extension.
        // Example: tokens "2024" and "scan" accept "scan_01.pdf".
        if (filters.NameAny.Count > 0 && !filters.NameAny.Any(token =>
                name.Contains(token, StringComparison.OrdinalIgnoreCase)))
            return false;

        return true;
    }

    /// <summary>Body after a note/annotate header (bilingual cues).</summary>
    public static string? ExtractNoteBody(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return null;
        // The broadest form: a note word followed, within 100 non-colon characters, by a colon and
        // the body.
        var m = Regex.Match(
            message,
            @"\b(?:note|not[iī][tăa]|annotate)\s*(?:on|about|for|pe|la|despre|pentru)?\s*[^\n:]{0,100}:\s*(?<body>.+)$",
            RegexOptions.IgnoreCase);
        if (m.Success)
            return CleanNote(m.Groups["body"].Value);

        // Handles "note that ..." phrasing with no colon.
        var note = Regex.Match(
            message,
            @"\b(?:note that|noteaz[aă] c[aă]|adaug[aă] (?:o )?not[iī]?[tăa] c[aă])\s+(?<body>.+)$",
            RegexOptions.IgnoreCase);
        if (note.Success)
            return CleanNote(note.Groups["body"].Value);

        // Reached when the header before the colon is longer than 100 characters, which the first
        // pattern cannot span.
        var add = Regex.Match(
            message,
            @"\b(?:add (?:a )?note|write (?:a )?note|adaug[aă] (?:o )?not[iī]?[tăa])\s+(?:on|about|for|pe|la|to)\s+.+?\s*:\s*(?<body>.+)$",
            RegexOptions.IgnoreCase);
        return add.Success ? CleanNote(add.Groups["body"].Value) : null;
    }

    /// <summary>
    /// Strips document/name prefixes from a document label and cuts it at the first colon.
    /// </summary>
    private static string? CleanDoc(string doc)
    {
        // Example: "the file named Budget" becomes "Budget" after the two prefix passes.
        var t = doc.Trim().Trim('"', '\'', ',', ';');
        t = Regex.Replace(t, @"^(?:the\s+)?(?:document|file|pdf|presentation)\s+", "", RegexOptions.IgnoreCase).Trim();
        t = Regex.Replace(t, @"^(?:with\s+(?:the\s+)?(?:name|title)|named|called)\s+", "", RegexOptions.IgnoreCase).Trim();

        var colon = t.IndexOf(':');
        if (colon > 0)
            t = t[..colon].Trim();

        return t;
    }

    /// <summary>
    /// Removes a trailing Windows path from the body, so "check totals C:\x\a.pdf" becomes "check
    /// totals". If fewer than 2 characters are left, the trimmed original body is returned instead.
    /// </summary>
    private static string? CleanNote(string body)
    {
        var t = body.Trim().Trim('"', '\'');
        t = Regex.Replace(t, @"\s+[A-Za-z]:\\[^\s]+$", "", RegexOptions.IgnoreCase).Trim();
        return t.Length >= 2 ? t : body.Trim();
    }
}
