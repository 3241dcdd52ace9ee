/*
 * Walks every workflow graph in the runtime bundle, parent and child graphs alike, to give steps a
 * graph position and to pair variable read/write steps with their stored values.
 * WorkflowComponentOrdering numbers the nodes once, at construction. On each BuildGroups call,
 * RuntimeVariableCatalogBuilder parses the graphs again, makes one group per variable step, looks
 * up that step's live value by (scope workflow ID, key) and sorts by the ordering's index.
 * FindUnmapped applies the same scope rule, where global means workflow ID 0, to return stored
 * values that no step uses.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Persistence;

namespace Dalsavik.Runtime.Dashboard;

/// <summary>Ordering index for workflow steps (graph order).</summary>
public sealed class WorkflowComponentOrdering
{
	/// <summary>
	/// Each node appears twice: once under its bare node ID and once under "workflowId:nodeId". All
	/// indexes come from one counter shared by every graph.
	/// </summary>
	private readonly Dictionary<string, int> _order;

	public WorkflowComponentOrdering(RuntimeBundleManifest bundle, IExecutionEngine engine)
	{
		_order = new Dictionary<string, int>(StringComparer.Ordinal);
		var counter = 0;

		// Parent graphs and child graphs are numbered in bundle order. For example, a parent with
		// nodes n1, n2 and then a child with n1, n3 give 0, 1, 2, 3, and the bare key "n1" ends up
		// at 2.
		foreach (RuntimeManifest manifest in bundle.Workflows)
		{
			counter = IndexGraph(manifest.GraphJson, engine, counter);
			foreach (var (_, graphJson) in manifest.ChildWorkflowGraphs)
				counter = IndexGraph(graphJson, engine, counter);
		}
	}

	/// <summary>
	/// A node with no entry returns int.MaxValue, so it sorts after every indexed node.
	/// </summary>
	public int GetSortIndex(string nodeId) =>
		_order.TryGetValue(nodeId, out int index) ? index : int.MaxValue;

	/// <summary>
	/// The scoped key tells apart nodes with the same ID in different graphs. If no scoped entry
	/// exists, the lookup falls back to the bare ID, which holds the last graph's index for that
	/// ID.
	/// </summary>
	public int GetSortIndex(int workflowId, string nodeId)
	{
		var scoped = $"{workflowId}:{nodeId}";
		if (_order.TryGetValue(scoped, out int index))
			return index;
		return GetSortIndex(nodeId);
	}

	private int IndexGraph(string graphJson, IExecutionEngine engine, int startIndex)
	{
		// An empty or unparseable graph adds no entries and leaves the counter unchanged, so later
		// graphs keep numbering from the same point.
		if (string.IsNullOrWhiteSpace(graphJson) || graphJson == "{}")
			return startIndex;

		WorkflowDefinition workflow;
		try
		{
			workflow = engine.ParseWorkflow(graphJson);
		}
		catch
		{
			return startIndex;
		}

		var counter = startIndex;
		foreach (NodeInstance node in workflow.Nodes)
		{
			_order[node.NodeId] = counter;
			// The scoped key uses the workflow ID from the parsed definition, not the ID the
			// bundle lists.
			_order[$"{workflow.WorkflowId}:{node.NodeId}"] = counter;
			counter++;
		}

		return counter;
	}
}

/// <summary>One step instance (variable read/write) in graph order.</summary>
public sealed class VariableNodeGroup
{
	public string WorkflowName { get; init; } = "";
	public int WorkflowId { get; init; }
	public string NodeId { get; init; } = "";
	public string NodeLabel { get; init; } = "";
	public string NodeType { get; init; } = "";
	public string FullNodeType { get; init; } = "";
	public string Operation { get; init; } = "";
	public int SortIndex { get; init; }
	public IReadOnlyList<VariableBindingEntry> Bindings { get; init; } = Array.Empty<VariableBindingEntry>();

	/// <summary>
	/// This matches the scoped key form used by WorkflowComponentOrdering and becomes the picker
	/// key in FromVariableGroups.
	/// </summary>
	public string GroupKey => $"{WorkflowId}:{NodeId}";
}

public sealed class VariableBindingEntry
{
	public string Key { get; init; } = "";
	public string Scope { get; init; } = "workflow";
	public string Operation { get; init; } = "";
	public WorkflowVariable? Current { get; init; }
}

public sealed class RuntimeVariableCatalogBuilder
{
	private readonly RuntimeBundleManifest _bundle;
	private readonly IExecutionEngine _engine;
	private readonly WorkflowComponentOrdering _ordering;
	private readonly INodeRegistry _registry;

	public RuntimeVariableCatalogBuilder(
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

	public IReadOnlyList<VariableNodeGroup> BuildGroups(IReadOnlyList<WorkflowVariable> liveValues)
	{
		// If stored values repeat the same (workflow ID, key) pair, only the first one is kept.
		var valueIndex = liveValues
			.GroupBy(v => (ScopeWorkflowId(v), v.Key), StringTupleComparer.Instance)
			.ToDictionary(g => g.Key, g => g.First(), StringTupleComparer.Instance);

		var groups = new List<VariableNodeGroup>();

		foreach (RuntimeManifest manifest in _bundle.Workflows)
		{
			CollectFromGraph(manifest.WorkflowId, manifest.WorkflowName, manifest.GraphJson, groups, valueIndex);
			foreach (var (childId, graphJson) in manifest.ChildWorkflowGraphs)
			{
				// Child graphs are labelled with their parent's name. For example, "Billing →
				// child 7" is the child graph with ID 7 under the parent Billing.
				CollectFromGraph(
					childId,
					$"{manifest.WorkflowName} → child {childId}",
					graphJson,
					groups,
					valueIndex);
			}
		}

		return groups
			.OrderBy(g => g.SortIndex)
			.ThenBy(g => g.NodeLabel, StringComparer.OrdinalIgnoreCase)
			.ToList();
	}

	/// <summary>
	/// Returns live values that no binding uses, sorted by key with ordinal comparison. A binding
	/// counts under (0, key) when its scope is global and under (its group's workflow ID, key)
	/// otherwise.
	/// </summary>
	public IReadOnlyList<WorkflowVariable> FindUnmapped(
		IReadOnlyList<WorkflowVariable> liveValues,
		IReadOnlyList<VariableNodeGroup> groups)
	{
		var mapped = new HashSet<(int, string)>(StringTupleComparer.Instance);
		foreach (var group in groups)
		{
			foreach (var b in group.Bindings)
			{
				int scope = b.Scope == "global" ? 0 : group.WorkflowId;
				mapped.Add((scope, b.Key));
			}
		}

		return liveValues
			.Where(v => !mapped.Contains((ScopeWorkflowId(v), v.Key)))
			.OrderBy(v => v.Key, StringComparer.Ordinal)
			.ToList();
	}

	private void CollectFromGraph(
		int workflowId,
		string workflowName,
		string graphJson,
		List<VariableNodeGroup> groups,
		IReadOnlyDictionary<(int WorkflowId, string Key), WorkflowVariable> valueIndex)
	{
		if (string.IsNullOrWhiteSpace(graphJson) || graphJson == "{}")
			return;

		WorkflowDefinition workflow;
		try
		{
			workflow = _engine.ParseWorkflow(graphJson);
		}
		catch
		{
			return;
		}

		// Only variable read/write nodes that have a non-blank key become groups. Every other node
		// is skipped.
		foreach (NodeInstance node in workflow.Nodes)
		{
			string? operation = VariableOperation(node.NodeType);
			if (operation == null)
				continue;

			string? key = ReadSettingKey(node.Settings);
			if (string.IsNullOrWhiteSpace(key))
				continue;

			string scope = ReadScope(node.Settings);
			// Global variables are looked up under workflow ID 0, so a global value is shared by
			// every workflow.
			int scopeWorkflowId = scope == "global" ? 0 : workflowId;

			if (!valueIndex.TryGetValue((scopeWorkflowId, key), out WorkflowVariable? current))
				current = null;

			// When a node has no label, its node ID is used in its place.
			string nodeLabel = DashboardNodeLabels.StepLabel(_registry, node.NodeType, string.IsNullOrWhiteSpace(node.Label) ? node.NodeId : node.Label);

			groups.Add(new VariableNodeGroup
			{
				WorkflowId = workflowId,
				WorkflowName = workflowName,
				NodeId = node.NodeId,
				NodeLabel = nodeLabel,
				NodeType = ShortNodeType(node.NodeType),
				FullNodeType = node.NodeType,
				Operation = operation,
				SortIndex = _ordering.GetSortIndex(workflowId, node.NodeId),
				Bindings =
				[
					new VariableBindingEntry
					{
						Key = key,
						Scope = scope,
						Operation = operation,
						Current = current
					}
				]
			});
		}
	}

	private static string? VariableOperation(string nodeType)
	{
		// This is a substring match that ignores case and checks for reads first, so a type such
		// as "x.variableReadAll" counts as "read".
		if (nodeType.Contains("variableRead", StringComparison.OrdinalIgnoreCase))
			return "read";
		if (nodeType.Contains("variableWrite", StringComparison.OrdinalIgnoreCase))
			return "write";
		return null;
	}

	private static string ReadScope(Dictionary<string, object> settings)
	{
		// Only "global" in any letter case, with surrounding spaces trimmed, gives global scope. A
		// missing or other value gives "workflow".
		var scope = settings.GetValueOrDefault("scope")?.ToString()?.Trim();
		return string.Equals(scope, "global", StringComparison.OrdinalIgnoreCase) ? "global" : "workflow";
	}

	private static string? ReadSettingKey(Dictionary<string, object> settings)
	{
		// "key" is checked before "variableKey". A missing, null or whitespace-only value moves on
		// to the next name.
		foreach (string key in new[] { "key", "variableKey" })
		{
			if (!settings.TryGetValue(key, out object? value) || value == null)
				continue;
			string? text = value.ToString()?.Trim();
			if (!string.IsNullOrEmpty(text))
				return text;
		}

		return null;
	}

	private static string ShortNodeType(string nodeType)
	{
		// Keeps the text after the last dot. For example, "core.variableWrite" gives
		// "variableWrite", and a type with no dot is returned unchanged.
		int dot = nodeType.LastIndexOf('.');
		return dot >= 0 ? nodeType[(dot + 1)..] : nodeType;
	}

	/// <summary>
	/// The stored workflow ID is used as-is. This means a value saved under workflow ID 0 matches
	/// global bindings.
	/// </summary>
	private static int ScopeWorkflowId(WorkflowVariable v) => v.WorkflowId;

	private sealed class StringTupleComparer : IEqualityComparer<(int, string)>
	{
		public static readonly StringTupleComparer Instance = new();

		/// <summary>
		/// Keys are compared ordinally and with case. The hash uses the same ordinal rule, so it
		/// stays consistent with equality.
		/// </summary>
		public bool Equals((int, string) x, (int, string) y) =>
			x.Item1 == y.Item1 && string.Equals(x.Item2, y.Item2, StringComparison.Ordinal);

		public int GetHashCode((int, string) obj) =>
			HashCode.Combine(obj.Item1, StringComparer.Ordinal.GetHashCode(obj.Item2));
	}
}
