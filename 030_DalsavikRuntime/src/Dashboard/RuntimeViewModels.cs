/*
 * Data shapes handed to the dashboard pages, each built around the same WorkflowInfo plus that
 * page's own lists, selection and config. Every list property defaults to an empty array, so a
 * page gets an empty list rather than null when a builder leaves it unset. ComponentPickerModel
 * holds the logic: its two factories turn settings groups or variable groups into sorted, labelled
 * picker items, and BuildItemHref turns a chosen key back into a link that carries the key in a
 * query parameter.
 */
using Dalsavik.Core.Engine;

namespace Dalsavik.Runtime.Dashboard;

public sealed class DashboardViewModel
{
	/// <summary>
	/// Declared non-nullable but defaulted to null through default!, so whoever builds any of these
	/// models must set Workflow.
	/// </summary>
	public RuntimeDashboardService.WorkflowInfo Workflow { get; init; } = default!;
	public RuntimeDashboardService.ScheduleInfo? Schedule { get; init; }
	public RuntimeDashboardService.JobSummary? ActiveRun { get; init; }
	public DeviceHealthRollup DeviceHealth { get; init; } = default!;
	public IReadOnlyList<RuntimeDashboardService.JobSummary> RecentJobs { get; init; } = Array.Empty<RuntimeDashboardService.JobSummary>();
}

public sealed class ActivityViewModel
{
	public RuntimeDashboardService.WorkflowInfo Workflow { get; init; } = default!;
	public IReadOnlyList<RuntimeDashboardService.JobSummary> RecentJobs { get; init; } = Array.Empty<RuntimeDashboardService.JobSummary>();
	public string? SelectedJobId { get; init; }
	public IReadOnlyList<RuntimeDashboardService.StepResultEntry> Steps { get; init; } = Array.Empty<RuntimeDashboardService.StepResultEntry>();
}

public sealed class LogsViewModel
{
	public RuntimeDashboardService.WorkflowInfo Workflow { get; init; } = default!;
	public IReadOnlyList<string> LogLines { get; init; } = Array.Empty<string>();
}

public sealed class VariablesViewModel
{
	public RuntimeDashboardService.WorkflowInfo Workflow { get; init; } = default!;
	public IReadOnlyList<Dalsavik.Core.Persistence.WorkflowVariable> Variables { get; init; } = Array.Empty<Dalsavik.Core.Persistence.WorkflowVariable>();
	public IReadOnlyList<VariableNodeGroup> NodeGroups { get; init; } = Array.Empty<VariableNodeGroup>();
	public IReadOnlyList<Dalsavik.Core.Persistence.WorkflowVariable> Unmapped { get; init; } = Array.Empty<Dalsavik.Core.Persistence.WorkflowVariable>();
	public string? SelectedNode { get; init; }
}

public sealed class ApprovalsViewModel
{
	public RuntimeDashboardService.WorkflowInfo Workflow { get; init; } = default!;
	public string Status { get; init; } = "pending";
	public IReadOnlyList<Dalsavik.Connector.Business.Approval.ApprovalRecord> Approvals { get; init; } = Array.Empty<Dalsavik.Connector.Business.Approval.ApprovalRecord>();
}

public sealed class DisplayViewModel
{
	public RuntimeDashboardService.WorkflowInfo Workflow { get; init; } = default!;
	/// <summary>
	/// Config and ConfigJson are independent properties, so a builder that sets one must also set
	/// the other or the two will disagree.
	/// </summary>
	public DisplayConfig Config { get; init; } = DisplayConfig.Default();
	public string ConfigJson { get; init; } = "{}";
	public RuntimeDashboardService.ScheduleInfo? Schedule { get; init; }
	public RuntimeDashboardService.JobSummary? ActiveRun { get; init; }
	public IReadOnlyList<RuntimeDashboardService.JobSummary> RecentJobs { get; init; } = Array.Empty<RuntimeDashboardService.JobSummary>();
	public IReadOnlyList<Dalsavik.Core.Persistence.WorkflowVariable> Variables { get; init; } = Array.Empty<Dalsavik.Core.Persistence.WorkflowVariable>();
}

public sealed class SettingsViewModel
{
	public RuntimeDashboardService.WorkflowInfo Workflow { get; init; } = default!;
	public Dalsavik.Core.Dashboard.DashboardConfigView Config { get; init; } = new();
	public IReadOnlyList<SettingsComponentGroup> Components { get; init; } = Array.Empty<SettingsComponentGroup>();
	public string? SelectedComponent { get; init; }
	/// <summary>
	/// Also defaulted through default!, so it is null unless the settings page builder fills it.
	/// </summary>
	public VariablesViewModel StoredValues { get; init; } = default!;
	/// <summary>
	/// The stored-values picker links carry tab=values by default (see FromVariableGroups), which
	/// is how a request selects the other tab.
	/// </summary>
	public string ActiveTab { get; init; } = "steps";
}

public sealed class SettingsComponentGroup
{
	public string NodeId { get; init; } = "";
	public string NodeLabel { get; init; } = "";
	public string NodeType { get; init; } = "";
	public string FullNodeType { get; init; } = "";
	public string Category { get; init; } = "";
	public int FieldCount { get; init; }
	public int SortIndex { get; init; }

	/// <summary>
	/// FromSettings uses this flag to pick each item's detail text, status label and badge colour.
	/// </summary>
	public bool HasEditableSettings => FieldCount > 0;

	/// <summary>
	/// This key is the bare node ID, unlike VariableNodeGroup's "workflowId:nodeId", so settings
	/// picker keys are not scoped by workflow.
	/// </summary>
	public string GroupKey => NodeId;
}

public sealed class ComponentPickerItem
{
	public string Key { get; init; } = "";
	public string Label { get; init; } = "";
	public string Category { get; init; } = "Other steps";
	public int SortIndex { get; init; }
	public string? Detail { get; init; }
	public string StatusBadgeClass { get; init; } = "badge-gray";
	public string? StatusLabel { get; init; }
}

public sealed class ComponentPickerModel
{
	public string Title { get; init; } = "Steps in this workflow";
	public string SearchPlaceholder { get; init; } = "Search by name…";
	public string BasePath { get; init; } = "/";
	public string QueryParamName { get; init; } = "component";
	public string? ExtraQuery { get; init; }
	public string? SelectedKey { get; init; }
	public IReadOnlyList<ComponentPickerItem> Items { get; init; } = Array.Empty<ComponentPickerItem>();

	/// <summary>
	/// Builds a link back to the same page with the key in QueryParamName. For example, BasePath
	/// "/settings", ExtraQuery "tab=values", QueryParamName "node" and key "3:ab" give
	/// "/settings?tab=values&amp;node=3%3Aab".
	/// </summary>
	public string BuildItemHref(string key)
	{
		// Only the key is escaped. ExtraQuery is inserted as written, so it must already be a
		// valid query fragment.
		string query = string.IsNullOrWhiteSpace(ExtraQuery)
			? $"{QueryParamName}={Uri.EscapeDataString(key)}"
			: $"{ExtraQuery}&{QueryParamName}={Uri.EscapeDataString(key)}";
		return $"{BasePath}?{query}";
	}

	/// <summary>
	/// Builds the settings picker: one item per component, ordered by graph position and then by
	/// label without regard to case.
	/// </summary>
	public static ComponentPickerModel FromSettings(
		IReadOnlyList<SettingsComponentGroup> components,
		string? selectedKey,
		string basePath = "/settings")
	{
		var items = components
			.OrderBy(c => c.SortIndex)
			.ThenBy(c => c.NodeLabel, StringComparer.OrdinalIgnoreCase)
			.Select((c, i) => new ComponentPickerItem
			{
				Key = c.NodeId,
				Label = c.NodeLabel,
				Category = string.IsNullOrWhiteSpace(c.Category)
					? DashboardUiLabels.CategoryForNodeType(c.FullNodeType.Length > 0 ? c.FullNodeType : c.NodeType)
					: c.Category,
				SortIndex = c.SortIndex >= int.MaxValue ? i : c.SortIndex,
				Detail = c.HasEditableSettings
					? DashboardUiLabels.SettingsFieldCount(c.FieldCount)
					: DashboardUiLabels.SettingsReadyDetail(),
				StatusLabel = c.HasEditableSettings ? null : "Ready",
				StatusBadgeClass = c.HasEditableSettings ? "badge-gray" : "badge-green"
			})
			.ToList();

		return new ComponentPickerModel
		{
			Title = "Workflow steps",
			SearchPlaceholder = "Find a step…",
			BasePath = basePath,
			QueryParamName = "component",
			SelectedKey = selectedKey,
			Items = items
		};
	}

	/// <summary>
	/// Builds the stored-values picker from variable step groups. If any stored values belong to no
	/// step, it adds one extra "Other saved values" entry for them.
	/// </summary>
	public static ComponentPickerModel FromVariableGroups(
		IReadOnlyList<VariableNodeGroup> groups,
		IReadOnlyList<Dalsavik.Core.Persistence.WorkflowVariable> unmapped,
		string? selectedKey,
		string basePath = "/settings",
		string extraQuery = "tab=values")
	{
		var items = groups
			.OrderBy(g => g.SortIndex)
			.ThenBy(g => g.NodeLabel, StringComparer.OrdinalIgnoreCase)
			.Select((g, i) =>
			{
				// Only the first binding is shown. Groups made by RuntimeVariableCatalogBuilder
				// each carry exactly one binding.
				var entry = g.Bindings.FirstOrDefault();
				bool hasValue = entry?.Current != null;
				return new ComponentPickerItem
				{
					Key = g.GroupKey,
					Label = g.NodeLabel,
					Category = DashboardUiLabels.CategoryForNodeType(string.IsNullOrWhiteSpace(g.FullNodeType)
						? g.NodeType
						: g.FullNodeType),
					SortIndex = g.SortIndex >= int.MaxValue ? i : g.SortIndex,
					Detail = entry == null ? DashboardUiLabels.VariableOperation(g.Operation) : entry.Key,
					StatusLabel = entry == null ? null : hasValue ? "Has value" : "Empty",
					StatusBadgeClass = hasValue ? "badge-green" : "badge-gray"
				};
			})
			.ToList();

		// This entry is appended after sorting, so it is always last. Its "__other__" key must
		// differ from every "workflowId:nodeId" group key. For example, 3 unmapped values show "3
		// extra values".
		if (unmapped.Count > 0)
		{
			items.Add(new ComponentPickerItem
			{
				Key = "__other__",
				Label = "Other saved values",
				Category = "Other steps",
				SortIndex = int.MaxValue,
				Detail = $"{unmapped.Count} extra value{(unmapped.Count == 1 ? "" : "s")}"
			});
		}

		return new ComponentPickerModel
		{
			Title = "Steps with stored data",
			SearchPlaceholder = "Find a step…",
			BasePath = basePath,
			QueryParamName = "node",
			ExtraQuery = extraQuery,
			SelectedKey = selectedKey,
			Items = items
		};
	}
}

public sealed class ScheduleViewModel
{
	public RuntimeDashboardService.WorkflowInfo Workflow { get; init; } = default!;
	public WorkflowSchedule? Schedule { get; init; }
	public bool ScheduleExported { get; init; }
	public bool IsNew { get; init; }
}

public sealed class ConnectionsViewModel
{
	public RuntimeDashboardService.WorkflowInfo Workflow { get; init; } = default!;
	public IReadOnlyList<ConnectionChannelInfo> Channels { get; init; } = Array.Empty<ConnectionChannelInfo>();
	public IReadOnlyList<IntegrationSummary> Integrations { get; init; } = Array.Empty<IntegrationSummary>();
	public IReadOnlyList<SetupNote> SetupNotes { get; init; } = Array.Empty<SetupNote>();
}

public sealed class ConnectionChannelInfo
{
	public string Name { get; init; } = "";
	public string Status { get; init; } = "";
	public string StatusBadgeClass { get; init; } = "badge-gray";
	public string Summary { get; init; } = "";
	public IReadOnlyList<ConnectionDetailRow> Details { get; init; } = Array.Empty<ConnectionDetailRow>();
}

public sealed class ConnectionDetailRow(string label, string value)
{
	public string Label { get; init; } = label;
	public string Value { get; init; } = value;
}

public sealed class IntegrationSummary
{
	public string Key { get; init; } = "";
	public string Name { get; init; } = "";
	public string Icon { get; init; } = "connections";
	/// <summary>
	/// Unlike the other properties, StepCount has a public setter, so it can be changed after the
	/// object is built. It starts at 1.
	/// </summary>
	public int StepCount { get; set; } = 1;
	public string? ExampleStep { get; init; }
	public string? SetupHint { get; init; }
}

public sealed class SetupNote
{
	public string Title { get; init; } = "";
	public string Body { get; init; } = "";
}
