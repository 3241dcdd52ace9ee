/*
 * Supplies the instance and OAuth credential settings that every ServiceNow capability needs, and
 * puts them ahead of each capability's own fields. The connector definition calls Merge once per
 * capability. The HTTP helper later reads these same keys (instanceUrl, clientId, clientSecret,
 * username, password) to build client options.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.ServiceNow;

/// <summary>Shared device settings merged into every ServiceNow capability.</summary>
internal static class ServiceNowCapabilitySettings
{
    /// <summary>
    /// Because the property is expression-bodied, each read builds a fresh list of new
    /// SettingDefinition objects, so callers never share one instance. Two of the five entries are
    /// marked IsSensitive.
    /// </summary>
    public static IReadOnlyList<SettingDefinition> DeviceSettings =>
    [
        new()
        {
            Name = "instanceUrl",
            Label = "Instance URL",
            Type = "text",
            Required = true,
            Description = "https://<instance>.service-now.com — the base URL of your ServiceNow (dev or PDI) instance. Can be set on the device or overridden on the node."
        },
        new()
        {
            Name = "clientId",
            Label = "Client ID",
            Type = "text",
            Required = true,
            Description = "OAuth client ID (System OAuth > Application Registry, auto-populated by the Table API app). Not the table sys_id."
        },
        new()
        {
            Name = "clientSecret",
            Label = "Client Secret",
            Type = "text",
            Required = true,
            IsSensitive = true,
            Description = "OAuth client secret from the Application Registry."
        },
        new()
        {
            Name = "username",
            Label = "Username",
            Type = "text",
            Required = true,
            Description = "A ServiceNow user with rights on the target incident/change table (e.g. a dedicated dev user)."
        },
        new()
        {
            Name = "password",
            Label = "Password",
            Type = "text",
            Required = true,
            IsSensitive = true,
            Description = "Password for the ServiceNow user above."
        }
    ];

    public static SettingDefinition[] Merge(IEnumerable<SettingDefinition> capabilitySettings)
    {
        // Device settings come first, then the capability fields in the order given. Names are not
        // deduplicated, so a repeated name would appear twice.
        var merged = new List<SettingDefinition>(DeviceSettings);
        merged.AddRange(capabilitySettings);
        return [.. merged];
    }
}
