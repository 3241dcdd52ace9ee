using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Core.Events;
using Dalsavik.Runtime.Security;

namespace Dalsavik.Runtime;

/// <summary>
/// Everything needed to execute a workflow without Studio running.
/// Produced by the Dalsavik.Studio export pipeline; consumed by the runtime executor.
/// </summary>
public sealed class RuntimeManifest
{
	public const string PackageFileName = "runtime-manifest.nodpkg";

	/// <summary>
	/// A null logger, so debug messages from the getters below are discarded.
	/// </summary>
	private static readonly ILogger _log = NullLogger.Instance;

	/// <summary>
	/// Case-insensitive reading accepts both PascalCase and camelCase property names. Writing uses
	/// camelCase.
	/// </summary>
	private static readonly JsonSerializerOptions _opts = new()
	{
		PropertyNameCaseInsensitive = true,
		PropertyNamingPolicy        = JsonNamingPolicy.CamelCase,
		WriteIndented               = true
	};

	// ── Identity ────────────────────────────────────────────────────────────

	public string SchemaVersion     { get; init; } = "1.0";
	public int WorkflowId           { get; init; }
	public string WorkflowName      { get; init; } = string.Empty;
	public DateTime ExportedAt      { get; init; }
	public string ExportedBy        { get; init; } = "system";

	// ── Runtime ports ────────────────────────────────────────────────────────

	public int WebhookPort          { get; init; } = 8765;
	public int DashboardPort        { get; init; } = 9090;

	// ── Workflow graphs ──────────────────────────────────────────────────────

	/// <summary>The workflow graph to execute.</summary>
	public string GraphJson { get; init; } = "{}";

	// ── Devices ──────────────────────────────────────────────────────────────

	/// <summary>
	/// Devices used by the workflow.
	/// </summary>
	public List<RuntimeDevice> Devices { get; init; } = new();

	// ── Variables and triggers ────────────────────────────────────────────────

	public List<RuntimeVariable> Variables   { get; init; } = new();
	public string TriggerConfigJson { get; init; }
	public string ScheduleJson      { get; init; }
	/// <summary>
	/// Re-parsed on every access, not cached. Empty, malformed or typeId-less JSON yields an empty
	/// string.
	/// </summary>
	public string TriggerTypeId
	{
		get
		{
			if (string.IsNullOrWhiteSpace(TriggerConfigJson)) return string.Empty;
			try
			{
				var json = JsonSerializer.Deserialize<JsonElement>(TriggerConfigJson);
				return json.TryGetProperty("typeId", out var t) ? t.GetString() ?? string.Empty : string.Empty;
			}
			catch (JsonException ex)
			{
				_log.LogDebug(ex, "[RuntimeManifest] Malformed TriggerConfigJson — TriggerTypeId unavailable.");
				return string.Empty;
			}
		}
	}
	public Dictionary<string, object> TriggerConfig
	{
		get
		{
			if (string.IsNullOrWhiteSpace(TriggerConfigJson)) return new();
			try
			{
				var doc = JsonSerializer.Deserialize<JsonElement>(TriggerConfigJson);
				if (!doc.TryGetProperty("config", out var configEl)) return new();
				// Values come back as JsonElement because the target type is object. Callers must
				// unwrap them.
				return JsonSerializer.Deserialize<Dictionary<string, object>>(configEl.GetRawText()) ?? new();
			}
			catch (JsonException ex)
			{
				_log.LogDebug(ex, "[RuntimeManifest] Malformed TriggerConfigJson — using empty config.");
				return new();
			}
		}
	}
	public string WebhookPathPrefix { get; init; }
	public string ControlPlaneUrl   { get; init; }
	public string AgentToken        { get; init; }
	public string AgentTokenId      { get; init; }
	public string PackageId         { get; init; }

	/// <summary>Build-time policy declared by the Studio exporter.</summary>
	public string ExecutionPolicyJson { get; init; } = "{}";
	public string MqttBrokerHost    { get; init; }
	public int    MqttBrokerPort    { get; init; } = 1883;
	public string ZWaveApiUrl       { get; init; }
	public string DashboardConfigSchemaJson { get; init; }

	// ── Event routing ─────────────────────────────────────────────────────────

	/// <summary>
	/// Event routing rules baked in at export time.
	/// </summary>
	public List<EventRouteRule> EventRoutes { get; init; } = new();

	// ── File-watch routing ────────────────────────────────────────────────────

	/// <summary>
	/// File-watch routes baked in at export time.
	/// </summary>
	public List<FileWatchRoute> FileWatchRoutes { get; init; } = new();

	// ── Metadata ──────────────────────────────────────────────────────────────

	/// <summary>Topology hint for monitoring (e.g. "onprem", "cloud", "hub").</summary>
	public string MonitoringTarget { get; init; } = "onprem";

	/// <summary>Workflow version counter for deployment tracking.</summary>
	public int WorkflowVersion { get; init; } = 1;

	/// <summary>Binding mode: "userOwned" (local credentials) or "managed" (cloud vault at execution time).</summary>
	public string BindingMode { get; init; } = "userOwned";

	/// <summary>Warnings generated during manifest assembly (missing adapters, unbound devices, etc.).</summary>
	public List<string> Warnings { get; init; } = new();

	/// <summary>
	/// Child workflow graphs for SwitchCase/ParallelGate dispatch.
	/// Key = WorkflowId, Value = graph JSON.
	/// </summary>
	public Dictionary<int, string> ChildWorkflowGraphs { get; init; } = new();

	/// <summary>
	/// Load and validate a runtime manifest from disk. Throws InvalidOperationException
	/// if the file is missing, malformed, or missing required fields.
	/// </summary>
	public static RuntimeManifest Load(string path)
	{
		// Checked first so a missing file gives a re-export hint instead of an IO error.
		if (!System.IO.File.Exists(path))
			throw new InvalidOperationException(
				$"Runtime manifest not found at '{path}'. Re-export the workflow from Dalsavik Studio.");

		RuntimeManifest? manifest;
		try
		{
			var json = RuntimeManifestIO.ReadJson(path);
			// Any read or parse failure is rethrown as InvalidOperationException with the original
			// as inner exception.
			manifest = JsonSerializer.Deserialize<RuntimeManifest>(json, _opts);
		}
		catch (Exception ex)
		{
			throw new InvalidOperationException(
				$"Failed to deserialize runtime manifest at '{path}': {ex.Message}", ex);
		}

		if (manifest is null)
			throw new InvalidOperationException("Runtime manifest is null after deserialization.");

		// A missing WorkflowId deserializes to 0 and is rejected here.
		if (manifest.WorkflowId <= 0)
			throw new InvalidOperationException("Runtime manifest is missing a valid WorkflowId.");

		// "{}", the property default, counts as an empty graph.
		if (string.IsNullOrWhiteSpace(manifest.GraphJson) || manifest.GraphJson == "{}")
			throw new InvalidOperationException("Runtime manifest contains an empty workflow graph.");

		// Without a trigger, schedule or ingress routes, the runtime never starts execution.
		if (string.IsNullOrWhiteSpace(manifest.TriggerConfigJson)
		    && string.IsNullOrWhiteSpace(manifest.ScheduleJson))
		{
			// Only consulted when both trigger and schedule are blank.
			var isIngressOnly = Dalsavik.Core.Events.IngressWorkflowClassifier.IsIngressOnly(
				manifest.TriggerConfigJson,
				manifest.ScheduleJson,
				manifest.GraphJson);
			// Event routes or file-watch routes alone are enough to let the workflow start.
			var hasRoutes = manifest.EventRoutes.Count > 0 || manifest.FileWatchRoutes.Count > 0;

			if (!isIngressOnly && !hasRoutes)
				throw new InvalidOperationException(
					"Runtime manifest has neither a trigger configuration nor a schedule, and the workflow is not ingress-only. " +
					"Add a Manual Start trigger, configure eventRoutes/fileWatchRoutes, or activate a schedule/trigger.");
		}

		return manifest;
	}
}
