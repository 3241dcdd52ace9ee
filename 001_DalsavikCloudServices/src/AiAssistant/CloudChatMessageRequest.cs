/*
 * Input for one chat turn, where Confirmed asks for a graph to be built if confidence and
 * completeness allow.
 */
using Dalsavik.MachineLearning.Chat.Models;

namespace Dalsavik.Cloud.Services.AiAssistant;

public sealed class CloudChatMessageRequest
{
    public string  Message     { get; set; } = string.Empty;
    public string? SessionId   { get; set; }
    public bool    Confirmed   { get; set; }
    public ContextHints? ContextHints { get; set; }
}
