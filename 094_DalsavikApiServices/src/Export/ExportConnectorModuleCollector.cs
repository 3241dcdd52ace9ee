/*
 * Works out which connector assemblies an exported runtime must bundle. Both collect methods
 * gather graph JSON (main and child workflows) and device connector ids, extract node types
 * through ConnectorModuleCatalog and pass every id to Resolve. Resolve starts from the
 * host-required assemblies and adds whatever the lazily built ModuleIndex maps each id to. The
 * index is built from the injected connector definitions and capability executors, and uses a
 * naming convention for ids it does not know. Result sets compare names case-insensitively.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Api.Services.Export;

/// <summary>
/// Resolves which modular connector assemblies must be bundled into an export runtime.
/// </summary>
public sealed class ExportConnectorModuleCollector
{
    /// <summary>
    /// Lazy defers enumerating definitions and executors, and reflecting on their assemblies, until
    /// the first collection, then reuses the same map for the collector's lifetime.
    /// </summary>
    private readonly Lazy<ModuleIndex> _index;
    private readonly ILogger<ExportConnectorModuleCollector> _log;

    public const string AutomationAssembly = "Dalsavik.Connector.Automation";

    /// <summary>
    /// Always bundled — host/runtime dependencies.
    /// </summary>
    public static readonly string[] HostRequiredAssemblies =
    [
        AutomationAssembly,
        "Dalsavik.Connector.Stripe",
        "Dalsavik.Connector.Discovery",
        "Dalsavik.Connector.Business"
    ];

    public ExportConnectorModuleCollector(
        IEnumerable<DeviceConnectorDefinition> definitions,
        IEnumerable<ICapabilityExecutor> executors,
        ILogger<ExportConnectorModuleCollector> log)
    {
        _log = log;
        _index = new Lazy<ModuleIndex>(() => ModuleIndex.Build(definitions, executors));
    }

    public IReadOnlySet<string> CollectForManifest(ExportManifest manifest)
    {
        var texts = new List<string> { manifest.GraphJson };
        // Child workflow graphs are scanned too, so node types that appear only in sub-workflows
        // still pull in their assemblies.
        texts.AddRange(manifest.ChildWorkflowGraphs.Values);

        var nodeTypes = ConnectorModuleCatalog.ExtractNodeTypes(texts);
        foreach (var device in manifest.Devices)
        {
            if (!string.IsNullOrWhiteSpace(device.ConnectorId))
                nodeTypes.Add(device.ConnectorId);
        }

        return Resolve(nodeTypes);
    }

    public IReadOnlySet<string> CollectForBundle(BundleManifest bundle)
    {
        var texts = new List<string>();
        // In a bundle, ids from all workflows are deduplicated case-insensitively before
        // resolution.
        var connectorIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var workflow in bundle.Workflows)
        {
            texts.Add(workflow.GraphJson);
            texts.AddRange(workflow.ChildWorkflowGraphs.Values);
            foreach (var device in workflow.Devices)
            {
                if (!string.IsNullOrWhiteSpace(device.ConnectorId))
                    connectorIds.Add(device.ConnectorId);
            }
        }

        foreach (var nodeType in ConnectorModuleCatalog.ExtractNodeTypes(texts))
            connectorIds.Add(nodeType);

        return Resolve(connectorIds);
    }

    private IReadOnlySet<string> Resolve(IEnumerable<string> nodeTypesOrConnectorIds)
    {
        var assemblies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Seeded first, so these assemblies are present even when the graphs contain no nodes.
        foreach (var required in HostRequiredAssemblies)
            assemblies.Add(required);

        var index = _index.Value;
        foreach (var id in nodeTypesOrConnectorIds)
        {
            if (string.IsNullOrWhiteSpace(id))
                continue;

            foreach (var asm in index.Resolve(id))
                assemblies.Add(asm);
        }

        _log.LogInformation(
            "Export modular connectors: {Count} assembly(ies) — {Names}",
            assemblies.Count,
            string.Join(", ", assemblies.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)));

        return assemblies;
    }

    private sealed class ModuleIndex
    {
        /// <summary>
        /// Maps a trimmed key to an assembly name, case-insensitively. TryAdd keeps the first
        /// registration for a key, so later definitions or executors never overwrite it.
        /// </summary>
        private readonly Dictionary<string, string> _byKey;

        private ModuleIndex(Dictionary<string, string> byKey) => _byKey = byKey;

        public static ModuleIndex Build(
            IEnumerable<DeviceConnectorDefinition> definitions,
            IEnumerable<ICapabilityExecutor> executors)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            void Add(string? key, string? assemblyName)
            {
                if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(assemblyName))
                    return;

                // Only assemblies named Dalsavik.Connector.* or Dalsavik.Connectors.CanBus are
                // indexed. Types from any other assembly never produce an index entry.
                if (!IsModularAssembly(assemblyName))
                    return;

                map.TryAdd(key.Trim(), assemblyName);
            }

            foreach (var def in definitions)
            {
                var asm = def.GetType().Assembly.GetName().Name ?? string.Empty;
                Add(def.ConnectorId, asm);
                // Also registers the id without hyphens, so "can-bus" resolves through "canbus" as
                // well.
                Add(def.ConnectorId?.Replace("-", ""), asm);
            }

            foreach (var exec in executors)
            {
                var asm = exec.GetType().Assembly.GetName().Name ?? string.Empty;
                Add(exec.ConnectorId, asm);
                // A "connectorId.capabilityId" key lets a node type such as "x.y" resolve by exact
                // match.
                if (!string.IsNullOrWhiteSpace(exec.CapabilityId))
                    Add($"{exec.ConnectorId}.{exec.CapabilityId}", asm);
            }

            // GUI trigger.fileChanged maps to connector id "filesystem".
            // Alias to whichever FileSystem module assembly was discovered above (or fallback to default).
            Add("FileChangedTrigger",
                map.GetValueOrDefault("trigger.fileChanged")
                ?? map.GetValueOrDefault("filesystem")
                ?? "Dalsavik.Connector.FileSystem");

            return new ModuleIndex(map);
        }

        public IEnumerable<string> Resolve(string nodeTypeOrConnectorId)
        {
            var key = nodeTypeOrConnectorId.Trim();

            // An exact key match returns just that one assembly, with no further lookups.
            if (_byKey.TryGetValue(key, out var direct))
            {
                yield return direct;
                yield break;
            }

            var dot = key.IndexOf('.');
            // Otherwise the text before the first dot is used, so "serial.read" becomes "serial".
            // A leading dot (index 0) keeps the whole key.
            var connectorId = dot > 0 ? key[..dot] : key;

            if (_byKey.TryGetValue(connectorId, out var byConnector))
                yield return byConnector;

            // The convention name is produced only when the connector id has no index entry.
            // Built-in trigger, manual, cron and webhook ids yield nothing.
            if (!_byKey.ContainsKey(connectorId) &&
                !connectorId.Equals("trigger", StringComparison.OrdinalIgnoreCase) &&
                !connectorId.Equals("manual", StringComparison.OrdinalIgnoreCase) &&
                !connectorId.Equals("cron", StringComparison.OrdinalIgnoreCase) &&
                !connectorId.Equals("webhook", StringComparison.OrdinalIgnoreCase))
            {
                // For example "serial.read" with no mapping gives "Dalsavik.Connector.Serial".
                // That assembly may not exist.
                yield return $"Dalsavik.Connector.{ToPascal(connectorId)}";
            }
        }

        private static bool IsModularAssembly(string? name) =>
            !string.IsNullOrWhiteSpace(name)
            && (name.StartsWith("Dalsavik.Connector.", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Dalsavik.Connectors.CanBus", StringComparison.OrdinalIgnoreCase));

        private static string ToPascal(string connectorId)
        {
            if (string.IsNullOrEmpty(connectorId))
                return connectorId;
            // Only the first character is uppercased, so "can-bus" becomes "Can-bus".
            return char.ToUpperInvariant(connectorId[0]) + connectorId[1..];
        }
    }
}
