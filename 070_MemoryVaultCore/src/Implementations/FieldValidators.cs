using System.Globalization;
using System.Numerics;

namespace MemoryVault.Core.Implementations;

/// <summary>
/// Checks extracted fields: Romanian CNP (13 digits with check digit), IBAN (mod 97) and dates.
/// Returns the fields with normalised values and whether any of them looks wrong; the names of
/// failing fields go under "validationWarnings".
/// </summary>
public static class FieldValidators
{
    private static readonly string[] DateFields = ["issueDate", "expiryDate", "dateOfBirth", "dueDate", "date"];

    public static (Dictionary<string, object?> Normalized, bool Warn) Annotate(IReadOnlyDictionary<string, object?> fields)
    {
        var result = new Dictionary<string, object?>(fields, StringComparer.OrdinalIgnoreCase);
        var warnings = new List<string>();

        foreach (var name in new[] { "nationalId", "cnp" })
        {
            if (result.TryGetValue(name, out var v) && v?.ToString() is { Length: > 0 } cnp)
            {
                cnp = new string(cnp.Where(char.IsDigit).ToArray());
                result[name] = cnp;
                if (!IsValidCnp(cnp)) warnings.Add(name);
            }
        }

        if (result.TryGetValue("iban", out var ibanValue) && ibanValue?.ToString() is { Length: > 0 } iban)
        {
            iban = iban.Replace(" ", string.Empty).ToUpperInvariant();
            result["iban"] = iban;
            if (!IsValidIban(iban)) warnings.Add("iban");
        }

        foreach (var name in DateFields)
        {
            if (result.TryGetValue(name, out var d) && d?.ToString() is { Length: > 0 } text)
            {
                if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var date)
                    || DateTime.TryParseExact(text, ["dd.MM.yyyy", "dd/MM/yyyy", "dd-MM-yyyy"], CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    result[name] = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                else
                    warnings.Add(name);
            }
        }

        if (warnings.Count > 0) result["validationWarnings"] = warnings;
        return (result, warnings.Count > 0);
    }

    private static bool IsValidCnp(string cnp)
    {
        if (cnp.Length != 13) return false;
        const string weights = "279146358279";
        var sum = 0;
        for (var i = 0; i < 12; i++) sum += (cnp[i] - '0') * (weights[i] - '0');
        var check = sum % 11 == 10 ? 1 : sum % 11;
        return check == cnp[12] - '0';
    }

    private static bool IsValidIban(string iban)
    {
        if (iban.Length < 15 || iban.Length > 34 || !iban.All(char.IsLetterOrDigit)) return false;
        var rearranged = iban[4..] + iban[..4];
        var digits = string.Concat(rearranged.Select(c => char.IsLetter(c) ? (c - 'A' + 10).ToString() : c.ToString()));
        return BigInteger.Parse(digits) % 97 == 1;
    }
}
