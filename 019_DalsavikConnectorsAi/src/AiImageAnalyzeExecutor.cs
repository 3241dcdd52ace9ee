/*
 * Implements "imageAnalyze": an image URL taken from the payload by the imageUrlField path is sent
 * with a mode-specific system prompt asking for a JSON object with description, objects and
 * labels, and the parsed reply is split into those three outputs. Dry runs return placeholders and
 * need no image URL.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Ai;

public sealed class AiImageAnalyzeExecutor : AiExecutorBase
{
    public override string CapabilityId => "imageAnalyze";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        // Any mode other than "objects" or "labels", including this default, uses the plain
        // description prompt.
        var analysisMode = s.GetValueOrDefault("analysisMode")?.ToString() ?? "describe";

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { description = "[dry-run image description]", objects = Array.Empty<string>(), labels = Array.Empty<string>(), tokensUsed = 0, isDryRun = true });
        }

        var input = ResolveInput(node, ctx);
        // With no imageUrlField setting, or a path that does not resolve, this is null and the
        // step fails.
        var imageUrl = ResolveField(input, s.GetValueOrDefault("imageUrlField")?.ToString());
        if (string.IsNullOrWhiteSpace(imageUrl))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Image URL field is empty or not found in pipeline payload.");

        var extraInstructions = s.GetValueOrDefault("additionalInstructions")?.ToString();
        var modeInstruction = analysisMode switch
        {
            "objects" => "You are an image analysis assistant. Detect objects in the image. Return ONLY a JSON object: {\"description\":\"<text>\",\"objects\":[\"<name>\",...],\"labels\":[]}. No markdown fences.",
            "labels" => "You are an image analysis assistant. Extract relevant tags/labels for the image. Return ONLY a JSON object: {\"description\":\"<text>\",\"objects\":[],\"labels\":[\"<tag>\",...]}. No markdown fences.",
            _ => "You are an image analysis assistant. Describe the image in plain language. Return ONLY a JSON object: {\"description\":\"<text>\",\"objects\":[],\"labels\":[]}. No markdown fences.",
        };
        var sysPrompt = modeInstruction + (string.IsNullOrWhiteSpace(extraInstructions) ? "" : " " + extraInstructions);

        // The user content is a list of parts, one text part and one image_url part, which is how
        // chat completions takes an image alongside text.
        var messages = new object[]
        {
            new { role = "system", content = sysPrompt },
            new { role = "user", content = new object[] { new { type = "text", text = "Analyse this image." }, new { type = "image_url", image_url = new { url = imageUrl } } } },
        };

        try
        {
            var (raw, tokens) = await ChatAsync(s, messages, 1024, 0.0, ct);
            var parsed = TryParseJson(raw);
            // If the reply is not JSON or lacks a description, the trimmed raw reply becomes the
            // description; a non-string description makes GetString throw, which the catch turns
            // into a failed step.
            var description = parsed?.TryGetProperty("description", out var dEl) == true ? dEl.GetString() ?? raw.Trim() : raw.Trim();
            // Objects and labels are passed on as the model's JSON elements in whatever shape it
            // returned, or as empty arrays when absent.
            var objects = parsed?.TryGetProperty("objects", out var oEl) == true ? (object)oEl : Array.Empty<string>();
            var labels = parsed?.TryGetProperty("labels", out var lEl) == true ? (object)lEl : Array.Empty<string>();

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { description, objects, labels, tokensUsed = tokens });
        }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to complete the AI request. Check API credentials, model settings, and input.", ex);
        }
    }
}
