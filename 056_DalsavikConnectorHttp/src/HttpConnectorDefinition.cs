/*
 * Describes the HTTP connector: identity metadata plus five capability contracts. One is a generic
 * request whose method is chosen in a setting; the others are dedicated GET, POST, PUT and DELETE
 * variants. Each contract lists the settings a user fills in: its own fields first, then the
 * shared authentication fields appended with LINQ Concat. Every contract also points at the same
 * output-schema dictionary. The ids getRequest and deleteRequest are the CapabilityId values the
 * GET and DELETE executors report, and those executors declare HasBody false, matching the absence
 * of body and mergeInput settings in those two contracts.
 */
using System.Collections.Generic;
using System.Linq;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Http
{
    /// <summary>
    /// Has no instance fields. Every member is either a constant-valued override or reads one of
    /// the two static fields, so every instance describes the same connector.
    /// </summary>
    public class HttpConnectorDefinition : DeviceConnectorDefinition
    {
        // ── Auth settings shared by every HTTP capability ─────────────────────
        private static readonly SettingDefinition[] AuthSettings = new[]
        {
            new SettingDefinition
            {
                // The stored value is one of the five option strings, none by default. The labels
                // of the nine fields below group them by mode. Four of them (API key value, bearer
                // token, basic password, client secret) are flagged IsSecret; the header name,
                // username and OAuth2 URL, client id and scope are not.
                Name           = "authMode",
                Label          = "Authentication",
                Type           = "select",
                DefaultValue   = "none",
                Options        = new List<SettingOption>
                {
                    new() { Value = "none",   Label = "None" },
                    new() { Value = "apikey", Label = "API Key (header)" },
                    new() { Value = "bearer", Label = "Bearer Token" },
                    new() { Value = "basic",  Label = "Basic Auth" },
                    new() { Value = "oauth2", Label = "OAuth2 Client Credentials" },
                }
            },
            new SettingDefinition { Name = "apiKeyHeader",      Label = "API Key — Header Name", Type = "text", DefaultValue = "X-Api-Key" },
            new SettingDefinition { Name = "apiKeyValue",       Label = "API Key — Value",        Type = "text", IsSecret = true },
            new SettingDefinition { Name = "bearerToken",       Label = "Bearer Token",           Type = "text", IsSecret = true },
            new SettingDefinition { Name = "basicUser",         Label = "Basic Auth — Username",  Type = "text" },
            new SettingDefinition { Name = "basicPass",         Label = "Basic Auth — Password",  Type = "text", IsSecret = true },
            new SettingDefinition { Name = "oauth2TokenUrl",    Label = "OAuth2 — Token URL",     Type = "text" },
            new SettingDefinition { Name = "oauth2ClientId",    Label = "OAuth2 — Client ID",     Type = "text" },
            new SettingDefinition { Name = "oauth2ClientSecret",Label = "OAuth2 — Client Secret", Type = "text", IsSecret = true },
            new SettingDefinition { Name = "oauth2Scope",       Label = "OAuth2 — Scope",         Type = "text" },
        };

        // ── Output schema shared by every HTTP capability ─────────────────────
        private static readonly Dictionary<string, object> HttpOutputsSchema = new()
        {
            ["statusCode"] = "number — HTTP response status code (200, 404, 500, …)",
            ["body"]       = "object | string — parsed response body (JSON object or raw string)",
            ["headers"]    = "object — response headers as key/value pairs",
            ["ok"]         = "boolean — true when statusCode is 2xx",
        };

        /// <summary>
        /// Machine key for the connector, separate from the user-facing DisplayName below; the
        /// capabilities inside it are told apart by their own CapabilityId strings.
        /// </summary>
        public override string ConnectorId => "http";

        public override string DisplayName => "HTTP";

        /// <summary>
        /// Connector-level icon. Each capability below carries its own icon as well, so changing
        /// this one does not change theirs.
        /// </summary>
        public override string Icon => "🌐";

        /// <summary>
        /// Hex RGB colour. The generic request capability repeats this exact value, while the four
        /// per-method capabilities each use a different colour of their own.
        /// </summary>
        public override string Color => "#059669";

        public override string Description => "Call HTTP/REST endpoints with configurable method, headers, and authentication.";

        /// <summary>
        /// Set once for the whole connector rather than per capability, so it applies equally to
        /// all five contracts returned by Capabilities.
        /// </summary>
        public override bool SupportsCloudExecution => true;

        /// <summary>
        /// Expression-bodied, so each read builds a new array and new CapabilityContract objects.
        /// The SettingDefinition objects taken from AuthSettings are not new, though: Concat passes
        /// along the same references, so all five contracts, on every read, share those ten auth
        /// setting instances and the one HttpOutputsSchema dictionary. Editing one of them at
        /// runtime changes it everywhere. Within each list, the capability's own settings come
        /// before the auth settings because Concat appends.
        /// </summary>
        public override IReadOnlyList<CapabilityContract> Capabilities => new[]
        {
            // ── HTTP Request (generic — selectable method in the drawer) ──────
            new CapabilityContract
            {
                // The generic capability has six own settings plus the ten shared auth ones,
                // sixteen in total. Its method setting offers the same five verbs as the dedicated
                // capabilities. Its SupportedCapabilities is the union of the tags those variants
                // declare: read_sensor, switch_on and switch_off. Its list is built from an array
                // and finished with ToArray, where the others use List and ToList; Settings
                // accepts both. Its OutputsSchema values are descriptive text rather than types.
                // For example, ok is documented as true for any 2xx status, so 204 gives true and
                // 404 gives false.
                CapabilityId          = "request",
                DisplayName           = "HTTP Request",
                Icon                  = "🔗",
                Color                 = "#059669",
                Category              = "integration",
                CapabilityType        = CapabilityType.Effector,
                SecurityLevel         = SecurityLevel.Execute,
                HasInput              = true,
                HasOutput             = true,
                Description           = "Sends an HTTP request and returns the response body.",
                SupportedCapabilities = new List<string> { "read_sensor", "switch_on", "switch_off" },
                Settings = new[]
                {
                    new SettingDefinition
                    {
                        // Required in every capability; the placeholder is only a hint, not a
                        // default. Default values are stored as strings even for number and toggle
                        // settings: timeoutMs defaults to "15000" (15000 milliseconds, fifteen
                        // seconds) and mergeInput to "true". The extraHeaders placeholder shows
                        // the expected shape, a JSON object of header name to value.
                        Name        = "url",
                        Label       = "URL",
                        Type        = "text",
                        Required    = true,
                        Placeholder = "https://api.example.com/data"
                    },
                    new SettingDefinition
                    {
                        Name        = "method",
                        Label       = "Method",
                        Type        = "select",
                        DefaultValue = "GET",
                        Options     = new List<SettingOption>
                        {
                            new() { Value = "GET",    Label = "GET"    },
                            new() { Value = "POST",   Label = "POST"   },
                            new() { Value = "PUT",    Label = "PUT"    },
                            new() { Value = "PATCH",  Label = "PATCH"  },
                            new() { Value = "DELETE", Label = "DELETE" },
                        }
                    },
                    new SettingDefinition
                    {
                        Name        = "body",
                        Label       = "Request Body (JSON)",
                        Type        = "textarea",
                        Placeholder = "{}"
                    },
                    new SettingDefinition
                    {
                        Name        = "extraHeaders",
                        Label       = "Extra Headers (JSON)",
                        Type        = "textarea",
                        Placeholder = "{\"X-Custom\":\"value\"}"
                    },
                    new SettingDefinition
                    {
                        Name         = "timeoutMs",
                        Label        = "Timeout (ms)",
                        Type         = "number",
                        DefaultValue = "15000"
                    },
                    new SettingDefinition
                    {
                        Name         = "mergeInput",
                        Label        = "Merge pipeline input into body",
                        Type         = "toggle",
                        DefaultValue = "true"
                    },
                }
                .Concat(AuthSettings)
                .ToArray(),
                OutputsSchema = HttpOutputsSchema
            },

            // ── GET Request ───────────────────────────────────────────────────
            new CapabilityContract
            {
                CapabilityId          = "getRequest",
                DisplayName           = "GET Request",
                Icon                  = "📥",
                Color                 = "#0284c7",
                Category              = "integration",
                CapabilityType        = CapabilityType.Effector,
                SecurityLevel         = SecurityLevel.Execute,
                HasInput              = true,
                HasOutput             = true,
                Description           = "Sends an HTTP GET request and returns the response body.",
                SupportedCapabilities = new List<string> { "read_sensor" },
                Settings = new List<SettingDefinition>
                {
                    new()
                    {
                        // GET has three own settings (url, extraHeaders, timeoutMs) plus the ten
                        // auth settings, thirteen in total. It has no body or mergeInput field, in
                        // line with HttpGetExecutor reporting HasBody false. Its only tag is
                        // read_sensor.
                        Name        = "url",
                        Label       = "URL",
                        Type        = "text",
                        Required    = true,
                        Placeholder = "https://api.example.com/resource"
                    },
                    new()
                    {
                        Name        = "extraHeaders",
                        Label       = "Extra Headers (JSON)",
                        Type        = "textarea",
                        Placeholder = "{\"X-Custom\":\"value\"}"
                    },
                    new()
                    {
                        Name         = "timeoutMs",
                        Label        = "Timeout (ms)",
                        Type         = "number",
                        DefaultValue = "15000"
                    },
                }
                .Concat(AuthSettings)
                .ToList(),
                OutputsSchema = HttpOutputsSchema
            },

            // ── POST Request ──────────────────────────────────────────────────
            new CapabilityContract
            {
                CapabilityId          = "postRequest",
                DisplayName           = "POST Request",
                Icon                  = "📤",
                Color                 = "#7c3aed",
                Category              = "integration",
                CapabilityType        = CapabilityType.Effector,
                SecurityLevel         = SecurityLevel.Execute,
                HasInput              = true,
                HasOutput             = true,
                Description           = "Sends an HTTP POST request with a JSON body and returns the response.",
                SupportedCapabilities = new List<string> { "switch_on" },
                Settings = new List<SettingDefinition>
                {
                    new()
                    {
                        // POST has five own settings (url, body, extraHeaders, timeoutMs,
                        // mergeInput) plus ten auth settings, fifteen in total. It is the only
                        // dedicated variant tagged just switch_on. The body field defaults to
                        // nothing, with an empty JSON object as its placeholder, and mergeInput
                        // starts as "true".
                        Name        = "url",
                        Label       = "URL",
                        Type        = "text",
                        Required    = true,
                        Placeholder = "https://api.example.com/resource"
                    },
                    new()
                    {
                        Name        = "body",
                        Label       = "Request Body (JSON)",
                        Type        = "textarea",
                        Placeholder = "{}"
                    },
                    new()
                    {
                        Name        = "extraHeaders",
                        Label       = "Extra Headers (JSON)",
                        Type        = "textarea",
                        Placeholder = "{\"X-Custom\":\"value\"}"
                    },
                    new()
                    {
                        Name         = "timeoutMs",
                        Label        = "Timeout (ms)",
                        Type         = "number",
                        DefaultValue = "15000"
                    },
                    new()
                    {
                        Name         = "mergeInput",
                        Label        = "Merge pipeline input into body",
                        Type         = "toggle",
                        DefaultValue = "true"
                    },
                }
                .Concat(AuthSettings)
                .ToList(),
                OutputsSchema = HttpOutputsSchema
            },

            // ── PUT Request ───────────────────────────────────────────────────
            new CapabilityContract
            {
                CapabilityId          = "putRequest",
                DisplayName           = "PUT Request",
                Icon                  = "✏️",
                Color                 = "#d97706",
                Category              = "integration",
                CapabilityType        = CapabilityType.Effector,
                SecurityLevel         = SecurityLevel.Execute,
                HasInput              = true,
                HasOutput             = true,
                Description           = "Sends an HTTP PUT request with a JSON body and returns the response.",
                SupportedCapabilities = new List<string> { "switch_on", "switch_off" },
                Settings = new List<SettingDefinition>
                {
                    new()
                    {
                        // PUT has the same five own settings as POST, fifteen with auth, differing
                        // only in its URL placeholder, which shows an item path. Its tags cover
                        // both switch_on and switch_off, so it is the one dedicated variant listed
                        // for two switching tags.
                        Name        = "url",
                        Label       = "URL",
                        Type        = "text",
                        Required    = true,
                        Placeholder = "https://api.example.com/resource/1"
                    },
                    new()
                    {
                        Name        = "body",
                        Label       = "Request Body (JSON)",
                        Type        = "textarea",
                        Placeholder = "{}"
                    },
                    new()
                    {
                        Name        = "extraHeaders",
                        Label       = "Extra Headers (JSON)",
                        Type        = "textarea",
                        Placeholder = "{\"X-Custom\":\"value\"}"
                    },
                    new()
                    {
                        Name         = "timeoutMs",
                        Label        = "Timeout (ms)",
                        Type         = "number",
                        DefaultValue = "15000"
                    },
                    new()
                    {
                        Name         = "mergeInput",
                        Label        = "Merge pipeline input into body",
                        Type         = "toggle",
                        DefaultValue = "true"
                    },
                }
                .Concat(AuthSettings)
                .ToList(),
                OutputsSchema = HttpOutputsSchema
            },

            // ── DELETE Request ────────────────────────────────────────────────
            new CapabilityContract
            {
                CapabilityId          = "deleteRequest",
                DisplayName           = "DELETE Request",
                Icon                  = "🗑️",
                Color                 = "#dc2626",
                Category              = "integration",
                CapabilityType        = CapabilityType.Effector,
                SecurityLevel         = SecurityLevel.Execute,
                HasInput              = true,
                HasOutput             = true,
                Description           = "Sends an HTTP DELETE request and returns the response.",
                SupportedCapabilities = new List<string> { "switch_off" },
                Settings = new List<SettingDefinition>
                {
                    new()
                    {
                        // DELETE mirrors GET's shape: url, extraHeaders and timeoutMs plus the ten
                        // auth settings, thirteen in total. HttpDeleteExecutor reports
                        // deleteRequest with HasBody false, which matches the missing body and
                        // mergeInput fields here. Its only tag is switch_off.
                        Name        = "url",
                        Label       = "URL",
                        Type        = "text",
                        Required    = true,
                        Placeholder = "https://api.example.com/resource/1"
                    },
                    new()
                    {
                        Name        = "extraHeaders",
                        Label       = "Extra Headers (JSON)",
                        Type        = "textarea",
                        Placeholder = "{\"X-Custom\":\"value\"}"
                    },
                    new()
                    {
                        Name         = "timeoutMs",
                        Label        = "Timeout (ms)",
                        Type         = "number",
                        DefaultValue = "15000"
                    },
                }
                .Concat(AuthSettings)
                .ToList(),
                OutputsSchema = HttpOutputsSchema
            },
        };
    }
}
