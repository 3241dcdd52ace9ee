using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Services.Export;

/// <summary>
/// Collects only plugin DLLs needed to run a workflow in a remote container.
/// <para>
/// Custom node types used by the workflow graphs are matched to the DLLs
/// under the source instance's custom plugin directory.
/// </para>
/// </summary>
public sealed class ExportPluginCollector
{
    private readonly INodeRegistry               _registry;
    private readonly IConfiguration              _config;
    private readonly ILogger<ExportPluginCollector> _log;

    public ExportPluginCollector(
        INodeRegistry registry,
        IConfiguration config,
        ILogger<ExportPluginCollector> log)
    {
        _registry = registry;
        _config   = config;
        _log      = log;
    }

    /// <summary>
    /// Returns absolute paths to plugin DLLs needed for the single workflow's manifest.
    /// </summary>
    public IReadOnlyList<string> CollectForManifest(ExportManifest manifest)
    {
        return CollectForGraphs(CollectGraphsFromManifest(manifest));
    }

    /// <summary>
    /// Returns absolute paths to plugin DLLs needed for all workflows in the bundle.
    /// </summary>
    public IReadOnlyList<string> CollectForBundle(BundleManifest bundle)
    {
        // Graphs from all bundle workflows are flattened into one scan, so a DLL shared by several
        // workflows is returned once.
        return CollectForGraphs(bundle.Workflows.SelectMany(CollectGraphsFromManifest).ToList());
    }

    private IEnumerable<string> CollectGraphsFromManifest(ExportManifest manifest)
    {
        yield return manifest.GraphJson;
        foreach (var child in manifest.ChildWorkflowGraphs.Values)
            yield return child;
    }

    /// <summary>
    /// Scans workflow graph JSONs for custom node types and locates their plugin DLLs.
    /// <para>
    /// Node types that are neither registered as custom nor prefixed <c>custom.</c> are
    /// excluded — they are already present in the remote container.
    /// </para>
    /// </summary>
    public IReadOnlyList<string> CollectForGraphs(IEnumerable<string> graphJsons)
    {
        // 1. Collect all node type IDs referenced anywhere in the workflow tree
        var nodeTypes = ExtractNodeTypes(graphJsons);
        // No node types means no DLLs, and the plugin directory is never touched.
        if (nodeTypes.Count == 0)
            return Array.Empty<string>();

        // 2. Find the custom plugin directory the source agent loaded from
        var pluginDir = ResolvePluginDirectory();
        // A missing directory is logged and treated as having no plugins rather than failing the
        // export.
        if (!Directory.Exists(pluginDir))
        {
            _log.LogWarning(
                "Plugin directory '{Dir}' not found — no custom DLLs exported.", pluginDir);
            return Array.Empty<string>();
        }

        // 3. Scan every DLL in the directory for device connector implementations
        //    and build a map: nodeType → dllPath
        var typeToPath = BuildNodeTypeIndex(pluginDir);

        // 4. Match custom node types in the graph to their source DLLs
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Matching is case-insensitive at every step: the type set, the index and the result set
        // all use OrdinalIgnoreCase.
        foreach (var nt in nodeTypes)
        {
            // A type counts as custom if the registry flags it or it carries the "custom." prefix,
            // even when the registry does not know it.
            var isCustom = _registry.Get(nt)?.IsCustom == true
                        || nt.StartsWith("custom.", StringComparison.OrdinalIgnoreCase);
            if (!isCustom)
                continue; // built-in or unknown — no custom DLL to bundle

            // A custom type with no matching DLL only logs a warning; the export carries on
            // without it.
            if (typeToPath.TryGetValue(nt, out var dllPath))
            {
                result.Add(dllPath);
                IncludeSatelliteAssemblies(dllPath, pluginDir, result);
            }
            else
            {
                _log.LogWarning(
                    "Workflow uses custom node '{NodeType}' but no plugin DLL declares it in '{Dir}'.",
                    nt, pluginDir);
            }
        }

        // Result order follows HashSet enumeration and is not sorted.
        if (result.Count > 0)
            _log.LogInformation(
                "Export will bundle {Count} custom plugin DLL(s): {Files}",
                result.Count,
                string.Join(", ", result.Select(Path.GetFileName)));

        return result.ToList();
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    /// <summary>Resolves the directory the source agent loads custom plugins from.</summary>
    private string ResolvePluginDirectory()
        => _config["Plugins:CustomDirectory"]
        ?? Path.Combine(AppContext.BaseDirectory, "plugins", "custom");

    /// <summary>
    /// Parses parent and child workflow graphs that contain a top-level "nodes" array,
    /// each element of which may carry a type inside data.nodeType.
    /// Returns all distinct node type strings found.
    /// </summary>
    private HashSet<string> ExtractNodeTypes(IEnumerable<string> graphJsons)
    {
        var types = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var json in graphJsons)
        {
            // Blank graphs are skipped, and malformed ones are logged at debug and skipped, so one
            // bad child graph does not abort the scan.
            if (string.IsNullOrWhiteSpace(json)) continue;
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("nodes", out var nodes)) continue;
                // EnumerateArray throws InvalidOperationException, not JsonException, if "nodes"
                // is not an array, and that is not caught here.
                foreach (var node in nodes.EnumerateArray())
                {
                    var nt = ResolveNodeType(node);
                    if (!string.IsNullOrWhiteSpace(nt))
                        types.Add(nt);
                }
            }
            catch (JsonException ex)
            {
                _log.LogDebug(ex,
                    "[ExportPluginCollector] Malformed graph JSON when collecting node types — skipping.");
            }
        }
        return types;
    }

    /// <summary>
    /// Extracts the canonical node type ID from a single graph node element.
    /// Tries data.nodeType first, then falls back to the top-level "type" property.
    /// </summary>
    private static string? ResolveNodeType(JsonElement node)
    {
        // Preferred: data.nodeType
        if (node.TryGetProperty("data", out var data)
            && data.TryGetProperty("nodeType", out var ntProp))
        {
            // GetString throws if nodeType is present but not a string or null.
            var v = ntProp.GetString();
            if (!string.IsNullOrWhiteSpace(v)) return v;
        }

        // Fallback: top-level type field
        if (node.TryGetProperty("type", out var typeProp))
        {
            var tp = typeProp.GetString();
            // Skip rendering labels that are not node-type IDs
            if (string.IsNullOrWhiteSpace(tp)) return null;
            // These are canvas renderer labels, not registry type IDs, so they are dropped instead
            // of being treated as node types.
            if (tp.Equals("workflowNode", StringComparison.OrdinalIgnoreCase)
                || tp.Equals("switchNode",   StringComparison.OrdinalIgnoreCase)
                || tp.Equals("stickyNote",   StringComparison.OrdinalIgnoreCase))
                return null;
            return tp;
        }

        return null;
    }

    /// <summary>
    /// Loads every .dll in <paramref name="pluginDir"/> and builds a map from
    /// nodeType string → absolute DLL path for all concrete
    /// <see cref="DeviceConnectorDefinition"/> implementations.
    ///
    /// Built-in device connectors are filtered out by the caller via the engine
    /// registry lookup.
    /// </summary>
    private Dictionary<string, string> BuildNodeTypeIndex(string pluginDir)
    {
        var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var dllPath in Directory.GetFiles(pluginDir, "*.dll", SearchOption.TopDirectoryOnly))
        {
            try
            {
                // LoadFrom loads every DLL into the current process and runs connector
                // constructors just to build the index.
                var asm = Assembly.LoadFrom(dllPath);
                foreach (var type in asm.GetTypes())
                {
                    if (type.IsAbstract || !type.IsClass) continue;
                    if (!typeof(DeviceConnectorDefinition).IsAssignableFrom(type)) continue;
                    // Only connectors with a public parameterless constructor can be instantiated;
                    // the rest are silently left out of the index.
                    if (type.GetConstructor(Type.EmptyTypes) == null) continue;

                    var connector = (DeviceConnectorDefinition)Activator.CreateInstance(type)!;
                    foreach (var cap in connector.Capabilities)
                    {
                        // Index keys have the form connectorId.capabilityId, e.g. connector
                        // "custom.lamp" with capability "dim" gives "custom.lamp.dim".
                        var capId = connector.ConnectorId + "." + cap.CapabilityId;
                        // TryAdd keeps the first DLL found for a key, so a duplicate declaration
                        // in a later file is ignored.
                        index.TryAdd(capId, dllPath);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any load or reflection failure, including type load errors, skips the whole DLL
                // at debug level.
                _log.LogDebug(ex,
                    "[ExportPluginCollector] Unreadable assembly '{DllPath}' — skipping.", dllPath);
            }
        }

        return index;
    }

    /// <summary>Adds satellite assemblies lying next to the primary plugin DLL in the same folder.</summary>
    private static void IncludeSatelliteAssemblies(string primaryDll, string pluginDir, HashSet<string> dlls)
    {
        var baseName = Path.GetFileNameWithoutExtension(primaryDll);
        foreach (var path in Directory.GetFiles(pluginDir, "*.dll", SearchOption.TopDirectoryOnly))
        {
            var name = Path.GetFileNameWithoutExtension(path);
            // Matches the primary DLL itself plus any "<name>.*.dll" in the same top-level folder;
            // e.g. Acme.Lamp.dll also pulls in Acme.Lamp.Resources.dll.
            if (name.Equals(baseName, StringComparison.OrdinalIgnoreCase)
                || name.StartsWith(baseName + ".", StringComparison.OrdinalIgnoreCase))
                dlls.Add(path);
        }
    }
}
