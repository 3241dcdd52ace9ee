/*
 * Holds chat conversation sessions in a concurrent dictionary keyed by session id, so they last
 * only for the life of the process.
 */
using System.Collections.Concurrent;
using Dalsavik.MachineLearning.Chat;
using Dalsavik.MachineLearning.Chat.Models;

namespace Dalsavik.Api.Services;

public class InMemorySessionRepository : ISessionRepository
{
    private readonly ConcurrentDictionary<string, ConversationSession> _sessions = new();

    public Task<ConversationSession> GetOrCreateAsync(string? sessionId)
    {
        // A null, empty or unknown id falls through and creates a new session with its own id.
        // Callers must use the returned SessionId, not the id they passed in.
        if (!string.IsNullOrEmpty(sessionId) && _sessions.TryGetValue(sessionId, out var existing))
            return Task.FromResult(existing);

        var session = new ConversationSession();
        _sessions[session.SessionId] = session;
        return Task.FromResult(session);
    }

    public Task SaveAsync(ConversationSession session)
    {
        _sessions[session.SessionId] = session;
        return Task.CompletedTask;
    }

    public Task DeleteAsync(string sessionId)
    {
        _sessions.TryRemove(sessionId, out _);
        return Task.CompletedTask;
    }
}
