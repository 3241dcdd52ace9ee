/*
 * Declares the "identity" connector and its two action capabilities, Azure AD user invitation and
 * Okta user creation, as static metadata: display text, settings with their labels, types,
 * required and secret flags and defaults, and the shape of each capability's output. The setting
 * names and output keys here are the same strings the executors in IdentityProviders.cs read from
 * node settings and emit in their results. Renaming a key on one side without the other breaks the
 * link between a configured node and its executor.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Business.Identity;

/// <summary>
/// Holds no state. Every member is an expression-bodied override, so the capability list is built
/// anew on each read of Capabilities.
/// </summary>
public sealed class IdentityConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// Must equal the ConnectorId returned by AzureAdInviteUserExecutor and OktaCreateUserExecutor,
    /// which both return "identity".
    /// </summary>
    public override string ConnectorId => "identity";
    public override string DisplayName => "Identity Provisioning";
    public override string Icon => "🔐";
    public override string Color => "#2563eb";
    public override string Description => "Provision user accounts in Azure AD (Microsoft Graph) and Okta for onboarding and access workflows.";
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// The Okta entry marks domain, apiToken, email, firstName and lastName as required and
    /// apiToken as secret. Its timeout default of 15000 matches the executor's own fallback, just
    /// as the Azure entry's 20000 does. The executors repeat the required-value checks on their
    /// own.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new CapabilityContract
        {
            // The defaults for redirectUrl, loginUrl and graphUrl repeat the fallbacks hard-coded
            // in AzureAdInviteUserExecutor, so a node saved without them behaves like one saved
            // with the defaults. The outputs listed are invitedUserEmail, inviteRedeemUrl and ok;
            // dry runs also add a _dryRun flag that is not listed here.
            CapabilityId   = "azureAdInviteUser",
            DisplayName    = "Azure AD — Invite User",
            Icon           = "☁️",
            Color          = "#2563eb",
            Category       = "business",
            CapabilityType = CapabilityType.ActionNode,
            SecurityLevel  = SecurityLevel.Low,
            HasInput       = true,
            HasOutput      = true,
            Description    = "Invites a user to the tenant via Microsoft Graph. Requires an app registration with User.Invite.All.",
            Settings       =
            [
                new() { Name = "tenantId",     Label = "Tenant ID",             Type = "text",   Required = true  },
                new() { Name = "clientId",     Label = "Client ID",             Type = "text",   Required = true  },
                new() { Name = "clientSecret", Label = "Client Secret",         Type = "password", Required = true, IsSecret = true },
                new() { Name = "email",        Label = "User Email",            Type = "text",   Required = true  },
                new() { Name = "displayName",  Label = "Display Name",          Type = "text",   Required = true  },
                new() { Name = "redirectUrl",  Label = "Invite Redirect URL",   Type = "text",   DefaultValue = "https://myapps.microsoft.com", Placeholder = "https://myapps.microsoft.com" },
                new() { Name = "timeoutMs",    Label = "Timeout (ms)",          Type = "number", DefaultValue = "20000" },
                new() { Name = "loginUrl",     Label = "Login Endpoint",        Type = "text",   DefaultValue = "https://login.microsoftonline.com", Placeholder = "https://login.microsoftonline.com" },
                new() { Name = "graphUrl",     Label = "Graph Endpoint",        Type = "text",   DefaultValue = "https://graph.microsoft.com", Placeholder = "https://graph.microsoft.com" }
            ],
            OutputsSchema = new Dictionary<string, object?>
            {
                ["invitedUserEmail"] = "string",
                ["inviteRedeemUrl"]  = "string",
                ["ok"]               = "boolean"
            }
        },
        new CapabilityContract
        {
            CapabilityId   = "oktaCreateUser",
            DisplayName    = "Okta — Create User",
            Icon           = "🔑",
            Color          = "#1a1a1a",
            Category       = "business",
            CapabilityType = CapabilityType.ActionNode,
            SecurityLevel  = SecurityLevel.Low,
            HasInput       = true,
            HasOutput      = true,
            Description    = "Creates a staged user in Okta. Activate separately in Okta admin or via lifecycle policy.",
            Settings       =
            [
                new() { Name = "domain",    Label = "Okta Domain",   Type = "text",     Required = true, Placeholder = "yourcompany.okta.com" },
                new() { Name = "apiToken",  Label = "API Token",     Type = "password", Required = true, IsSecret = true },
                new() { Name = "email",     Label = "Login Email",   Type = "text",     Required = true  },
                new() { Name = "firstName", Label = "First Name",    Type = "text",     Required = true  },
                new() { Name = "lastName",  Label = "Last Name",     Type = "text",     Required = true  },
                new() { Name = "timeoutMs", Label = "Timeout (ms)",  Type = "number",   DefaultValue = "15000" }
            ],
            OutputsSchema = new Dictionary<string, object?>
            {
                ["userId"] = "string",
                ["login"]  = "string",
                ["status"] = "string",
                ["ok"]     = "boolean"
            }
        }
    ];
}
