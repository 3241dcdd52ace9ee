/*
 * Converts numbers between units and evaluates simple arithmetic formulas. Each unit family
 * converts in two steps: it first normalizes both unit names to a canonical alias, then converts
 * the input into one base unit (kelvin, pascals, kilograms, meters or liters) and from there into
 * the target. With this design, N units need N factors instead of N² pairs. Formulas have 'x'
 * replaced by the input, are checked against a character whitelist, split into tokens, and
 * evaluated by a recursive-descent parser whose methods share one position index passed by ref.
 * Bad units or formula syntax throw ArgumentException.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Unit;

/// <summary>
/// Static and stateless, so every method can be called concurrently.
/// </summary>
internal static class UnitConversionHelpers
{
    /// <summary>
    /// Missing keys and null values return the fallback. A value that is present but empty or
    /// whitespace trims to "" and is returned as "", not the fallback, because ?? only replaces
    /// null.
    /// </summary>
    public static string S(NodeInstance node, string key, string fallback = "")
        => node.Settings.GetValueOrDefault(key)?.ToString()?.Trim() ?? fallback;

    public static int ParsePrecision(NodeInstance node, int fallback = 6)
    {
        // Values that are empty, not integers or negative fall back, so "2" gives 2 and "-1" or
        // "abc" gives 6. No upper limit is applied here, and Math.Round accepts only 0 to 15
        // digits.
        return int.TryParse(S(node, "precision"), out var p) && p >= 0 ? p : fallback;
    }

    /// <summary>
    /// AwayFromZero sends midpoints outward, so 2.5 at precision 0 becomes 3 (banker's rounding
    /// would give 2) and -2.5 becomes -3.
    /// </summary>
    public static double Round(double value, int precision) => Math.Round(value, precision, MidpointRounding.AwayFromZero);

    // ── Temperature ───────────────────────────────────────────────────────
    public static double ConvertTemperature(double value, string from, string to)
    {
        // Both units are normalized before any math, so an unknown unit throws before conversion
        // starts. Example: -40 fahrenheit gives ((-72)*5/9)+273.15 = 233.15 K, then 233.15-273.15
        // = -40 celsius.
        var f = NormalizeTemperature(from);
        var t = NormalizeTemperature(to);
        var kelvin = ToKelvin(value, f);
        return FromKelvin(kelvin, t);
    }

    /// <summary>
    /// The input is trimmed and lowercased, so "°C" and " Celsius " both match. The canonical names
    /// returned are the only keys ToKelvin and FromKelvin accept, which means their default arms
    /// cannot be reached through ConvertTemperature.
    /// </summary>
    private static string NormalizeTemperature(string unit) => unit.Trim().ToLowerInvariant() switch
    {
        "c" or "°c" or "celsius" or "centigrade" => "celsius",
        "f" or "°f" or "fahrenheit" => "fahrenheit",
        "k" or "kelvin" => "kelvin",
        _ => throw new ArgumentException($"Unsupported temperature unit '{unit}'. Use celsius, fahrenheit, or kelvin.")
    };

    private static double ToKelvin(double value, string unit) => unit switch
    {
        "celsius" => value + 273.15,
        "fahrenheit" => ((value - 32) * 5.0 / 9.0) + 273.15,
        "kelvin" => value,
        _ => throw new ArgumentOutOfRangeException(nameof(unit))
    };

    private static double FromKelvin(double kelvin, string unit) => unit switch
    {
        "celsius" => kelvin - 273.15,
        "fahrenheit" => ((kelvin - 273.15) * 9.0 / 5.0) + 32,
        "kelvin" => kelvin,
        _ => throw new ArgumentOutOfRangeException(nameof(unit))
    };

    // ── Pressure ──────────────────────────────────────────────────────────
    public static double ConvertPressure(double value, string from, string to)
    {
        // Example: 1 bar is 100000 Pa, and 100000 / 6894.757293168 is about 14.5038 psi.
        var f = NormalizePressure(from);
        var t = NormalizePressure(to);
        var pascals = ToPascals(value, f);
        return FromPascals(pascals, t);
    }

    /// <summary>
    /// "kPa" is matched after lowercasing and stored as "kpa", the key that ToPascals and
    /// FromPascals use.
    /// </summary>
    private static string NormalizePressure(string unit) => unit.Trim().ToLowerInvariant() switch
    {
        "bar" => "bar",
        "psi" or "lb/in2" => "psi",
        "kpa" or "kilopascal" => "kpa",
        _ => throw new ArgumentException($"Unsupported pressure unit '{unit}'. Use bar, psi, or kPa.")
    };

    private static double ToPascals(double value, string unit) => unit switch
    {
        "bar" => value * 100000.0,
        "psi" => value * 6894.757293168,
        "kpa" => value * 1000.0,
        _ => throw new ArgumentOutOfRangeException(nameof(unit))
    };

    private static double FromPascals(double pascals, string unit) => unit switch
    {
        "bar" => pascals / 100000.0,
        "psi" => pascals / 6894.757293168,
        "kpa" => pascals / 1000.0,
        _ => throw new ArgumentOutOfRangeException(nameof(unit))
    };

    // ── Weight ────────────────────────────────────────────────────────────
    public static double ConvertWeight(double value, string from, string to)
    {
        // Example: 1 lb is 0.45359237 kg, which FromKilograms turns into 453.59237 g.
        var f = NormalizeWeight(from);
        var t = NormalizeWeight(to);
        var kg = ToKilograms(value, f);
        return FromKilograms(kg, t);
    }

    private static string NormalizeWeight(string unit) => unit.Trim().ToLowerInvariant() switch
    {
        "kg" or "kilogram" or "kilograms" => "kg",
        "g" or "gram" or "grams" => "g",
        "lb" or "pound" or "lbs" or "pounds" => "lb",
        _ => throw new ArgumentException($"Unsupported weight unit '{unit}'. Use kg, g, or lb.")
    };

    private static double ToKilograms(double value, string unit) => unit switch
    {
        "kg" => value,
        "g" => value / 1000.0,
        "lb" => value * 0.45359237,
        _ => throw new ArgumentOutOfRangeException(nameof(unit))
    };

    private static double FromKilograms(double kg, string unit) => unit switch
    {
        "kg" => kg,
        "g" => kg * 1000.0,
        "lb" => kg / 0.45359237,
        _ => throw new ArgumentOutOfRangeException(nameof(unit))
    };

    // ── Length ────────────────────────────────────────────────────────────
    public static double ConvertLength(double value, string from, string to)
    {
        // Example: 12 inch is 0.3048 m, and FromMeters divides that by 0.3048, giving 1 feet.
        var f = NormalizeLength(from);
        var t = NormalizeLength(to);
        var meters = ToMeters(value, f);
        return FromMeters(meters, t);
    }

    /// <summary>
    /// "foot" and "ft" both normalize to "feet", the key ToMeters and FromMeters switch on.
    /// </summary>
    private static string NormalizeLength(string unit) => unit.Trim().ToLowerInvariant() switch
    {
        "m" or "meter" or "metre" or "meters" or "metres" => "m",
        "cm" or "centimeter" or "centimeters" => "cm",
        "mm" or "millimeter" or "millimeters" => "mm",
        "inch" or "in" or "inches" => "inch",
        "foot" or "ft" or "feet" => "feet",
        _ => throw new ArgumentException($"Unsupported length unit '{unit}'. Use m, cm, mm, inch, or feet.")
    };

    private static double ToMeters(double value, string unit) => unit switch
    {
        "m" => value,
        "cm" => value / 100.0,
        "mm" => value / 1000.0,
        "inch" => value * 0.0254,
        "feet" => value * 0.3048,
        _ => throw new ArgumentOutOfRangeException(nameof(unit))
    };

    private static double FromMeters(double meters, string unit) => unit switch
    {
        "m" => meters,
        "cm" => meters * 100.0,
        "mm" => meters * 1000.0,
        "inch" => meters / 0.0254,
        "feet" => meters / 0.3048,
        _ => throw new ArgumentOutOfRangeException(nameof(unit))
    };

    // ── Volume ────────────────────────────────────────────────────────────
    public static double ConvertVolume(double value, string from, string to)
    {
        // Example: 1 gallon is 3.785411784 L, which becomes 3785.411784 mL.
        var f = NormalizeVolume(from);
        var t = NormalizeVolume(to);
        var liters = ToLiters(value, f);
        return FromLiters(liters, t);
    }

    /// <summary>
    /// Lowercasing leaves "³" unchanged, so "M³" still matches the "m³" alias.
    /// </summary>
    private static string NormalizeVolume(string unit) => unit.Trim().ToLowerInvariant() switch
    {
        "l" or "liter" or "litre" or "liters" or "litres" => "l",
        "ml" or "milliliter" or "milliliters" => "ml",
        "gallon" or "gal" or "us gallon" => "gallon",
        "m3" or "m³" or "cubic meter" or "cubic meters" => "m3",
        _ => throw new ArgumentException($"Unsupported volume unit '{unit}'. Use L, mL, gallon, or m3.")
    };

    private static double ToLiters(double value, string unit) => unit switch
    {
        "l" => value,
        "ml" => value / 1000.0,
        "gallon" => value * 3.785411784,
        "m3" => value * 1000.0,
        _ => throw new ArgumentOutOfRangeException(nameof(unit))
    };

    private static double FromLiters(double liters, string unit) => unit switch
    {
        "l" => liters,
        "ml" => liters * 1000.0,
        "gallon" => liters / 3.785411784,
        "m3" => liters / 1000.0,
        _ => throw new ArgumentOutOfRangeException(nameof(unit))
    };

    // ── Generic formula evaluation ────────────────────────────────────────
    public static double EvaluateFormula(string formula, double x)
    {
        if (string.IsNullOrWhiteSpace(formula))
            throw new ArgumentException("Formula is required.");

        // Only a standalone x or X is replaced; the word boundaries keep "x" inside longer words
        // from matching, and those words then fail the whitelist. Invariant culture keeps '.' as
        // the decimal separator. Example: "x * 3.28084" with x = 2 becomes "2 * 3.28084", and a
        // negative x such as -5 becomes "-5", which the parser reads as unary minus.
        var expr = Regex.Replace(formula.Trim(), @"\bx\b", x.ToString(CultureInfo.InvariantCulture), RegexOptions.IgnoreCase);

        // Only digits, whitespace, + - * / ( ) and '.' may remain, so any other letter or symbol
        // is rejected here, before tokenizing.
        if (!Regex.IsMatch(expr, @"^[\d\s+\-*/().]+$"))
            throw new ArgumentException("Formula contains unsupported characters. Use x, numbers, and + - * / ( ).");

        return EvaluateExpression(expr);
    }

    private static double EvaluateExpression(string expr)
    {
        // pos moves forward as each parse method consumes tokens. Tokens left over after a full
        // expression mean bad syntax: "2 3" stops at pos 1 of 2, and "(1))" leaves the last ")".
        var tokens = Tokenize(expr);
        var pos = 0;
        var result = ParseAddSub(tokens, ref pos);
        if (pos < tokens.Count) throw new ArgumentException("Invalid formula syntax.");
        return result;
    }

    /// <summary>
    /// Operators and parentheses become single-character tokens, and each run of digits and dots
    /// becomes one number token. Spaces only separate tokens, so "1 2" gives two tokens, while
    /// "1.2.3" gives one token that ParsePrimary later fails to parse.
    /// </summary>
    private static List<string> Tokenize(string expr)
    {
        var tokens = new List<string>();
        var i = 0;
        while (i < expr.Length)
        {
            if (char.IsWhiteSpace(expr[i])) { i++; continue; }
            if ("+-*/()".Contains(expr[i])) { tokens.Add(expr[i].ToString()); i++; continue; }

            var start = i;
            while (i < expr.Length && (char.IsDigit(expr[i]) || expr[i] == '.')) i++;
            if (start == i) throw new ArgumentException("Invalid formula syntax.");
            tokens.Add(expr[start..i]);
        }
        return tokens;
    }

    /// <summary>
    /// This is the lowest precedence level, and the loop folds from the left, so "10 - 4 - 3" is
    /// (10-4)-3 = 3 rather than 10-(4-3) = 9.
    /// </summary>
    private static double ParseAddSub(List<string> tokens, ref int pos)
    {
        var left = ParseMulDiv(tokens, ref pos);
        while (pos < tokens.Count && (tokens[pos] == "+" || tokens[pos] == "-"))
        {
            var op = tokens[pos++];
            var right = ParseMulDiv(tokens, ref pos);
            left = op == "+" ? left + right : left - right;
        }
        return left;
    }

    /// <summary>
    /// Calls ParseUnary for each operand, so * and / bind tighter than + and -, and "2 + 3 * 4"
    /// gives 14. Division by zero follows double rules and gives infinity or NaN without throwing.
    /// </summary>
    private static double ParseMulDiv(List<string> tokens, ref int pos)
    {
        var left = ParseUnary(tokens, ref pos);
        while (pos < tokens.Count && (tokens[pos] == "*" || tokens[pos] == "/"))
        {
            var op = tokens[pos++];
            var right = ParseUnary(tokens, ref pos);
            left = op == "*" ? left * right : left / right;
        }
        return left;
    }

    private static double ParseUnary(List<string> tokens, ref int pos)
    {
        // Unary minus recurses, so "--2" is 2, and it binds tighter than *, so "-2*3" is (-2)*3.
        // Only one leading '+' is skipped, so in "++2" the second '+' reaches ParsePrimary and
        // throws.
        if (pos < tokens.Count && tokens[pos] == "-") { pos++; return -ParseUnary(tokens, ref pos); }
        if (pos < tokens.Count && tokens[pos] == "+") pos++;
        return ParsePrimary(tokens, ref pos);
    }

    private static double ParsePrimary(List<string> tokens, ref int pos)
    {
        if (pos >= tokens.Count) throw new ArgumentException("Invalid formula syntax.");
        // A parenthesis restarts at the lowest precedence, and the closing ")" must be the very
        // next token after the inner expression.
        if (tokens[pos] == "(")
        {
            pos++;
            var val = ParseAddSub(tokens, ref pos);
            if (pos >= tokens.Count || tokens[pos] != ")") throw new ArgumentException("Missing closing parenthesis.");
            pos++;
            return val;
        }
        // Number tokens contain only digits and dots here, so ".5" parses as 0.5, while "1.2.3" or
        // a lone "." fails and falls through to the throw.
        if (double.TryParse(tokens[pos], NumberStyles.Float, CultureInfo.InvariantCulture, out var num))
        {
            pos++;
            return num;
        }
        throw new ArgumentException("Invalid formula syntax.");
    }
}
