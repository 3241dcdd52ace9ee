/*
 * Declares the ServiceNow connector and its six capabilities: incident create, update and get,
 * change request creation, work notes, and attachment upload. Each capability pairs its own input
 * fields with the shared device settings through ServiceNowCapabilitySettings.Merge, and describes
 * its result fields in OutputsSchema. The ConnectorId and CapabilityId values here must match the
 * ones the executors declare, which is how a node's capability is paired with the code that runs
 * it. All six capabilities are marked cloud compatible and need authentication.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.ServiceNow;

/// <summary>Device connector definition for ServiceNow Table API (incidents, change requests, attachments).</summary>
public sealed class ServiceNowConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// This must equal the ConnectorId returned by every ServiceNow executor. Shown executors
    /// return the same literal, and any mismatch would leave a capability with no code to run it.
    /// </summary>
    public override string ConnectorId => "serviceNow";
    public override string DisplayName => "ServiceNow";
    public override string Icon => "🎫";
    public override string Color => "#81b5ff";
    public override string Description =>
        "Create and update incidents, change requests, work notes, and attachments in ServiceNow.";
    /// <summary>
    /// This agrees with each capability below setting CloudCompatible to true. Changing one without
    /// the others would make the connector and its capabilities disagree about where they may run.
    /// </summary>
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// Because the property is expression-bodied, every read rebuilds all six contracts and their
    /// merged setting arrays. None of the capability field names reuse a device setting name, so
    /// each merged list has unique names. The DefaultValue entries here repeat the fallbacks the
    /// executors pass to GetSetting; for example, urgency and impact default to "2" in both places.
    /// Editing one side alone would make the form default differ from what runs when the field is
    /// absent.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new()
        {
            // This must equal ServiceNowCreateIncidentExecutor.CapabilityId. Its outputs match
            // what that executor returns on success: ok and sysId. A dry run returns dryRun, title
            // and ok instead, with no sysId. Title is the only required field; the executor also
            // rejects a blank title before any request is sent. The getIncident contract further
            // down labels sysparmQuery as overriding the number, which is the precedence its
            // executor applies.
            CapabilityId = "createIncident",
            DisplayName = "Create Incident",
            Icon = "➕",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Authenticated,
            CloudCompatible = true,
            Description = "Creates a new incident via Table API.",
            Settings = ServiceNowCapabilitySettings.Merge(
            [
                new SettingDefinition { Name = "title", Label = "Short description", Type = "text", Required = true },
                new SettingDefinition { Name = "description", Label = "Description", Type = "textarea" },
                new SettingDefinition { Name = "urgency", Label = "Urgency", Type = "text", DefaultValue = "2" },
                new SettingDefinition { Name = "impact", Label = "Impact", Type = "text", DefaultValue = "2" },
            ]),
            OutputsSchema = new Dictionary<string, object>
            {
                ["sysId"] = "string — incident sys_id",
                ["ok"] = "boolean",
            },
        },
        new()
        {
            CapabilityId = "updateIncident",
            DisplayName = "Update Incident",
            Icon = "✏️",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Authenticated,
            CloudCompatible = true,
            Description = "Updates an incident by sys_id.",
            Settings = ServiceNowCapabilitySettings.Merge(
            [
                new SettingDefinition { Name = "sysId", Label = "Incident sys_id", Type = "text", Required = true },
                new SettingDefinition { Name = "state", Label = "State", Type = "text" },
                new SettingDefinition { Name = "shortDescription", Label = "Short description", Type = "text" },
                new SettingDefinition { Name = "description", Label = "Description", Type = "textarea" },
                new SettingDefinition { Name = "urgency", Label = "Urgency", Type = "text" },
                new SettingDefinition { Name = "impact", Label = "Impact", Type = "text" },
            ]),
            OutputsSchema = new Dictionary<string, object>
            {
                ["sysId"] = "string",
                ["number"] = "string",
                ["state"] = "string",
                ["ok"] = "boolean",
            },
        },
        new()
        {
            CapabilityId = "getIncident",
            DisplayName = "Get Incident",
            Icon = "🔍",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Authenticated,
            CloudCompatible = true,
            Description = "Gets an incident by number or custom sysparm_query.",
            Settings = ServiceNowCapabilitySettings.Merge(
            [
                new SettingDefinition { Name = "incidentNumber", Label = "Incident number", Type = "text" },
                new SettingDefinition { Name = "sysparmQuery", Label = "sysparm_query (overrides number)", Type = "text" },
            ]),
            OutputsSchema = new Dictionary<string, object>
            {
                ["found"] = "boolean",
                ["sysId"] = "string",
                ["number"] = "string",
                ["shortDescription"] = "string",
                ["state"] = "string",
            },
        },
        new()
        {
            CapabilityId = "createChangeRequest",
            DisplayName = "Create Change Request",
            Icon = "🔄",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Authenticated,
            CloudCompatible = true,
            Description = "Creates a change request.",
            Settings = ServiceNowCapabilitySettings.Merge(
            [
                new SettingDefinition { Name = "title", Label = "Short description", Type = "text", Required = true },
                new SettingDefinition { Name = "description", Label = "Description", Type = "textarea" },
                new SettingDefinition { Name = "risk", Label = "Risk", Type = "text", DefaultValue = "2" },
                new SettingDefinition { Name = "type", Label = "Type", Type = "text", DefaultValue = "normal" },
            ]),
            OutputsSchema = new Dictionary<string, object>
            {
                ["sysId"] = "string",
                ["ok"] = "boolean",
            },
        },
        new()
        {
            CapabilityId = "addWorkNote",
            DisplayName = "Add Work Note",
            Icon = "📝",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Authenticated,
            CloudCompatible = true,
            Description = "Adds a work note to an incident.",
            Settings = ServiceNowCapabilitySettings.Merge(
            [
                new SettingDefinition { Name = "sysId", Label = "Incident sys_id", Type = "text", Required = true },
                new SettingDefinition { Name = "workNotes", Label = "Work note", Type = "textarea", Required = true },
            ]),
            OutputsSchema = new Dictionary<string, object>
            {
                ["sysId"] = "string",
                ["ok"] = "boolean",
            },
        },
        new()
        {
            CapabilityId = "uploadAttachment",
            DisplayName = "Upload Attachment",
            Icon = "📎",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Authenticated,
            CloudCompatible = true,
            Description = "Uploads a file attachment to a ServiceNow record.",
            Settings = ServiceNowCapabilitySettings.Merge(
            [
                new SettingDefinition { Name = "tableName", Label = "Table name", Type = "text", Required = true, DefaultValue = "incident" },
                new SettingDefinition { Name = "tableSysId", Label = "Record sys_id", Type = "text", Required = true },
                new SettingDefinition { Name = "fileName", Label = "File name", Type = "text", Required = true },
                new SettingDefinition { Name = "contentBase64", Label = "File content (base64)", Type = "textarea", Required = true },
                new SettingDefinition { Name = "contentType", Label = "Content type", Type = "text", DefaultValue = "application/octet-stream" },
            ]),
            OutputsSchema = new Dictionary<string, object>
            {
                ["sysId"] = "string",
                ["fileName"] = "string",
                ["ok"] = "boolean",
            },
        },
    ];
}
