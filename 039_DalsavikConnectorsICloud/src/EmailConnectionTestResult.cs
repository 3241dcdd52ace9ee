namespace Dalsavik.Connectors.ICloud;

/// <summary>
/// Combined inbound read + outbound SMTP test.
/// </summary>
public sealed record EmailConnectionTestResult
{
    /// <summary>
    /// Each side carries its own flag and error so one can pass while the other fails.
    /// </summary>
    public bool ReadOk { get; init; }

    public bool SmtpOk { get; init; }

    public string? ReadError { get; init; }

    public string? SmtpError { get; init; }

    /// <summary>
    /// Empty until a read protocol is reported.
    /// </summary>
    public string ReadProtocol { get; init; } = string.Empty;
}
