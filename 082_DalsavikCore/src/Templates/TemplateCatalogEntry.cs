namespace Dalsavik.Core.Templates;

/// <summary>
/// Immutable catalog metadata for starter templates.
/// </summary>
public sealed record TemplateCatalogEntry(
    int Id,
    string Name,
    string Description,
    string Category,
    bool OnPremOnly,
    bool CloudReady);
