/*
 * Plain immutable records that carry SMTP connection details, one outgoing message, the result of
 * a send, and the result of a connection test across the mail code.
 */
namespace Dalsavik.Connectors.Gmail;

public sealed record SmtpConnectionOptions
{
    public required string Host { get; init; }
    /// <summary>
    /// Port 587 pairs with UseStartTls defaulting to true, while UseSsl defaults to false.
    /// </summary>
    public int Port { get; init; } = 587;
    public required string Username { get; init; }
    public required string Password { get; init; }
    public bool UseSsl { get; init; }
    public bool UseStartTls { get; init; } = true;
}

public sealed record EmailSendOptions
{
    public required string To { get; init; }
    public string? Cc { get; init; }
    public string? Bcc { get; init; }
    public string? From { get; init; }
    public required string Subject { get; init; }
    /// <summary>
    /// Both bodies default to empty, not null. The send executor rejects a message only when both
    /// are empty or whitespace.
    /// </summary>
    public string BodyText { get; init; } = "";
    public string BodyHtml { get; init; } = "";
    public EmailPriorityFilter Priority { get; init; } = EmailPriorityFilter.Normal;
}

public sealed record EmailSendResult
{
    public bool Success { get; init; }
    public string? MessageId { get; init; }
}

public sealed record EmailConnectionTestResult
{
    public bool ReadOk { get; init; }
    public bool SmtpOk { get; init; }
    public string? ReadError { get; init; }
    public string? SmtpError { get; init; }
    public string ReadProtocol { get; init; } = "";
}
