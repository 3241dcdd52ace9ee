/*
 * Declares the HubSpot connector for the connector catalog. It sets the connector's identity and
 * display metadata, and lists three CRM write capabilities: create contact, create deal and update
 * contact. Each capability names the settings a node must supply and the output keys it reports.
 * Every capability's settings start with the two shared authentication settings from AuthSetting
 * and then add their own fields, and the two create capabilities end with the shared
 * extra-properties field. Setting names here are the exact keys executors read from a node's
 * settings. The create-contact executor, for example, looks up email, firstName and lifecycleStage
 * by these names, so renaming one breaks that lookup.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.HubSpot;

/// <summary>
/// Holds no state and makes no calls; executors that report the same connector and capability IDs
/// do the work, as HubSpotCreateContactExecutor does for createContact.
/// </summary>
public sealed class HubSpotConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// Must equal the ConnectorId returned by the HubSpot executors; the create-contact executor
    /// returns the same "hubspot" value.
    /// </summary>
    public override string ConnectorId  => "hubspot";
    public override string DisplayName  => "HubSpot";
    public override string Icon         => "🟠";
    public override string Color        => "#FF7A59";
    public override string Description  =>
        "Create contacts and deals, and update contact properties in HubSpot CRM.";
    /// <summary>
    /// Every capability below also sets CloudCompatible to true, so the connector-level flag and
    /// the per-capability flags agree.
    /// </summary>
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// Because this getter is expression-bodied, each read of Capabilities builds a fresh list with
    /// fresh setting objects, so changing a returned SettingDefinition does not affect later reads.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities => [

        new CapabilityContract
        {
            // HubSpotCreateContactExecutor reads the settings under this ID. It requires
            // accessToken and email, and maps the camelCase names to HubSpot's lowercase property
            // names (firstName becomes firstname, lifecycleStage becomes lifecyclestage). It
            // leaves out any blank field, so the lifecycle select's "— default —" option, whose
            // value is empty, sends no lifecyclestage property at all.
            CapabilityId      = "createContact",
            DisplayName       = "Create Contact",
            Icon              = "👤",
            Color             = "#FF7A59",
            Category          = "crm",
            CapabilityType    = CapabilityType.Actuator,
            SecurityLevel     = SecurityLevel.Standard,
            HasInput          = true,
            HasOutput         = true,
            IsSideEffectFree  = false,
            CloudCompatible   = true,
            Description       = "Creates a new Contact in HubSpot CRM.",
            Settings          = AuthSetting()
                .Concat([
                    new SettingDefinition { Name = "email",     Label = "Email",      Type = "text", Required = true,  HelpText = "Primary identifier — HubSpot deduplicates contacts by email." },
                    new SettingDefinition { Name = "firstName", Label = "First Name", Type = "text" },
                    new SettingDefinition { Name = "lastName",  Label = "Last Name",  Type = "text" },
                    new SettingDefinition { Name = "phone",     Label = "Phone",      Type = "text" },
                    new SettingDefinition { Name = "company",   Label = "Company",    Type = "text" },
                    new SettingDefinition { Name = "website",   Label = "Website",    Type = "text" },
                    new SettingDefinition
                    {
                        Name     = "lifecycleStage", Label = "Lifecycle Stage", Type = "select",
                        Options  =
                        [
                            new SettingOption { Value = "",                    Label = "— default —" },
                            new SettingOption { Value = "subscriber",          Label = "Subscriber" },
                            new SettingOption { Value = "lead",                Label = "Lead" },
                            new SettingOption { Value = "marketingqualifiedlead", Label = "MQL" },
                            new SettingOption { Value = "salesqualifiedlead",  Label = "SQL" },
                            new SettingOption { Value = "opportunity",         Label = "Opportunity" },
                            new SettingOption { Value = "customer",            Label = "Customer" },
                        ]
                    },
                    ExtraPropertiesSetting(),
                ])
                .ToList(),
            OutputsSchema = new Dictionary<string, object>
            {
                ["ok"]         = "boolean — true when the contact was created",
                ["id"]         = "string  — HubSpot Contact ID",
                ["properties"] = "object  — full properties object returned by HubSpot",
            }
        },

        new CapabilityContract
        {
            CapabilityId      = "createDeal",
            DisplayName       = "Create Deal",
            Icon              = "💼",
            Color             = "#FF7A59",
            Category          = "crm",
            CapabilityType    = CapabilityType.Actuator,
            SecurityLevel     = SecurityLevel.Standard,
            HasInput          = true,
            HasOutput         = true,
            IsSideEffectFree  = false,
            CloudCompatible   = true,
            Description       = "Creates a new Deal in HubSpot CRM and optionally associates it with a contact.",
            Settings          = AuthSetting()
                .Concat([
                    new SettingDefinition { Name = "dealName",  Label = "Deal Name",  Type = "text", Required = true },
                    new SettingDefinition
                    {
                        Name         = "dealStage",
                        Label        = "Deal Stage",
                        Type         = "text",
                        Required     = true,
                        Placeholder  = "appointmentscheduled",
                        HelpText    = "HubSpot internal stage ID from your pipeline settings."
                    },
                    new SettingDefinition
                    {
                        Name         = "pipeline",
                        Label        = "Pipeline",
                        Type         = "text",
                        Required     = false,
                        DefaultValue = "default",
                        HelpText    = "Pipeline ID. Leave blank to use the default pipeline."
                    },
                    new SettingDefinition { Name = "amount",    Label = "Amount",    Type = "number", Required = false, HelpText = "Deal value (currency defined in HubSpot account settings)." },
                    new SettingDefinition
                    {
                        Name         = "closeDate",
                        Label        = "Close Date",
                        Type         = "text",
                        Required     = false,
                        Placeholder  = "2025-12-31",
                        HelpText    = "Expected close date in YYYY-MM-DD format."
                    },
                    new SettingDefinition
                    {
                        Name         = "associatedContactId",
                        Label        = "Associated Contact ID",
                        Type         = "text",
                        Required     = false,
                        HelpText    = "HubSpot Contact ID to associate this deal with."
                    },
                    ExtraPropertiesSetting(),
                ])
                .ToList(),
            OutputsSchema = new Dictionary<string, object>
            {
                ["ok"]         = "boolean — true when the deal was created",
                ["id"]         = "string  — HubSpot Deal ID",
                ["properties"] = "object  — full properties object returned by HubSpot",
            }
        },

        new CapabilityContract
        {
            CapabilityId      = "updateContact",
            DisplayName       = "Update Contact",
            Icon              = "✏️",
            Color             = "#FF7A59",
            Category          = "crm",
            CapabilityType    = CapabilityType.Actuator,
            SecurityLevel     = SecurityLevel.Standard,
            HasInput          = true,
            HasOutput         = true,
            IsSideEffectFree  = false,
            CloudCompatible   = true,
            Description       = "Updates properties on an existing HubSpot Contact by ID or email.",
            Settings          = AuthSetting()
                .Concat([
                    new SettingDefinition
                    {
                        // Selects how contactId is to be read: with the default "id" it is a
                        // numeric Contact ID, with "email" it is an email address, and the two
                        // settings must agree. Unlike the create capabilities, updateContact takes
                        // its property changes from the required propertiesJson object and has no
                        // extra-properties field.
                        Name        = "lookupBy",
                        Label       = "Lookup By",
                        Type        = "select",
                        Options     =
                        [
                            new SettingOption { Value = "id",    Label = "Contact ID" },
                            new SettingOption { Value = "email", Label = "Email"      },
                        ],
                        DefaultValue = "id"
                    },
                    new SettingDefinition { Name = "contactId", Label = "Contact ID / Email", Type = "text", Required = true, HelpText = "HubSpot numeric Contact ID, or the contact's email address (match Lookup By)." },
                    new SettingDefinition
                    {
                        Name         = "propertiesJson",
                        Label        = "Properties (JSON)",
                        Type         = "textarea",
                        Required     = true,
                        Placeholder  = "{ \"lifecyclestage\": \"customer\", \"hs_lead_status\": \"CONNECTED\" }",
                        HelpText    = "JSON object — keys are HubSpot internal property names."
                    },
                ])
                .ToList(),
            OutputsSchema = new Dictionary<string, object>
            {
                ["ok"]         = "boolean — true when the contact was updated",
                ["id"]         = "string  — HubSpot Contact ID",
                ["properties"] = "object  — updated properties object returned by HubSpot",
            }
        },
    ];

    /// <summary>
    /// Shared by all three capabilities and always placed first in their settings. It returns new
    /// instances on each call, so no two capabilities share a SettingDefinition object. accessToken
    /// is the only required and secret field here. The create-contact executor replaces its HTTP
    /// client's base address with apiBaseUrl only when the node gives a non-blank value.
    /// </summary>
    private static IEnumerable<SettingDefinition> AuthSetting() =>
    [
        new SettingDefinition
        {
            // The create-contact executor rejects a blank or whitespace-only token with "Access
            // Token is required." before any other check, including the email check.
            Name     = "accessToken",
            Label    = "Access Token",
            Type     = "text",
            Required = true,
            IsSecret = true,
            HelpText = "HubSpot Private App access token (Settings → Integrations → Private Apps)."
        },
        new SettingDefinition
        {
            Name         = "apiBaseUrl",
            Label        = "API Base URL",
            Type         = "text",
            DefaultValue = "https://api.hubapi.com",
            HelpText     = "Optional; the HubSpot API address."
        },
    ];

    /// <summary>
    /// Appended as the last setting of createContact and createDeal only. The create-contact
    /// executor hands this raw text, together with the fields it has already built, to
    /// HubSpotApiHelper.MergeExtraProperties. When the merge does not succeed, it fails the step
    /// with the helper's message.
    /// </summary>
    private static SettingDefinition ExtraPropertiesSetting() => new()
    {
        Name        = "extraPropertiesJson",
        Label       = "Extra Properties (JSON)",
        Type        = "textarea",
        Required    = false,
        Placeholder = "{ \"hs_lead_status\": \"NEW\", \"industry\": \"Technology\" }",
        HelpText   = "Optional JSON object with any additional HubSpot property names and values."
    };
}
