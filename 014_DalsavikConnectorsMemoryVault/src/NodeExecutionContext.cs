/*
 * Holds one workflow node's identity, logger and configuration plus two value maps. Get resolves a
 * value by trying each key in turn, checking Settings before Pipeline for that key, and skips
 * values that IsUsable rejects.
 */
namespace Dalsavik.Connectors.MemoryVault;

public sealed class NodeExecutionContext
{
    public required string WorkflowId { get; init; }
    public required string NodeId { get; init; }
    public required string UserId { get; init; }
    public required string WorkspaceId { get; init; }
    public required IDalsavikLogger Logger { get; init; }
    public required IDalsavikConfig Config { get; init; }

    /// <summary>
    /// Both maps default to case-insensitive keys; a dictionary supplied at init keeps whatever
    /// comparer it was built with.
    /// </summary>
    public IReadOnlyDictionary<string, object?> Settings { get; init; } =
        new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyDictionary<string, object?> Pipeline { get; init; } =
        new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Key order wins over source order: for Get("a", "b"), Pipeline "a" is used before Settings
    /// "b". It returns null when no key yields a usable value.
    /// </summary>
    public object? Get(params string[] keys)
    {
        foreach (var key in keys)
        {
            if (Settings.TryGetValue(key, out var settingValue) && IsUsable(settingValue))
            {
                return settingValue;
            }

            if (Pipeline.TryGetValue(key, out var pipelineValue) && IsUsable(pipelineValue))
            {
                return pipelineValue;
            }
        }

        return null;
    }

    /// <summary>
    /// The check works on ToString text: null or empty is rejected, "{{name}}" is rejected, but
    /// "{{a b}}" counts as usable because it contains a space.
    /// </summary>
    private static bool IsUsable(object? value)
    {
        if (value is null)
        {
            return false;
        }

        var text = value.ToString();
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        // Treat unresolved {{...}} tokens as not set so downstream defaults apply.
        return !text.StartsWith("{{", StringComparison.Ordinal)
            || !text.EndsWith("}}", StringComparison.Ordinal)
            || text.Contains(' ', StringComparison.Ordinal);
    }
}
