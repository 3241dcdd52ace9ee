/*
 * Reads and writes the JSON form of export ingress options saved per workflow, and chooses or
 * merges the options used by package and bundle exports. Options with no event routes and no
 * file-watch routes are treated as absent: IsEmpty drives TryParse, Serialize and
 * CoalesceWithSaved, so such options become null and stored JSON only ever holds routes. Malformed
 * JSON also parses to null.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Core.Events;
using Dalsavik.Core.Persistence;

namespace Dalsavik.Api.Services.Export;

/// <summary>Serializes/parses workflow ingress export settings stored on <see cref="SavedWorkflow.ExportIngressConfigJson"/>.</summary>
public static class ExportIngressConfigSerializer
{
    /// <summary>
    /// Writes camelCase and reads case-insensitively, so property casing in stored JSON does not
    /// matter.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };

    private static readonly ILogger _log = NullLogger.Instance;
    /// <summary>
    /// A null list and an empty list count the same.
    /// </summary>
    public static bool IsEmpty(ExportIngressOptions? options) =>
        options is null ||
        ((options.EventRoutes is null || options.EventRoutes.Count == 0) &&
         (options.FileWatchRoutes is null || options.FileWatchRoutes.Count == 0));

    public static ExportIngressOptions? TryParse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            var parsed = JsonSerializer.Deserialize<ExportIngressOptions>(json, JsonOpts);
            // Parsed JSON with no routes also returns null, so callers never see empty options.
            return IsEmpty(parsed) ? null : parsed;
        }
        catch (JsonException ex)
        {
            _log.LogDebug(ex, "[ExportIngressConfigSerializer] Malformed ingress config JSON.");
            return null;
        }
    }

    public static string? Serialize(ExportIngressOptions? options) =>
        IsEmpty(options) ? null : JsonSerializer.Serialize(options, JsonOpts);

    /// <summary>
    /// Package export uses the saved per-workflow ingress config when the client omits the
    /// <c>ingressConfig</c> field or sends an empty one.
    /// </summary>
    public static ExportIngressOptions? CoalesceWithSaved(
        ExportIngressOptions? requestIngress,
        ExportIngressOptions? savedIngress) =>
        IsEmpty(requestIngress) ? savedIngress : requestIngress;

    /// <summary>Bundle export merges saved ingress from all selected workflows.</summary>
    public static ExportIngressOptions? MergeFromWorkflows(IEnumerable<SavedWorkflow> workflows)
    {
        var merged = new List<EventRouteRule>();
        var mergedFile = new List<FileWatchRoute>();
        var hasExplicitConfig = false;

        foreach (var wf in workflows)
        {
            var parsed = TryParse(wf.ExportIngressConfigJson);
            if (parsed is null)
                continue;

            if (parsed.FileWatchRoutes is { Count: > 0 })
                mergedFile.AddRange(parsed.FileWatchRoutes);

            // Any non-null EventRoutes list marks explicit config, even an empty one. A workflow
            // with file routes and "eventRoutes": [] therefore yields EventRoutes = [] instead of
            // null.
            if (parsed.EventRoutes is not null)
            {
                hasExplicitConfig = true;
                merged.AddRange(parsed.EventRoutes);
            }
        }

        if (!hasExplicitConfig && mergedFile.Count == 0)
            return null;

        // Routes from several workflows are concatenated in workflow order, and duplicates are
        // kept.
        return new ExportIngressOptions
        {
            EventRoutes = hasExplicitConfig ? merged : null,
            FileWatchRoutes = mergedFile.Count > 0 ? mergedFile : null
        };
    }
}
