/*
 * Builds the dashboard settings component list by parsing every workflow graph and child graph in
 * the bundle manifest, then merging those nodes with the entries already configured. Scanning
 * walks the graphs in bundle order and keeps the first node seen for each NodeId. It drops
 * manual-start nodes, variable read/write nodes and nodes with event capability. Merging lets a
 * configured entry replace the scanned one with the same NodeId and appends configured entries
 * that no graph contains. The result is sorted by SortIndex, then by label.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Runtime.Dashboard;

/// <summary>
/// Merges configurable workflow steps (from bundle) with all step nodes found in workflow graphs,
/// so every node appears in the sidebar catalog in persistent sort order.
/// </summary>
public sealed class WorkflowSettingsCatalogBuilder
{
    private static readonly HashSet<string> SkipNodeTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "automation.manualStart",
        "manualStart"
    };

    private readonly RuntimeBundleManifest _bundle;
    private readonly IExecutionEngine _engine;
    private readonly WorkflowComponentOrdering _ordering;
    private readonly INodeRegistry _registry;

    public WorkflowSettingsCatalogBuilder(
        RuntimeBundleManifest bundle,
        IExecutionEngine engine,
        WorkflowComponentOrdering ordering,
        INodeRegistry registry)
    {
        _bundle = bundle;
        _engine = engine;
        _ordering = ordering;
        _registry = registry;
    }

    public IReadOnlyList<SettingsComponentGroup> MergeWithConfigurableSteps(IReadOnlyList<SettingsComponentGroup> configurable)
    {
        // ToDictionary throws if two configured entries share a NodeId, and the ID comparison is
        // case-sensitive.
        var configById = configurable.ToDictionary(c => c.NodeId, StringComparer.Ordinal);
        var scanned = ScanWorkflowSteps();
        var merged = new List<SettingsComponentGroup>();

        foreach (var step in scanned)
        {
            if (configById.TryGetValue(step.NodeId, out var cfg))
            {
                // The configured entry wins for every field except FullNodeType, which falls back
                // to the graph's type when the configured one is blank.
                merged.Add(new SettingsComponentGroup
                {
                    NodeId = cfg.NodeId,
                    NodeLabel = cfg.NodeLabel,
                    NodeType = cfg.NodeType,
                    FullNodeType = string.IsNullOrWhiteSpace(cfg.FullNodeType) ? step.FullNodeType : cfg.FullNodeType,
                    Category = cfg.Category,
                    FieldCount = cfg.FieldCount,
                    SortIndex = cfg.SortIndex
                });
            }
            else
            {
                merged.Add(step);
            }
        }

        // Configured entries whose NodeId appears in no scanned graph are still kept.
        foreach (var cfg in configurable.Where(c => merged.All(m => m.NodeId != c.NodeId)))
            merged.Add(cfg);

        // Ties in SortIndex are broken by label, ignoring case, so steps labelled "beta" and
        // "Alpha" at the same index come out Alpha, then beta.
        return merged.OrderBy(c => c.SortIndex).ThenBy(c => c.NodeLabel, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private List<SettingsComponentGroup> ScanWorkflowSteps()
    {
        var steps = new List<SettingsComponentGroup>();
        // One set spans all workflows and child graphs, so a NodeId used in two graphs yields a
        // single entry whose SortIndex comes from the first graph scanned.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var wf in _bundle.Workflows)
        {
            CollectFromGraph(wf.WorkflowId, wf.GraphJson, steps, seen);
            foreach (var (childId, childGraph) in wf.ChildWorkflowGraphs)
                CollectFromGraph(childId, childGraph, steps, seen);
        }

        return steps;
    }

    private void CollectFromGraph(
        int workflowId,
        string graphJson,
        List<SettingsComponentGroup> steps,
        HashSet<string> seen)
    {
        if (string.IsNullOrWhiteSpace(graphJson) || graphJson == "{}")
            return;

        WorkflowDefinition def;
        try
        {
            def = _engine.ParseWorkflow(graphJson);
        }
        catch
        {
            // A graph that fails to parse adds no steps and does not stop the scan of the other
            // graphs.
            return;
        }

        foreach (var node in def.Nodes)
        {
            // The NodeId is marked as seen before the type filters run, so a skipped node also
            // hides any later node that reuses its ID.
            if (string.IsNullOrWhiteSpace(node.NodeId) || !seen.Add(node.NodeId))
                continue;
            if (SkipNodeTypes.Contains(node.NodeType))
                continue;
            if (IsVariableNode(node.NodeType))
                continue;

            var meta = _registry.Get(node.NodeType);
            // Node types missing from the registry give null metadata and are kept.
            if (meta?.CapabilityType == CapabilityType.Event)
                continue;

            var label = DashboardNodeLabels.StepLabel(_registry, node.NodeType, node.Label);
            // Scanned nodes carry no configurable fields, so their FieldCount is 0.
            steps.Add(new SettingsComponentGroup
            {
                NodeId = node.NodeId,
                NodeLabel = label,
                NodeType = ShortNodeType(node.NodeType),
                FullNodeType = node.NodeType,
                Category = DashboardUiLabels.CategoryForNodeType(node.NodeType),
                FieldCount = 0,
                SortIndex = _ordering.GetSortIndex(workflowId, node.NodeId)
            });
        }
    }

    private static bool IsVariableNode(string nodeType)
    {
        // Matching ignores case and works by substring, so a type such as core.VariableWrite is
        // dropped.
        var lower = nodeType.ToLowerInvariant();
        return lower.Contains("variableread") || lower.Contains("variablewrite") ||
               lower.Contains("variable.read") || lower.Contains("variable.write");
    }

    private static string ShortNodeType(string nodeType)
    {
        // For automation.http.request this yields request. A type with no dot is returned
        // unchanged, and a trailing dot gives an empty string.
        var dot = nodeType.LastIndexOf('.');
        return dot < 0 ? nodeType : nodeType[(dot + 1)..];
    }
}
