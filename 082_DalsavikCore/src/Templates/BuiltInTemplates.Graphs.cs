using System.Text.Json;

namespace Dalsavik.Core.Templates;

public static partial class BuiltInTemplates
{
    /// <summary>
    /// Case ids, defaultId and edge handles must agree. The "image" and "pdf" edges carry the case
    /// id as sourceHandle, and "other" matches defaultId, so an unlisted extension reaches the
    /// "other" node. Cases are a JSON string because settings map strings to strings.
    /// </summary>
    private static BuiltInTemplate BuildFileTypeRouterTemplate() => new()
    {
        Id = 1,
        Name = "File type router",
        Description = "Watches a folder and sends each new file down the branch for its type.",
        Category = "Files",
        OnPremOnly = true,
        GraphJson = Graph(
            [
                Node("trigger", "trigger.fileChanged", "New file", 0, new() { ["path"] = "./inbox", ["filter"] = "*.*" }),
                Node("route", "automation.switchCondition", "By extension", 250, new()
                {
                    ["fieldPath"] = "extension",
                    ["cases"] = """[{"id":"image","label":"Image","operator":"==","caseValue":".jpg"},{"id":"pdf","label":"PDF","operator":"==","caseValue":".pdf"}]""",
                    ["defaultId"] = "other"
                }),
                Node("image", "automation.notification", "Image received", 500, new() { ["message"] = "Image file {{fileName}}" }),
                Node("pdf", "automation.notification", "PDF received", 500, new() { ["message"] = "PDF file {{fileName}}" }),
                Node("other", "automation.notification", "Other file", 500, new() { ["message"] = "Other file {{fileName}}" })
            ],
            [("trigger", "route", null), ("route", "image", "image"), ("route", "pdf", "pdf"), ("route", "other", "other")])
    };

    private static BuiltInTemplate BuildImageUploadProcessorTemplate() => new()
    {
        Id = 2,
        Name = "Image upload processor",
        Description = "Describes each image dropped into a folder and writes the description beside it.",
        Category = "AI",
        OnPremOnly = true,
        GraphJson = Graph(
            [
                Node("trigger", "trigger.fileChanged", "Image uploaded", 0, new() { ["path"] = "./uploads", ["filter"] = "*.jpg" }),
                Node("analyze", "ai.imageAnalyze", "Describe image", 250, new() { ["prompt"] = "Describe this image." }),
                Node("write", "filesystem.writeFile", "Save description", 500, new() { ["path"] = "./uploads/{{fileName}}.txt", ["content"] = "{{text}}" })
            ],
            [("trigger", "analyze", null), ("analyze", "write", null)])
    };

    /// <summary>
    /// All setting values are strings, numbers included ("2", "100"). {{result}} reads the field
    /// that the math node names in outputField.
    /// </summary>
    private static BuiltInTemplate BuildNumberClassificationTemplate() => new()
    {
        Id = 3,
        Name = "Number classification",
        Description = "Doubles an input value and reports whether the result is large.",
        Category = "Logic",
        GraphJson = Graph(
            [
                Node("trigger", "trigger.manual", "Start", 0, new()),
                Node("math", "automation.math", "Double value", 250, new() { ["operation"] = "multiply", ["leftField"] = "value", ["rightValue"] = "2", ["outputField"] = "result" }),
                Node("check", "automation.condition", "Result over 100", 500, new() { ["fieldPath"] = "result", ["operator"] = ">", ["compareValue"] = "100" }),
                Node("notify", "automation.notification", "Large number", 750, new() { ["message"] = "Large result: {{result}}" })
            ],
            [("trigger", "math", null), ("math", "check", null), ("check", "notify", null)])
    };

    /// <summary>
    /// All nodes sit on one row: y is always 0, and these templates space x by 250. The anonymous
    /// member names become the JSON property names.
    /// </summary>
    private static object Node(string id, string nodeType, string label, int x, Dictionary<string, string> settings) =>
        new { id, position = new { x, y = 0 }, data = new { nodeType, label, settings } };

    /// <summary>
    /// Edge ids are "source-target", for example "route-pdf", so they stay unique only while each
    /// pair occurs once. A null handle is written as "sourceHandle": null.
    /// </summary>
    private static string Graph(object[] nodes, (string Source, string Target, string? Handle)[] edges) =>
        JsonSerializer.Serialize(new
        {
            nodes,
            edges = edges.Select(e => new { id = $"{e.Source}-{e.Target}", source = e.Source, target = e.Target, sourceHandle = e.Handle })
        });
}
