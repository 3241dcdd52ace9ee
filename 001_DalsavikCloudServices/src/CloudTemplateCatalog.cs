/*
 * Exposes the built-in templates of CloudTemplateProvider through ITemplateCatalog, mapping each
 * one to a TemplateCatalogEntry. It can hide entries that are not cloud-ready or are on-prem only.
 * All results are computed synchronously and returned as completed tasks.
 */
using Dalsavik.Core.Templates;

namespace Dalsavik.Cloud.Services;

/// <summary>Cloud <see cref="ITemplateCatalog"/> backed by compiled built-in templates (read-only).</summary>
public sealed class CloudTemplateCatalog : ITemplateCatalog
{
    private readonly CloudTemplateProvider _provider;

    public CloudTemplateCatalog(CloudTemplateProvider provider)
    {
        _provider = provider;
    }

    public Task<IReadOnlyList<TemplateCatalogEntry>> SearchAsync(
        string search,
        bool cloudOnly,
        int maxResults = 5,
        CancellationToken cancellationToken = default)
    {
        maxResults = Math.Clamp(maxResults, 1, 20);
        // Fetches extra rows because the cloudOnly filter runs afterwards, which helps fill
        // maxResults: 5 fetches 20, 10 fetches 40, and 20 fetches 80.
        var fetch = Math.Clamp(maxResults * 4, 20, 80);
        // A blank search lists the newest templates first; otherwise results are sorted by name.
        var sort = string.IsNullOrWhiteSpace(search.Trim()) ? "newest" : "name";
        var all = _provider.ListPaged(1, fetch, search.Trim(), string.Empty, sort)
            .Select(t => Map(t, _provider));

        if (cloudOnly)
            all = all.Where(e => e.CloudReady && !e.OnPremOnly);

        return Task.FromResult<IReadOnlyList<TemplateCatalogEntry>>(
            all.Take(maxResults).ToList());
    }

    public Task<TemplateCatalogEntry?> GetByIdAsync(
        int id,
        bool cloudOnly,
        CancellationToken cancellationToken = default)
    {
        var template = _provider.GetById(id);
        if (template is null)
            return Task.FromResult<TemplateCatalogEntry?>(null);

        var entry = Map(template, _provider);
        // GetById may already return null in a cloud deployment; cloudOnly adds the on-prem-only
        // check on top.
        if (cloudOnly && (!entry.CloudReady || entry.OnPremOnly))
            return Task.FromResult<TemplateCatalogEntry?>(null);

        return Task.FromResult<TemplateCatalogEntry?>(entry);
    }

    private static TemplateCatalogEntry Map(BuiltInTemplate t, CloudTemplateProvider provider) =>
        new(t.Id, t.Name, t.Description, t.Category, t.OnPremOnly, provider.IsCloudReady(t));
}
