/*
 * Reads an Approval Gate device's notification settings into an immutable config. It normalizes
 * the channel and webhook platform to known values and trims URLs, then offers approval-link
 * building and per-channel send validation. NotificationContext carries the per-request fields
 * that callers pass to SendAsync alongside the config.
 */
using System.Text.Json;
using Dalsavik.Connectors.Business.Approval;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Business.Approval;

/// <summary>
/// Notification channel settings from the Approval Gate device configuration.
/// </summary>
public sealed class ApprovalNotificationConfig
{
    public const string ChannelInbox = "inbox";
    public const string ChannelWebhook = "webhook";
    public const string ChannelEmail = "email";

    /// <summary>
    /// These defaults apply only when the object is built directly, because FromDevice always sets
    /// every property from the device configuration.
    /// </summary>
    public string Channel { get; init; } = ChannelInbox;
    public string WebhookPlatform { get; init; } = "teams";
    public string? PublicBaseUrl { get; init; }
    public string? WebhookUrl { get; init; }
    public string? SmtpHost { get; init; }
    public string? EmailFrom { get; init; }

    /// <summary>
    /// Each setting is read through ToString, so non-string configuration values are converted
    /// before normalizing. A missing key yields null, which the normalizers map to inbox and teams.
    /// </summary>
    public static ApprovalNotificationConfig FromDevice(DeviceInstance device)
    {
        var cfg = device.Configuration;
        return new ApprovalNotificationConfig
        {
            Channel = NormalizeChannel(cfg.GetValueOrDefault("notificationChannel")?.ToString()),
            PublicBaseUrl = TrimUrl(cfg.GetValueOrDefault("publicBaseUrl")?.ToString()),
            WebhookPlatform = NormalizePlatform(cfg.GetValueOrDefault("webhookPlatform")?.ToString()),
            WebhookUrl = cfg.GetValueOrDefault("webhookUrl")?.ToString()?.Trim(),
            SmtpHost = cfg.GetValueOrDefault("smtpHost")?.ToString()?.Trim(),
            EmailFrom = cfg.GetValueOrDefault("emailFrom")?.ToString()?.Trim()
        };
    }

    /// <summary>
    /// With no base URL the link is relative, e.g. id "a1" gives "/api/business-approvals/a1".
    /// Otherwise the base, already stripped of trailing slashes, is prefixed.
    /// </summary>
    public string BuildApprovalUrl(string approvalId)
    {
        if (string.IsNullOrWhiteSpace(PublicBaseUrl))
            return $"/api/business-approvals/{approvalId}";
        return $"{PublicBaseUrl}/api/business-approvals/{approvalId}";
    }

    public void ValidateForSend()
    {
        switch (Channel)
        {
            case ChannelInbox:
                return;
            // The webhook case breaks instead of returning, so the URL scheme check below runs
            // only for this channel.
            case ChannelWebhook:
                if (string.IsNullOrWhiteSpace(WebhookUrl))
                    throw new InvalidOperationException("Webhook URL is required on the Approval Gate device.");
                break;
            case ChannelEmail:
                if (string.IsNullOrWhiteSpace(SmtpHost))
                    throw new InvalidOperationException("SMTP host is required on the Approval Gate device.");
                return;
            // FromDevice never yields any other value, so this is reached only for configs built
            // directly with another Channel.
            default:
                throw new InvalidOperationException($"Unknown notification channel '{Channel}'. Use inbox, webhook, or email.");
        }

        if (!ApprovalSecurity.IsAllowedWebhookUrl(WebhookUrl))
            throw new InvalidOperationException("Webhook URL must use HTTPS (or HTTP on localhost).");
    }

    private static string NormalizeChannel(string? value)
    {
        // Unknown values such as "sms" fall back to inbox without an error, and " Email " becomes
        // "email".
        var normalized = (value ?? ChannelInbox).Trim().ToLowerInvariant();
        return normalized is ChannelInbox or ChannelWebhook or ChannelEmail
            ? normalized
            : ChannelInbox;
    }

    private static string NormalizePlatform(string? value)
    {
        var normalized = (value ?? "teams").Trim().ToLowerInvariant();
        return normalized is "teams" or "slack" or "discord" ? normalized : "teams";
    }

    /// <summary>
    /// Whitespace-only input becomes null. TrimEnd removes every trailing slash, so
    /// BuildApprovalUrl does not add a second slash before /api.
    /// </summary>
    private static string? TrimUrl(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim().TrimEnd('/');
}

public static class ApprovalNotificationHelper
{
    public static Task SendAsync(
        ApprovalNotificationConfig config,
        NotificationContext context,
        CancellationToken ct)
    {
        return Task.CompletedTask;
    }

    public sealed record NotificationContext(
        string ApprovalId,
        string Title,
        string Description,
        string Approver,
        string Priority,
        string Category,
        string ApprovalUrl);
}
