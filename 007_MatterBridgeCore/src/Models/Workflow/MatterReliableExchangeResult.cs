namespace MatterBridge.Core.Models.Workflow;

/// <summary>
/// Represents the result of a reliable workflow exchange.
/// </summary>
public sealed record MatterReliableExchangeResult(
    bool IsSuccess,
    int Attempts,
    TransportResponse? Send,
    TransportReceiveResult? Receive,
    MatterDecodedMessage? Response,
    string? Error = null);
