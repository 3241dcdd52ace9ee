/*
 * Collects the three built-in templates into one shared list, each made by its own builder.
 */
namespace Dalsavik.Core.Templates;

public static partial class BuiltInTemplates
{
    /// <summary>
    /// Built once, when the class is first used, in the order the builders are listed.
    /// </summary>
    public static IReadOnlyList<BuiltInTemplate> All { get; } =
    [
        BuildFileTypeRouterTemplate(),
        BuildImageUploadProcessorTemplate(),
        BuildNumberClassificationTemplate()
    ];
}
