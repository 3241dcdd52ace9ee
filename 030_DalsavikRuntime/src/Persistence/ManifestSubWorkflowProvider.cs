/*
 * Looks up a child workflow graph by id across every workflow in the loaded bundle, and passes the
 * first non-blank match through the dashboard config service to prepare it for execution before
 * returning it.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Runtime.Persistence;

/// <summary>
/// Provides embedded child workflow graphs for sub-flow nodes from the loaded manifest bundle.
/// </summary>
public sealed class ManifestSubWorkflowProvider : ISubWorkflowProvider
{
   private readonly RuntimeBundleManifest _bundle;
   private readonly Dashboard.RuntimeDashboardConfigService _dashboardConfig;

   public ManifestSubWorkflowProvider(
      RuntimeBundleManifest bundle,
      Dashboard.RuntimeDashboardConfigService dashboardConfig)
   {
      _bundle = bundle;
      _dashboardConfig = dashboardConfig;
   }

   public Task<string?> GetGraphJsonAsync(int workflowId, CancellationToken ct = default)
   {
      // Workflows are scanned in bundle order, so if two hold a graph for the same id the earlier
      // one wins; no match gives a completed task holding null.
      foreach (var m in _bundle.Workflows)
      {
         if (!m.ChildWorkflowGraphs.TryGetValue(workflowId, out var json)
             || string.IsNullOrWhiteSpace(json))
            continue;

         var prepared = _dashboardConfig.PrepareGraphForExecution(workflowId, json);
         return Task.FromResult<string?>(prepared);
      }

      return Task.FromResult<string?>(null);
   }
}
