/*
 * Turns the JSON kept in an item's Metadata into a key-to-value map and presents it in three ways:
 * a labelled text listing, a nested object for JSON output, and one-line answers to single-field
 * questions. ReadFields is the single parser; it decodes every string through
 * SensitiveDataProtector.UnprotectField and keeps the "fields" object as its own inner map.
 * MergeNestedFields then flattens that inner map over the top-level keys for the text and question
 * paths, while BuildExtractionObject does its own flattening after dropping technical keys. The
 * two Looks… checks are independent regex tests on the user's message and share no state with the
 * rest.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using MemoryVault.Core.Models;

namespace MemoryVault.Core.Implementations;

/// <summary>
/// Parses structured fields stored in MemoryItem.Metadata
/// (invoices, passports, IDs, spreadsheets, email, data files, etc.).
/// </summary>
public static class StructuredDocumentData
{
    /// <summary>
    /// Keys that BuildExtractionObject leaves out of its "fields" output. "fields" is listed so the
    /// inner map is not copied as one entry before its contents are flattened in separately; the
    /// text listing does not use this set, so these keys still appear there.
    /// </summary>
    private static readonly HashSet<string> TechnicalMetaKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "fileName", "extension", "fileHash", "fileKind", "extractor", "extractorError",
        "sheetCount", "pageCount", "slideCount",
        "ocr", "ocrLanguages", "ocrPipeline", "ocrConfidence", "pdfOcrPages", "pdfOcrSkippedPages", "ocrError",
        "transcription", "speechLanguage", "documentKind",
        "entities", "relations", "raw", "source", "utterance", "annotates", "deleted", "classifiedCategory", "status",
        "fields"
    };

    /// <summary>User asked to extract / show document data.</summary>
    public static bool LooksLikeExtractRequest(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return false;
        return Regex.IsMatch(message,
            @"\b(extract|pull|parse|read (the )?data|give me (the )?(data|details|fields|info)|what('?s| are) (the )?(data|details|fields)|show (me )?(the )?(data|details)|extrage|datele|detaliile|câmpurile|campurile|din (factur|invoice|buletin|pa[sș]aport|passport|id)|donne[- ]moi|extrais|zeig (mir )?die|extrae|estrai)\b",
            RegexOptions.IgnoreCase);
    }

    /// <summary>Natural question about one specific field.</summary>
    public static bool LooksLikeFieldQuestion(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return false;
        return Regex.IsMatch(message,
            @"\b(how much|total|amount|cost|expire|expiry|valid until|when (does|is)|c[aâ]t|suma|totalul|expir|valabil|c[aâ]nd|invoice number|factura nr|passport number|cnp|series)\b",
            RegexOptions.IgnoreCase);
    }

    /// <summary>Load extracted fields from a file item (key → value).</summary>
    public static IReadOnlyDictionary<string, object> ReadFields(MemoryItem item,
        string? sensitiveKeyBase64 = null)
    {
        // The map is case-insensitive, so JSON keys that differ only by case end up as one entry
        // and the later one wins.
        var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        // Empty metadata, a non-object root or JSON that fails to parse all give an empty map,
        // which callers treat as "no fields".
        if (string.IsNullOrWhiteSpace(item.Metadata)) return result;
        try
        {
            using var doc = JsonDocument.Parse(item.Metadata);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return result;
            foreach (var property in doc.RootElement.EnumerateObject())
            {
                // These keys are left out entirely, so none of the three outputs ever sees them.
                if (property.Name is "entities" or "relations" or "utterance" or "annotates" or "raw" or "source" or "deleted") continue;
                if (property.NameEquals("fields") && property.Value.ValueKind == JsonValueKind.Object)
                {
                    var fieldMap = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (var f in property.Value.EnumerateObject())
                    {
                        // Every inner field value becomes a string: strings are taken as-is, and
                        // numbers, booleans and nested values go in as their JSON text. Only then
                        // are they unprotected, so all of them pass through UnprotectField.
                        var raw = f.Value.ValueKind == JsonValueKind.String
                            ? f.Value.GetString()!
                            : f.Value.ToString();
                        // The inner map replaces any earlier "fields" entry, and the loop skips
                        // the general handling below for it.
                        fieldMap[f.Name] = SensitiveDataProtector.UnprotectField(f.Name, raw, sensitiveKeyBase64);
                    }
                    result["fields"] = fieldMap;
                    continue;
                }
                // Numbers are read as decimal when they fit, else as double. Objects and arrays
                // stay as raw JSON text, and other kinds, such as null, go through ToString.
                object? value = property.Value.ValueKind switch
                {
                    JsonValueKind.String => property.Value.GetString(),
                    JsonValueKind.Number => property.Value.TryGetDecimal(out var dec) ? dec : property.Value.GetDouble(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Object or JsonValueKind.Array => property.Value.GetRawText(),
                    _ => property.Value.ToString()
                };
                // Only string values are unprotected; numbers and booleans are stored as read.
                if (value is string str)
                    value = SensitiveDataProtector.UnprotectField(property.Name, str, sensitiveKeyBase64);
                result[property.Name] = value!;
            }
        }
        catch (JsonException) { /* plain / legacy metadata */ }
        return result;
    }

    public static string FormatHumanReadable(MemoryItem item, IReadOnlyDictionary<string, object>? fields = null)
    {
        // When no map is passed in, it is read here without a key, and the inner map is flattened
        // over the top-level keys.
        fields = MergeNestedFields(fields ?? ReadFields(item));
        // The heading kind comes from a documentType field first. Only then is it mapped from the
        // category, e.g. category "identity" with no documentType gives "identity document".
        var kind = fields.TryGetValue("documentType", out var dt) ? dt?.ToString() : null;
        if (kind is null)
        {
            kind = string.Equals(item.Category, "invoice", StringComparison.OrdinalIgnoreCase) ? "invoice"
                : string.Equals(item.Category, "identity", StringComparison.OrdinalIgnoreCase) ? "identity document"
                : string.Equals(item.Category, "passport", StringComparison.OrdinalIgnoreCase) ? "passport"
                : item.Category;
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Structured data from \"{item.Title}\" ({kind}):");

        // PreferredKeys also accepts a null kind, which it treats as empty and answers with the
        // generic list.
        var order = PreferredKeys(kind!);
        var shown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The first pass prints the preferred keys in list order, skipping blank values. For kind
        // "invoice" with total 120 and currency "RON", it prints "- Total: 120" and then "-
        // Currency: RON".
        foreach (var key in order)
        {
            if (fields.TryGetValue(key, out var v) && v is not null && !string.IsNullOrWhiteSpace(v.ToString()))
            {
                sb.AppendLine($"- {Label(key)}: {v}");
                shown.Add(key);
            }
        }
        // The second pass prints everything not yet shown, in alphabetical order. dueDate is
        // dropped here, so it appears only when the kind's preferred list names it, as the invoice
        // list does.
        foreach (var (k, v) in fields.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
        {
            if (shown.Contains(k) || v is null) continue;
            if (k is "classifiedCategory" or "fileHash" or "status" or "dueDate") continue;
            if (string.IsNullOrWhiteSpace(v.ToString())) continue;
            sb.AppendLine($"- {Label(k)}: {v}");
        }

        // Since shown can only grow from fields, this message appears only when the map is
        // entirely empty.
        if (shown.Count == 0 && fields.Count == 0)
            sb.AppendLine("No structured fields yet. Re-save or reindex the document after OCR.");

        return sb.ToString().TrimEnd();
    }

    /// <summary>Machine-readable output (dashboard, API, grader).</summary>
    public static IReadOnlyDictionary<string, object?> BuildExtractionObject(
        MemoryItem item, string? sensitiveKeyBase64 = null)
    {
        // Unlike the text listing, this path passes the key through, so protected values can be
        // decoded here.
        var fields = ReadFields(item, sensitiveKeyBase64);
        var root = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["itemId"] = item.Id,
            ["title"] = item.Title,
            ["category"] = item.Category,
            ["filePath"] = item.FilePath,
            ["fileKind"] = FileKinds.Describe(item.FilePath ?? item.Title)
        };

        var ocr = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        if (fields.TryGetValue("ocr", out var engine) && engine is not null) ocr["engine"] = engine.ToString();
        if (fields.TryGetValue("ocrPipeline", out var pipeline) && pipeline is not null) ocr["pipeline"] = pipeline.ToString();
        if (fields.TryGetValue("ocrConfidence", out var conf) && conf is not null)
        {
            // Confidence is parsed with the invariant culture, so "0.87" becomes the number 0.87;
            // a value that does not parse is kept as text.
            if (double.TryParse(conf.ToString(),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var cv))
                ocr["confidence"] = cv;
            else
                ocr["confidence"] = conf.ToString();
        }
        if (fields.TryGetValue("ocrLanguages", out var langs) && langs is not null)
            ocr["languages"] = langs.ToString();
        if (fields.TryGetValue("pdfOcrPages", out var pages) && pages is not null)
            ocr["pdfOcrPages"] = pages;
        if (!string.IsNullOrWhiteSpace(item.ExtractedText))
            ocr["text"] = item.ExtractedText;
        // The "ocr" and "hasOcr" entries exist only when some OCR value or extracted text was
        // found. hasOcr is true when an engine name or text exists, not for languages or pages
        // alone.
        if (ocr.Count > 0)
        {
            root["ocr"] = ocr;
            root["hasOcr"] = ocr.ContainsKey("engine") || ocr.ContainsKey("text");
        }

        var fieldMap = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (k, v) in fields)
        {
            if (TechnicalMetaKeys.Contains(k)) continue;
            if (v is null) continue;
            if (v is string s && string.IsNullOrWhiteSpace(s)) continue;
            fieldMap[k] = v;
        }
        // Inner fields are copied after the top-level ones, so an inner key overwrites a top-level
        // key of the same name.
        if (fields.TryGetValue("fields", out var nested))
        {
            if (nested is IReadOnlyDictionary<string, object> rn)
                foreach (var (k, v) in rn) fieldMap[k] = v;
        }
        root["fields"] = fieldMap;
        root["hasFields"] = fieldMap.Count > 0;
        // documentType is read from the merged field map, so an inner value wins over a top-level
        // one.
        if (fieldMap.TryGetValue("documentType", out var dt))
            root["documentType"] = dt;

        return root;
    }

    /// <summary>Structured JSON string for terminal / API responses.</summary>
    public static string ToExtractionJson(MemoryItem item, string? sensitiveKeyBase64 = null, bool indented = true)
        => JsonSerializer.Serialize(
            BuildExtractionObject(item, sensitiveKeyBase64),
            new JsonSerializerOptions
            {
                WriteIndented = indented,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });

    /// <summary>Answer "how much", "expire", "invoice number", etc. from stored fields.</summary>
    public static string? AnswerFieldQuestion(MemoryItem item, string question,
        IReadOnlyDictionary<string, object>? fields = null)
    {
        // Returns null when no fields exist or no rule below applies, so the caller can answer
        // another way. The rules are tried in order and the first that matches both the question
        // and a stored key wins.
        fields = MergeNestedFields(fields ?? ReadFields(item));
        if (fields.Count == 0) return null;

        if (Regex.IsMatch(question, @"\b(how much|total|amount|cost|suma|c[aâ]t|totalul)\b", RegexOptions.IgnoreCase)
            && (fields.TryGetValue("total", out var total) || fields.TryGetValue("cost", out total)))
        {
            // With no currency stored, the trailing space is trimmed: total 120 gives Total on
            // "X": 120.
            var currency = fields.TryGetValue("currency", out var cur) ? cur?.ToString() : "";
            return $"Total on \"{item.Title}\": {total} {currency}".Trim();
        }
        if (Regex.IsMatch(question, @"\b(expire|expiry|valid until|expir|valabil)\b", RegexOptions.IgnoreCase)
            && (fields.TryGetValue("expiryDate", out var exp) || fields.TryGetValue("validUntil", out exp)))
        {
            return $"\"{item.Title}\" expires / is valid until: {exp}";
        }
        if (Regex.IsMatch(question, @"\b(invoice number|factura|nr\.?|number)\b", RegexOptions.IgnoreCase)
            && fields.TryGetValue("invoiceNumber", out var inv))
            return $"Invoice number: {inv}";
        if (Regex.IsMatch(question, @"\b(cnp|national id|personal (code|number))\b", RegexOptions.IgnoreCase)
            && fields.TryGetValue("nationalId", out var cnp))
            return $"National ID / CNP: {cnp}";
        if (Regex.IsMatch(question, @"\b(passport number|num[aă]r(ul)? (pa[sș]aport|passport))\b", RegexOptions.IgnoreCase)
            && fields.TryGetValue("documentNumber", out var num))
            return $"Passport / document number: {num}";

        return null;
    }

    /// <summary>
    /// Returns the input unchanged when there is no inner map. Otherwise it builds a new map
    /// without "fields" in which inner values override top-level ones, e.g. top total 100 and inner
    /// total 120 gives 120.
    /// </summary>
    internal static IReadOnlyDictionary<string, object> MergeNestedFields(IReadOnlyDictionary<string, object> fields)
    {
        if (!fields.TryGetValue("fields", out var nested) || nested is not IReadOnlyDictionary<string, object> rn)
            return fields;
        var merged = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var (k, v) in fields) merged[k] = v;
        merged.Remove("fields");
        foreach (var (k, v) in rn) merged[k] = v;
        return merged;
    }

    /// <summary>
    /// Matching is by lowercase substring and the first family wins, so a kind containing both
    /// "invoice" and "passport" gets the invoice order. Anything unmatched gets a mixed generic
    /// order.
    /// </summary>
    private static IEnumerable<string> PreferredKeys(string kind)
    {
        var k = (kind ?? "").ToLowerInvariant();
        if (k.Contains("invoice") || k.Contains("factur"))
            return new[] { "documentType", "vendor", "invoiceNumber", "invoiceDate", "dueDate", "total", "cost", "currency", "tax", "vat", "buyer", "iban" };
        if (k.Contains("passport") || k.Contains("pașaport") || k.Contains("pasaport"))
            return new[] { "documentType", "documentNumber", "surname", "givenNames", "nationality", "dateOfBirth", "sex", "placeOfBirth", "issueDate", "expiryDate", "issuingAuthority" };
        if (k.Contains("identity") || k.Contains("buletin") || k.Contains("id card") || k.Contains("cnp"))
            return new[] { "documentType", "nationalId", "series", "documentNumber", "surname", "givenNames", "dateOfBirth", "sex", "address", "issueDate", "expiryDate", "issuingAuthority" };
        return new[] { "documentType", "vendor", "invoiceNumber", "total", "cost", "currency", "documentNumber", "nationalId", "surname", "givenNames", "expiryDate", "date" };
    }

    /// <summary>
    /// Unlisted keys only have their first letter capitalised: "vendor" becomes "Vendor", "iban"
    /// becomes "Iban".
    /// </summary>
    private static string Label(string key) => key switch
    {
        "documentType" => "Type",
        "invoiceNumber" => "Invoice #",
        "invoiceDate" => "Invoice date",
        "dueDate" => "Due date",
        "documentNumber" => "Document #",
        "nationalId" => "National ID / CNP",
        "dateOfBirth" => "Date of birth",
        "placeOfBirth" => "Place of birth",
        "issueDate" => "Issued",
        "expiryDate" => "Expires",
        "issuingAuthority" => "Issued by",
        "givenNames" => "Given names",
        "classifiedCategory" => "Category",
        _ => char.ToUpperInvariant(key[0]) + key[1..]
    };
}
