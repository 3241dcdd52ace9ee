/*
 * Declares the "wsClient" connector and its two capabilities, sendMessage and fetchMessages, as
 * metadata: a settings form and an output schema for each. Each capability's Settings list starts
 * with the url and headersJson entries from SharedSettings, followed by its own entries, and is
 * materialised with ToList. The setting names are the keys the executors in this document read
 * from node settings, and the DefaultValue strings match the fallbacks those executors use when a
 * value is missing or unparsable (5000, 10, false). The OutputsSchema keys describe the fields of
 * the anonymous objects those executors return.
 */
using System.Collections.Generic;
using System.Linq;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.WebSocket;

/// <summary>WebSocket client connector — connects, sends/receives, disconnects.</summary>
public sealed class WebSocketClientConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// Both executors report this same ConnectorId, and their CapabilityId values match the two
    /// CapabilityId entries below.
    /// </summary>
    public override string ConnectorId => "wsClient";
    public override string DisplayName => "WebSocket Client";
    public override string? Icon => "🔌";
    public override string? Color => "#7C3AED";
    public override string? Description => "Connect to WebSocket endpoints for live feeds, trading APIs and device streams.";
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// This is an expression-bodied property, so each read builds a new list with new contract and
    /// setting objects. For fetchMessages, maxMessages below 1 is rejected by its executor, a blank
    /// subscribePayload is not sent, and a blank messageFilter keeps every message.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        // ── SEND MESSAGE ──────────────────────────────────────────────────────
        new CapabilityContract
        {
            // The message setting is trimmed by the executor and must not be blank. The
            // waitForReply default "false" is read with bool.TryParse, and a non-numeric
            // replyTimeoutMs falls back to 5000.
            CapabilityId = "sendMessage",
            DisplayName = "WS Send Message",
            Icon = "📤",
            Color = "#7C3AED",
            Category = "integration",
            CapabilityType = CapabilityType.Write,
            SecurityLevel = SecurityLevel.Network,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = false,
            CloudCompatible = true,
            Description = "WebSocket client: connects, sends a text message, optionally waits for one reply, then disconnects.",
            Settings = SharedSettings().Concat(new[]
            {
                new SettingDefinition { Name = "message",          Label = "Message",              Type = "textarea", Required = true,  Placeholder = "{\"action\":\"ping\"}", HelpText = "Text or JSON payload to send. Supports pipeline variable interpolation." },
                new SettingDefinition { Name = "waitForReply",     Label = "Wait for Reply",        Type = "toggle",   DefaultValue = "false" },
                new SettingDefinition { Name = "replyTimeoutMs",   Label = "Reply Timeout (ms)",    Type = "number",   DefaultValue = "5000" }
            }).ToList(),
            OutputsSchema = new Dictionary<string, object?>
            {
                ["ok"]         = "boolean — true when send succeeded",
                ["reply"]      = "string? — response frame (null when waitForReply is off or timed out)",
                ["durationMs"] = "number  — total elapsed time in ms"
            }
        },

        // ── FETCH MESSAGES ────────────────────────────────────────────────────
        new CapabilityContract
        {
            CapabilityId = "fetchMessages",
            DisplayName = "WS Fetch Messages",
            Icon = "📥",
            Color = "#7C3AED",
            Category = "integration",
            CapabilityType = CapabilityType.Write,
            SecurityLevel = SecurityLevel.Network,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = false,
            CloudCompatible = true,
            Description = "WebSocket client: connects, sends an optional subscribe payload, collects messages until maxMessages or timeout, then disconnects.",
            Settings = SharedSettings().Concat(new[]
            {
                new SettingDefinition { Name = "subscribePayload", Label = "Subscribe Payload", Type = "textarea", Required = false, Placeholder = "{\"method\":\"SUBSCRIBE\",\"params\":[\"btcusdt@trade\"]}", HelpText = "Sent once after connecting. Leave blank to skip." },
                new SettingDefinition { Name = "maxMessages",      Label = "Max Messages",    Type = "number",   DefaultValue = "10" },
                new SettingDefinition { Name = "timeoutMs",        Label = "Timeout (ms)",    Type = "number",   DefaultValue = "5000" },
                new SettingDefinition { Name = "messageFilter",    Label = "Message Filter (regex)", Type = "text", Required = false, Placeholder = "\"e\":\"trade\"", HelpText = "Only collect messages matching this regex. Leave blank to collect all." }
            }).ToList(),
            OutputsSchema = new Dictionary<string, object?>
            {
                ["ok"]         = "boolean  — true when connection succeeded",
                ["messages"]   = "string[] — collected message texts",
                ["count"]      = "number   — number of messages collected",
                ["durationMs"] = "number   — total elapsed time in ms"
            }
        }
    ];

    /// <summary>
    /// These two settings are shared by both capabilities and read by the same keys in both
    /// executors. headersJson must be a flat JSON object of string values. A blank value means no
    /// extra headers, and invalid JSON fails the step before any connection is made.
    /// </summary>
    private static IEnumerable<SettingDefinition> SharedSettings() =>
    [
        new SettingDefinition { Name = "url",         Label = "WebSocket URL", Type = "text",     Required = true, Placeholder = "wss://stream.binance.com:9443/ws/btcusdt@trade" },
        new SettingDefinition { Name = "headersJson", Label = "Headers (JSON)", Type = "textarea", Required = false, Placeholder = "{ \"Authorization\": \"Bearer …\" }", HelpText = "Optional headers sent on the WebSocket handshake." }
    ];
}
