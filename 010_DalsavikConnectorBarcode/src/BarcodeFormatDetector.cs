/*
 * Classifies a scanned string into a format key and, for the EAN and UPC keys, derives checksum
 * validity, check digit, GS1 prefix and a country label. Detect runs first, and the other methods
 * take its key as input without re-detecting, gating on that key and on the string's length.
 */
using System.Text.RegularExpressions;

namespace Dalsavik.Connector.Barcode;

internal static class BarcodeFormatDetector
{
    private static readonly Regex Code39Pattern = new(@"^[A-Z0-9\-\.\ \$\/\+\%\*]+$", RegexOptions.Compiled);

    public static string Detect(string barcode)
    {
        if (string.IsNullOrEmpty(barcode)) return "unknown";

        // Digit-only strings are decided by length alone and never reach the Code 39 test. Lengths
        // from 6 to 20 that match no named format become code128.
        if (barcode.All(char.IsDigit))
        {
            return barcode.Length switch
            {
                13 => "ean13",
                8 => "ean8",
                12 => "upc",
                14 => "gtin14",
                _ when barcode.Length >= 6 && barcode.Length <= 20 => "code128",
                _ => "unknown",
            };
        }

        // Runs before the length test below, so a 30-character uppercase string is code39, not qr.
        if (Code39Pattern.IsMatch(barcode) && barcode.Length >= 1 && barcode.Length <= 43)
        {
            return "code39";
        }

        if (barcode.Length > 20 || barcode.Any(c => c > 127))
        {
            return "qr";
        }

        // Catches short ASCII strings outside the Code 39 set; for example, "ab-12" gives code128.
        if (barcode.All(c => char.IsAsciiLetterOrDigit(c) || "-._~:/?#[]@!$&'()*+,;=%".Contains(c)))
        {
            return "code128";
        }

        return "unknown";
    }

    public static bool ValidateChecksum(string barcode, string format)
    {
        // EAN and UPC keys with the wrong length fail; every other key, gtin14 included, passes
        // unchecked.
        return format switch
        {
            "ean13" when barcode.Length == 13 => CheckModulo10(barcode),
            "ean8" when barcode.Length == 8 => CheckModulo10(barcode),
            "upc" when barcode.Length == 12 => CheckModulo10(barcode),
            "ean13" or "ean8" or "upc" => false,
            _ => true,
        };
    }

    public static string? GetCheckDigit(string barcode, string format)
    {
        if (format is "ean13" or "ean8" or "upc" && barcode.Length >= 1)
        {
            return barcode[^1].ToString();
        }
        return null;
    }

    public static string? GetCountry(string barcode, string format)
    {
        if (format is not ("ean13" or "upc") || barcode.Length < 3)
            return null;

        // A UPC-A gets a leading zero so it reads as an EAN-13 prefix. Dividing by ten then keys
        // the table on two digits, so "400" gives 40, which is Germany.
        var prefix = format == "upc"
            ? "0" + barcode[..2]
            : barcode[..3];

        return int.TryParse(prefix, out var code)
            ? ((code / 10) switch
            {
                >= 0 and <= 19 => "US / Canada",
                >= 20 and <= 29 => "Restricted",
                >= 30 and <= 37 => "France",
                >= 40 and <= 44 => "Germany",
                45 => "Japan (JAN)",
                46 => "Russia",
                49 => "Japan",
                50 => "United Kingdom",
                54 => "Belgium / Luxembourg",
                57 => "Denmark",
                64 => "Finland",
                70 => "Norway",
                73 => "Sweden",
                76 => "Switzerland",
                >= 80 and <= 83 => "Italy",
                84 => "Spain",
                87 => "Netherlands",
                >= 90 and <= 91 => "Austria",
                93 => "Australia",
                _ => $"GS1 Prefix {prefix}",
            })
            : null;
    }

    public static string? GetPrefix(string barcode, string format)
    {
        return format switch
        {
            "ean13" when barcode.Length >= 3 => barcode[..3],
            "ean8" when barcode.Length >= 3 => barcode[..3],
            "upc" when barcode.Length >= 1 => barcode[..1],
            _ => null,
        };
    }

    private static bool CheckModulo10(string digits)
    {
        if (!digits.All(char.IsDigit) || digits.Length < 2) return false;

        var sum = 0;
        for (int i = 0; i < digits.Length - 1; i++)
        {
            var d = digits[i] - '0';
            // Weights alternate 3 and 1, starting with 3 next to the check digit. For the EAN-8
            // "96385074", the weighted sum of the first seven digits is 86, so the expected check
            // digit is (10 - 6) % 10 = 4.
            var weight = ((digits.Length - 1 - i) % 2 == 0) ? 1 : 3;
            sum += d * weight;
        }

        var expected = (10 - (sum % 10)) % 10;
        var actual = digits[^1] - '0';

        return actual == expected;
    }
}
