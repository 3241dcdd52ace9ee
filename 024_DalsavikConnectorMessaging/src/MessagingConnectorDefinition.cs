/*
 * Describes a messaging connector to the engine without running anything. It supplies the
 * connector's identity and display metadata, plus four capability contracts: sending plain
 * messages, sending rich messages, reading channel history and creating channels. Each contract's
 * settings are the shared platform and credential settings followed by settings specific to that
 * capability. Each contract points to a static dictionary that lists the output fields a run is
 * expected to produce. Executors pair with a contract through the connector and capability ids;
 * SendMessageExecutor returns "messaging" and "sendMessage", which match the first contract here.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Messaging;

public sealed class MessagingConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// This id is the link between this definition and its executors: SendMessageExecutor returns
    /// the same "messaging" string, so renaming it here without renaming it there breaks the
    /// pairing.
    /// </summary>
    public override string ConnectorId => "messaging";
    public override string DisplayName => "Team Messaging";
    public override string Icon => "💬";
    public override string Color => "#7c3aed";
    public override string Description =>
        "Send and receive messages via Slack, Microsoft Teams, or Discord. Send alerts, formatted reports, and notifications to team channels. Ideal for business process notifications and team collaboration workflows.";
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// Each output schema maps a field name to a "type — meaning" description string, not to a
    /// value. The keys messageId, channel, timestamp and ok here are the same property names
    /// SendMessageExecutor puts in its success result. The timestamp it writes uses DateTime's "O"
    /// round-trip format, which is ISO 8601.
    /// </summary>
    static readonly Dictionary<string, object> SendOutputs = new()
    {
        ["messageId"] = "string — platform-specific message ID",
        ["channel"]   = "string — channel or conversation where message was sent",
        ["timestamp"] = "string — ISO 8601 timestamp of the sent message",
        ["ok"]        = "boolean — true if message was sent successfully"
    };

    /// <summary>
    /// The keys are the same as SendOutputs; only the descriptions differ.
    /// </summary>
    static readonly Dictionary<string, object> RichOutputs = new()
    {
        ["messageId"] = "string — platform-specific message ID",
        ["channel"]   = "string — channel or conversation",
        ["timestamp"] = "string — ISO 8601 timestamp",
        ["ok"]        = "boolean — true if rich message was sent"
    };

    /// <summary>
    /// Only the history capability reports a collection ("messages") and a count ("messageCount").
    /// The other three schemas describe a single sent or created item.
    /// </summary>
    static readonly Dictionary<string, object> HistoryOutputs = new()
    {
        ["messages"]     = "array — list of messages {id, author, text, timestamp}",
        ["messageCount"] = "number — number of messages returned",
        ["channel"]      = "string — channel read from",
        ["ok"]           = "boolean — true if history was retrieved"
    };

    /// <summary>
    /// Reports the created channel's id and name instead of a message id and timestamp.
    /// </summary>
    static readonly Dictionary<string, object> CreateChannelOutputs = new()
    {
        ["channelId"]   = "string — ID of the created channel",
        ["channelName"] = "string — name of the created channel",
        ["ok"]          = "boolean — true if channel was created"
    };

    /// <summary>
    /// Every capability starts its settings with these four entries through Concat, and Concat
    /// reuses the same SettingDefinition objects. Changing one entry therefore changes it for all
    /// four capabilities. The executor shown uses the webhook URL whenever it is non-blank; the API
    /// token only takes effect when the webhook URL is blank.
    /// </summary>
    static readonly List<SettingDefinition> CommonSettings = new()
    {
        new SettingDefinition
        {
            // The default of "slack" matches the executor's fallback when the setting is missing.
            // The executor treats any value other than "teams" or "discord" as Slack, both when
            // choosing the payload shape and when building the API URL.
            Name = "platform", Label = "Platform", Type = "select", DefaultValue = "slack",
            Options = new List<SettingOption>
            {
                new() { Value = "slack",   Label = "Slack" },
                new() { Value = "teams",   Label = "Microsoft Teams" },
                new() { Value = "discord", Label = "Discord" }
            }
        },
        new SettingDefinition
        {
            Name = "webhookUrl", Label = "Webhook URL", Type = "password", IsSecret = true,
            Placeholder = "https://hooks.slack.com/services/... or Teams/Discord webhook URL"
        },
        new SettingDefinition
        {
            Name = "apiToken", Label = "API Token (for API calls)", Type = "password", IsSecret = true,
            Placeholder = "xoxb-... (Slack) or Bot token (Discord)"
        },
        new SettingDefinition
        {
            Name = "apiBaseUrl", Label = "API Base URL (optional)", Type = "text",
            Placeholder = "https://slack.com/api, https://discord.com/api/v10 or https://graph.microsoft.com/v1.0"
        }
    };

    /// <summary>
    /// The property is expression-bodied, so every read builds a new array, new CapabilityContract
    /// objects and new Concat sequences. Only the dictionaries and CommonSettings are shared
    /// between reads. getChannelHistory is the only contract marked IsSideEffectFree. Its "limit"
    /// default is stored as the string "50", like every DefaultValue here.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities => new[]
    {
        new CapabilityContract
        {
            // "message" is marked Required, but the executor also fills an empty message or
            // channel from an upstream JSON object before it validates. The channel is only
            // enforced when sending through the API token. The username and iconEmoji defaults
            // repeat the executor's own fallbacks, so a missing setting behaves like the default.
            CapabilityId  = "sendMessage",
            DisplayName   = "Send Message",
            Icon          = "📤",
            Color         = "#7c3aed",
            Category      = "business",
            CapabilityType = CapabilityType.DataProcessing,
            SecurityLevel  = SecurityLevel.Medium,
            Description   = "Sends a plain text message to a channel or user via Slack, Teams, or Discord webhook. The message text can come from the pipeline or settings.",
            HasInput      = true,
            HasOutput     = true,
            Settings = CommonSettings.Concat(new[]
            {
                new SettingDefinition { Name = "channel",   Label = "Channel / Conversation", Type = "text", Placeholder = "#general or C01234567 (Slack channel ID)" },
                new SettingDefinition { Name = "message",   Label = "Message Text", Type = "textarea", Required = true, Placeholder = "Hello from Dalsavik! {{variable}}" },
                new SettingDefinition { Name = "username",  Label = "Bot Username (display name)", Type = "text", DefaultValue = "Dalsavik" },
                new SettingDefinition { Name = "iconEmoji", Label = "Bot Icon Emoji", Type = "text", DefaultValue = ":robot_face:" },
            }),
            OutputsSchema = SendOutputs
        },

        new CapabilityContract
        {
            CapabilityId  = "sendRichMessage",
            DisplayName   = "Send Rich Message",
            Icon          = "🎨",
            Color         = "#dc2626",
            Category      = "business",
            CapabilityType = CapabilityType.DataProcessing,
            SecurityLevel  = SecurityLevel.Medium,
            Description   = "Sends a formatted message with structured data — Slack blocks, Teams Adaptive Cards, or Discord embeds. Payload comes from settings or pipeline input.",
            HasInput      = true,
            HasOutput     = true,
            Settings = CommonSettings.Concat(new[]
            {
                new SettingDefinition { Name = "channel",    Label = "Channel / Conversation", Type = "text", Placeholder = "#general" },
                new SettingDefinition { Name = "title",      Label = "Title", Type = "text", Placeholder = "Alert: Server Status" },
                new SettingDefinition { Name = "color",      Label = "Accent Color", Type = "text", DefaultValue = "#0ea5e9", Placeholder = "#ff0000" },
                new SettingDefinition { Name = "fields",     Label = "Fields (JSON array)", Type = "textarea", Placeholder = "[{\"name\":\"Status\",\"value\":\"OK\"},{\"name\":\"Uptime\",\"value\":\"99.9%\"}]" },
                new SettingDefinition { Name = "bodyText",   Label = "Body Text", Type = "textarea", Placeholder = "Additional details or summary text" },
                new SettingDefinition { Name = "footerText", Label = "Footer Text", Type = "text", Placeholder = "Dalsavik Notification" },
            }),
            OutputsSchema = RichOutputs
        },

        new CapabilityContract
        {
            CapabilityId   = "getChannelHistory",
            DisplayName    = "Get Channel History",
            Icon           = "📜",
            Color          = "#0ea5e9",
            Category       = "business",
            CapabilityType = CapabilityType.Routing,
            SecurityLevel  = SecurityLevel.Medium,
            Description    = "Reads recent messages from a channel. Requires an API token (not a webhook). Useful for monitoring or auditing team conversations.",
            IsSideEffectFree = true,
            HasInput   = true,
            HasOutput  = true,
            Settings = CommonSettings.Concat(new[]
            {
                new SettingDefinition { Name = "channel", Label = "Channel ID", Type = "text", Required = true, Placeholder = "C01234567 (Slack) or channel ID" },
                new SettingDefinition { Name = "limit",   Label = "Max Messages", Type = "number", DefaultValue = "50" }
            }),
            OutputsSchema = HistoryOutputs
        },

        new CapabilityContract
        {
            CapabilityId   = "createChannel",
            DisplayName    = "Create Channel",
            Icon           = "➕",
            Color          = "#059669",
            Category       = "business",
            CapabilityType = CapabilityType.Routing,
            SecurityLevel  = SecurityLevel.Medium,
            Description    = "Creates a new channel in Slack or Discord. Teams channel creation requires Graph API permissions. Channel name can come from the pipeline.",
            HasInput  = true,
            HasOutput = true,
            Settings = CommonSettings.Concat(new[]
            {
                new SettingDefinition { Name = "channelName", Label = "Channel Name", Type = "text", Required = true, Placeholder = "project-alerts" },
                new SettingDefinition { Name = "topic",       Label = "Channel Topic / Description", Type = "text", Placeholder = "Automated alerts from Dalsavik" },
                new SettingDefinition { Name = "isPrivate",   Label = "Private Channel", Type = "toggle", DefaultValue = "false" }
            }),
            OutputsSchema = CreateChannelOutputs
        }
    };
}
