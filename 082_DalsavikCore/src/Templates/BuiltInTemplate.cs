using Dalsavik.Core.Engine;

namespace Dalsavik.Core.Templates;

/// <summary>A workflow template compiled into the product.</summary>
public class BuiltInTemplate
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string GraphJson { get; set; } = string.Empty;
    public bool OnPremOnly { get; set; }

    /// <summary>
    /// Both conditions must hold: an OnPremOnly template is never offered in the cloud, whatever
    /// nodes it uses.
    /// </summary>
    public bool IsAvailableInCloud(INodeRegistry registry) =>
        !OnPremOnly && TemplateGraphEvaluator.IsCloudReady(GraphJson, registry);
}
