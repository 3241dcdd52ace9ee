/*
 * Expands placeholders in node setting strings in two passes. First, `{{$var.key}}` tokens are
 * looked up in an IVariableStore; then the remaining `{{path}}` tokens are read from the trigger
 * input as dotted JSON paths. ResolveSettingWithGlobalVariablesAsync runs both passes in that
 * order, and ResolveInputFieldPlaceholders is the second pass on its own. A placeholder whose
 * value is not found stays in the text as written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Dalsavik.Core.Persistence;
namespace Dalsavik.Core.Templating;

/// <summary>
/// Shared resolution for persisted global variables (<c>{{$var.key}}</c>) and
/// optional trigger-input fields (<c>{{field.path}}</c>) in node settings.
/// </summary>
public static class GlobalVariableSettingResolver
{
    /// <summary>
    /// Captures the key after `$var.`, which may hold word characters, dots and hyphens, so
    /// `{{$var.db-host}}` yields db-host.
    /// </summary>
    private static readonly Regex GlobalVariablePlaceholder = new(
        @"\{\{\$var\.([\w.\-]+)\}\}",
        RegexOptions.Compiled);

    private static readonly Regex InputFieldPlaceholder = new(
        @"\{\{([\w.\-]+)\}\}",
        RegexOptions.Compiled);

    /// <summary>
    /// Resolve a string setting: <c>{{$var.key}}</c> then <c>{{field.path}}</c> from input.
    /// Unresolved <c>$var</c> placeholders are left unchanged.
    /// </summary>
    public static async Task<string?> ResolveSettingWithGlobalVariablesAsync(
        string? settingValue,
        object? input,
        int workflowId,
        IVariableStore? store,
        CancellationToken ct = default)
    {
        if (settingValue is null)
        {
            return null;
        }

        // With no store, `$var` tokens skip this pass and stay in the text as written.
        if (store is not null && GlobalVariablePlaceholder.IsMatch(settingValue))
        {
            foreach (Match match in GlobalVariablePlaceholder.Matches(settingValue))
            {
                var key = match.Groups[1].Value;
                // The lookup under GlobalVariableScope.WorkflowId is tried first, and only a null
                // result falls back to the caller's workflowId.
                var scopedValue = await store.GetAsync(GlobalVariableScope.WorkflowId, key, ct)
                    ?? await store.GetAsync(workflowId, key, ct);
                if (scopedValue is not null)
                {
                    // Replace swaps every copy of the token at once, so when the key is repeated
                    // its later matches are looked up again but find nothing left to change.
                    settingValue = settingValue.Replace(
                        match.Value,
                        scopedValue,
                        StringComparison.Ordinal);
                }
            }
        }

        return ResolveInputFieldPlaceholders(settingValue, input);
    }

    public static string? ResolveInputFieldPlaceholders(string? settingValue, object? input)
    {
        if (settingValue is null || !InputFieldPlaceholder.IsMatch(settingValue))
        {
            return settingValue;
        }

        // Each token's path is read from input, and a null from ExtractField keeps the token, so
        // `{{missing}}` survives into the result.
        return InputFieldPlaceholder.Replace(settingValue, m =>
        {
            if (m.Groups[1].Value.StartsWith("$var.", StringComparison.Ordinal))
            {
                return m.Value;
            }

            return ExtractField(input, m.Groups[1].Value) ?? m.Value;
        });
    }

    public static bool ContainsGlobalVariableReference(string? text)
        => !string.IsNullOrEmpty(text) && GlobalVariablePlaceholder.IsMatch(text);

    public static IReadOnlyList<string> ExtractGlobalVariableKeys(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return Array.Empty<string>();
        }

        // Distinct keeps first-occurrence order, so `{{$var.a}}{{$var.b}}{{$var.a}}` gives [a, b].
        return GlobalVariablePlaceholder.Matches(text)
            .Select(m => m.Groups[1].Value)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    internal static string? ExtractField(object? input, string fieldPath)
    {
        if (input is null || string.IsNullOrWhiteSpace(fieldPath))
        {
            return null;
        }

        try
        {
            // String input is taken as JSON text itself and other objects are serialized first; a
            // string that is not JSON throws JsonException, which yields null.
            var json = input is string s ? s : JsonSerializer.Serialize(input);
            var element = JsonDocument.Parse(json).RootElement;
            // Each dot segment must step into an object property. With input `{"order":{"id":7}}`,
            // order.id gives "7", while order.id.x stops at the number and returns null.
            foreach (var part in fieldPath.Split('.'))
            {
                if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(part, out element))
                {
                    return null;
                }
            }

            return element.ToString();
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
