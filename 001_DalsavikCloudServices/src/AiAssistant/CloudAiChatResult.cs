/*
 * Outcome of a chat turn: Ok sets only Response, and Fail sets only Error with a status code and a
 * body object. Callers tell the two apart by which property is non-null.
 */
namespace Dalsavik.Cloud.Services.AiAssistant;

public sealed class CloudAiChatError
{
    public required int StatusCode { get; init; }
    public required object Body { get; init; }
}

public sealed class CloudAiChatResult
{
    public CloudChatMessageResponse? Response { get; init; }
    public CloudAiChatError? Error { get; init; }

    public static CloudAiChatResult Ok(CloudChatMessageResponse response) =>
        new() { Response = response };

    public static CloudAiChatResult Fail(int statusCode, object body) =>
        new() { Error = new CloudAiChatError { StatusCode = statusCode, Body = body } };
}
