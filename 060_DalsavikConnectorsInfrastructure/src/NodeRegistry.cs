/*
 * Builds a read-only catalog of node definitions once, in the constructor, and every later method
 * only reads it. The constructor merges one built-in connector catalog with the injected
 * connectors and drops blank and duplicate connector ids. It then turns each connector capability
 * into a NodeDefinition keyed "connectorId.capabilityId". InspectWorkflow checks a workflow graph
 * for duplicate ids, unknown node types, dangling edges and cycles, then adds security warnings.
 * AnalyzeWorkflowSafety sorts nodes by security level, capability type and connector id into a
 * SafetyReport with confirmation texts. Both analysis passes skip nodes whose type is not in the
 * catalog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalsavik.Connectors.Infrastructure;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connectors.Infrastructure;

/// <summary>
/// Concrete implementation of INodeRegistry.
/// Manufactures NodeDefinitions from DeviceConnectorDefinition catalogs.
/// One NodeDefinition is created per (connector x capability) pair.
/// </summary>
public class NodeRegistry : INodeRegistry
{
    /// <summary>
    /// Holds the merged connectors in order, with built-in catalog entries first, so when ids
    /// repeat the catalog's definition is the one kept.
    /// </summary>
    private readonly IReadOnlyList<DeviceConnectorDefinition>          _connectors;
    /// <summary>
    /// Keys use the default case-sensitive string comparison, unlike the case-insensitive
    /// connector-id deduplication, so lookups must match the node type's exact casing.
    /// </summary>
    private readonly IReadOnlyDictionary<string, NodeDefinition>       _definitions;
    /// <summary>
    /// Shares its keys with the definitions dictionary, so a node type found in one is found in the
    /// other.
    /// </summary>
    private readonly IReadOnlyDictionary<string, CapabilityContract>   _contracts;
    /// <summary>
    /// Stays true unless the options explicitly turn it off.
    /// </summary>
    private readonly bool                                              _includeCloudIncompatibleCapabilities;

    // First wins when multiple BuiltInConnectorCatalog registrations exist.
    public NodeRegistry(
        IEnumerable<DeviceConnectorDefinition>       connectors,
        IEnumerable<BuiltInConnectorCatalog>?       builtInCatalogs = null,
        PluginConnectorIds?                        pluginIds       = null,
        NodeRegistryOptions?                       options         = null)
    {
        // Only the first registered catalog contributes; any further catalogs in the sequence are
        // ignored.
        var catalog     = builtInCatalogs?.FirstOrDefault();
        // The catalog definitions are placed before the injected ones, so the first-seen
        // deduplication below prefers them.
        var allConnectors = (catalog != null
            ? catalog.GetDefinitions().Concat(connectors)
            : connectors);

        var deduplicated = new List<DeviceConnectorDefinition>();
        // Ids are compared case-insensitively, so "MQTT" and "mqtt" count as one connector and
        // only the first one seen is kept.
        var seenIds      = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in allConnectors)
        {
            // A connector with a blank id is dropped entirely, so none of its capabilities become
            // nodes.
            if (string.IsNullOrWhiteSpace(c.ConnectorId)) continue;
            if (seenIds.Add(c.ConnectorId)) deduplicated.Add(c);
        }
        _connectors = deduplicated;

        // Missing options keep the default of including every capability.
        _includeCloudIncompatibleCapabilities = options?.IncludeCloudIncompatibleCapabilities ?? true;

        // With no plugin ids supplied the set is empty and no definition is marked custom.
        var pluginIdSet = pluginIds?.Ids ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var defs      = new Dictionary<string, NodeDefinition>();
        var contracts = new Dictionary<string, CapabilityContract>();
        foreach (var connector in _connectors)
        {
            // Membership is decided by whatever comparer the supplied plugin set was built with.
            bool isCustom = pluginIdSet.Contains(connector.ConnectorId);
            foreach (var contract in connector.Capabilities)
            {
                // The capability is filtered out only when the option is off and the capability
                // itself is not cloud compatible.
                if (!_includeCloudIncompatibleCapabilities && !contract.CloudCompatible)
                    continue;

                // For connector "mqtt" and capability "publish" this gives "mqtt.publish". Two
                // capabilities of one connector with the same id map to the same key, and the
                // later one overwrites the earlier.
                string nodeType    = $"{connector.ConnectorId}.{contract.CapabilityId}";
                // The settings are materialized once, so the definition's list and the generated
                // settings schema come from the same items.
                var    settingsList = contract.Settings.ToList();

                // An explicitly supplied schema is used only if it has entries. Otherwise settings
                // get a schema built from the list, and inputs or outputs get an open schema only
                // when that port exists, else an empty one. RequiresArming also turns on for
                // ArmedRequired contracts, and CloudCompatible needs both connector and contract
                // support.
                defs[nodeType] = new NodeDefinition
                {
                    NodeType             = nodeType,
                    ConnectorId          = connector.ConnectorId,
                    ConnectorName        = connector.DisplayName,
                    DisplayName          = contract.DisplayName,
                    Icon                 = contract.Icon,
                    Color                = contract.Color,
                    Category             = contract.Category,
                    Description          = contract.Description,
                    CapabilityType       = contract.CapabilityType,
                    SecurityLevel        = contract.SecurityLevel,
                    HasInput             = contract.HasInput,
                    HasOutput            = contract.HasOutput,
                    IsSideEffectFree     = contract.IsSideEffectFree,
                    MaintainsState       = contract.MaintainsState,
                    RequiresArming       = contract.RequiresArming || contract.SecurityLevel == SecurityLevel.ArmedRequired,
                    OutputBranches       = contract.OutputBranches,
                    Settings             = settingsList,
                    SettingsSchema       = contract.SettingsSchema.Count > 0 ? contract.SettingsSchema
                                             : SchemaBuilder.BuildSettingsSchema(settingsList),
                    InputsSchema         = contract.InputsSchema.Count > 0 ? contract.InputsSchema
                                             : contract.HasInput  ? SchemaBuilder.BuildOpenSchema() : new(),
                    OutputsSchema        = contract.OutputsSchema.Count > 0 ? contract.OutputsSchema
                                             : contract.HasOutput ? SchemaBuilder.BuildOpenSchema() : new(),
                    ExecutionHandler     = nodeType,
                    Preconditions        = contract.Preconditions,
                    CloudCompatible      = connector.SupportsCloudExecution && contract.CloudCompatible,
                    SupportedProtocols     = contract.SupportedProtocols,
                    SupportedCapabilities  = contract.SupportedCapabilities,
                    Enabled                = contract.Enabled,
                    IsCustom               = isCustom,
                };

                // The original contract is kept under the same node-type key for GetContract.
                contracts[nodeType] = contract;
            }
        }

        // The fields are assigned only after both dictionaries are fully built.
        _definitions = defs;
        _contracts   = contracts;
    }

    // -- Registry queries -----------------------------------------------------

    public IReadOnlyList<NodeDefinition> GetAll()
        => _definitions.Values.ToList();

    /// <summary>
    /// Returns null for an unknown or differently cased node type.
    /// </summary>
    public NodeDefinition? Get(string nodeType)
        => _definitions.TryGetValue(nodeType, out var d) ? d : null;

    /// <summary>
    /// Returns the deduplicated connectors in merge order: catalog entries first, then injected
    /// ones.
    /// </summary>
    public IReadOnlyList<DeviceConnectorDefinition> GetConnectors() => _connectors;

    /// <summary>
    /// Returns null when the node type was never registered or was filtered out.
    /// </summary>
    public CapabilityContract? GetContract(string nodeType)
        => _contracts.TryGetValue(nodeType, out var c) ? c : null;

    // -- Validation -----------------------------------------------------------

    public List<string> ValidateWorkflow(WorkflowDefinition workflow)
    {
        // Checks node types only; duplicate ids, edges and cycles are checked only in
        // InspectWorkflow.
        var errors = new List<string>();

        foreach (var node in workflow.Nodes)
        {
            // Reports once per offending node, so two nodes with the same unknown type produce two
            // errors.
            if (!_definitions.ContainsKey(node.NodeType))
                errors.Add($"Unknown node type: '{node.NodeType}'.");
        }

        return errors;
    }

    public WorkflowInspection InspectWorkflow(WorkflowDefinition workflow)
    {
        var errors          = new List<string>();
        var warnings        = new List<string>();
        var dangerousNodes  = new List<string>();
        var armedRequired   = new List<string>();

        // Node ids are compared with ordinal case sensitivity. A duplicate NodeId collapses here
        // and is reported as an error.
        var validNodeIds = workflow.Nodes.Select(n => n.NodeId).ToHashSet();
        // For nodes with ids "a", "b", "a" the set holds 2 entries against 3 nodes, so the error
        // is added once however many ids repeat.
        if (validNodeIds.Count < workflow.Nodes.Count)
            errors.Add("Workflow contains duplicate node ids.");

        // Unknown node types
        foreach (var node in workflow.Nodes)
        {
            if (!_definitions.ContainsKey(node.NodeType))
                errors.Add($"Unknown node type '{node.NodeType}' on node '{node.NodeId}'.");
        }

        // Broken / dangling edges
        foreach (var edge in workflow.Edges)
        {
            // One edge can add two errors when both its ends are missing.
            if (!validNodeIds.Contains(edge.Source))
                errors.Add($"Edge '{edge.Id}' references unknown source node '{edge.Source}'.");
            if (!validNodeIds.Contains(edge.Target))
                errors.Add($"Edge '{edge.Id}' references unknown target node '{edge.Target}'.");
        }

        // Cycle detection (Kahn's algorithm)
        var inDegree   = validNodeIds.ToDictionary(id => id, _ => 0);
        // The adjacency map can hold edges whose ends are unknown nodes. The in-degree lookups
        // below ignore those nodes, so such edges do not affect the cycle count.
        var adjacency  = workflow.Edges.GroupBy(e => e.Source)
                                       .ToDictionary(g => g.Key, g => g.Select(e => e.Target).ToList());

        // Edges into unknown targets are not counted. Parallel edges are counted twice, and they
        // are also decremented twice, because the target appears twice in the adjacency list.
        foreach (var edge in workflow.Edges)
            if (inDegree.ContainsKey(edge.Target)) inDegree[edge.Target]++;

        // Kahn's algorithm starts from every node with no incoming edge.
        var queue   = new Queue<string>(inDegree.Where(kv => kv.Value == 0).Select(kv => kv.Key));
        int visited = 0;

        while (queue.Count > 0)
        {
            // Each node can be dequeued at most once, since it is enqueued only when its in-degree
            // first reaches zero.
            var cur = queue.Dequeue(); visited++;
            if (adjacency.TryGetValue(cur, out var targets))
                foreach (var t in targets)
                    if (inDegree.ContainsKey(t) && --inDegree[t] == 0) queue.Enqueue(t);
        }

        // With edges a→b and b→a both in-degrees start at 1, so the queue begins empty and visited
        // stays 0 < 2, which reports a cycle. A self-loop a→a is caught the same way.
        if (visited < validNodeIds.Count)
            errors.Add("Workflow graph contains a cycle. Execution would never terminate.");

        // Dangerous node detection + side-effect warnings
        foreach (var node in workflow.Nodes)
        {
            // Nodes with unknown types already produced an error and are not analysed further.
            if (!_definitions.TryGetValue(node.NodeType, out var def)) continue;

            // Dangerous and ArmedRequired are exclusive here, so ArmedRequired nodes never enter
            // dangerousNodes and are not checked for an upstream Condition below.
            if (def.SecurityLevel == SecurityLevel.Dangerous)
            {
                dangerousNodes.Add(node.NodeId);
                warnings.Add($"Node '{node.NodeId}' ({def.DisplayName}) has SecurityLevel=Dangerous and requires operator approval before execution.");
            }
            else if (def.SecurityLevel == SecurityLevel.ArmedRequired)
            {
                armedRequired.Add(node.NodeId);
                warnings.Add($"Node '{node.NodeId}' ({def.DisplayName}) has SecurityLevel=ArmedRequired and requires both approval and arm signal before execution.");
            }

            // The side-effect warning is independent of the security-level warning, so one node
            // can receive both.
            if (!def.IsSideEffectFree && def.CapabilityType is CapabilityType.ActuatorControl
                or CapabilityType.PersistentWrite or CapabilityType.ExternalIntegration)
                warnings.Add($"Node '{node.NodeId}' ({def.DisplayName}) has side effects ({def.CapabilityType}). Ensure it is gated by a Condition or approval node.");
        }

        // Unsafe workflow patterns
        var triggerNodes = workflow.Nodes.Where(n =>
            _definitions.TryGetValue(n.NodeType, out var tDef) && tDef.CapabilityType == CapabilityType.Trigger).ToList();

        // More than one trigger gives a warning, not an error, so the workflow can still be valid.
        if (triggerNodes.Count > 1)
            warnings.Add($"Workflow defines {triggerNodes.Count} trigger nodes. Only one trigger is recommended per workflow.");

        // Dangerous node with no upstream Condition gate
        if (errors.Count == 0)
        {
            // This check runs only when no errors were found, so it always sees a graph with known
            // nodes, valid edge ends and no cycle.
            var conditionNodeIds = workflow.Nodes
                .Where(n => _definitions.TryGetValue(n.NodeType, out var cd) && cd.CapabilityType == CapabilityType.Condition)
                .Select(n => n.NodeId)
                .ToHashSet();

            foreach (var dangerousNodeId in dangerousNodes)
            {
                // A dangerous node gets this warning only if no Condition node is reachable by
                // walking edges backwards from it.
                if (!HasUpstreamCondition(dangerousNodeId, workflow, conditionNodeIds, validNodeIds))
                {
                    warnings.Add($"Dangerous node '{dangerousNodeId}' has no upstream Condition node. Approval gate is the only guard.");
                }
            }
        }

        var isValid = errors.Count == 0;
        // A valid workflow with 4 nodes, 3 edges and no warnings gives "Valid. 4 nodes, 3 edges.
        // No warnings."
        var summary = isValid
            ? $"Valid. {workflow.Nodes.Count} nodes, {workflow.Edges.Count} edges." + (warnings.Count > 0 ? $" {warnings.Count} warning(s) require review." : " No warnings.")
            : $"Invalid. {errors.Count} error(s) found. Workflow cannot be used.";

        // Warnings and DangerousNodes are filled even when IsValid is false.
        return new WorkflowInspection
        {
            IsValid             = isValid,
            Errors              = errors,
            Warnings            = warnings,
            DangerousNodes      = dangerousNodes,
            ArmedRequiredNodes  = armedRequired,
            Summary             = summary,
        };
    }

    /// <summary>
    /// Walks edges backwards from the target with a depth-first stack and returns at the first
    /// Condition node found. For cond→x→danger it pops danger, then x, then cond, and returns true.
    /// The reverse adjacency is rebuilt on every call.
    /// </summary>
    private static bool HasUpstreamCondition(string targetNodeId, WorkflowDefinition workflow, HashSet<string> conditionNodeIds, HashSet<string> allNodeIds)
    {
        // Build reverse-adjacency: for each node, which nodes feed into it?
        var reverseAdj = workflow.Edges
            .GroupBy(e => e.Target)
            .ToDictionary(g => g.Key, g => g.Select(e => e.Source).ToList());

        var visited = new HashSet<string>();
        var stack   = new Stack<string>();
        stack.Push(targetNodeId);

        while (stack.Count > 0)
        {
            var current = stack.Pop();
            // The visited set stops repeat work on diamond-shaped graphs and ends the walk if a
            // cycle is present.
            if (!visited.Add(current)) continue;

            // The starting node is excluded, so a Condition node that is itself dangerous does not
            // count as its own gate.
            if (current != targetNodeId && conditionNodeIds.Contains(current))
                return true;

            if (reverseAdj.TryGetValue(current, out var sources))
                foreach (var s in sources) stack.Push(s);
        }

        return false;
    }

    /// <summary>
    /// Classifies each known node into lists and flags in one pass. It turns the flags into
    /// confirmation texts and the lists into IsSafe and the risk summary.
    /// </summary>
    public SafetyReport AnalyzeWorkflowSafety(WorkflowDefinition workflow)
    {
        var dangerousNodes         = new List<string>();
        var armedRequiredNodes     = new List<string>();
        var sideEffectNodes        = new List<string>();
        var externalIntegration    = new List<string>();
        bool hasPhysical           = false;
        bool hasDestructive        = false;
        bool hasNotification       = false;
        bool hasExternalWrite      = false;
        bool hasIrreversible       = false;
        bool hasPersistentWrite    = false;
        bool hasDangerous          = false;
        bool hasArmedRequired      = false;
        bool hasMqtt               = false;
        bool hasHttp               = false;
        bool hasHumanInvolved      = false;

        foreach (var node in workflow.Nodes)
        {
            // Nodes with unregistered types add nothing to the report.
            if (!_definitions.TryGetValue(node.NodeType, out var def)) continue;

            if (def.SecurityLevel == SecurityLevel.Dangerous)
            {
                dangerousNodes.Add(node.NodeId);
                hasDangerous = true;
            }
            else if (def.SecurityLevel == SecurityLevel.ArmedRequired)
            {
                armedRequiredNodes.Add(node.NodeId);
                hasArmedRequired = true;
            }

            // The `is` pattern binds before &&, so the side-effect-free check applies to all four
            // capability types listed.
            if (def.CapabilityType is CapabilityType.ActuatorControl
                or CapabilityType.Notification or CapabilityType.PersistentWrite or CapabilityType.HumanApproval
                && !def.IsSideEffectFree)
                sideEffectNodes.Add(node.NodeId);

            if (def.CapabilityType == CapabilityType.ExternalIntegration)
                externalIntegration.Add(node.NodeId);

            if (def.CapabilityType == CapabilityType.HumanApproval)
                hasHumanInvolved = true;

            // Connector ids match exactly and case-sensitively. The when-guards test the node type
            // case-insensitively, so a filesystem node without "write" or an mqtt node without
            // "publish" sets none of these flags.
            switch (def.ConnectorId)
            {
                case "iothub":
                case "zigbee":
                    hasPhysical = true; break;
                case "filesystem" when node.NodeType.Contains("write", StringComparison.OrdinalIgnoreCase):
                    hasDestructive = true; hasIrreversible = true; break;
                case "cloud":
                    // A cloud node counts as a notification only if its type contains "email";
                    // every other cloud node counts as an external write.
                    if (node.NodeType.Contains("email", StringComparison.OrdinalIgnoreCase))
                        hasNotification = true;
                    else
                        hasExternalWrite = true;
                    break;
                case "mqtt" when node.NodeType.Contains("publish", StringComparison.OrdinalIgnoreCase):
                    hasMqtt = true; hasPhysical = true; break;
                case "http":
                    hasHttp = true; hasExternalWrite = true; break;
            }

            if (def.CapabilityType == CapabilityType.PersistentWrite && !def.IsSideEffectFree)
                hasPersistentWrite = true;

            // ExternalIntegration nodes set the external-write flag whatever their connector id
            // is.
            if (def.CapabilityType == CapabilityType.ExternalIntegration)
                hasExternalWrite = true;
        }

        var confirmations = new List<string>();
        if (hasPhysical)
            confirmations.Add("This workflow will send commands to a physical device. Unintended execution may affect real-world equipment.");
        if (hasDestructive)
            confirmations.Add("This workflow will write data to the filesystem. Existing files may be overwritten and cannot be recovered automatically.");
        if (hasNotification)
            confirmations.Add("This workflow will send notifications to external recipients (email or messaging). Duplicate executions will produce duplicate messages.");
        if (hasMqtt)
            confirmations.Add("This workflow will publish messages to an MQTT broker. Connected subscribers and devices will receive these messages.");
        if (hasHttp)
            confirmations.Add("This workflow will make HTTP requests to an external system. The remote system will process these requests.");
        // The generic external-system message is added only when no notification or HTTP message
        // already describes the external effect. For example, a non-email cloud node alone
        // triggers it.
        if (hasExternalWrite && !hasNotification && !hasHttp)
            confirmations.Add("This workflow will interact with one or more external systems. These calls may produce irreversible effects on external data.");
        if (hasPersistentWrite)
            confirmations.Add("This workflow will write to persistent storage. Data will be modified or appended.");
        if (hasHumanInvolved)
            confirmations.Add("This workflow includes human-in-the-loop steps that require operator interaction during execution.");
        if (hasDangerous)
            confirmations.Add("This workflow contains Dangerous nodes. Operator approval will be required at runtime before these steps execute.");
        if (hasArmedRequired)
            confirmations.Add("This workflow contains nodes that require both operator approval AND an explicit arm signal before execution.");
        if (hasIrreversible)
            confirmations.Add("One or more steps in this workflow are irreversible. There is no automatic undo.");

        // IsSafe depends only on the four node lists. A node that raises only a connector-based
        // flag, such as hasPhysical, adds a confirmation but leaves IsSafe true.
        var isSafe = dangerousNodes.Count == 0 && armedRequiredNodes.Count == 0
                  && sideEffectNodes.Count == 0 && externalIntegration.Count == 0;

        var riskSummary = BuildRiskSummary(workflow, dangerousNodes, armedRequiredNodes, sideEffectNodes, externalIntegration);

        return new SafetyReport
        {
            IsSafe                   = isSafe,
            RiskSummary              = riskSummary,
            DangerousNodes           = dangerousNodes,
            ArmedRequiredNodes       = armedRequiredNodes,
            SideEffectNodes          = sideEffectNodes,
            ExternalIntegrationNodes = externalIntegration,
            RequiredConfirmations    = confirmations,
        };
    }

    /// <summary>
    /// For 5 nodes with 1 dangerous and 2 side-effect nodes it returns "This workflow contains 5
    /// node(s). 1 node(s) require operator approval at runtime. 2 node(s) produce real-world side
    /// effects."
    /// </summary>
    private static string BuildRiskSummary(WorkflowDefinition workflow, List<string> dangerousNodes, List<string> armedRequiredNodes, List<string> sideEffectNodes, List<string> externalIntegrationNodes)
    {
        // ---- Node count summary ----
        var nodeCount = workflow.Nodes.Count;

        // ---- Risk summary ----
        var risks = new List<string>
        {
            $"This workflow contains {nodeCount} node(s)."
        };
        if (dangerousNodes.Count > 0)
            risks.Add($"{dangerousNodes.Count} node(s) require operator approval at runtime.");
        if (armedRequiredNodes.Count > 0)
            risks.Add($"{armedRequiredNodes.Count} node(s) require approval and an arm signal.");
        if (sideEffectNodes.Count > 0)
            risks.Add($"{sideEffectNodes.Count} node(s) produce real-world side effects.");
        if (externalIntegrationNodes.Count > 0)
            risks.Add($"{externalIntegrationNodes.Count} node(s) call external systems.");
        // The closing sentence is added only when all four lists are empty.
        if (risks.Count == 1 && dangerousNodes.Count == 0 && armedRequiredNodes.Count == 0
            && sideEffectNodes.Count == 0 && externalIntegrationNodes.Count == 0)
            risks.Add("No side effects or dangerous operations were detected.");
        // The sentences are joined with single spaces into one line.
        return string.Join(" ", risks);
    }
}
