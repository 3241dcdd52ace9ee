/*
 * Holds the outcome of a deployment check and turns a blocked result into a markdown chat message.
 * A result counts as blocked when it has any blocked node types or transport issues. The message
 * lists blocked types with display names, optional alternatives, the transport issues and, in
 * cloud mode, a pointer to the on-premises app.
 */
using System.Text;

namespace Dalsavik.MachineLearning.Chat.Deployment;

public sealed class WorkflowDeploymentValidation
{
    /// <summary>
    /// Shared unblocked instance whose lists are empty arrays and init-only, so callers cannot
    /// change it after creation.
    /// </summary>
    public static WorkflowDeploymentValidation Ok { get; } = new();

    public bool IsBlocked => BlockedNodeTypes.Count > 0 || TransportIssues.Count > 0;

    public IReadOnlyList<string> BlockedNodeTypes { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> TransportIssues { get; init; } = Array.Empty<string>();

    public string FormatBlockedMessage(
        IWorkflowNodeAvailability availability,
        IOutputDestinationCatalog? destinations = null)
    {
        // An unblocked result formats to an empty string rather than a message.
        if (!IsBlocked)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        sb.AppendLine("**I can't build this workflow with the components available in this environment.**");
        sb.AppendLine();

        if (BlockedNodeTypes.Count > 0)
        {
            sb.AppendLine("**Missing / unavailable components:**");
            foreach (var nodeType in BlockedNodeTypes)
            {
                var name = availability.GetDisplayName(nodeType);
                sb.AppendLine($"• `{nodeType}` — {name}");
            }

            sb.AppendLine();

            if (destinations != null)
            {
                // Asks for up to 3 alternatives per blocked type, keeps the first per node type
                // case-insensitively and caps the total at 6. For example, three blocked types
                // each offering 3 distinct alternatives give 9, trimmed to 6.
                var alternatives = BlockedNodeTypes
                    .SelectMany(n => destinations.SuggestAlternatives(n, 3))
                    .DistinctBy(a => a.NodeType, StringComparer.OrdinalIgnoreCase)
                    .Take(6)
                    .ToList();

                if (alternatives.Count > 0)
                {
                    sb.AppendLine("**Available alternatives:**");
                    foreach (var (nodeType, displayName) in alternatives)
                    {
                        sb.AppendLine($"• **{displayName}** (`{nodeType}`)");
                    }

                    sb.AppendLine();
                    sb.AppendLine("Say which alternative to use, or describe another destination.");
                    sb.AppendLine();
                }
            }
        }

        foreach (var issue in TransportIssues)
        {
            sb.AppendLine($"• {issue}");
        }

        if (availability.IsCloud)
        {
            sb.AppendLine(
                "Cloud studio supports cloud-compatible components only. " +
                "Use the **on-premises desktop app** for local devices, filesystem, Modbus/PLC, MQTT brokers, and local LLM.");
        }

        // TrimEnd drops the trailing blank lines left by the closing AppendLine calls.
        return sb.ToString().TrimEnd();
    }
}
