namespace Dalsavik.Core.Persistence;

/// <summary>
/// Paging + filtering parameters for <see cref="IWorkflowRepository.GetPagedAsync"/>. This is
/// a deliberately small, flat record that is trivial to construct in tests. Unspecified
/// properties take the defaults below.
/// </summary>
public sealed class WorkflowQuery
{
    /// <summary>1-based page number. Default <c>1</c>.</summary>
    public int Page { get; init; } = 1;

    /// <summary>Rows per page. Default <c>20</c>.</summary>
    public int PageSize { get; init; } = 20;

    /// <summary>
    /// Search term matched against the workflow. Empty means "no filter".
    /// </summary>
    public string Search { get; init; } = "";

    /// <summary>
    /// <see cref="LifecycleState"/> name (<c>"Draft"</c>, <c>"Published"</c>, …), or
    /// empty for no filter.
    /// </summary>
    public string LifecycleState { get; init; } = "";

    /// <summary>
    /// Ordering applied to the returned page. Default <c>"modified"</c>.
    /// </summary>
    public string Sort { get; init; } = "modified";
}
