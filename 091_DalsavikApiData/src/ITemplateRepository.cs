namespace Dalsavik.Api.Data;

/// <summary>
/// Read-only access to the template library.
/// </summary>
public interface ITemplateRepository
{
    /// <summary>Returns lightweight summaries for all templates.</summary>
    Task<IEnumerable<WorkflowTemplateSummary>> ListAsync();

    /// <summary>Returns a page of summaries matching the supplied query.</summary>
    Task<TemplatePageResult> ListPagedAsync(TemplateQuery query);

    /// <summary>Returns a single template, or <c>null</c> when not found.</summary>
    Task<WorkflowTemplate?> GetAsync(int id);

    /// <summary>Returns the list of template categories.</summary>
    Task<IReadOnlyList<string>> GetCategoriesAsync();
}
