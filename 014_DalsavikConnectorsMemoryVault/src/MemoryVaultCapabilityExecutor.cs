/*
 * Shared base for Memory Vault executors: RunAsync builds a NodeExecutionContext, hands it to the
 * supplied operation and turns its output dictionary, or any exception, into a StepOutcome.
 * Building the context flattens the resolved input into a case-insensitive pipeline map and
 * resolves placeholder settings against that input. It then wraps the settings in
 * NodeSettingsConfigAdapter, whose lookups fall from node settings to appsettings.json to
 * environment variables. User and workspace ids come from the execution context first and from
 * config or defaults second, and MicrosoftLoggerAdapter routes plugin log calls to this executor's
 * logger.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Connectors.MemoryVault.Internal;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.MemoryVault;

public abstract class MemoryVaultCapabilityExecutor : CapabilityExecutor
{
    public override string ConnectorId => MemoryVaultConnectorDefinition.Id;

    /// <summary>
    /// Every exception is logged and returned as a failed outcome, including those from context
    /// creation and from cancellation, so callers never see RunAsync throw.
    /// </summary>
    protected async Task<StepOutcome> RunAsync(
        Dalsavik.Core.Connectors.NodeInstance node,
        Dalsavik.Core.Engine.ExecutionContext ctx,
        Func<NodeExecutionContext, CancellationToken, Task<Dictionary<string, object?>>> operation,
        CancellationToken ct)
    {
        try
        {
            var hostCtx = await CreateHostContextAsync(node, ctx, ct).ConfigureAwait(false);
            var output = await operation(hostCtx, ct).ConfigureAwait(false);
            // A normal return can still fail the step when the output carries ok = false.
            return MemoryVaultOutcomeAdapter.FromOperation(node, output);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "memoryVault.{CapabilityId} failed: {Message}", CapabilityId, ex.Message);
            return MemoryVaultOutcomeAdapter.FromException(node, ex);
        }
    }

    protected async Task<NodeExecutionContext> CreateHostContextAsync(
        Dalsavik.Core.Connectors.NodeInstance node,
        Dalsavik.Core.Engine.ExecutionContext ctx,
        CancellationToken ct)
    {
        var input = ResolveInput(node, ctx);
        var pipeline = FlattenInput(input);
        // Settings are resolved after the input so that placeholders in them can draw on the
        // current step's input.
        var settings = await ResolveSettingsAsync(node, input, ctx, ct).ConfigureAwait(false);
        var config = new NodeSettingsConfigAdapter(settings);

        // With no context user and no DefaultUserId setting this yields "runtime-agent", and the
        // workspace below then becomes "runtime-agent-workspace".
        var userId = !string.IsNullOrWhiteSpace(ctx.UserId)
            ? ctx.UserId
            : (config.Get("MemoryVault:DefaultUserId") ?? "runtime-agent");
        var workspaceId = !string.IsNullOrWhiteSpace(ctx.WorkspaceId)
            ? ctx.WorkspaceId
            : (config.Get("MemoryVault:DefaultWorkspaceId") ?? userId + "-workspace");

        return new NodeExecutionContext
        {
            WorkflowId = ctx.WorkflowId.ToString(),
            NodeId = node.NodeId,
            UserId = userId,
            WorkspaceId = workspaceId,
            Settings = settings,
            Pipeline = pipeline,
            Logger = new MicrosoftLoggerAdapter(Logger),
            Config = config,
        };
    }

    private async Task<IReadOnlyDictionary<string, object?>> ResolveSettingsAsync(
        Dalsavik.Core.Connectors.NodeInstance node,
        object? input,
        Dalsavik.Core.Engine.ExecutionContext ctx,
        CancellationToken ct)
    {
        var settings = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in node.Settings)
        {
            // Only string values containing "{{" go through placeholder resolution; every other
            // value is copied unchanged.
            if (kv.Value is string s && s.Contains("{{", StringComparison.Ordinal))
            {
                var resolved = await ResolveSettingWithGlobalVariablesAsync(s, input, ctx, ct).ConfigureAwait(false);
                // A value that still looks like one bare placeholder after resolution is dropped.
                // NodeSettingsConfigAdapter.Get then falls through to appsettings.json or the
                // environment instead of returning the literal text.
                if (!IsUnresolvedPlaceholder(resolved))
                    settings[kv.Key] = resolved;
            }
            else
            {
                settings[kv.Key] = kv.Value;
            }
        }

        return settings;
    }

    /// <summary>
    /// Matches only a whole-value token with no spaces: "{{ollamaUrl}}" counts, while "Summarize
    /// {{extractedText}}" and "{{a}} {{b}}" do not.
    /// </summary>
    private static bool IsUnresolvedPlaceholder(string? value) =>
        value is not null
        && value.StartsWith("{{", StringComparison.Ordinal)
        && value.EndsWith("}}", StringComparison.Ordinal)
        && !value.Contains(' ', StringComparison.Ordinal);

    internal static IReadOnlyDictionary<string, object?> FlattenInput(object? input)
    {
        var map = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        MergeInto(map, input);
        return map;
    }

    /// <summary>
    /// Later keys overwrite earlier ones. A passThrough entry is merged into the same level instead
    /// of being stored, so {"a":1,"passThrough":{"b":2}} flattens to a = 1 and b = 2.
    /// </summary>
    private static void MergeInto(Dictionary<string, object?> map, object? input)
    {
        switch (input)
        {
            case null:
                return;
            case IReadOnlyDictionary<string, object?> dict:
                foreach (var kv in dict)
                {
                    if (kv.Key.Equals("passThrough", StringComparison.OrdinalIgnoreCase))
                        MergeInto(map, kv.Value);
                    else
                        map[kv.Key] = kv.Value;
                }

                break;
            // Non-generic dictionaries are read the same way; entries whose key is null or
            // converts to empty text are skipped.
            case System.Collections.IDictionary legacy:
                foreach (System.Collections.DictionaryEntry entry in legacy)
                {
                    var key = entry.Key?.ToString();
                    if (string.IsNullOrEmpty(key))
                        continue;
                    if (key.Equals("passThrough", StringComparison.OrdinalIgnoreCase))
                        MergeInto(map, entry.Value);
                    else
                        map[key] = entry.Value;
                }

                break;
            case JsonElement { ValueKind: JsonValueKind.Object } element:
                foreach (var prop in element.EnumerateObject())
                {
                    if (prop.Name.Equals("passThrough", StringComparison.OrdinalIgnoreCase))
                        MergeInto(map, prop.Value.ValueKind == JsonValueKind.Object ? (object?)prop.Value : JsonValue(prop.Value));
                    else
                        map[prop.Name] = JsonValue(prop.Value);
                }

                break;
            case string s:
                map["message"] = s;
                map["text"] = s;
                break;
            default:
                // Last resort: single object → fields
                try
                {
                    // Any other object is serialized and, if it becomes a JSON object, merged
                    // field by field. NotSupportedException is swallowed, while other serializer
                    // exceptions propagate to RunAsync.
                    var el = JsonSerializer.SerializeToElement(input);
                    if (el.ValueKind == JsonValueKind.Object)
                    {
                        MergeInto(map, el);
                        break;
                    }
                }
                catch (NotSupportedException)
                {
                }

                // Arrays, numbers, booleans and unserializable objects are kept whole under the
                // single key input.
                map["input"] = input;
                break;
        }
    }

    /// <summary>
    /// Integral numbers that fit in a long come back as long and others as double, so 3 becomes 3L
    /// and 3.5 becomes 3.5; arrays and objects come back as their raw JSON text.
    /// </summary>
    private static object? JsonValue(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Undefined or JsonValueKind.Null => null,
        JsonValueKind.String => value.GetString(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => value.TryGetInt64(out var l) ? l : value.GetDouble(),
        _ => value.ToString(),
    };
}

internal static class MemoryVaultOutcomeAdapter
{
    public static StepOutcome FromOperation(Dalsavik.Core.Connectors.NodeInstance node, Dictionary<string, object?> output)
    {
        // Only a boolean false fails the step; a missing ok or a string "false" is treated as
        // success.
        if (output.TryGetValue("ok", out var okVal) && okVal is false)
        {
            var message = output.TryGetValue("message", out var m) ? m?.ToString() : null;
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                string.IsNullOrWhiteSpace(message) ? "Memory Vault operation failed." : message);
        }

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, output);
    }

    public static StepOutcome FromException(Dalsavik.Core.Connectors.NodeInstance node, Exception ex)
        => StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, ex.Message);
}

/// <summary>Bridges execution-engine settings to plugin-shaped config (no plugin project dependency).</summary>
internal sealed class NodeSettingsConfigAdapter : IDalsavikConfig
{
    private readonly IReadOnlyDictionary<string, object?> _settings;
    /// <summary>
    /// Read once per adapter in the constructor, so each step execution re-reads appsettings.json.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string?> _appSettings;

    public NodeSettingsConfigAdapter(IReadOnlyDictionary<string, object?> settings)
    {
        _settings = settings;
        _appSettings = LoadAppSettings();
    }

    /// <summary>
    /// For "MemoryVault:Provider" the lookup order is the node setting "MemoryVault:Provider" or
    /// "Provider", then appsettings.json, then the environment variables MemoryVault__Provider,
    /// MemoryVault_Provider and MemoryVault:Provider. Empty values at any stage count as absent.
    /// </summary>
    public string? Get(string key)
    {
        if (TryFromMap(_settings, key, out var fromNode))
            return fromNode;
        if (_appSettings.TryGetValue(key, out var fromFile) && !string.IsNullOrEmpty(fromFile))
            return fromFile;

        var fromEnv = Environment.GetEnvironmentVariable(key.Replace(":", "__", StringComparison.Ordinal))
               ?? Environment.GetEnvironmentVariable(key.Replace(':', '_'))
               ?? Environment.GetEnvironmentVariable(key);
        return string.IsNullOrEmpty(fromEnv) ? null : fromEnv;
    }

    private static bool TryFromMap(IReadOnlyDictionary<string, object?> map, string key, out string? value)
    {
        if (map.TryGetValue(key, out var raw) && raw is not null)
        {
            var text = raw.ToString();
            if (!string.IsNullOrEmpty(text))
            {
                value = text;
                return true;
            }
        }

        // Falls back to the text after the last colon, letting a node setting named
        // "DefaultUserId" answer "MemoryVault:DefaultUserId".
        var shortKey = key.Contains(':') ? key[(key.LastIndexOf(':') + 1)..] : key;
        if (!string.Equals(shortKey, key, StringComparison.Ordinal)
            && map.TryGetValue(shortKey, out raw)
            && raw is not null)
        {
            var text = raw.ToString();
            if (!string.IsNullOrEmpty(text))
            {
                value = text;
                return true;
            }
        }

        value = null;
        return false;
    }

    private static IReadOnlyDictionary<string, string?> LoadAppSettings()
    {
        var dict = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        // A missing, unreadable or malformed file leaves the map empty rather than failing the
        // step.
        try
        {
            // The application base directory is searched before the working directory, and only
            // the first appsettings.json found is read.
            foreach (var dir in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
            {
                var file = Path.Combine(dir, "appsettings.json");
                if (!File.Exists(file))
                    continue;

                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                Flatten(doc.RootElement, "", dict);
                break;
            }
        }
        catch (Exception)
        {
        }

        return dict;
    }

    /// <summary>
    /// Nested keys are joined with colons, so {"MemoryVault":{"Provider":"mysql"}} becomes
    /// "MemoryVault:Provider" = "mysql"; arrays and nulls are skipped.
    /// </summary>
    private static void Flatten(JsonElement el, string prefix, Dictionary<string, string?> map)
    {
        if (el.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in el.EnumerateObject())
            {
                var key = string.IsNullOrEmpty(prefix) ? prop.Name : prefix + ":" + prop.Name;
                Flatten(prop.Value, key, map);
            }

            return;
        }

        if (el.ValueKind is JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
            map[prefix] = el.ToString();
    }
}

internal sealed class MicrosoftLoggerAdapter : IDalsavikLogger
{
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    public MicrosoftLoggerAdapter(Microsoft.Extensions.Logging.ILogger logger) => _logger = logger;

    public void Log(string level, string message, Exception? exception)
    {
        // Levels are matched case-insensitively; anything unrecognised, such as "info" or "trace",
        // logs as Information.
        var l = level.ToLowerInvariant() switch
        {
            "debug" => Microsoft.Extensions.Logging.LogLevel.Debug,
            "warn" or "warning" => Microsoft.Extensions.Logging.LogLevel.Warning,
            "error" => Microsoft.Extensions.Logging.LogLevel.Error,
            _ => Microsoft.Extensions.Logging.LogLevel.Information,
        };
        // The message goes in as a template argument, so braces inside it are not read as
        // placeholders.
        _logger.Log(l, exception, "{Message}", message);
    }
}
