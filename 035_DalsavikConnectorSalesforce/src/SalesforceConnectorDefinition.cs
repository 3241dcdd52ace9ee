/*
 * Describes the Salesforce connector to the platform: its identity and display metadata, a
 * cloud-execution flag, and three action capabilities (createLead, createCase, updateRecord). Each
 * capability carries its input settings and a descriptive output schema, and every settings list
 * begins with the three connection settings from ConnectionSettings, followed by fields specific
 * to that capability. The setting names here are the exact keys the Salesforce executors read from
 * node settings, and the connector and capability ids match the ones those executors report, so
 * renaming any of them on one side only breaks the pairing. The definition only declares; it
 * builds and sends no requests.
 */
using System.Collections.Generic;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Salesforce;

/// <summary>
/// Salesforce CRM connector definition.
/// Executors read Instance URL, Access Token, and API Version from the node settings at
/// capability dispatch time — the definition itself holds no secrets.
/// </summary>
public sealed class SalesforceConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// Must equal the ConnectorId that each Salesforce executor returns ("salesforce"). It is also
    /// the name of the HTTP client those executors request from the factory.
    /// </summary>
    public override string ConnectorId => "salesforce";
    public override string DisplayName => "Salesforce";
    public override string Icon => "☁️";
    public override string Color => "#00A1E0";
    public override string Description =>
        "Create leads, cases, and update records in Salesforce CRM.";

    /// <summary>
    /// Agrees with CloudCompatible = true on all three capabilities below; the executors take
    /// everything they need from node settings at dispatch time.
    /// </summary>
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// Builds a fresh list of the three connection settings on each call, and each capability
    /// spreads it first into its own Settings, so every capability gets its own copies in the same
    /// order: instanceUrl, accessToken, apiVersion. Only instanceUrl and accessToken are Required,
    /// and the executors also fail the step when either is blank after trimming. apiVersion is
    /// optional with default v59.0; the executors use the same fallback, but only when the setting
    /// is absent or null, so an empty stored value is passed through as empty.
    /// </summary>
    private static IEnumerable<SettingDefinition> ConnectionSettings() =>
    [
        new()
        {
            // Names are used verbatim as lookup keys by the executors' S helper, so a change of
            // spelling or case here leaves the executor reading an absent setting. IsSecret is set
            // on accessToken only.
            Name        = "instanceUrl",
            Label       = "Instance URL",
            Type        = "text",
            Required    = true,
            Placeholder = "https://yourorg.my.salesforce.com",
            HelpText    = "Your Salesforce org's My Domain URL."
        },
        new()
        {
            Name     = "accessToken",
            Label    = "Access Token",
            Type     = "text",
            Required = true,
            IsSecret = true,
            HelpText = "OAuth 2.0 Bearer token. Use a Connected App or Named Credential."
        },
        new()
        {
            Name         = "apiVersion",
            Label        = "API Version",
            Type         = "text",
            Required     = false,
            DefaultValue = "v59.0",
            HelpText     = "Salesforce REST API version (default v59.0)."
        }
    ];

    /// <summary>
    /// Expression-bodied, so each read builds a new list of new contracts; callers should not
    /// expect the same instances across reads. All three entries are Actions that have side
    /// effects, take input, produce output, use SecurityLevel.Standard and sit in category crm.
    /// OutputsSchema values are human-readable type descriptions only. On success the executors
    /// return ok and id for the create capabilities, and ok, recordId and objectType for
    /// updateRecord.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new CapabilityContract
        {
            // Each CapabilityId matches exactly one executor. In the lead settings only lastName
            // and company are Required, and the lead executor checks the same two. The "— none —"
            // leadSource option has value "", which the executor drops, so no LeadSource is sent;
            // "Partner Referral" sends the value "Partner". The case priority and status selects
            // default to Medium and New, the same fallbacks the case executor uses. updateRecord's
            // fieldsJson is Required and must parse to a non-empty JSON object, while
            // extraFieldsJson on the create capabilities is optional.
            CapabilityId       = "createLead",
            DisplayName        = "Create Lead",
            Icon               = "🧲",
            Color              = "#00A1E0",
            Category           = "crm",
            CapabilityType     = CapabilityType.Action,
            SecurityLevel      = SecurityLevel.Standard,
            HasInput           = true,
            HasOutput          = true,
            IsSideEffectFree   = false,
            CloudCompatible    = true,
            Description        = "Creates a new Lead record in Salesforce.",
            Settings           = [..ConnectionSettings(),
            new SettingDefinition { Name = "firstName",     Label = "First Name",     Type = "text", Required = false },
            new SettingDefinition { Name = "lastName",      Label = "Last Name",      Type = "text", Required = true  },
            new SettingDefinition { Name = "company",       Label = "Company",        Type = "text", Required = true  },
            new SettingDefinition { Name = "email",         Label = "Email",          Type = "text", Required = false },
            new SettingDefinition { Name = "phone",         Label = "Phone",          Type = "text", Required = false },
            new SettingDefinition { Name = "leadSource",    Label = "Lead Source",    Type = "select",
                Options =
                [
                    new SettingOption { Value = "",          Label = "— none —"          },
                    new SettingOption { Value = "Web",       Label = "Web"               },
                    new SettingOption { Value = "Phone Inquiry", Label = "Phone Inquiry" },
                    new SettingOption { Value = "Partner",   Label = "Partner Referral"  },
                    new SettingOption { Value = "Purchased List", Label = "Purchased List" },
                    new SettingOption { Value = "Other",     Label = "Other"              }
                ]
            },
            new SettingDefinition { Name = "extraFieldsJson", Label = "Extra Fields (JSON)",
                Type = "textarea", Required = false,
                Placeholder = "{ \"Rating\": \"Hot\", \"Industry\": \"Technology\" }",
                HelpText = "Optional JSON object with any additional Lead fields to set." }],
            OutputsSchema      = new Dictionary<string, object>
            {
                ["ok"]    = "boolean — true when the record was created",
                ["id"]    = "string  — Salesforce Lead ID (18-char)",
                ["errors"] = "array   — Salesforce error objects on failure"
            }
        },
        new CapabilityContract
        {
            CapabilityId       = "createCase",
            DisplayName        = "Create Case",
            Icon               = "🎫",
            Color              = "#00A1E0",
            Category           = "crm",
            CapabilityType     = CapabilityType.Action,
            SecurityLevel      = SecurityLevel.Standard,
            HasInput           = true,
            HasOutput          = true,
            IsSideEffectFree   = false,
            CloudCompatible    = true,
            Description        = "Opens a new Case (support ticket) in Salesforce.",
            Settings           = [..ConnectionSettings(),
            new SettingDefinition { Name = "subject",     Label = "Subject",     Type = "text",     Required = true  },
            new SettingDefinition { Name = "description", Label = "Description", Type = "textarea", Required = false },
            new SettingDefinition { Name = "accountId",   Label = "Account ID",  Type = "text",     Required = false,
                HelpText = "18-char Salesforce Account ID to associate this case with." },
            new SettingDefinition { Name = "contactId",   Label = "Contact ID",  Type = "text",     Required = false,
                HelpText = "18-char Salesforce Contact ID." },
            new SettingDefinition { Name = "priority",    Label = "Priority",    Type = "select",   Options =
                [
                    new SettingOption { Value = "Low",    Label = "Low"    },
                    new SettingOption { Value = "Medium", Label = "Medium" },
                    new SettingOption { Value = "High",   Label = "High"   }
                ], DefaultValue = "Medium" },
            new SettingDefinition { Name = "status",      Label = "Status",      Type = "select",   Options =
                [
                    new SettingOption { Value = "New",       Label = "New"       },
                    new SettingOption { Value = "Working",   Label = "Working"   },
                    new SettingOption { Value = "Escalated", Label = "Escalated" }
                ], DefaultValue = "New" },
            new SettingDefinition { Name = "extraFieldsJson", Label = "Extra Fields (JSON)",
                Type = "textarea", Required = false,
                Placeholder = "{ \"Origin\": \"Web\", \"Type\": \"Question\" }",
                HelpText = "Optional JSON object with additional Case fields." }],
            OutputsSchema      = new Dictionary<string, object>
            {
                ["ok"]    = "boolean — true when the case was created",
                ["id"]    = "string  — Salesforce Case ID",
                ["errors"] = "array   — Salesforce error objects on failure"
            }
        },
        new CapabilityContract
        {
            CapabilityId       = "updateRecord",
            DisplayName        = "Update Record",
            Icon               = "✏️",
            Color              = "#00A1E0",
            Category           = "crm",
            CapabilityType     = CapabilityType.Action,
            SecurityLevel      = SecurityLevel.Standard,
            HasInput           = true,
            HasOutput          = true,
            IsSideEffectFree   = false,
            CloudCompatible    = true,
            Description        = "Updates any Salesforce SObject record by ID (PATCH).",
            Settings           = [..ConnectionSettings(),
            new SettingDefinition { Name = "objectType", Label = "Object Type", Type = "text",     Required = true,
                Placeholder = "Lead",
                HelpText = "Salesforce API object name: Lead, Contact, Account, Case, Opportunity, etc." },
            new SettingDefinition { Name = "recordId",   Label = "Record ID",   Type = "text",     Required = true,
                Placeholder = "00Q5g00000AbCdEAA1",
                HelpText = "18-character Salesforce record ID." },
            new SettingDefinition { Name = "fieldsJson", Label = "Fields to Update (JSON)",
                Type = "textarea", Required = true,
                Placeholder = "{ \"Status\": \"Contacted\", \"Rating\": \"Hot\" }",
                HelpText = "JSON object — keys are the Salesforce API field names." }],
            OutputsSchema      = new Dictionary<string, object>
            {
                ["ok"]         = "boolean — true when the record was updated (HTTP 204)",
                ["recordId"]   = "string  — the updated record ID (echoed back)",
                ["objectType"] = "string  — the updated object type (echoed back)"
            }
        }
    ];
}
