/*
 * Reads the approval-alert section from configuration into an immutable options object. It decides
 * whether alerts are active, which of three webhook formats to use, and which dashboard link to
 * send. Enabled turns out false whenever the webhook URL is blank.
 */
using Microsoft.Extensions.Configuration;

namespace Dalsavik.Runtime.Notifications;

public sealed class RuntimeApprovalAlertConfig
{
    public const string SectionName = "Runtime:ApprovalAlerts";

    public bool Enabled { get; init; }
    /// <summary>teams, slack, or discord (default teams).</summary>
    public string WebhookPlatform { get; init; } = "teams";
    public string? WebhookUrl { get; init; }
    public string? PublicDashboardUrl { get; init; }

    public static RuntimeApprovalAlertConfig From(IConfiguration configuration, int dashboardPort)
    {
        var section = configuration.GetSection(SectionName);
        var enabled = section.GetValue("Enabled", false);
        var webhookUrl = section["WebhookUrl"]?.Trim();
        var platform = section["WebhookPlatform"]?.Trim() ?? "teams";
        var publicUrl = section["PublicDashboardUrl"]?.Trim();
        // A missing or blank PublicDashboardUrl is filled from the dashboard port only when the
        // port is positive. With a port of 0 it stays null or empty.
        if (string.IsNullOrWhiteSpace(publicUrl) && dashboardPort > 0)
            publicUrl = RuntimeNetworkHelper.BuildDashboardUrl(dashboardPort);

        // Enabled needs both the config flag and a non-blank WebhookUrl. TrimEnd removes any
        // number of trailing slashes from the dashboard link, so "x//" becomes "x".
        return new RuntimeApprovalAlertConfig
        {
            Enabled = enabled && !string.IsNullOrWhiteSpace(webhookUrl),
            WebhookUrl = webhookUrl,
            WebhookPlatform = NormalizePlatform(platform),
            PublicDashboardUrl = publicUrl?.TrimEnd('/'),
        };
    }

    private static string NormalizePlatform(string value)
    {
        var lower = value.ToLowerInvariant();
        // The match ignores case, so "Slack" becomes "slack". Any other value, such as "matrix",
        // falls back to "teams". Because the caller substitutes "teams" for a missing setting, the
        // input is never null.
        return lower is "teams" or "slack" or "discord"
            ? lower
            : "teams";
    }
}
