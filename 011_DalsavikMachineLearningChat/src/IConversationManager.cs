using Dalsavik.MachineLearning.Chat.Models;

namespace Dalsavik.MachineLearning.Chat;

/// <summary>
/// Orchestrates a chat turn: clarify → ready to build.
/// </summary>
public interface IConversationManager
{
    /// <summary>
    /// contextHints is optional; the session carries state between turns.
    /// </summary>
    Task<BotResponse> ProcessMessageAsync(
        string userMessage,
        ConversationSession session,
        ContextHints? contextHints = null);
}
