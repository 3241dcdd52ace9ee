/*
 * Pulls entities, relations and structured fields out of a memory item's title, extracted text and
 * metadata with fixed regular expressions and a keyword table, then folds the result into JSON
 * metadata. ExtractAsync joins the three sources into one string and records keyword and "belongs
 * to" entities. It then fills one case-insensitive field dictionary in stages: generic money and
 * date first, then the extractor chosen by DetectDocumentKind, then asset fields and a suggested
 * category. The generic stages only add missing keys, while the invoice extractor assigns total,
 * cost and currency, so a labelled total replaces the first amount found. MergeMetadata takes such
 * a result and overlays it on an existing JSON object.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using MemoryVault.Core.Abstractions;
using MemoryVault.Core.Models;

namespace MemoryVault.Core.Implementations;

/// <summary>
/// Light entity extraction from filename, title and extracted text.
/// </summary>
public sealed class RuleBasedEntityExtractor : IEntityExtractor
{
    /// <summary>
    /// Two alternatives allow the currency before or after the amount; both name their groups
    /// "amount" and "currency", so only the one that matched has a value. The first amount form
    /// takes grouped thousands without cents ("1,234"), the second grouped thousands with cents
    /// ("1.234,56"), the third a plain number with optional cents.
    /// </summary>
    private static readonly Regex Money = new(
        @"(?<amount>\d{1,3}(?:[.,]\d{3})+(?![.,]?\d)|\d{1,3}(?:[.,\s]\d{3})*(?:[.,]\d{2})|\d+(?:[.,]\d{2})?)\s*(?<currency>EUR|USD|RON|GBP|CHF|€|\$)|(?<currency>EUR|USD|RON|GBP|CHF|€|\$)\s*(?<amount>\d{1,3}(?:[.,]\d{3})+(?![.,]?\d)|\d{1,3}(?:[.,\s]\d{3})*(?:[.,]\d{2})|\d+(?:[.,]\d{2})?)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The entity runs on over spaces and hyphens until other punctuation, a line break or 41
    /// characters, so "belongs to my BMW X5. Paid" yields "BMW X5"; a leading "my " or "the " is
    /// consumed and left out of the name.
    /// </summary>
    private static readonly Regex BelongsTo = new(
        @"belongs to (?:my |the )?(?<entity>[A-Za-z0-9][A-Za-z0-9 \-]{1,40})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Only the shape is checked here; ExtractCommonDates stores a match as written, without
    /// parsing it.
    /// </summary>
    private static readonly Regex IsoDate = new(
        @"\b(?<date>\d{4}-\d{2}-\d{2})\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Day-first dates with dot, slash or dash separators and a two- to four-digit year; they are
    /// used only when no ISO date is present, and they pass through NormalizeDate.
    /// </summary>
    private static readonly Regex EuDate = new(
        @"\b(?<date>\d{1,2}[./-]\d{1,2}[./-]\d{2,4})\b",
        RegexOptions.Compiled);

    /// <summary>
    /// "inv" counts only when no letter follows, so "invoice" reaches this pattern through the
    /// first branch alone, which needs a "no", "number", "#" or "nr" label; the number is 3 to 21
    /// characters, so "Invoice No. A-77/15" gives "A-77/15".
    /// </summary>
    private static readonly Regex InvoiceNumber = new(
        @"\b(?:invoice\s*(?:no\.?|number|#|nr\.?)|factura\s*(?:nr\.?|number|#)?|inv(?![a-z])\.?\s*#?)\s*[:#]?\s*(?<num>[A-Z0-9][A-Z0-9\-/]{2,20})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The first number after the label is taken whether it is a rate or an amount: "VAT 19%"
    /// yields 19, since the percent sign follows the number.
    /// </summary>
    private static readonly Regex VatTax = new(
        @"\b(?:VAT|TVA|tax|MwSt)\s*[:%]?\s*(?<amount>\d+(?:[.,]\d{2})?)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// No check digits are verified, and an IBAN written in spaced groups does not match as one
    /// value, because its first group is too short.
    /// </summary>
    private static readonly Regex Iban = new(
        @"\b(?<iban>[A-Z]{2}\d{2}[A-Z0-9]{10,30})\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Only labelled numbers count, and "document no" is accepted as a label too; the number is 6
    /// to 12 letters or digits.
    /// </summary>
    private static readonly Regex PassportNumber = new(
        @"\b(?:passport\s*(?:no\.?|number|#)|pa[sș]aport\s*(?:nr\.?|number)?|document\s*(?:no\.?|number))\s*[:#]?\s*(?<num>[A-Z0-9]{6,12})\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The second branch accepts a bare 13-digit number starting with 1 to 8 under the same group
    /// name; since the leftmost match wins, an unlabelled number earlier in the text is chosen over
    /// a later labelled one.
    /// </summary>
    private static readonly Regex Cnp = new(
        @"\b(?:CNP|personal\s*(?:no\.?|number|code)|cod\s*numeric)\s*[:#]?\s*(?<cnp>[1-8]\d{12})\b|\b(?<cnp>[1-8]\d{12})\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// "Seria XY nr 123456" yields series "XY" and number "123456"; the series is one to three
    /// letters and the number four to eight digits.
    /// </summary>
    private static readonly Regex IdSeries = new(
        @"\b(?:series|seria)\s*[:#]?\s*(?<series>[A-Z]{1,3})\s*(?:nr\.?|number|#)?\s*(?<num>\d{4,8})\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The name class has no space, so only the first word after the label is taken, up to 41
    /// characters.
    /// </summary>
    private static readonly Regex NameLine = new(
        @"\b(?:surname|family\s*name|last\s*name|nume(?:\s*de\s*familie)?|nom)\s*[:#]?\s*(?<name>[A-ZĂÂÎȘȚ][A-Za-zĂÂÎȘȚăâîșț\-']{1,40})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Unlike the surname, given names may contain spaces, so several names on one line are
    /// captured together, up to 61 characters; the class holds no line break, so capture stops at
    /// the line end.
    /// </summary>
    private static readonly Regex GivenNames = new(
        @"\b(?:given\s*names?|first\s*name|forename|prenume|pr[eé]nom)\s*[:#]?\s*(?<name>[A-ZĂÂÎȘȚ][A-Za-zĂÂÎȘȚăâîșț\-' ]{1,60})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex Nationality = new(
        @"\b(?:nationality|na[țt]ionalitate|nationalit[eé])\s*[:#]?\s*(?<nat>[A-Za-zĂÂÎȘȚăâîșț ]{3,30})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex Dob = new(
        @"\b(?:date of birth|birth\s*date|n[aă]scut|geboren|n[eé]|DOB)\s*[:#]?\s*(?<date>\d{1,2}[./-]\d{1,2}[./-]\d{2,4}|\d{4}-\d{2}-\d{2})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex Expiry = new(
        @"\b(?:date of expiry|expiry|expires|valid until|valabil(?:itate)?|g[uü]ltig)\s*[:#]?\s*(?<date>\d{1,2}[./-]\d{1,2}[./-]\d{2,4}|\d{4}-\d{2}-\d{2})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex Issue = new(
        @"\b(?:date of issue|issued|eliberat|ausgestellt)\s*[:#]?\s*(?<date>\d{1,2}[./-]\d{1,2}[./-]\d{2,4}|\d{4}-\d{2}-\d{2})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// "M" is tried first but needs a word boundary after it, so "Male" backtracks to the full word
    /// instead of yielding "M".
    /// </summary>
    private static readonly Regex Sex = new(
        @"\b(?:sex|gender|sexe)\s*[:#]?\s*(?<sex>M|F|X|male|female|masculin|feminin)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Takes the rest of the line after the label, 8 to 120 characters.
    /// </summary>
    private static readonly Regex Address = new(
        @"\b(?:address|domiciliu|adresse|anschrift)\s*[:#]?\s*(?<addr>[^\r\n]{8,120})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// "from" counts as a label, so any "from" followed on its line by at least three more
    /// characters, starting with a letter or digit, can become the vendor; the first such
    /// occurrence in the joined text wins.
    /// </summary>
    private static readonly Regex Vendor = new(
        @"\b(?:from|vendor|supplier|seller|furnizor|verkäufer|vendeur)\s*[:#]?\s*(?<v>[A-ZĂÂÎȘȚ0-9][^\r\n]{2,60})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Keywords are substring matches against the joined text; "apartment" and "flat" map to the
    /// same name, and the duplicate check in ExtractAsync keeps one entity for them.
    /// </summary>
    private static readonly (string Keyword, string Kind, string Name)[] KnownEntities =
    {
        ("bmw", "asset", "BMW"),
        ("apartment", "place", "apartment"),
        ("flat", "place", "apartment"),
        ("boiler", "asset", "boiler")
    };

    /// <summary>
    /// Runs synchronously and returns a completed task; cancellation is checked once, before any
    /// work.
    /// </summary>
    public Task<EntityExtractionResult> ExtractAsync(MemoryItem item, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The title comes first, so when a pattern appears in both title and body, the
        // single-match extractors take it from the title.
        var haystack = $"{item.Title}\n{item.ExtractedText}\n{item.Metadata}";
        var entities = new List<ExtractedEntity>();
        var relations = new List<ExtractedRelation>();
        var fields = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

        foreach (var known in KnownEntities)
        {
            if (!haystack.Contains(known.Keyword, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Keyword-table entities are deduplicated by name, ignoring case.
            if (entities.All(e => !e.Name.Equals(known.Name, StringComparison.OrdinalIgnoreCase)))
            {
                entities.Add(new ExtractedEntity { Name = known.Name, Kind = known.Kind });
            }
        }

        // Each "belongs to" match adds an asset and a belongs_to relation without deduplication,
        // so a repeated phrase adds repeats.
        foreach (Match match in BelongsTo.Matches(haystack))
        {
            var name = match.Groups["entity"].Value.Trim();
            entities.Add(new ExtractedEntity { Name = name, Kind = "asset" });
            relations.Add(new ExtractedRelation
            {
                FromItemId = item.Id,
                RelationType = "belongs_to",
                ToEntity = name
            });
        }

        // Money and dates run before the kind-specific extractor because ExtractInvoice reads the
        // "date" field and overwrites "total" and "cost". Example: "Shipping 5 EUR … Total: 12,50
        // EUR" first gets total 5 from ExtractMoney, then 12.50 from the labelled total.
        ExtractMoney(haystack, fields);
        ExtractCommonDates(haystack, fields);

        var documentKind = DetectDocumentKind(item, haystack);
        switch (documentKind)
        {
            case "invoice":
                ExtractInvoice(haystack, fields);
                break;
            case "passport":
                ExtractPassport(haystack, fields);
                break;
            case "identity":
                ExtractIdentityCard(haystack, fields);
                break;
        }

        // A related_to relation is added only for names with no relation yet, so a name already
        // linked by belongs_to is not linked twice.
        foreach (var entity in entities.Where(e => e.Kind is "asset" or "place"))
        {
            if (relations.All(r => !string.Equals(r.ToEntity, entity.Name, StringComparison.OrdinalIgnoreCase)))
            {
                relations.Add(new ExtractedRelation
                {
                    FromItemId = item.Id,
                    RelationType = "related_to",
                    ToEntity = entity.Name
                });
            }

            if (entity.Kind == "asset")
            {
                // TryAdd keeps the first asset in list order, and keyword-table assets come before
                // belongs-to ones.
                fields.TryAdd("asset", entity.Name);
            }
        }

        // Runs after all extraction so it can test fields such as "cost", "documentNumber" and
        // "nationalId".
        var suggestedCategory = SuggestCategory(item, haystack, fields, documentKind);
        if (suggestedCategory is not null)
        {
            // The category also lands in the fields, so MergeMetadata writes it into the JSON.
            fields["classifiedCategory"] = suggestedCategory;
        }

        if (!string.IsNullOrWhiteSpace(documentKind))
        {
            fields.TryAdd("documentType", documentKind);
        }

        return Task.FromResult(new EntityExtractionResult
        {
            SuggestedCategory = suggestedCategory,
            Entities = entities,
            Relations = relations,
            StructuredFields = fields
        });
    }

    /// <summary>
    /// Builds a JSON object in layers: properties of the existing object, then the extracted
    /// fields, then "entities" and "relations", each later layer overwriting the same key; keys
    /// differing only in case collapse into one entry.
    /// </summary>
    public static string? MergeMetadata(string? existingJson, EntityExtractionResult extraction)
    {
        var merged = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(existingJson))
        {
            try
            {
                // The document is disposed at the end of this block, which is why non-primitive
                // values are cloned below: a clone stays readable after disposal.
                using var doc = JsonDocument.Parse(existingJson);
                foreach (var property in doc.RootElement.EnumerateObject())
                {
                    // Whole numbers stay longs and others doubles; arrays, objects and null are
                    // kept as JSON elements, so they are written back unchanged on serialization.
                    merged[property.Name] = property.Value.ValueKind switch
                    {
                        JsonValueKind.String => property.Value.GetString(),
                        JsonValueKind.Number when property.Value.TryGetInt64(out var l) => l,
                        JsonValueKind.Number => property.Value.GetDouble(),
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        _ => property.Value.Clone()
                    };
                }
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
                // Unparseable input, including a JSON value that is not an object, is kept under
                // "raw"; properties already added before the failure stay too.
                merged["raw"] = existingJson;
            }
        }

        foreach (var (key, value) in extraction.StructuredFields)
        {
            // Extracted values replace stored ones under the same key; keys the extraction did not
            // produce stay as they were.
            merged[key] = value;
        }

        if (extraction.Entities.Count > 0)
        {
            // Replaces any stored entity list instead of appending to it; names are deduplicated
            // ignoring case, keeping the first spelling.
            merged["entities"] = extraction.Entities.Select(e => e.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        if (extraction.Relations.Count > 0)
        {
            // Only type and target name are written; FromItemId is dropped.
            merged["relations"] = extraction.Relations
                .Select(r => new Dictionary<string, string>
                {
                    ["type"] = r.RelationType,
                    ["entity"] = r.ToEntity
                })
                .ToArray();
        }

        return JsonSerializer.Serialize(merged);
    }

    private static string? DetectDocumentKind(MemoryItem item, string text)
    {
        // Checked in the order passport, identity, invoice, so a passport whose text mentions
        // "CNP" is still treated as a passport; a matching category is enough on its own, whatever
        // the text says.
        if (string.Equals(item.Category, "passport", StringComparison.OrdinalIgnoreCase)
            || Regex.IsMatch(text, @"\b(passport|pa[sș]aport|passeport|reisepass)\b", RegexOptions.IgnoreCase))
        {
            return "passport";
        }

        if (string.Equals(item.Category, "identity", StringComparison.OrdinalIgnoreCase)
            || Regex.IsMatch(text, @"\b(identity\s*card|id\s*card|buletin|carte\s*de\s*identitate|personalausweis|cnp)\b", RegexOptions.IgnoreCase))
        {
            return "identity";
        }

        // A "vehicle-cost" category, which SuggestCategory can produce, also gets invoice parsing.
        if (string.Equals(item.Category, "invoice", StringComparison.OrdinalIgnoreCase)
            || string.Equals(item.Category, "vehicle-cost", StringComparison.OrdinalIgnoreCase)
            || Regex.IsMatch(text, @"\b(invoice|factura|rechnung|facture|receipt|chitan[țt]a)\b", RegexOptions.IgnoreCase))
        {
            return "invoice";
        }

        return null;
    }

    private static void ExtractInvoice(string text, Dictionary<string, object?> fields)
    {
        fields["documentType"] = "invoice";

        var numberMatch = InvoiceNumber.Match(text);
        if (numberMatch.Success)
        {
            fields["invoiceNumber"] = numberMatch.Groups["num"].Value.Trim();
        }

        var vendorMatch = Vendor.Match(text);
        if (vendorMatch.Success)
        {
            fields["vendor"] = CleanLine(vendorMatch.Groups["v"].Value);
        }
        else
        {
            // Fallback vendor: the first non-empty trimmed line of 3 to 60 characters that
            // mentions none of "invoice", "factura" or "total"; the joined text begins with the
            // title, so a short title qualifies first.
            var firstLine = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .FirstOrDefault(l => l.Length is >= 3 and <= 60 && !Regex.IsMatch(l, @"invoice|factura|total", RegexOptions.IgnoreCase));
            if (firstLine is not null)
            {
                fields.TryAdd("vendor", firstLine);
            }
        }

        var vatMatch = VatTax.Match(text);
        if (vatMatch.Success && TryParseAmount(vatMatch.Groups["amount"].Value, out var vat))
        {
            // Both keys receive the same parsed number.
            fields["vat"] = vat;
            fields["tax"] = vat;
        }

        var ibanMatch = Iban.Match(text);
        if (ibanMatch.Success)
        {
            // Uppercased because the pattern ignores case.
            fields["iban"] = ibanMatch.Groups["iban"].Value.ToUpperInvariant();
        }

        // The leading word boundary keeps "Subtotal" from matching. CHF is not in this currency
        // list; when no currency follows the total, the currency found by ExtractMoney is kept
        // even if it belonged to another amount.
        var totalMatch = Regex.Match(
            text,
            @"\b(?:total|amount\s*due|grand\s*total|suma|de\s*plat[aă])\s*[:#]?\s*(?<amount>\d{1,3}(?:[.,]\d{3})+(?![.,]?\d)|\d{1,3}(?:[.,\s]\d{3})*(?:[.,]\d{2})|\d+(?:[.,]\d{2})?)\s*(?<currency>EUR|USD|RON|GBP|€|\$)?",
            RegexOptions.IgnoreCase);
        if (totalMatch.Success && TryParseAmount(totalMatch.Groups["amount"].Value, out var total))
        {
            fields["total"] = total;
            fields["cost"] = total;
            if (totalMatch.Groups["currency"].Success && !string.IsNullOrWhiteSpace(totalMatch.Groups["currency"].Value))
            {
                fields["currency"] = NormalizeCurrency(totalMatch.Groups["currency"].Value);
            }
        }

        // Copies the generic date, when one was found, as the invoice date.
        if (fields.TryGetValue("date", out var invoiceDate))
        {
            fields.TryAdd("invoiceDate", invoiceDate);
        }
    }

    private static void ExtractPassport(string text, Dictionary<string, object?> fields)
    {
        fields["documentType"] = "passport";

        var numberMatch = PassportNumber.Match(text);
        if (numberMatch.Success)
        {
            fields["documentNumber"] = numberMatch.Groups["num"].Value.ToUpperInvariant();
        }

        ExtractPersonFields(text, fields);
    }

    private static void ExtractIdentityCard(string text, Dictionary<string, object?> fields)
    {
        fields["documentType"] = "identity";

        var cnp = Cnp.Match(text);
        if (cnp.Success)
        {
            fields["nationalId"] = cnp.Groups["cnp"].Value;
        }

        var series = IdSeries.Match(text);
        if (series.Success)
        {
            // Uppercased because the pattern ignores case; the number goes under "documentNumber",
            // the same key a passport uses.
            fields["series"] = series.Groups["series"].Value.ToUpperInvariant();
            fields["documentNumber"] = series.Groups["num"].Value;
        }

        // Shared with ExtractPassport; each field is filled only when its labelled pattern
        // matches.
        ExtractPersonFields(text, fields);

        var address = Address.Match(text);
        if (address.Success)
        {
            fields["address"] = CleanLine(address.Groups["addr"].Value);
        }
    }

    private static void ExtractPersonFields(string text, Dictionary<string, object?> fields)
    {
        var surname = NameLine.Match(text);
        if (surname.Success)
        {
            fields["surname"] = CleanLine(surname.Groups["name"].Value);
        }

        var given = GivenNames.Match(text);
        if (given.Success)
        {
            fields["givenNames"] = CleanLine(given.Groups["name"].Value);
        }

        var nationality = Nationality.Match(text);
        if (nationality.Success)
        {
            fields["nationality"] = CleanLine(nationality.Groups["nat"].Value);
        }

        var dob = Dob.Match(text);
        if (dob.Success)
        {
            // A date NormalizeDate rejects is kept as matched instead of being dropped.
            fields["dateOfBirth"] = NormalizeDate(dob.Groups["date"].Value) ?? dob.Groups["date"].Value;
        }

        var expiry = Expiry.Match(text);
        if (expiry.Success)
        {
            fields["expiryDate"] = NormalizeDate(expiry.Groups["date"].Value) ?? expiry.Groups["date"].Value;
        }

        var issue = Issue.Match(text);
        if (issue.Success)
        {
            fields["issueDate"] = NormalizeDate(issue.Groups["date"].Value) ?? issue.Groups["date"].Value;
        }

        var sex = Sex.Match(text);
        if (sex.Success)
        {
            // "male" and "masculin" become "M", "female" and "feminin" become "F", and "X" stays
            // "X".
            var raw = sex.Groups["sex"].Value.ToUpperInvariant();
            fields["sex"] = raw.StartsWith('M') || raw.StartsWith("MAS", StringComparison.Ordinal) ? "M"
                : raw.StartsWith('F') || raw.StartsWith("FEM", StringComparison.Ordinal) ? "F"
                : raw;
        }
    }

    private static void ExtractMoney(string text, Dictionary<string, object?> fields)
    {
        // Only the first money match in the text is used; if its amount does not parse, nothing is
        // added.
        var match = Money.Match(text);
        if (!match.Success || !TryParseAmount(match.Groups["amount"].Value, out var amount))
        {
            return;
        }

        // Cost and total receive the same amount; ExtractInvoice may later replace both.
        fields.TryAdd("cost", amount);
        fields.TryAdd("total", amount);
        fields.TryAdd("currency", NormalizeCurrency(match.Groups["currency"].Value));
    }

    /// <summary>
    /// An ISO date anywhere in the text is preferred over an earlier day-first date; a day-first
    /// date that NormalizeDate rejects leaves "date" unset.
    /// </summary>
    private static void ExtractCommonDates(string text, Dictionary<string, object?> fields)
    {
        var iso = IsoDate.Match(text);
        if (iso.Success)
        {
            fields.TryAdd("date", iso.Groups["date"].Value);
            return;
        }

        var eu = EuDate.Match(text);
        if (!eu.Success)
        {
            return;
        }

        var normalized = NormalizeDate(eu.Groups["date"].Value);
        if (normalized is not null)
        {
            fields.TryAdd("date", normalized);
        }
    }

    private static string? SuggestCategory(
        MemoryItem item,
        string text,
        IReadOnlyDictionary<string, object?> fields,
        string? kind)
    {
        // An explicit category wins unless it is empty or one of the generic "note", "document" or
        // "photo".
        if (!string.IsNullOrWhiteSpace(item.Category)
            && !string.Equals(item.Category, "note", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(item.Category, "document", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(item.Category, "photo", StringComparison.OrdinalIgnoreCase))
        {
            return item.Category;
        }

        // "documentNumber" alone is not enough, since identity cards set it too; the text must
        // also mention "passport".
        if (kind == "passport" || (fields.ContainsKey("documentNumber") && text.Contains("passport", StringComparison.OrdinalIgnoreCase)))
        {
            return "passport";
        }

        if (kind == "identity" || fields.ContainsKey("nationalId"))
        {
            return "identity";
        }

        // Reminder and contract words are tested before invoice signs; "due " alone counts only
        // outside an invoice, since an invoice's "Amount due" labels its total.
        if (text.Contains("reminder", StringComparison.OrdinalIgnoreCase) || (kind != "invoice" && text.Contains("due ", StringComparison.OrdinalIgnoreCase)))
        {
            return "reminder";
        }

        if (text.Contains("contract", StringComparison.OrdinalIgnoreCase) || text.Contains("lease", StringComparison.OrdinalIgnoreCase))
        {
            return "contract";
        }

        // Any parsed money amount sets "cost", so a note such as "lunch 12 EUR" lands here and
        // becomes "invoice".
        if (kind == "invoice" || text.Contains("invoice", StringComparison.OrdinalIgnoreCase) || text.Contains("factura", StringComparison.OrdinalIgnoreCase) || fields.ContainsKey("cost"))
        {
            // "car " needs its trailing space, so words such as "card" or "carpet" do not count.
            if (text.Contains("bmw", StringComparison.OrdinalIgnoreCase) || text.Contains("vehicle", StringComparison.OrdinalIgnoreCase) || text.Contains("car ", StringComparison.OrdinalIgnoreCase))
            {
                return "vehicle-cost";
            }

            return "invoice";
        }

        // Falls back to the stored category, which at this point is empty or one of the generic
        // ones.
        return item.Category;
    }

    /// <summary>
    /// A separator followed by the last two digits is the decimal point and every other one
    /// groups thousands: "1.234,56" and "1,234.56" become 1234.56, "1,234" becomes 1234.
    /// </summary>
    private static bool TryParseAmount(string raw, out decimal amount)
    {
        // Spaces and no-break spaces inside an amount are thousands separators, as the second
        // amount form allows "1 234,56".
        var normalized = raw.Replace(" ", "").Replace("\u00A0", "");
        // Trace "12,50": the third character from the end is ',', so "12" + "." + "50" gives
        // 12.50.
        if (normalized.Length >= 3 && normalized[^3] is '.' or ',')
        {
            normalized = normalized[..^3].Replace(".", "").Replace(",", "") + "." + normalized[^2..];
        }
        else
        {
            normalized = normalized.Replace(".", "").Replace(",", "");
        }

        // Invariant culture reads the single remaining "." as the decimal point.
        return decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out amount);
    }

    private static string? NormalizeDate(string raw)
    {
        raw = raw.Trim();
        // ro-RO reads "03/04/2024" day first (3 April), as the date patterns are written; only
        // strings it rejects fall to invariant culture and then to the machine culture, so the
        // result can differ by host.
        if (DateTime.TryParse(raw, new CultureInfo("ro-RO"), DateTimeStyles.None, out var d1))
        {
            // Each successful path returns the same yyyy-MM-dd form, so stored dates sort and
            // compare as strings.
            return d1.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d2))
        {
            return d2.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        if (DateTime.TryParse(raw, CultureInfo.CurrentCulture, DateTimeStyles.None, out var d3))
        {
            return d3.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        return null;
    }

    /// <summary>
    /// Codes come through case-insensitive patterns, so "eur" becomes "EUR".
    /// </summary>
    private static string NormalizeCurrency(string raw) =>
        raw switch
        {
            "€" => "EUR",
            "$" => "USD",
            _ => raw.ToUpperInvariant()
        };

    /// <summary>
    /// Collapses runs of whitespace and strips separator punctuation from both ends: "  North
    /// Depot., " becomes "North Depot".
    /// </summary>
    private static string CleanLine(string value)
    {
        var trimmed = Regex.Replace(value, @"\s+", " ").Trim();
        return trimmed.Trim(':', '-', ',', '.');
    }
}
