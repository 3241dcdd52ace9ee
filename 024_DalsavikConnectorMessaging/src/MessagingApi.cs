namespace Dalsavik.Connector.Messaging;

/// <summary>
/// Base address of the platform APIs: the optional "apiBaseUrl" setting, else the platform's
/// public API address.
/// </summary>
internal static class MessagingApi
{
    internal static string BaseUrl(Dictionary<string, object?> settings, string platform)
    {
        var custom = settings.GetValueOrDefault("apiBaseUrl")?.ToString();
        if (!string.IsNullOrWhiteSpace(custom)) return custom.TrimEnd('/');
        return platform switch
        {
            "discord" => "https://discord.com/api/v10",
            "teams" => "https://graph.microsoft.com/v1.0",
            _ => "https://slack.com/api",
        };
    }
}
