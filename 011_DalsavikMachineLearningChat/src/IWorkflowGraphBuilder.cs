using Dalsavik.MachineLearning.Chat.Models;

namespace Dalsavik.MachineLearning.Chat;

/// <summary>Builds a Dalsavik WorkflowGraph from a completed conversation session.</summary>
public interface IWorkflowGraphBuilder
{
    /// <summary>
    /// Synchronous, so everything the graph needs must already be in the session.
    /// </summary>
    WorkflowGraph Build(ConversationSession session);
}
