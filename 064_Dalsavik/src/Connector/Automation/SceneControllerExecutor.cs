/*
 * Parses a JSON array of command objects from the node settings. In each command's string values
 * it replaces {{name}} placeholders with top-level fields of the resolved input, then returns the
 * resolved list in the step result. Commands are only built and logged here; delayBetweenMs is
 * echoed back and never waited on. Invalid JSON or an empty list fails the step, and a dry run
 * returns the commands with their placeholders untouched.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
namespace Dalsavik.Connector.Automation
{
    public sealed class SceneControllerExecutor : CapabilityExecutor
    {
        public override string ConnectorId => "automation";
        public override string CapabilityId => "sceneController";
        public override Task<StepOutcome> ExecuteAsync(
            NodeInstance node, DeviceInstance? device,
            Core.Engine.ExecutionContext ctx, CancellationToken ct)
        {
            var s = node.Settings;
            var sceneName     = s.GetValueOrDefault("sceneName")?.ToString() ?? "Unnamed Scene";
            var commandsJson  = s.GetValueOrDefault("commands")?.ToString() ?? "[]";
            // A negative or non-numeric delay becomes 0.
            var delayMs       = int.TryParse(s.GetValueOrDefault("delayBetweenMs")?.ToString(), out var dm) && dm >= 0 ? dm : 0;
            var input         = ResolveInput(node, ctx);

            List<Dictionary<string, object>>? commands = null;
            // Values typed as object come back as JsonElement, which the loop below relies on to
            // find string values.
            try { commands = JsonSerializer.Deserialize<List<Dictionary<string,object>>>(commandsJson,
                      new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
            catch (JsonException ex) { Logger.LogWarning(ex, "[{ConnectorId}.{CapabilityId}] 'commands' is not valid JSON.", ConnectorId, CapabilityId); return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "SceneController: 'commands' must be a valid JSON array.")); }
            // A JSON "null" deserializes to null and fails the same way as "[]".
            if (commands is null || commands.Count == 0)
                return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    "SceneController: at least one command is required."));

            if (ctx.ExecutionMode == ExecutionMode.DryRun)
                return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                    new { scene = sceneName, commandCount = commands.Count, delayBetweenMs = delayMs, activatedCommands = commands, dryRun = true }));

            var activatedCommands = new List<object>();
            foreach (var cmd in commands)
            {
                var resolvedCmd = new Dictionary<string, object>();
                foreach (var kvp in cmd)
                {
                    // Only string values are templated. Numbers, booleans, arrays and nested
                    // objects are copied through as their JsonElement.
                    if (kvp.Value is JsonElement je && je.ValueKind == JsonValueKind.String)
                    {
                        var template = je.GetString() ?? "";
                        resolvedCmd[kvp.Key] = ApplyTemplate(template, input);
                    }
                    else resolvedCmd[kvp.Key] = kvp.Value;
                }
                activatedCommands.Add(resolvedCmd);
            }

            Logger?.LogInformation("[SceneController] Activating scene '{Scene}' with {Count} commands", sceneName, activatedCommands.Count);
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { scene = sceneName, commandCount = activatedCommands.Count, delayBetweenMs = delayMs, activatedCommands, activatedAt = DateTime.UtcNow, input }));
        }
        /// <summary>
        /// With input {"room":"hall","level":3}, the template "{{room}} at {{level}}" becomes "hall
        /// at 3". Only top-level properties are used, and unmatched placeholders stay as written.
        /// Non-object or unparsable input leaves the template unchanged. The input is parsed again
        /// for every string value.
        /// </summary>
        private string ApplyTemplate(string template, object? input)
        {
            if (input is null || !template.Contains("{{")) return template;
            try
            {
                using var doc = JsonDocument.Parse(input is string s ? s : JsonSerializer.Serialize(input));
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return template;
                foreach (var prop in root.EnumerateObject())
                    template = template.Replace("{{" + prop.Name + "}}", prop.Value.ToString());
            }
            catch (JsonException ex) { Logger.LogDebug(ex, "[{ConnectorId}.{CapabilityId}] Template substitution JSON parse failed.", ConnectorId, CapabilityId); }
            return template;
        }
    }
}
