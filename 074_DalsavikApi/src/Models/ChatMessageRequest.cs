/*
 * Body of one chat turn: message text, optional session id, confirmation flag and context hints.
 */
using Dalsavik.MachineLearning.Chat.Models;

namespace Dalsavik.Api.Models;

public class ChatMessageRequest
{
    public string? SessionId { get; set; }
    public string  Message   { get; set; } = string.Empty;
    public bool    Confirmed { get; set; }
    public ContextHints? ContextHints { get; set; }
}
