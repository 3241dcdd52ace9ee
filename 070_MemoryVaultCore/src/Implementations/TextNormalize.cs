/*
 * Produces accent-insensitive text for matching. FoldDiacritics decomposes the text, drops
 * non-spacing combining marks and recomposes what is left. ForSearch also lowercases the result
 * with the invariant culture.
 */
using System.Globalization;
using System.Text;

namespace MemoryVault.Core.Implementations;

public static class TextNormalize
{
    public static string FoldDiacritics(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var d = text.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        foreach (var ch in d)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            // Any s or t with a cedilla or comma below that reaches this point as one character is
            // mapped to its plain letter.
            sb.Append(ch switch
            {
                'ş' => 's',
                'ș' => 's',
                'ţ' => 't',
                'ț' => 't',
                'Ş' => 'S',
                'Ș' => 'S',
                'Ţ' => 'T',
                'Ț' => 'T',
                _ => ch
            });
        }

        // Recomposes sequences that are still decomposed, such as those whose marks are not
        // non-spacing.
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    public static string ForSearch(string? text) => FoldDiacritics(text).ToLowerInvariant();
}
