/*
 * Plain data records for sending mail and for reporting send and connection-test results. All
 * properties are init-only, so each instance is filled once through an object initializer and not
 * changed afterwards. To and Subject must be set by the creator, while the optional addresses stay
 * null and both bodies default to empty strings.
 */
#nullable enable
namespace Dalsavik.Connectors.Generic
{
    /// <summary>Outbound message with priority.</summary>
    public sealed record EmailSendOptions
    {
        public required string To { get; init; }
        public string? Cc { get; init; }
        public string? Bcc { get; init; }
        public string? From { get; init; }
        public required string Subject { get; init; }
        public string BodyText { get; init; } = string.Empty;
        public string BodyHtml { get; init; } = string.Empty;
        public EmailPriorityFilter Priority { get; init; } = EmailPriorityFilter.Normal;
    }

    /// <summary>Outbound send result.</summary>
    public sealed record EmailSendResult
    {
        public bool Success { get; init; }
        public string? MessageId { get; init; }
    }

    /// <summary>Test result for inbound and/or outbound.</summary>
    public sealed record EmailConnectionTestResult
    {
        public bool ReadOk { get; init; }
        public bool SmtpOk { get; init; }
        public string? ReadError { get; init; }
        public string? SmtpError { get; init; }
        /// <summary>
        /// Starts empty, so a tester that never sets it leaves an empty readProtocol in the inbound
        /// test output.
        /// </summary>
        public string ReadProtocol { get; init; } = string.Empty;
    }
}
