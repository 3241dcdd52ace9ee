/*
 * Merges export settings into an appsettings JSON string and returns it indented. Invalid JSON, or
 * a root that is not an object, is replaced by an empty object; otherwise keys the settings do not
 * touch are kept. String values go through SetIfPresent, so blank ones leave any existing value in
 * place.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalsavik.Api.Services.Export;

public static class RuntimeExportAppsettingsPatcher
{
    private static readonly JsonSerializerOptions WriteOpts = new() { WriteIndented = true };

    public static string Patch(string appsettingsJson, RuntimeExportedAppsettings settings)
    {
        JsonObject root;
        try
        {
            // JsonNode.Parse returns null for the literal null and a non-object node for arrays or
            // scalars, and both become a new object; an empty string throws JsonException, which
            // is caught below.
            root = JsonNode.Parse(appsettingsJson) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            root = new JsonObject();
        }

        // A missing or non-object Runtime value is replaced by a fresh object attached to the
        // root.
        var runtime = root["Runtime"] as JsonObject ?? new JsonObject();
        root["Runtime"] = runtime;

        SetIfPresent(runtime, "ControlPlaneUrl", settings.ControlPlaneUrl);
        SetIfPresent(runtime, "CloudAuthUrl", settings.CloudAuthUrl);
        SetIfPresent(runtime, "AgentToken", settings.AgentToken);
        SetIfPresent(runtime, "MonitoringTarget", settings.MonitoringTarget);
        // Only true is written; false leaves whatever value the input already had.
        if (settings.DashboardAuthEnabled)
            runtime["DashboardAuthEnabled"] = true;

        if (settings.IncludeApprovalSupport)
        {
            SetIfPresent(runtime, "DashboardActionToken", settings.DashboardActionToken);
            var approval = runtime["ApprovalAlerts"] as JsonObject ?? new JsonObject();
            // Enabled and WebhookPlatform are written whenever approval support is on, unlike the
            // URL keys, which need a non-blank value.
            approval["Enabled"] = settings.ApprovalAlertsEnabled;
            approval["WebhookPlatform"] = settings.ApprovalAlertsWebhookPlatform;
            SetIfPresent(approval, "WebhookUrl", settings.ApprovalAlertsWebhookUrl);
            SetIfPresent(approval, "PublicDashboardUrl", settings.ApprovalAlertsPublicDashboardUrl);
            runtime["ApprovalAlerts"] = approval;
        }

        if (!string.IsNullOrWhiteSpace(settings.MqttBrokerHost))
        {
            runtime["MqttBrokerHost"] = settings.MqttBrokerHost;
            var mqtt = runtime["MqttIngress"] as JsonObject ?? new JsonObject();
            mqtt["Host"] = settings.MqttBrokerHost;
            // A port of zero or less falls back to 1883; 0, for example, becomes 1883.
            mqtt["Port"] = settings.MqttBrokerPort > 0 ? settings.MqttBrokerPort : 1883;
            runtime["MqttIngress"] = mqtt;
        }

        // Any non-null MemoryVault setting, even an empty string, creates the section and forces
        // Provider to sqlite, though SetIfPresent then skips blank URLs.
        if (settings.MemoryVaultOllamaMode is not null
            || settings.MemoryVaultOllamaBaseUrl is not null
            || settings.MemoryVaultSearchOnly is not null
            || settings.MemoryVaultLandingOllamaUrl is not null)
        {
            var mv = root["MemoryVault"] as JsonObject ?? new JsonObject();
            root["MemoryVault"] = mv;
            mv["Provider"] = "sqlite";
            if (settings.MemoryVaultSearchOnly is { } so)
                mv["SearchOnly"] = so;
            SetIfPresent(mv, "OllamaBaseUrl", settings.MemoryVaultOllamaBaseUrl);
            SetIfPresent(mv, "LandingOllamaUrl", settings.MemoryVaultLandingOllamaUrl);
        }

        return root.ToJsonString(WriteOpts);
    }

    private static void SetIfPresent(JsonObject parent, string key, string? value)
    {
        // Values are trimmed before they are stored; null or whitespace leaves the key as it was.
        if (!string.IsNullOrWhiteSpace(value))
            parent[key] = value.Trim();
    }
}
