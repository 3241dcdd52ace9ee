/*
 * Declares the Stripe connector's catalogue entry: its identity and display data, and five
 * capability contracts that describe, for each action or trigger, its settings form and the shape
 * of its output. The three capabilities that call the Stripe API share the secret-key and base-URL
 * settings built by ApiKeySetting, placed before their own fields. The two webhook capabilities
 * carry a signing secret instead and have no API key. The setting names here are the keys the
 * executors read from node settings, and the CapabilityId values equal the executors'
 * CapabilityId, so a rename on one side must be repeated on the other.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Stripe;

/// <summary>
/// Only metadata is defined here. The work for each capability is done by a separate
/// CapabilityExecutor whose ConnectorId and CapabilityId pair matches one of the contracts below.
/// The class is sealed, so the contract list cannot be extended by subclassing.
/// </summary>
public sealed class StripeConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// The same literal is returned as ConnectorId by each of the four executors in this connector.
    /// It is also the name the executors pass to IHttpClientFactory.CreateClient, but that is a
    /// separate use of the string.
    /// </summary>
    public override string ConnectorId      => "stripe";
    public override string DisplayName      => "Stripe";
    public override string Icon             => "💳";
    public override string Color            => "#635BFF";
    public override string Description      => "Create payment intents, manage customers, issue refunds, and react to Stripe webhook events.";
    /// <summary>
    /// Every capability contract below also sets CloudCompatible to true, which is consistent with
    /// this connector-level flag.
    /// </summary>
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// This property is expression-bodied, so each read builds a fresh list with fresh
    /// SettingDefinition objects, and changing a returned contract does not affect later reads. The
    /// order is createPaymentIntent, createCustomer, refundPayment, parseWebhook, webhookEvent. The
    /// first four are Integration actions. webhookEvent is the only Trigger, the only contract with
    /// HasInput false and the only one in category "trigger". IsSideEffectFree is false for the
    /// three API-writing actions and true for the two webhook entries.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        // ── createPaymentIntent ────────────────────────────────────────────
        new()
        {
            // These settings map onto StripeCreatePaymentIntentExecutor. amount is parsed as a
            // long and must be above zero, so 1999 with currency usd is sent as amount=1999, while
            // "19.99" is rejected before any request. The "usd" default matches the executor's
            // fallback. metadataJson goes through StripeApiHelper.ParseMetadata, and a parse error
            // fails the step. The OutputsSchema strings are only descriptions; in dry-run mode the
            // executor also emits a dryRun field that is not listed here.
            CapabilityId       = "createPaymentIntent",
            DisplayName        = "Create Payment Intent",
            Icon               = "💰",
            Color              = "#635BFF",
            Category           = "integration",
            CapabilityType     = CapabilityType.Integration,
            SecurityLevel      = SecurityLevel.AccountSecure,
            HasInput           = true,
            HasOutput          = true,
            IsSideEffectFree   = false,
            CloudCompatible    = true,
            Description        = "Creates a Stripe PaymentIntent and returns the client secret for front-end confirmation.",
            Settings =
            ApiKeySetting()
            .Concat(
            [
                new SettingDefinition { Name = "amount", Label = "Amount", Type = "number",
                    Required = true, HelpText = "In the smallest currency unit — cents for USD/EUR (e.g. 1999 = $19.99)." },
                new SettingDefinition { Name = "currency", Label = "Currency", Type = "select",
                    DefaultValue = "usd", Options = new List<SettingOption>
                    {
                        new() { Value = "usd", Label = "USD" },
                        new() { Value = "eur", Label = "EUR" },
                        new() { Value = "gbp", Label = "GBP" },
                        new() { Value = "ron", Label = "RON" },
                    }},
                new SettingDefinition { Name = "customerId", Label = "Customer ID", Type = "text",
                    Required = false, HelpText = "Stripe Customer ID (cus_…) to associate this payment with." },
                new SettingDefinition { Name = "description", Label = "Description", Type = "text", Required = false },
                new SettingDefinition { Name = "metadataJson", Label = "Metadata (JSON)", Type = "textarea",
                    Required = false, Placeholder = "{ \"order_id\": \"123\" }" },
            ]).ToList(),
            OutputsSchema = new Dictionary<string, object?>
            {
                ["ok"]            = "boolean",
                ["id"]            = "string — PaymentIntent ID (pi_…)",
                ["clientSecret"]  = "string — client_secret for front-end confirmation",
                ["amount"]        = "number",
                ["currency"]      = "string",
                ["status"]        = "string",
            },
        },

        // ── createCustomer ─────────────────────────────────────────────────
        new()
        {
            CapabilityId       = "createCustomer",
            DisplayName        = "Create Customer",
            Icon               = "👤",
            Color              = "#635BFF",
            Category           = "integration",
            CapabilityType     = CapabilityType.Integration,
            SecurityLevel      = SecurityLevel.AccountSecure,
            HasInput           = true,
            HasOutput          = true,
            IsSideEffectFree   = false,
            CloudCompatible    = true,
            Description        = "Creates a Stripe Customer record.",
            Settings =
            ApiKeySetting()
            .Concat(
            [
                new SettingDefinition { Name = "email", Label = "Email", Type = "text", Required = true },
                new SettingDefinition { Name = "name", Label = "Name", Type = "text", Required = false },
                new SettingDefinition { Name = "phone", Label = "Phone", Type = "text", Required = false },
                new SettingDefinition { Name = "description", Label = "Description", Type = "text", Required = false },
                new SettingDefinition { Name = "metadataJson", Label = "Metadata (JSON)", Type = "textarea", Required = false },
            ]).ToList(),
            OutputsSchema = new Dictionary<string, object?>
            {
                ["ok"]    = "boolean",
                ["id"]    = "string — Customer ID (cus_…)",
                ["email"] = "string",
                ["name"]  = "string?",
            },
        },

        // ── refundPayment ──────────────────────────────────────────────────
        new()
        {
            CapabilityId       = "refundPayment",
            DisplayName        = "Refund Payment",
            Icon               = "↩️",
            Color              = "#635BFF",
            Category           = "integration",
            CapabilityType     = CapabilityType.Integration,
            SecurityLevel      = SecurityLevel.DeviceSecure,
            HasInput           = true,
            HasOutput          = true,
            IsSideEffectFree   = false,
            CloudCompatible    = true,
            Description        = "Issues a full or partial refund for a PaymentIntent.",
            Settings =
            ApiKeySetting()
            .Concat(
            [
                new SettingDefinition { Name = "paymentIntentId", Label = "Payment Intent ID", Type = "text",
                    Required = true, Placeholder = "pi_…" },
                new SettingDefinition { Name = "amount", Label = "Amount (partial)", Type = "number",
                    Required = false, HelpText = "Smallest currency unit. Leave blank for a full refund." },
                new SettingDefinition { Name = "reason", Label = "Reason", Type = "select",
                    Options = new List<SettingOption>
                    {
                        new() { Value = "", Label = "— none —" },
                        new() { Value = "duplicate", Label = "Duplicate" },
                        new() { Value = "fraudulent", Label = "Fraudulent" },
                        new() { Value = "requested_by_customer", Label = "Requested by customer" },
                    }},
            ]).ToList(),
            OutputsSchema = new Dictionary<string, object?>
            {
                ["ok"]          = "boolean",
                ["id"]          = "string — Refund ID (re_…)",
                ["amount"]      = "number",
                ["status"]      = "string",
                ["paymentIntentId"] = "string",
            },
        },

        // ── parseWebhook (action) ──────────────────────────────────────────
        new()
        {
            CapabilityId       = "parseWebhook",
            DisplayName        = "Parse Stripe Webhook",
            Icon               = "🔐",
            Color              = "#635BFF",
            Category           = "integration",
            CapabilityType     = CapabilityType.Integration,
            SecurityLevel      = SecurityLevel.AccountSecure,
            HasInput           = true,
            HasOutput          = true,
            IsSideEffectFree   = true,
            CloudCompatible    = true,
            Description        = "Validates the Stripe-Signature header and parses the event body. Use after a generic Webhook trigger.",
            Settings =
            [
                new SettingDefinition { Name = "webhookSigningSecret", Label = "Webhook Signing Secret", Type = "text",
                    Required = true, IsSecret = true, HelpText = "Stripe Dashboard → Webhooks → Signing secret (whsec_…)." },
                new SettingDefinition { Name = "rawBody", Label = "Raw Body", Type = "textarea", Required = true,
                    Placeholder = "{{$trigger.rawBody}}", HelpText = "Exact request body bytes as received — required for signature validation." },
                new SettingDefinition { Name = "stripeSignature", Label = "Stripe-Signature Header", Type = "text",
                    Required = true, Placeholder = "{{$trigger.headers.stripe-signature}}" },
                new SettingDefinition { Name = "toleranceSeconds", Label = "Timestamp Tolerance (seconds)", Type = "number",
                    DefaultValue = "300", HelpText = "Reject events older than this. Stripe recommends 300." },
            ],
            OutputsSchema = new Dictionary<string, object?>
            {
                ["valid"]      = "boolean — false when signature is invalid (workflow can branch)",
                ["eventType"]  = "string",
                ["eventId"]    = "string",
                ["eventData"]  = "object",
                ["liveMode"]   = "boolean",
                ["receivedAt"] = "string — ISO-8601 UTC",
            },
        },

        // ── webhookEvent (trigger) ─────────────────────────────────────────
        new()
        {
            CapabilityId       = "webhookEvent",
            DisplayName        = "Stripe Webhook Event",
            Icon               = "⚡",
            Color              = "#635BFF",
            Category           = "trigger",
            CapabilityType     = CapabilityType.Trigger,
            SecurityLevel      = SecurityLevel.AccountSecure,
            HasInput           = false,
            HasOutput          = true,
            IsSideEffectFree   = true,
            CloudCompatible    = true,
            Description        = "Fires when Stripe POSTs a webhook event to /webhooks/stripe. Validates the Stripe-Signature header.",
            Settings =
            [
                new SettingDefinition { Name = "webhookSigningSecret", Label = "Webhook Signing Secret", Type = "text",
                    Required = true, IsSecret = true, HelpText = "Stripe Dashboard → Webhooks → Signing secret (whsec_…)." },
                new SettingDefinition { Name = "eventTypeFilter", Label = "Event Type Filter", Type = "text",
                    Required = false, Placeholder = "payment_intent.succeeded",
                    HelpText = "Exact type or wildcard prefix (payment_intent.*). Blank = all events." },
            ],
            OutputsSchema = new Dictionary<string, object?>
            {
                ["eventType"]  = "string",
                ["eventId"]    = "string",
                ["eventData"]  = "object",
                ["liveMode"]   = "boolean",
                ["receivedAt"] = "string — ISO-8601 UTC",
            },
        },
    ];

    /// <summary>
    /// Builds the two settings shared by the API-calling capabilities. It is a method, so each
    /// contract gets its own instances. Each of those contracts concatenates this sequence with its
    /// own fields and materialises the result with ToList, so secretKey and apiBaseUrl come first
    /// in all three forms. The executors read apiBaseUrl and pass it to StripeApiHelper.PostAsync
    /// as the last argument; a missing or blank value reaches the helper as an empty string.
    /// </summary>
    private static IEnumerable<SettingDefinition> ApiKeySetting() =>
    [
        new SettingDefinition
        {
            // Every API-calling executor checks this key first and fails with "Secret Key is
            // required." when it is blank. That check runs before any other validation and before
            // the dry-run shortcut. Unlike apiBaseUrl, this setting is both Required and IsSecret.
            Name     = "secretKey",
            Label    = "Secret Key",
            Type     = "text",
            Required = true,
            IsSecret = true,
            HelpText = "Stripe API secret key (sk_live_… or sk_test_…).",
        },
        new SettingDefinition
        {
            Name = "apiBaseUrl", Label = "API Base URL", Type = "text", Required = false,
            DefaultValue = "https://api.stripe.com",
            HelpText = "Stripe API address; leave empty for https://api.stripe.com.",
        },
    ];
}
