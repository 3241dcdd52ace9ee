/*
 * Declares the "trigger" connector, a fixed catalogue of workflow start nodes exposed through
 * overrides of the DeviceConnectorDefinition base type. The connector-level metadata comes first.
 * Capabilities then builds eleven CapabilityContract entries, one for each way a workflow can
 * start: manual, cron, webhook, MQTT, Kafka, LoRaWAN, RabbitMQ, gRPC stream, file change, IMAP
 * email and device health. Each contract carries a SettingDefinition list that describes that
 * node's form fields, with defaults, placeholders, select options, required flags and secret
 * flags. The class holds no state and opens no connections; every member only returns descriptive
 * values.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.Infrastructure.Triggers;

/// <summary>
/// Sealed and stateless: every member is an override returning constants or freshly built objects,
/// so any two instances describe exactly the same connector.
/// </summary>
public sealed class TriggerConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// The id "trigger" is the same string every capability below uses as its Category. If one is
    /// renamed and the others are not, the connector id and its capabilities' category no longer
    /// match.
    /// </summary>
    public override string ConnectorId => "trigger";
    /// <summary>
    /// DisplayName, Icon, Color and Description are presentation values only. The icon is the same
    /// "▶" glyph the manual capability uses, and the colour "#7c3aed" is reused by the cron and
    /// MQTT capabilities.
    /// </summary>
    public override string DisplayName => "Triggers";
    public override string Icon        => "▶";
    public override string Color       => "#7c3aed";
    public override string Description => "Start nodes that define how a workflow is initiated.";
    /// <summary>
    /// This connector-level flag is true, yet seven capabilities set CloudCompatible = false
    /// themselves: mqtt, kafka, lorawan, rabbitmq, grpc, fileChanged and deviceHealth. Manual,
    /// cron, webhook and emailReceived leave it unset and keep whatever default CapabilityContract
    /// gives it. So this flag alone does not mean every trigger node can run in the cloud.
    /// </summary>
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// Because this is an expression-bodied property, every read evaluates the collection
    /// expression again and returns a new list with new contract, setting and option objects.
    /// Changes a caller makes to a returned object are therefore not seen by the next read. All
    /// eleven entries share Category "trigger", CapabilityType.Binding and SecurityLevel.Observe,
    /// and all declare HasInput false and HasOutput true, as a starting node would. Setting names
    /// are unique within one contract but repeat across contracts, and the same name can mean
    /// different things. For example, "method" is the allowed HTTP verb for webhook but the stream
    /// method name for grpc.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new CapabilityContract
        {
            // Manual start is the only capability whose settings are all optional. Its single
            // "label" field is a note, so the node needs no configuration before it can be placed.
            // Settings lists here use collection expressions, while lorawan uses new[] and
            // fileChanged and emailReceived use explicit SettingDefinition arrays. All of them
            // fill the same Settings property.
            CapabilityId = "manual", DisplayName = "Manual Start",
            Icon = "▶", Color = "#16a34a",
            Category = "trigger", CapabilityType = CapabilityType.Binding,
            SecurityLevel = SecurityLevel.Observe,
            HasInput = false, HasOutput = true,
            Description = "Entry point for manually-triggered workflows. Press ▶ Run to execute.",
            Settings =
            [
                new SettingDefinition
                {
                    // The "label" setting is repeated with the same Name, Label and empty
                    // DefaultValue on the cron capability, but only this copy has HelpText. The
                    // two definitions are separate literals, so editing one does not change the
                    // other.
                    Name="label", Label="Note (optional)", Type="text", DefaultValue="",
                    Placeholder="Optional label in Studio only",
                    HelpText="Does not affect execution. Use ▶ Run in the toolbar to start this workflow."
                },
            ]
        },
        new CapabilityContract
        {
            CapabilityId = "cron", DisplayName = "Cron Schedule",
            Icon = "⏰", Color = "#7c3aed",
            Category = "trigger", CapabilityType = CapabilityType.Binding,
            SecurityLevel = SecurityLevel.Observe,
            HasInput = false, HasOutput = true,
            Description = "Fires a workflow on a recurring cron schedule.",
            Settings =
            [
                new SettingDefinition
                {
                    // The expression is required, and its default equals its placeholder, so a new
                    // cron node already holds a valid-looking value. In standard five-field cron
                    // syntax, "0 * * * *" means minute 0 of every hour, for example 09:00, then
                    // 10:00. The timezone that follows is free text defaulting to "UTC", and
                    // nothing in this definition restricts it to known zone names.
                    Name="expression", Label="Cron Expression", Type="text", Required=true,
                    DefaultValue="0 * * * *", Placeholder="0 * * * *"
                },
                new SettingDefinition { Name="timezone",   Label="Timezone",               Type="text", DefaultValue="UTC", Placeholder="UTC" },
                new SettingDefinition { Name="label", Label="Note (optional)", Type="text", DefaultValue="", Placeholder="Optional label in Studio only" },
            ]
        },
        new CapabilityContract
        {
            CapabilityId = "webhook", DisplayName = "Webhook",
            Icon = "🌐", Color = "#0284c7",
            Category = "trigger", CapabilityType = CapabilityType.Binding,
            SecurityLevel = SecurityLevel.Observe,
            HasInput = false, HasOutput = true,
            Description = "Fires when an HTTP POST arrives at /api/webhooks/{token}.",
            Settings =
            [
                new SettingDefinition { Name="token", Label="Webhook Token", Type="text", Required=true, Placeholder="my-secret-token" },
                new SettingDefinition { Name="method", Label="Allowed Method", Type="select", DefaultValue="POST", Options=
                    [
                        new SettingOption { Value="POST", Label="POST" },
                        new SettingOption { Value="GET",  Label="GET"  },
                        new SettingOption { Value="ANY",  Label="ANY"  },
                    ]
                },
            ]
        },
        new CapabilityContract
        {
            CapabilityId = "mqtt", DisplayName = "MQTT Event",
            Icon = "📡", Color = "#7c3aed",
            Category = "trigger", CapabilityType = CapabilityType.Binding,
            SecurityLevel = SecurityLevel.Observe,
            CloudCompatible = false,   // requires persistent MQTT broker connection
            HasInput = false, HasOutput = true,
            Description = "Fires when a message arrives on a subscribed MQTT topic.",
            Settings =
            [
                new SettingDefinition { Name="host",     Label="Broker Host", Type="text",     Required=true, DefaultValue="localhost" },
                new SettingDefinition { Name="port",     Label="Port",        Type="number",   DefaultValue="1883" },
                new SettingDefinition { Name="topic",    Label="Topic",       Type="text",     Required=true, Placeholder="zigbee2mqtt/+/availability" },
                new SettingDefinition { Name="username", Label="Username",    Type="text" },
                new SettingDefinition { Name="password", Label="Password",    Type="password", IsSecret=true },
            ]
        },
        new CapabilityContract
        {
            CapabilityId = "kafka", DisplayName = "Kafka Event",
            Icon = "📨", Color = "#231F20",
            Category = "trigger", CapabilityType = CapabilityType.Binding,
            SecurityLevel = SecurityLevel.Observe,
            CloudCompatible = false,   // requires persistent Kafka consumer
            HasInput = false, HasOutput = true,
            Description = "Fires when a message arrives on a subscribed Kafka topic.",
            Settings =
            [
                new SettingDefinition { Name="bootstrapServers", Label="Bootstrap Servers", Type="text", Required=true, DefaultValue="localhost:9092" },
                new SettingDefinition { Name="topic",            Label="Topic",             Type="text", Required=true, Placeholder="events.orders" },
                new SettingDefinition { Name="groupId",          Label="Consumer Group",    Type="text", Required=true, DefaultValue="dalsavik-trigger" },
                new SettingDefinition { Name="securityProtocol", Label="Security Protocol", Type="text", DefaultValue="PLAINTEXT" },
                new SettingDefinition { Name="saslUsername",     Label="SASL Username",     Type="text" },
                new SettingDefinition { Name="saslPassword",     Label="SASL Password",     Type="password", IsSecret=true },
            ]
        },
        new CapabilityContract
        {
            CapabilityId = "lorawan", DisplayName = "LoRaWAN Uplink",
            Icon = "📡", Color = "#2563eb",
            Category = "trigger", CapabilityType = CapabilityType.Binding,
            SecurityLevel = SecurityLevel.Observe,
            CloudCompatible = false,   // requires persistent MQTT broker connection
            HasInput = false, HasOutput = true,
            Description = "Fires when a TTN or ChirpStack uplink arrives via MQTT integration.",
            Settings = new[]
            {
                new SettingDefinition
                {
                    // The provider select defaults to "ttn", and the tenantId field below also
                    // defaults to "ttn", so a fresh node is configured for TTN. A user who
                    // switches to ChirpStack still carries that tenant value. Topic is optional,
                    // and its placeholder states the default uplink topic applies when it is
                    // empty. The broker fields mirror the MQTT capability (host "localhost", port
                    // "1883", the standard MQTT port), but this capability adds a useTls toggle
                    // defaulting to "false". As everywhere in this list, numeric and toggle
                    // defaults are written as strings.
                    Name = "provider", Label = "Network Server", Type = "select", DefaultValue = "ttn",
                    Options = new System.Collections.Generic.List<SettingOption>
                    {
                        new() { Value = "ttn",        Label = "The Things Network (TTN v3)" },
                        new() { Value = "chirpstack",  Label = "ChirpStack" },
                    }
                },
                new SettingDefinition { Name = "applicationId", Label = "Application ID",  Type = "text", Required = true, Placeholder = "my-app" },
                new SettingDefinition { Name = "tenantId",      Label = "TTN Tenant ID",     Type = "text", DefaultValue = "ttn" },
                new SettingDefinition { Name = "topic",         Label = "Topic Override",    Type = "text", Placeholder = "Default uplink topic when empty" },
                new SettingDefinition { Name = "host",          Label = "MQTT Broker Host",  Type = "text", Required = true, DefaultValue = "localhost" },
                new SettingDefinition { Name = "port",          Label = "Port",              Type = "number", DefaultValue = "1883" },
                new SettingDefinition { Name = "username",      Label = "MQTT Username",     Type = "text", Placeholder = "app-id@tenant" },
                new SettingDefinition { Name = "password",      Label = "MQTT Password / API Key", Type = "password", IsSecret = true },
                new SettingDefinition { Name = "useTls",        Label = "Use TLS",           Type = "toggle", DefaultValue = "false" },
            }
        },
        new CapabilityContract
        {
            CapabilityId = "rabbitmq", DisplayName = "RabbitMQ Event",
            Icon = "🐰", Color = "#FF6600",
            Category = "trigger", CapabilityType = CapabilityType.Binding,
            SecurityLevel = SecurityLevel.Observe,
            CloudCompatible = false,
            HasInput = false, HasOutput = true,
            Description = "Fires when a message arrives on a subscribed RabbitMQ queue.",
            Settings =
            [
                new SettingDefinition { Name = "host",        Label = "Host",        Type = "text",     Required = true, DefaultValue = "localhost" },
                new SettingDefinition { Name = "port",        Label = "Port",        Type = "number",   DefaultValue = "5672" },
                new SettingDefinition { Name = "username",    Label = "Username",    Type = "text",     DefaultValue = "guest" },
                new SettingDefinition { Name = "password",    Label = "Password",    Type = "password", IsSecret = true },
                new SettingDefinition { Name = "virtualHost", Label = "Virtual Host",Type = "text",     DefaultValue = "/" },
                new SettingDefinition { Name = "queue",       Label = "Queue",       Type = "text",     Required = true, Placeholder = "orders.inbound" },
            ]
        },
        new CapabilityContract
        {
            CapabilityId = "grpc", DisplayName = "gRPC Stream Event",
            Icon = "⚙\uFE0F", Color = "#2b6cb0",
            Category = "trigger", CapabilityType = CapabilityType.Binding,
            SecurityLevel = SecurityLevel.Observe,
            CloudCompatible = false,
            HasInput = false, HasOutput = true,
            Description = "Fires when a message arrives on a subscribed gRPC server stream.",
            Settings =
            [
                new SettingDefinition { Name = "endpoint",       Label = "Endpoint (host:port)", Type = "text",     Required = true, DefaultValue = "localhost:50051" },
                new SettingDefinition { Name = "service",         Label = "Service Name",         Type = "text",     Required = true, Placeholder = "my.package.EventService" },
                new SettingDefinition { Name = "method",          Label = "Stream Method",        Type = "text",     Required = true, Placeholder = "Subscribe" },
                new SettingDefinition { Name = "requestPayload",  Label = "Request (JSON)",       Type = "textarea", DefaultValue = "{}" },
                new SettingDefinition { Name = "metadata",        Label = "Metadata (JSON)",      Type = "textarea" },
                new SettingDefinition { Name = "useTls",          Label = "Use TLS",              Type = "toggle",   DefaultValue = "true" },
            ]
        },
        new CapabilityContract
        {
            CapabilityId = "fileChanged", DisplayName = "File Changed",
            Icon = "📁", Color = "#059669",
            Category = "trigger", CapabilityType = CapabilityType.Binding,
            SecurityLevel = SecurityLevel.Observe,
            CloudCompatible = false,   // on-prem agent only
            HasInput = false, HasOutput = true,
            Description = "Fires when a file is created or changed in a watched folder (on-prem only).",
            Settings = new SettingDefinition[]
            {
                new SettingDefinition { Name = "path",                Label = "Folder Path",         Type = "text",   Required = true, Placeholder = "C:\\data\\inbox" },
                new SettingDefinition { Name = "filter",              Label = "File Filter",         Type = "text",   DefaultValue = "*.*", Placeholder = "*.csv" },
                new SettingDefinition
                {
                    Name = "changeType", Label = "Change Type", Type = "select", DefaultValue = "Both",
                    Options = new System.Collections.Generic.List<SettingOption>
                    {
                        new() { Value = "Created", Label = "Created" },
                        new() { Value = "Changed", Label = "Changed" },
                        new() { Value = "Both",    Label = "Both"    },
                    }
                },
                new SettingDefinition { Name = "includeSubdirectories", Label = "Include Subfolders", Type = "toggle", DefaultValue = "false" },
            }
        },
        new CapabilityContract
        {
            CapabilityId = "emailReceived", DisplayName = "Email Received",
            Icon = "📧", Color = "#2563eb",
            Category = "trigger", CapabilityType = CapabilityType.Binding,
            SecurityLevel = SecurityLevel.Observe,
            HasInput = false, HasOutput = true,
            Description = "Fires when a new email arrives in an IMAP inbox (activate EmailReceivedTrigger in Jobs panel).",
            Settings = new SettingDefinition[]
            {
                new SettingDefinition { Name = "host",                       Label = "IMAP Host",                     Type = "text",     Required = true, Placeholder = "imap.gmail.com" },
                new SettingDefinition { Name = "port",                       Label = "Port",                          Type = "number",   DefaultValue = "993" },
                new SettingDefinition { Name = "username",                   Label = "Username",                      Type = "text",     Required = true },
                new SettingDefinition { Name = "password",                   Label = "Password",                      Type = "password", Required = true, IsSecret = true },
                new SettingDefinition { Name = "useSsl",                     Label = "Use SSL/TLS",                   Type = "toggle",   DefaultValue = "true" },
                new SettingDefinition { Name = "folder",                     Label = "Mailbox Folder",                Type = "text",     DefaultValue = "INBOX" },
                new SettingDefinition { Name = "pollIntervalSeconds",        Label = "Poll Interval (seconds)",       Type = "number",   DefaultValue = "60" },
                new SettingDefinition { Name = "onlyUnread",                 Label = "Only Unread",                   Type = "toggle",   DefaultValue = "true" },
                new SettingDefinition { Name = "markAsRead",                 Label = "Mark as Read After Processing", Type = "toggle",   DefaultValue = "true" },
                new SettingDefinition { Name = "attachmentFolder",           Label = "Attachment Save Folder",        Type = "text",     DefaultValue = "C:/data/email-attachments" },
                new SettingDefinition { Name = "attachmentFilter",           Label = "Attachment Filter",             Type = "text",     DefaultValue = "*.pdf;*.png;*.jpg;*.jpeg" },
                new SettingDefinition { Name = "subjectFilter",              Label = "Subject Contains (optional)",   Type = "text",     Placeholder = "invoice" },
                new SettingDefinition { Name = "fromFilter",                 Label = "From Contains (optional)",      Type = "text",     Placeholder = "billing@" },
            }
        },
        new CapabilityContract
        {
            CapabilityId = "deviceHealth", DisplayName = "On Device Health Changed",
            Icon = "💡", Color = "#0ea5e9",
            Category = "trigger", CapabilityType = CapabilityType.Binding,
            SecurityLevel = SecurityLevel.Observe,
            CloudCompatible = false,
            HasInput = false, HasOutput = true,
            Description = "Fires when a registered device changes health status (e.g. Healthy → Offline).",
            Settings =
            [
                new SettingDefinition
                {
                    // The device field has no default and is not required, and its label says an
                    // empty value covers all devices. The From and To selects each offer the same
                    // four options, and each defaults to the empty-valued option labelled "Any". A
                    // fresh node therefore starts with both ends of the transition at Any. Setting
                    // previousStatus "Healthy" and currentStatus "Offline" describes the Healthy →
                    // Offline change named in the description. The two option lists are separate
                    // literals and must be kept identical by hand.
                    Name = "deviceInstanceId", Label = "Device (empty = all)", Type = "text",
                    Placeholder = "Leave empty for all devices"
                },
                new SettingDefinition
                {
                    Name = "previousStatus", Label = "From Status", Type = "select", DefaultValue = "",
                    Options =
                    [
                        new SettingOption { Value = "",        Label = "Any" },
                        new SettingOption { Value = "Healthy",  Label = "Healthy" },
                        new SettingOption { Value = "Degraded", Label = "Degraded" },
                        new SettingOption { Value = "Offline",  Label = "Offline" },
                    ]
                },
                new SettingDefinition
                {
                    Name = "currentStatus", Label = "To Status", Type = "select", DefaultValue = "",
                    Options =
                    [
                        new SettingOption { Value = "",        Label = "Any" },
                        new SettingOption { Value = "Healthy",  Label = "Healthy" },
                        new SettingOption { Value = "Degraded", Label = "Degraded" },
                        new SettingOption { Value = "Offline",  Label = "Offline" },
                    ]
                },
            ]
        },
    ];
}
