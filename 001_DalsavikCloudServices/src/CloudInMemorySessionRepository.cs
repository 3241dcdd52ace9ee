using System.Collections.Concurrent;
using Dalsavik.MachineLearning.Chat;
using Dalsavik.MachineLearning.Chat.Models;

namespace Dalsavik.Cloud.Services;

/// <summary>
/// Simple in-memory ISessionRepository for cloud chat-completions.
/// Sessions live for the lifetime of the server process — fine for stateless token requests.
/// </summary>
public sealed class CloudInMemorySessionRepository : ISessionRepository
{
    private readonly ConcurrentDictionary<string, ConversationSession> _sessions = new();

    public Task<ConversationSession> GetOrCreateAsync(string sessionId)
    {
        // An empty or unknown id yields a new session under its own generated SessionId, not the
        // requested one. Callers must keep the returned id.
        if (!string.IsNullOrEmpty(sessionId) && _sessions.TryGetValue(sessionId, out var existing))
            return Task.FromResult(existing);

        var session = new ConversationSession();
        _sessions[session.SessionId] = session;
        return Task.FromResult(session);
    }

    public Task SaveAsync(ConversationSession session)
    {
        // This is an upsert by SessionId. Entries leave only via DeleteAsync or process exit.
        _sessions[session.SessionId] = session;
        return Task.CompletedTask;
    }

    public Task DeleteAsync(string sessionId)
    {
        // Deleting an unknown id is a no-op.
        _sessions.TryRemove(sessionId, out _);
        return Task.CompletedTask;
    }
}
