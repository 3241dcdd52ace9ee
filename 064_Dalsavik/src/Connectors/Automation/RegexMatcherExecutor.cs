/*
 * Runs a regular expression from node settings against text taken from the node's resolved input
 * and returns the result as a step outcome. ExecuteAsync reads the settings, builds the Regex with
 * option flags and a fixed match timeout, extracts the text, then dispatches on outputMode to one
 * of four mode methods. Each mode method runs the match itself and hands a miss to HandleNoMatch,
 * which turns the failBehavior setting into a pass-through, blocked or failed outcome. A timeout
 * raised while any mode runs is caught back in ExecuteAsync. The static helpers shape group
 * captures and walk dot-separated paths into dictionaries or JSON objects.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Automation;

/// <summary>
/// Executes the regexMatcher capability — match a regex pattern against input text.
/// Supports first-match, all-matches, named groups, and test (boolean) modes.
/// Patterns are constructed with a 3-second match timeout.
/// </summary>
public sealed class RegexMatcherExecutor : CapabilityExecutor
{
    public override string ConnectorId => "automation";
    public override string CapabilityId => "regexMatcher";

    /// <summary>
    /// Passed to the Regex constructor, so every match operation on the built instance throws
    /// RegexMatchTimeoutException once it runs longer than this.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(3);

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance? device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        var settings = node.Settings;
        // Missing settings fall back here: an empty inputField means the whole input is matched,
        // an unknown outputMode falls to first-match, and an unknown failBehavior passes through.
        var inputField = settings.GetValueOrDefault("inputField")?.ToString() ?? string.Empty;
        var pattern = settings.GetValueOrDefault("pattern")?.ToString() ?? string.Empty;
        var flags = settings.GetValueOrDefault("flags")?.ToString() ?? string.Empty;
        var outputMode = settings.GetValueOrDefault("outputMode")?.ToString() ?? "firstMatch";
        var failBehavior = settings.GetValueOrDefault("failBehavior")?.ToString() ?? "passthrough";

        if (string.IsNullOrWhiteSpace(pattern))
        {
            return Task.FromResult(StepOutcome.Fail(
                node.NodeId, node.NodeType, node.Label,
                "regexMatcher: 'pattern' is required."));
        }

        // Resolve RegexOptions from flags string (i=IgnoreCase, m=Multiline, s=Singleline, x=IgnorePatternWhitespace)
        var regexOptions = RegexOptions.None;
        // Each letter is checked anywhere in the string, so "IS", "si" and "s,i" all yield
        // IgnoreCase plus Singleline; any other characters are ignored.
        var flagsLower = flags.ToLowerInvariant();
        if (flagsLower.Contains('i')) regexOptions |= RegexOptions.IgnoreCase;
        if (flagsLower.Contains('m')) regexOptions |= RegexOptions.Multiline;
        if (flagsLower.Contains('s')) regexOptions |= RegexOptions.Singleline;
        if (flagsLower.Contains('x')) regexOptions |= RegexOptions.IgnorePatternWhitespace;

        // Compile with timeout as security measure (CWE-1333 ReDoS prevention)
        Regex regex;
        try
        {
            // The Regex constructor rejects bad syntax with ArgumentException, which is turned
            // into a failed step below instead of escaping.
            regex = new Regex(pattern, regexOptions, RegexTimeout);
        }
        catch (ArgumentException ex)
        {
            Logger.LogWarning(ex,
                "[automation.regexMatcher] Invalid regex pattern for node '{NodeId}'.", node.NodeId);
            return Task.FromResult(StepOutcome.Fail(
                node.NodeId, node.NodeType, node.Label,
                "Regex pattern is invalid. Check the pattern syntax."));
        }

        // Text is resolved only after the pattern has been validated, so a bad pattern fails
        // without touching the input.
        var input = ResolveInput(node, ctx);
        var text = ResolveText(inputField, input);
        var isDryRun = ctx.ExecutionMode == ExecutionMode.DryRun;

        try
        {
            // Matching happens inside each mode method, so the timeout catch below covers all four
            // modes; anything other than "test", "allMatches" or "namedGroups" uses first-match.
            return outputMode switch
            {
                "test" => Task.FromResult(ExecuteTest(node, regex, text, failBehavior, isDryRun)),
                "allMatches" => Task.FromResult(ExecuteAllMatches(node, regex, text, failBehavior, isDryRun)),
                "namedGroups" => Task.FromResult(ExecuteNamedGroups(node, regex, text, failBehavior, isDryRun)),
                _ => Task.FromResult(ExecuteFirstMatch(node, regex, text, failBehavior, isDryRun)),
            };
        }
        catch (RegexMatchTimeoutException)
        {
            return Task.FromResult(StepOutcome.Fail(
                node.NodeId, node.NodeType, node.Label,
                "regexMatcher: pattern execution timed out after 3 seconds — check pattern for catastrophic backtracking."));
        }
    }

    // ---- Output mode implementations ----

    private StepOutcome ExecuteTest(
        NodeInstance node, Regex regex, string text, string failBehavior, bool isDryRun)
    {
        // IsMatch stops at the first hit, so matchCount below is 1 whatever the real number of
        // matches.
        var matched = regex.IsMatch(text);

        if (!matched)
        {
            return HandleNoMatch(node, failBehavior, text, isDryRun);
        }

        var output = new
        {
            matched = true,
            matchCount = 1,
            input = text,
            isDryRun = isDryRun ? (bool?)true : null
        };

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, output);
    }

    private StepOutcome ExecuteFirstMatch(
        NodeInstance node, Regex regex, string text, string failBehavior, bool isDryRun)
    {
        var match = regex.Match(text);

        if (!match.Success)
        {
            return HandleNoMatch(node, failBehavior, text, isDryRun);
        }

        // Both numbered and named captures are returned for first-match, while namedGroups mode
        // returns only the named ones.
        var groups = ExtractNumberedGroups(match);
        var namedGroups = ExtractNamedGroups(regex, match);

        var output = new
        {
            matched = true,
            matchValue = match.Value,
            groups,
            namedGroups,
            matchCount = 1,
            input = text,
            isDryRun = isDryRun ? (bool?)true : null
        };

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, output);
    }

    private StepOutcome ExecuteAllMatches(
        NodeInstance node, Regex regex, string text, string failBehavior, bool isDryRun)
    {
        // Reading Count forces the whole collection to be evaluated here, inside the timeout
        // catch, before the values are projected.
        var matches = regex.Matches(text);

        if (matches.Count == 0)
        {
            return HandleNoMatch(node, failBehavior, text, isDryRun);
        }

        var matchValues = matches.Select(m => m.Value).ToArray();
        // Safe because the zero-count case has already returned; matchValue mirrors the first
        // match so downstream steps can read it in every mode.
        var firstValue = matchValues[0];

        var output = new
        {
            matched = true,
            matches = matchValues,
            matchCount = matches.Count,
            matchValue = firstValue,
            input = text,
            isDryRun = isDryRun ? (bool?)true : null
        };

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, output);
    }

    private StepOutcome ExecuteNamedGroups(
        NodeInstance node, Regex regex, string text, string failBehavior, bool isDryRun)
    {
        var match = regex.Match(text);

        if (!match.Success)
        {
            return HandleNoMatch(node, failBehavior, text, isDryRun);
        }

        var namedGroups = ExtractNamedGroups(regex, match);

        var output = new
        {
            matched = true,
            namedGroups,
            matchValue = match.Value,
            matchCount = 1,
            input = text,
            isDryRun = isDryRun ? (bool?)true : null
        };

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, output);
    }

    private StepOutcome HandleNoMatch(
        NodeInstance node, string failBehavior, string inputText, bool isDryRun)
    {
        // Carries every key the success shapes can produce, with empty or zero values, so a
        // pass-through miss can be read with the same field names as a hit.
        var noMatchOutput = new
        {
            matched = false,
            matchValue = (string?)null,
            groups = Array.Empty<string>(),
            namedGroups = new Dictionary<string, string>(),
            matches = Array.Empty<string>(),
            matchCount = 0,
            input = inputText,
            isDryRun = isDryRun ? (bool?)true : null
        };

        // Only the exact strings "block" and "fail" stop the flow; any other value returns Ok with
        // matched=false.
        return failBehavior switch
        {
            "block" => StepOutcome.Blocked(node.NodeId, node.NodeType, node.Label,
                    "regexMatcher: pattern did not match"),
            "fail" => StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    "regexMatcher: pattern did not match"),
            _ => StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, noMatchOutput),
        };
    }

    // ---- Helpers ----

    private static string[] ExtractNumberedGroups(Match m)
    {
        // Groups[0] is the whole match, so a pattern with two capture groups yields a two-element
        // array holding groups 1 and 2; a group that did not take part contributes an empty
        // string.
        var groups = new string[m.Groups.Count - 1]; // exclude group 0 (full match)
        for (var i = 1; i < m.Groups.Count; i++)
        {
            groups[i - 1] = m.Groups[i].Value;
        }

        return groups;
    }

    /// <summary>
    /// Entries for named groups that did not take part in the match are null rather than empty, so
    /// "absent" and "matched empty text" can be told apart.
    /// </summary>
    private static Dictionary<string, string?> ExtractNamedGroups(Regex regex, Match m)
    {
        var result = new Dictionary<string, string?>();
        foreach (var name in regex.GetGroupNames())
        {
            // Skip numbered group name strings (GetGroupNames returns "0","1","2" for unnamed groups)
            if (int.TryParse(name, out _)) continue;
            var group = m.Groups[name];
            result[name] = group.Success ? group.Value : null;
        }

        return result;
    }

    private static string ResolveText(string fieldPath, object? input)
    {
        if (string.IsNullOrWhiteSpace(fieldPath))
        {
            // With no field path, a plain string is used as is, a JSON string is unwrapped, and
            // any other value is matched against its JSON text.
            return input switch
            {
                null => string.Empty,
                string s => s,
                JsonElement je => je.ValueKind == JsonValueKind.String
                    ? je.GetString() ?? string.Empty
                    : je.ToString(),
                _ => JsonSerializer.Serialize(input)
            };
        }

        // Unlike the no-path branch, a non-JSON resolved value uses ToString, so a number or
        // boolean becomes its plain text.
        var resolved = ResolveDotPath(input, fieldPath);
        return resolved switch
        {
            null => string.Empty,
            string s => s,
            JsonElement je => je.ValueKind == JsonValueKind.String
                ? je.GetString() ?? string.Empty
                : je.ToString(),
            _ => resolved.ToString() ?? string.Empty
        };
    }

    /// <summary>
    /// "order.id" is split into "order" and "id"; each segment must land on a JSON object or a
    /// Dictionary&lt;string, object?&gt;, so arrays, other collection types or a missing key end
    /// the walk with null, which ResolveText turns into an empty string.
    /// </summary>
    private static object? ResolveDotPath(object? root, string path)
    {
        var segments = path.Split('.');
        object? current = root;

        foreach (var segment in segments)
        {
            switch (current)
            {
                case JsonElement je when je.ValueKind == JsonValueKind.Object:
                    current = je.TryGetProperty(segment, out var v) ? (object?)v : null;
                    break;
                case Dictionary<string, object?> dict:
                    current = dict.TryGetValue(segment, out var val) ? val : null;
                    break;
                default:
                    current = null;
                    break;
            }

            // Returns early so a missing intermediate key cannot be mistaken for a property lookup
            // on null.
            if (current is null) return null;
        }

        return current;
    }
}
