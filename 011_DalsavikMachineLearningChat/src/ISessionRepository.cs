using Dalsavik.MachineLearning.Chat.Models;

namespace Dalsavik.MachineLearning.Chat;

/// <summary>Persists chat and Workflow AI clarification sessions.</summary>
public interface ISessionRepository
{
    /// <summary>
    /// Returns the stored session, or creates one for an unknown id.
    /// </summary>
    Task<ConversationSession> GetOrCreateAsync(string sessionId);

    Task SaveAsync(ConversationSession session);

    Task DeleteAsync(string sessionId);
}
