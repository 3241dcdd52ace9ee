/*
 * Holds the paging, filter and sort options for listing templates, with defaults of page 1, 20
 * items and sort by name. TemplatePageResult returns one page of summaries with its totals.
 */
namespace Dalsavik.Api.Data;

public sealed class TemplateQuery
{
    public int Page { get; init; } = 1;
    public int PageSize { get; init; } = 20;
    public string Search { get; init; } = "";
    public string Category { get; init; } = "";
    public string Sort { get; init; } = "name";
}
public sealed record TemplatePageResult(
    IReadOnlyList<WorkflowTemplateSummary> Items,
    int TotalCount,
    int Page,
    int PageSize,
    int TotalPages);
