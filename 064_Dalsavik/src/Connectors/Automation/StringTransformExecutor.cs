using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using EngineExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Automation;

/// <summary>
/// Applies a chain of string operations to an input value, passing the result downstream.
///
/// The "Input from" setting (inputField) chooses which value to operate on:
///
///   (empty)        → the node's full incoming output  ← default value
///   (dot-path)     → a value inside the incoming output, e.g. request.body.name
///
/// OPERATIONS (set "operations" to a comma-separated chain, e.g. "trim,lowercase,replace",
/// or a JSON array such as ["trim","lowercase"]):
///   trim          — remove leading and trailing whitespace
///   trimStart     — remove leading whitespace
///   trimEnd       — remove trailing whitespace
///   uppercase     — convert to UPPER CASE
///   lowercase     — convert to lower case
///   titleCase     — convert to Title Case
///   replace       — replace a substring (settings: find, replacement, caseSensitive)
///   replaceRegex  — regex replacement (settings: pattern, replacement, flags)
///   prepend       — add text before the string (settings: prefix)
///   append        — add text after the string (settings: suffix)
///   concat        — join multiple input fields (settings: fields comma-separated,
///                   separator). Resolved paths use the full pipeline input.
///   truncate      — limit to N characters with optional ellipsis (settings: maxLength, ellipsis)
///   padLeft       — pad with a character on the left (settings: totalWidth, padChar)
///   padRight      — pad with a character on the right (settings: totalWidth, padChar)
///   substring     — extract a portion by index (settings: start, length)
///   split         — split on a delimiter (settings: separator); the text is left unchanged
///                   and the segments are output alongside it
///
/// NOTE: replaceRegex runs on user-supplied patterns. A 3-second MatchTimeout is the
/// only ReDoS safeguard — do not accept patterns from untrusted sources.
///
/// Settings (all visible in the property panel):
///   inputField  — dot-path to read the source value from
///   operations  — comma-separated operations applied left to right ("trim,lowercase")
///   operation   — single op (used only when operations is empty)
///   find        — text to find (for 'replace')
///   replacement — replacement text (for 'replace' / 'replaceRegex')
///   pattern     — regex pattern (for 'replaceRegex')
///   flags       — regex flags: i=IgnoreCase m=Multiline s=Singleline x=Extended
///   prefix      — text to prepend
///   suffix      — text to append
///   maxLength   — max characters to keep (for 'truncate')
///   ellipsis    — appended after truncation when cut
///   totalWidth  — target width for pad operations
///   padChar     — character to pad with
///   start       — 0-based start index (substring)
///   length      — number of chars to take (substring; blank = to end)
///   fields      — comma-separated dot-paths to join (concat)
///   separator   — delimiter (concat, split)
/// </summary>
public sealed class StringTransformExecutor : CapabilityExecutor
{
    public override string ConnectorId => "automation";
    public override string CapabilityId => "stringTransform";

    // Regex timeout to prevent ReDoS on user-supplied patterns
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(3);

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance        node,
        DeviceInstance?     device,
        EngineExecutionContext ctx,
        CancellationToken   ct)
    {
        var s = node.Settings;

        // An empty inputField means the whole incoming output is transformed; see ResolveText.
        var inputField = s.GetValueOrDefault("inputField")?.ToString() ?? string.Empty;

        var testing = ctx.ExecutionMode == ExecutionMode.Testing;

        // Extract the value to transform
        var pipelineInput = ResolveInput(node, ctx);
        var current       = ResolveText(inputField, pipelineInput);

        // Parse operations — comma-separated or a single operation
        List<string> ops;
        var opsRaw = s.GetValueOrDefault("operations")?.ToString() ?? string.Empty;
        var opRaw  = s.GetValueOrDefault("operation")?.ToString()  ?? string.Empty;

        if (!string.IsNullOrWhiteSpace(opsRaw))
        {
            // Try JSON array first (["trim","lowercase"]), fall back to comma-separated
            try
            {
                // The JSON literal null falls back to the single "operation" setting. When
                // operations is a plain string such as "trim,lowercase", parsing throws and the
                // comma-split fallback below runs.
                ops = JsonSerializer.Deserialize<List<string>>(opsRaw) ?? [opRaw];
            }
            catch (JsonException ex)
            {
                Logger.LogDebug(ex, "[{ConnectorId}.{CapabilityId}] Operations JSON invalid — using comma-separated fallback.", ConnectorId, CapabilityId);
                ops = opsRaw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            }
        }
        else if (!string.IsNullOrWhiteSpace(opRaw))
        {
            ops = [opRaw];
        }
        else
        {
            // With nothing configured, the step only trims.
            ops = ["trim"]; // safe default
        }

        string[]? splitParts = null;
        var currentText      = current;

        try
        {
            // Operations run left to right, each receiving the previous result; for example
            // "trim,uppercase" turns " ab " into "AB".
            foreach (var op in ops)
            {
                // The part list is overwritten on every step, so segments survive only when split
                // is the last operation; any later operation resets them to null.
                var (next, parts) = ApplyOp(op.Trim(), currentText, s, pipelineInput);
                currentText = next;
                splitParts  = parts;
            }
        }
        catch (RegexMatchTimeoutException)
        {
            // This catch comes before the general one so a regex timeout gets its own message.
            return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"stringTransform: replaceRegex timed out — check pattern for catastrophic backtracking."));
        }
        catch (Exception ex)
        {
            // An unknown operation name throws ArgumentException and ends up here, so a typo fails
            // the whole step.
            return Task.FromResult(FailUser(node, "Unable to transform the string. Check operation settings.", ex));
        }

        // A final split op also outputs its segments
        object output = splitParts is null
            ? new { result = currentText, original = current, testing = testing ? (bool?)true : null }
            : new { result = currentText, original = current, parts = splitParts, testing = testing ? (bool?)true : null };

        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, output));
    }

    // ----------------------------------------------------------------
    // Apply a single operation — returns (newText, extraParts[])
    // ----------------------------------------------------------------
    private (string result, string[]? parts) ApplyOp(
        string op, string current, Dictionary<string, object> s, object? pipelineInput)
    {
        // Operation names are matched case-sensitively; "Trim" is rejected as unknown.
        switch (op)
        {
            case "trim":       return (current.Trim(),            null);
            case "trimStart":  return (current.TrimStart(),       null);
            case "trimEnd":    return (current.TrimEnd(),         null);
            case "uppercase":  return (current.ToUpperInvariant(), null);
            case "lowercase":  return (current.ToLowerInvariant(), null);
            case "titleCase":  return (ToTitleCase(current),      null);

            case "replace":
            {
                return (ApplyReplace(current, s), null);
            }

            case "replaceRegex":
            {
                return (ApplyReplaceRegex(current, s), null);
            }

            case "prepend":
            {
                var prefix = s.GetValueOrDefault("prefix")?.ToString() ?? string.Empty;
                return (prefix + current, null);
            }

            case "append":
            {
                var suffix = s.GetValueOrDefault("suffix")?.ToString() ?? string.Empty;
                return (current + suffix, null);
            }

            case "concat":
            {
                // concat ignores the running text and builds a fresh string from the full pipeline
                // input, which discards every earlier operation in the chain.
                return (ApplyConcat(s, pipelineInput), null);
            }

            case "truncate":
            {
                return (ApplyTruncate(current, s), null);
            }

            case "padLeft":
            {
                return (ApplyPad(current, s, left: true), null);
            }

            case "padRight":
            {
                return (ApplyPad(current, s, left: false), null);
            }

            case "substring":
            {
                return (ApplySubstring(current, s), null);
            }

            case "split":
            {
                // split leaves the text unchanged and returns its segments as the extra parts.
                return ApplySplit(current, s);
            }

            default:
                throw new ArgumentException($"Unknown operation '{op}'.");
        }
    }

    // ----------------------------------------------------------------
    // Operation implementations
    // ----------------------------------------------------------------

    private static string ApplyReplace(string current, Dictionary<string, object> s)
    {
        var find = s.GetValueOrDefault("find")?.ToString()        ?? string.Empty;
                var repl    = s.GetValueOrDefault("replacement")?.ToString() ?? string.Empty;
        // An empty find is skipped, because string.Replace throws on an empty old value.
        if (string.IsNullOrEmpty(find)) return current;
        // Matching is case-sensitive unless the setting is exactly "false", compared without
        // regard to case.
        var caseRaw      = s.GetValueOrDefault("caseSensitive")?.ToString() ?? "true";
        return string.Equals(caseRaw, "false", StringComparison.OrdinalIgnoreCase)
            ? current.Replace(find, repl, StringComparison.OrdinalIgnoreCase)
            : current.Replace(find, repl, StringComparison.Ordinal);
    }

    private static string ApplyReplaceRegex(string current, Dictionary<string, object> s)
    {
        var pattern = s.GetValueOrDefault("pattern")?.ToString()        ?? string.Empty;
                var repl    = s.GetValueOrDefault("replacement")?.ToString()   ?? string.Empty;
        var flags   = s.GetValueOrDefault("flags")?.ToString()         ?? string.Empty;
        // A blank pattern leaves the text unchanged rather than matching at every position.
        if (string.IsNullOrWhiteSpace(pattern)) return current;
        var opts   = BuildOpts(flags);
        return Regex.Replace(current, pattern, repl, opts, RegexTimeout);
    }

    private static string ApplyConcat(Dictionary<string, object> s, object? pipelineInput)
    {
        var fieldsRaw  = s.GetValueOrDefault("fields")?.ToString()    ?? string.Empty;
        // The separator defaults to a space, but split defaults to a comma, even though both read
        // the same "separator" setting.
        var separator  = s.GetValueOrDefault("separator")?.ToString() ?? " ";
        if (string.IsNullOrWhiteSpace(fieldsRaw)) return string.Empty;
        var fields = fieldsRaw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var sb     = new StringBuilder();
        for (var i = 0; i < fields.Length; i++)
        {
            if (i > 0) sb.Append(separator);
            // A field path that cannot be resolved adds an empty segment, but its separator is
            // still written; for example fields "a,zz,b" with " " give "A  B".
            sb.Append(ResolveText(fields[i], pipelineInput));
        }
        return sb.ToString();
    }

    private static string ApplyTruncate(string current, Dictionary<string, object> s)
    {
        var maxLenRaw  = s.GetValueOrDefault("maxLength")?.ToString() ?? "255";
        var ellipsis   = s.GetValueOrDefault("ellipsis")?.ToString()  ?? "…";
        // A missing, non-numeric or negative maxLength falls back to 255.
        if (!int.TryParse(maxLenRaw, out var maxLen) || maxLen < 0) maxLen = 255;
        // The ellipsis is added only when text is cut, so the result can be longer than maxLength;
        // for example maxLength 5 on "abcdefg" gives "abcde…", which is 6 characters.
        return current.Length <= maxLen ? current : current[..maxLen] + ellipsis;
    }

    private static string ApplyPad(string current, Dictionary<string, object> s, bool left)
    {
        var widthRaw = s.GetValueOrDefault("totalWidth")?.ToString() ?? "0";
        var padStr   = s.GetValueOrDefault("padChar")?.ToString()    ?? " ";
        // A width of zero or less, or one that does not parse, leaves the text unchanged. Text
        // already at or over the width is never shortened.
        if (!int.TryParse(widthRaw, out var width) || width <= 0) return current;
        // Only the first character of padChar is used; an empty value falls back to a space.
        var padChar = padStr.Length > 0 ? padStr[0] : ' ';
        return left ? current.PadLeft(width, padChar) : current.PadRight(width, padChar);
    }

    private static string ApplySubstring(string current, Dictionary<string, object> s)
    {
        var startRaw  = s.GetValueOrDefault("start")?.ToString()  ?? "0";
        var lengthRaw = s.GetValueOrDefault("length")?.ToString() ?? string.Empty;
        if (!int.TryParse(startRaw, out var start))                         start = 0;
        // A negative start counts from the end; for example -3 on "abcdef" starts at index 3 and
        // gives "def". An offset beyond the length clamps to 0.
        if (start < 0)                                                      start = Math.Max(0, current.Length + start);
        // A start past the end clamps to the length, giving an empty result instead of throwing.
        start = Math.Min(start, current.Length);

        if (!string.IsNullOrWhiteSpace(lengthRaw) && int.TryParse(lengthRaw, out var len))
        {
            // A length running past the end is cut to what remains, and a negative length gives
            // the empty string.
            len = Math.Max(0, Math.Min(len, current.Length - start));
            return current.Substring(start, len);
        }
        return current[start..];
    }

    private static (string result, string[] parts) ApplySplit(string current, Dictionary<string, object> s)
    {
        var sep  = s.GetValueOrDefault("separator")?.ToString() ?? ",";
        // The separator is matched as a whole string, and empty segments are kept; for example
        // "a,,b" gives three parts.
        var parts = current.Split(sep);
        return (current, parts);
    }

    // ----------------------------------------------------------------
    // Helpers
    // ----------------------------------------------------------------

    private static string ToTitleCase(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        var sb          = new StringBuilder(s.Length);
        var capitaliseNext = true;
        foreach (var c in s)
        {
            // Only whitespace starts a new word, so "o'neil-smith" becomes "O'neil-smith". The
            // rest of each word keeps its case, so "hELLO" becomes "HELLO".
            if (char.IsWhiteSpace(c))
            {
                sb.Append(c);
                capitaliseNext = true;
            }
            else if (capitaliseNext)
            {
                sb.Append(char.ToUpperInvariant(c));
                capitaliseNext = false;
            }
            else
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    private static RegexOptions BuildOpts(string flags)
    {
        var opts  = RegexOptions.None;
        // Any letter in the flags text turns its option on, and letters other than i, m, s and x
        // are ignored.
        var lower = flags.ToLowerInvariant();
        if (lower.Contains('i')) opts |= RegexOptions.IgnoreCase;
        if (lower.Contains('m')) opts |= RegexOptions.Multiline;
        if (lower.Contains('s')) opts |= RegexOptions.Singleline;
        if (lower.Contains('x')) opts |= RegexOptions.IgnorePatternWhitespace;
        return opts;
    }

    // ----------------------------------------------------------------
    // Input resolver
    // ----------------------------------------------------------------
    private static string ResolveText(string fieldPath, object? input)
    {
        // Empty inputField → use the node's full incoming output as-is
        if (string.IsNullOrWhiteSpace(fieldPath))
        {
            // A string element is unwrapped so it has no JSON quotes; other elements keep their
            // raw JSON text, and other objects are serialized as JSON.
            return input switch
            {
                null                              => string.Empty,
                string str                        => str,
                JsonElement { ValueKind: JsonValueKind.String } e => e.GetString() ?? string.Empty,
                JsonElement e                     => e.ToString(),
                _                                 => JsonSerializer.Serialize(input)
            };
        }

        // Otherwise navigate the dot-path into the input
        var resolved = ResolveDotPath(input, fieldPath);
        // Unlike the whole-input case, a dictionary value found at the end of a path is rendered
        // with ToString, not serialized as JSON.
        return resolved switch
        {
            null                              => string.Empty,
            string str                        => str,
            JsonElement { ValueKind: JsonValueKind.String } e => e.GetString() ?? string.Empty,
            JsonElement e                     => e.ToString(),
            _                                 => resolved.ToString() ?? string.Empty
        };
    }

    private static object? ResolveDotPath(object? root, string path)
    {
        var segments = path.Split('.');
        object? current = root;
        foreach (var seg in segments)
        {
            // The path can step only through JSON objects and Dictionary<string, object>; any
            // other type, including other dictionary types and arrays, resolves to null.
            current = current switch
            {
                JsonElement e when e.ValueKind == JsonValueKind.Object =>
                    e.TryGetProperty(seg, out var v) ? (object?)v : null,
                Dictionary<string, object> d =>
                    d.TryGetValue(seg, out var v2) ? v2 : null,
                _ => null
            };
            if (current is null) return null;
        }
        return current;
    }
}
