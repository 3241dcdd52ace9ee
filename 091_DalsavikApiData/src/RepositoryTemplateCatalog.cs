/*
 * Exposes templates from the repository as catalog entries and marks each one cloud-ready or not.
 * SearchAsync reads one oversized page of summaries and loads the full template for each entry
 * that is not on-prem-only. It stops once enough entries pass the cloudOnly filter. GetByIdAsync
 * looks in the repository first, then in BuiltInTemplates. Both methods build entries through
 * ToEntry, which runs the graph evaluator against the node registry. A template with no graph is
 * evaluated with its built-in graph instead.
 */
using Dalsavik.Core.Engine;
using Dalsavik.Core.Templates;

namespace Dalsavik.Api.Data;

/// <summary>DB-backed catalog; falls back to built-in templates when the table row is missing.</summary>
public sealed class RepositoryTemplateCatalog : ITemplateCatalog
{
    private readonly ITemplateRepository      _templates;
    private readonly INodeRegistry _registry;

    public RepositoryTemplateCatalog(ITemplateRepository templates, INodeRegistry registry)
    {
        _templates = templates;
        _registry  = registry;
    }

    public async Task<IReadOnlyList<TemplateCatalogEntry>> SearchAsync(
        string search,
        bool   cloudOnly,
        int    maxResults = 5,
        CancellationToken cancellationToken = default)
    {
        // Any request below 1 is raised to 1, and any request above 20 is capped at 20.
        maxResults = Math.Clamp(maxResults, 1, 20);

        // The page is oversized because the cloudOnly filter may drop rows. For example,
        // maxResults 5 gives 20 rows and maxResults 20 gives 80. Only this first page is scanned,
        // so fewer than maxResults entries may come back.
        var page = await _templates.ListPagedAsync(new TemplateQuery
        {
            Search   = search.Trim(),
            PageSize = Math.Clamp(maxResults * 4, 20, 80),
            Sort     = string.IsNullOrWhiteSpace(search.Trim()) ? "newest" : "name",
        });

        var entries = new List<TemplateCatalogEntry>();
        foreach (var s in page.Items)
        {
            if (entries.Count >= maxResults)
                break;
            // On-prem-only rows skip the extra GetAsync call, since ToEntry marks them not
            // cloud-ready without reading the graph.
            var graphJson = s.OnPremOnly ? null : (await _templates.GetAsync(s.Id))?.GraphJson;
            var e = ToEntry(s.Id, s.Name, s.Description, s.Category, s.OnPremOnly, graphJson);
            if (!cloudOnly || e.CloudReady)
                entries.Add(e);
        }

        return entries;
    }

    public async Task<TemplateCatalogEntry?> GetByIdAsync(
        int id,   bool cloudOnly, CancellationToken cancellationToken = default)
    {
        var t = await _templates.GetAsync(id);
        if (t is null)
        {
            var builtIn = BuiltInTemplates.All.FirstOrDefault(b => b.Id == id);
            if (builtIn is not null)
            {
                var entry = ToEntry(builtIn.Id, builtIn.Name, builtIn.Description, builtIn.Category,
                    builtIn.OnPremOnly, builtIn.GraphJson);
                // A built-in template is used only when the repository has no row for the id. With
                // cloudOnly set, a template that is not cloud-ready comes back as null, the same
                // as a missing one.
                return cloudOnly && !entry.CloudReady ? null : entry;
            }
        }

        // Reached when the id is in neither the repository nor BuiltInTemplates.
        if (t is null)
            return null;

        var dbEntry = ToEntry(t.Id, t.Name, t.Description, t.Category, t.OnPremOnly, t.GraphJson);
        return cloudOnly && !dbEntry.CloudReady ? null : dbEntry;
    }

        private TemplateCatalogEntry ToEntry(int id, string name, string? description, string? category, bool onPremOnly, string? graphJson)
    {
        // Short-circuits, so the graph of an on-prem-only template is never evaluated.
        bool cloudReady = !onPremOnly && IsGraphCloudReady(id, graphJson);
        return new TemplateCatalogEntry(id, name, description, category, onPremOnly, cloudReady);
    }

    private bool IsGraphCloudReady(int id, string? graphJson)
    {
        // An empty graph falls back to the built-in graph with the same id. If there is none, the
        // evaluator receives "{}".
        if (string.IsNullOrWhiteSpace(graphJson))
            graphJson = BuiltInTemplates.All.FirstOrDefault(t => t.Id == id)?.GraphJson ?? "{}";

        return TemplateGraphEvaluator.IsCloudReady(graphJson, _registry);
    }
}
