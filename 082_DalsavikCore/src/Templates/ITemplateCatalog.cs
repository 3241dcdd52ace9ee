/*
 * Finds template catalog entries by optional search text, five results by default, or by numeric
 * id; both calls take a cloudOnly flag.
 */
namespace Dalsavik.Core.Templates;

/// <summary>
/// Local in-air-gap template registry.
/// </summary>
public interface ITemplateCatalog
{
    Task<IReadOnlyList<TemplateCatalogEntry>> SearchAsync(
        string? search, bool cloudOnly, int maxResults = 5, CancellationToken cancellationToken = default);

    Task<TemplateCatalogEntry?> GetByIdAsync(
        int id, bool cloudOnly, CancellationToken cancellationToken = default);
}
