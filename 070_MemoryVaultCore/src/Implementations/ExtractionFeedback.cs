/*
 * Holds two independent pieces. ExtractionCorrectionLog appends one JSON object per line to
 * extraction-corrections.jsonl in the data directory, redacting values and the utterance before
 * writing. ExtractionProfiles maps a category hint, or failing that the document text, to
 * "invoice", "passport" or "identity", and maps a profile to the field keys that matter for it.
 */
using System.Text.Json;
using MemoryVault.Core.Abstractions;

namespace MemoryVault.Core.Implementations;

/// <summary>Records user corrections of extracted values for later rule tuning (no ML).</summary>
public sealed class ExtractionCorrectionLog
{
    private readonly string _path;
    /// <summary>
    /// The lock serializes appends within one instance only; two instances on the same path do not
    /// share it.
    /// </summary>
    private readonly object _gate = new();
    private readonly IMemoryVaultLogger _logger;

    public ExtractionCorrectionLog(string dataDirectory, IMemoryVaultLogger logger)
    {
        // Creating the directory in the constructor means it exists before the first append.
        Directory.CreateDirectory(dataDirectory);
        _path = Path.Combine(dataDirectory, "extraction-corrections.jsonl");
        _logger = logger;
    }

    /// <summary>Path to the append-only JSONL correction log.</summary>
    public string LogPath => _path;

    /// <summary>Append a correction event (redacted for sensitive keys).</summary>
    public void Append(
        string userId,
        string workspaceId,
        string itemId,
        string field,
        string? oldValue,
        string? newValue,
        string? documentType,
        string? utterance)
    {
        // The timestamp is UTC in round-trip "O" format.
        var record = new Dictionary<string, object?>
        {
            ["utc"] = DateTimeOffset.UtcNow.ToString("O"),
            ["userId"] = userId,
            ["workspaceId"] = workspaceId,
            ["itemId"] = itemId,
            ["field"] = field,
            ["oldValue"] = RedactValue(field, oldValue),
            ["newValue"] = RedactValue(field, newValue),
            ["documentType"] = documentType,
            ["utterance"] = utterance == null ? null : SensitiveDataProtector.RedactForLog(utterance)
        };

        // Default serializer options produce no indentation, so each record stays on one line, as
        // the JSONL format needs.
        var line = JsonSerializer.Serialize(record);
        lock (_gate)
        {
            File.AppendAllText(_path, line + Environment.NewLine);
        }

        // The log message names the item and field but no values.
        _logger.Info($"Recorded extraction correction on {itemId}.{field} (logged for review).");
    }

    /// <summary>
    /// Null or empty values pass through unchanged. A field in SensitiveKeys keeps only its length,
    /// so a 13-char value becomes "[redacted len=13]"; any other field goes through RedactForLog.
    /// </summary>
    private static string? RedactValue(string field, string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        if (SensitiveDataProtector.SensitiveKeys.Contains(field))
        {
            return "[redacted len=" + value.Length + "]";
        }

        return SensitiveDataProtector.RedactForLog(value);
    }
}

/// <summary>Document-profile rules that decide which extracted fields matter for a document type.</summary>
public static class ExtractionProfiles
{
    public static readonly string[] InvoiceKeys =
    {
        "total", "currency", "invoiceNumber", "vendor", "iban", "vat", "invoiceDate", "date"
    };

    public static readonly string[] IdentityKeys =
    {
        "nationalId", "series", "documentNumber", "surname", "givenNames", "expiryDate", "dateOfBirth", "address"
    };

    public static readonly string[] PassportKeys =
    {
        "documentNumber", "surname", "givenNames", "nationality", "expiryDate", "dateOfBirth", "sex"
    };

    /// <summary>Detect profile from text and optional category hint.</summary>
    public static string? DetectProfile(string text, string? categoryHint)
    {
        // A known hint wins outright, and "vehicle-cost" maps to invoice; an unknown hint falls
        // through to the text checks.
        if (!string.IsNullOrWhiteSpace(categoryHint))
        {
            if (categoryHint.Equals("invoice", StringComparison.OrdinalIgnoreCase)
                || categoryHint.Equals("vehicle-cost", StringComparison.OrdinalIgnoreCase))
            {
                return "invoice";
            }

            if (categoryHint.Equals("identity", StringComparison.OrdinalIgnoreCase))
            {
                return "identity";
            }

            if (categoryHint.Equals("passport", StringComparison.OrdinalIgnoreCase))
            {
                return "passport";
            }
        }

        // The text checks run in the order invoice, passport, identity, so text mentioning both
        // IBAN and passport is classed as invoice.
        if (System.Text.RegularExpressions.Regex.IsMatch(
                text,
                @"\b(invoice|factur[aă]|receipt|chitan[tț]a|VAT|TVA|IBAN)\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            return "invoice";
        }

        if (System.Text.RegularExpressions.Regex.IsMatch(
                text,
                @"\b(passport|pa[sș]aport|travel\s*document)\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            return "passport";
        }

        // Identity also matches any standalone 13-digit number whose first digit is 1 to 8, even
        // with no keyword present.
        if (System.Text.RegularExpressions.Regex.IsMatch(
                text,
                @"\b(identity|buletin|CNP|carte\s*de\s*identitate|ID\s*card)\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            || System.Text.RegularExpressions.Regex.IsMatch(text, @"\b[1-8]\d{12}\b"))
        {
            return "identity";
        }

        return null;
    }

    /// <summary>
    /// A null or unknown profile yields an empty list.
    /// </summary>
    public static IReadOnlyList<string> CriticalKeysFor(string? profile) =>
        profile switch
        {
            "invoice" => InvoiceKeys,
            "identity" => IdentityKeys,
            "passport" => PassportKeys,
            _ => Array.Empty<string>()
        };
}
