namespace Dalsavik.Connectors.ICloud;

/// <summary>Result of an SMTP send.</summary>
public sealed record EmailSendResult
{
    /// <summary>
    /// False means the send completed without success, which is distinct from an exception.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>SMTP message-id.</summary>
    public string? MessageId { get; init; }
}
