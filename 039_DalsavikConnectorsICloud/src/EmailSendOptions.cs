/*
 * Describes one outbound message: To and Subject must be set; Cc, Bcc, From and the HTML body are
 * optional; the text body defaults to empty and Priority defaults to Normal.
 */
namespace Dalsavik.Connectors.ICloud;

/// <summary>Outbound email.</summary>
public sealed record EmailSendOptions
{
    public required string To { get; init; }

    public string? Cc { get; init; }

    public string? Bcc { get; init; }

    public string? From { get; init; }

    public required string Subject { get; init; }

    /// <summary>Plain-text body.</summary>
    public string BodyText { get; init; } = string.Empty;

    /// <summary>Optional HTML body.</summary>
    public string BodyHtml { get; init; } = string.Empty;

    public EmailPriorityFilter Priority { get; init; } = EmailPriorityFilter.Normal;
}
