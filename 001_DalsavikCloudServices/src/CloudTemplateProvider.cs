/*
 * Filters, sorts and pages the compiled BuiltInTemplates.All list in memory. When the deployment
 * profile reports cloud, GetById, ListPaged, Count and GetCategories drop templates that
 * IsCloudReady rejects against the node registry. Callers therefore never see those templates.
 */
using Dalsavik.Core.Deployment;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Templates;

namespace Dalsavik.Cloud.Services;

/// <summary>
/// Template catalog backed by compiled Dalsavik.Core built-ins.
/// </summary>
public sealed class CloudTemplateProvider
{
    private readonly INodeRegistry _registry;
    private readonly bool _filterToCloudReady;
    /// <summary>
    /// Captured once per instance; every query runs over this list.
    /// </summary>
    private readonly IReadOnlyList<BuiltInTemplate> _all = BuiltInTemplates.All;

    public CloudTemplateProvider(INodeRegistry registry, IDeploymentProfile deployment)
    {
        _registry = registry;
        _filterToCloudReady = deployment.IsCloud;
    }

    public bool IsCloudReady(BuiltInTemplate template) => template.IsAvailableInCloud(_registry);

    public BuiltInTemplate? GetById(int id)
    {
        var template = _all.FirstOrDefault(x => x.Id == id);
        if (template is null)
            return null;
        if (_filterToCloudReady && !IsCloudReady(template))
            return null;
        return template;
    }

    public IReadOnlyList<BuiltInTemplate> ListPaged(int page, int pageSize, string? search, string? category, string? sort)
    {
        // Out-of-range input is corrected rather than rejected: page 0 becomes 1 and pageSize 500
        // becomes 100. Page 3 with size 20 skips 40 items.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 100);

        IEnumerable<BuiltInTemplate> q = _all;

        if (_filterToCloudReady)
            q = q.Where(IsCloudReady);

        if (!string.IsNullOrWhiteSpace(search))
        {
            var tokens = TemplateSearch.Tokenize(search!);
            q = q.Where(t => TemplateSearch.Matches(t.Name, t.Description, t.Category, tokens));
        }
        if (!string.IsNullOrWhiteSpace(category))
        {
            q = q.Where(t => t.Category.Equals(category, StringComparison.OrdinalIgnoreCase));
        }

        // A null or unknown sort value falls back to ordering by name.
        q = sort switch
        {
            "newest" => q.OrderByDescending(t => t.Id),
            "oldest" => q.OrderBy(t => t.Id),
            "category" => q.OrderBy(t => t.Category).ThenBy(t => t.Name),
            _ => q.OrderBy(t => t.Name)
        };

        return q.Skip((page - 1) * pageSize).Take(pageSize).ToList();
    }

    /// <summary>
    /// Applies the same filters as ListPaged without paging, so totals match the listed pages; the
    /// two methods must change together.
    /// </summary>
    public int Count(string? search, string? category)
    {
        IEnumerable<BuiltInTemplate> q = _all;

        if (_filterToCloudReady)
            q = q.Where(IsCloudReady);

        if (!string.IsNullOrWhiteSpace(search))
        {
            var tokens = TemplateSearch.Tokenize(search!);
            q = q.Where(t => TemplateSearch.Matches(t.Name, t.Description, t.Category, tokens));
        }
        if (!string.IsNullOrWhiteSpace(category))
        {
            q = q.Where(t => t.Category.Equals(category, StringComparison.OrdinalIgnoreCase));
        }
        return q.Count();
    }

    public IReadOnlyList<string> GetCategories(bool cloudReadyOnly = false)
    {
        IEnumerable<BuiltInTemplate> q = _all;
        // Cloud deployments always filter here, so cloudReadyOnly only matters outside the cloud.
        if (cloudReadyOnly || _filterToCloudReady)
            q = q.Where(IsCloudReady);

        return q.Select(t => t.Category).Distinct().OrderBy(c => c).ToList();
    }
}
