/*
 * Serves workflow templates over HTTP as a paged and filterable list, as a list of categories, and
 * as single templates by id. A single lookup tries the template repository first and falls back to
 * the compiled-in BuiltInTemplates set. It returns 404 only when neither source has the id. Each
 * template response carries a cloudReady flag from ComputeCloudReady, which rejects on-prem-only
 * templates and otherwise passes the graph JSON and the node registry to TemplateGraphEvaluator.
 */
using Microsoft.AspNetCore.Mvc;
using Dalsavik.Api.Data;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Templates;

namespace Dalsavik.Api.Controllers;

[ApiController]
[Route("api/workflow-templates")]
public class WorkflowTemplatesController : ControllerBase
{
    private readonly ITemplateRepository _templates;
    private readonly IUserSessionService _sessions;
    private readonly INodeRegistry       _registry;

    public WorkflowTemplatesController(
        ITemplateRepository templates,
        IUserSessionService sessions,
        INodeRegistry       nodeRegistry)
    {
        _templates  = templates;
        _sessions   = sessions;
        _registry   = nodeRegistry;
    }

    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] int    page     = 1,
        [FromQuery] int    pageSize = 20,
        [FromQuery] string search   = "",
        [FromQuery] string category = "",
        [FromQuery] string sort     = "name")
    {
        // Query values go to the repository as given, so any limits on paging or checks on sort
        // names happen there.
        var result = await _templates.ListPagedAsync(new TemplateQuery { Page = page, PageSize = pageSize, Search = search, Category = category, Sort = sort });
        // total, page and pageSize come from the repository result rather than the query, so they
        // show the values the repository actually applied.
        return Ok(new
        {
            total    = result.TotalCount,
            page     = result.Page,
            pageSize = result.PageSize,
            items    = await MapSummariesAsync(result.Items)
        });
    }

    [HttpGet("categories")]
    public async Task<IActionResult> Categories()
    {
        var cats = await _templates.GetCategoriesAsync();
        return Ok(cats);
    }

    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetOne(int id)
    {
        var template = await _templates.GetAsync(id);
        // Stored templates take precedence, so a stored template with the same id as a built-in
        // one hides the built-in copy.
        if (template is not null)
        {
            return Ok(new
            {
                id           = template.Id,
                name         = template.Name,
                description  = template.Description,
                category     = template.Category,
                tags         = Array.Empty<string>(),
                graphJson    = template.GraphJson,
                createdAt    = template.CreatedAt,
                updatedAt    = template.CreatedAt,
                onPremOnly   = template.OnPremOnly,
                cloudReady   = ComputeCloudReady(template)
            });
        }

        // Fallback: serve from the built-in templates
        var builtIn = BuiltInTemplates.All.FirstOrDefault(b => b.Id == id);
        if (builtIn is null) return NotFound();

        // Built-in templates have no timestamps, so both are sent as explicit nulls, which keeps
        // the same response shape as the stored case.
        return Ok(new
        {
            id           = builtIn.Id,
            name         = builtIn.Name,
            description  = builtIn.Description,
            category     = builtIn.Category,
            tags         = Array.Empty<string>(),
            graphJson    = builtIn.GraphJson,
            createdAt    = (string?)null,
            updatedAt    = (string?)null,
            onPremOnly   = builtIn.OnPremOnly,
            cloudReady   = ComputeCloudReady(builtIn.Id, builtIn.OnPremOnly, builtIn.GraphJson)
        });
    }

    private async Task<List<object>> MapSummariesAsync(IEnumerable<WorkflowTemplateSummary> summaries)
    {
        // cloudReady is judged on the stored graph, as in GetOne.
        var mapped = new List<object>();
        // Summaries carry no graph, so each one costs another repository lookup, and these are
        // awaited one after another.
        foreach (var s in summaries)
            mapped.Add(MapSummary(s, ComputeCloudReady(s.Id, s.OnPremOnly, (await _templates.GetAsync(s.Id))?.GraphJson)));
        return mapped;
    }

    private object MapSummary(WorkflowTemplateSummary s, bool cloudReady) => new
    {
        id          = s.Id,
        name        = s.Name,
        description = s.Description,
        category    = s.Category,
        createdAt   = s.CreatedAt,
        onPremOnly  = s.OnPremOnly,
        cloudReady  = cloudReady
    };

    private bool ComputeCloudReady(WorkflowTemplate t) =>
        ComputeCloudReady(t.Id, t.OnPremOnly, t.GraphJson);

    /// <summary>
    /// The graph is chosen in this order: the supplied JSON, then the built-in template with the
    /// same id, then an empty object. For example, id 7 with null JSON and no built-in 7 is
    /// evaluated as "{}".
    /// </summary>
    private bool ComputeCloudReady(int id, bool onPremOnly, string? graphJson = null)
    {
        // On-prem-only decides the result by itself, so the graph is never looked up or evaluated.
        if (onPremOnly) return false;
        var graph = graphJson
            ?? BuiltInTemplates.All.FirstOrDefault(t => t.Id == id)?.GraphJson
            ?? "{}";
        return TemplateGraphEvaluator.IsCloudReady(graph, _registry);
    }
}
