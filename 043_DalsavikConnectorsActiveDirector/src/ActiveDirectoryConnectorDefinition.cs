/*
 * Declares the Active Directory connector's fixed metadata and its catalog of sixteen capability
 * contracts: six Standard actions flagged side-effect-free, eight Admin actions, and two polling
 * triggers. Each contract pairs an identifier, display data and a security level with the settings
 * a user fills in, plus a schema naming the type of each output key. Most settings lists take the
 * shared ActiveDirectoryCapabilitySettings.Connection list and append fields specific to that
 * capability. searchUsers and searchGroups use ActiveDirectoryCapabilitySettings.Search instead.
 * The class only describes what can be invoked and with which inputs; it runs no directory
 * operations itself.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.ActiveDirectory;

/// <summary>
/// Sealed subclass of DeviceConnectorDefinition that only overrides read-only properties. It has no
/// fields and no constructor logic, so every value it reports comes from literals written in its
/// getters.
/// </summary>
public sealed class ActiveDirectoryConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// Machine identifier for the connector, in camelCase like every CapabilityId below. It is a
    /// literal returned on each read, so renaming it changes the key this connector reports for
    /// itself.
    /// </summary>
    public override string ConnectorId => "activeDirectory";
    /// <summary>
    /// Human-readable name, kept separate from ConnectorId so the shown label can differ from the
    /// identifier.
    /// </summary>
    public override string DisplayName => "Active Directory";
    /// <summary>
    /// Single emoji used as the connector icon. Each capability below carries its own emoji Icon;
    /// createUser and addUserToGroup share one, as do the two triggers.
    /// </summary>
    public override string Icon => "🏢";
    /// <summary>
    /// Colour as a six-digit hexadecimal RGB string with a leading hash, in the usual CSS notation.
    /// </summary>
    public override string Color => "#2563eb";
    /// <summary>
    /// Connector-level summary. Only authenticateUser and the two triggers set their own
    /// Description; the other capabilities carry only display names.
    /// </summary>
    public override string Description => "Search and manage Microsoft Active Directory users and groups on-prem.";
    /// <summary>
    /// Reported as false, matching every capability below, since each one sets CloudCompatible =
    /// false. A change to cloud support needs this flag and the affected entries to be edited
    /// together so they do not disagree.
    /// </summary>
    public override bool SupportsCloudExecution => false;

    /// <summary>
    /// Expression-bodied property, so every read evaluates the collection expression again and
    /// returns a new list. Each Concat(...).ToArray() builds a new array that keeps the shared
    /// connection settings first, followed by the extra fields in the order written. The entries
    /// follow a fixed order: testConnection through authenticateUser are Standard with
    /// IsSideEffectFree = true, enableUser through createGroup are Admin and leave IsSideEffectFree
    /// unset, and userChanged and groupChanged come last. The triggers set HasInput = false and
    /// HasOutput = true, and they default pollIntervalSeconds to the string "60".
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new CapabilityContract
        {
            // testConnection is the only capability whose Settings is the Connection list on its
            // own. Its schema has a single ok boolean, and enableUser, disableUser,
            // addUserToGroup, removeUserFromGroup and moveUser report that same lone key. Schemas
            // map each key to a type-name string: boolean, number, array, object or string.
            // createUser marks only sAMAccountName and password as Required, and leaves userDn, cn
            // and parentOu all optional. createGroup marks none of its extra fields Required, and
            // its groupType default is given as a numeric string. IsSecret is set only on
            // userPassword and password.
            CapabilityId = "testConnection",
            DisplayName = "Test Connection",
            Icon = "🔌",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = Core.Connectors.SecurityLevel.Standard,
            CloudCompatible = false,
            IsSideEffectFree = true,
            Settings = ActiveDirectoryCapabilitySettings.Connection,
            OutputsSchema = new Dictionary<string, object?>
            {
                ["ok"] = "boolean"
            }
        },
        new CapabilityContract
        {
            CapabilityId = "searchUsers",
            DisplayName = "Search Users",
            Icon = "👤",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = Core.Connectors.SecurityLevel.Standard,
            CloudCompatible = false,
            IsSideEffectFree = true,
            Settings = ActiveDirectoryCapabilitySettings.Search,
            OutputsSchema = new Dictionary<string, object?>
            {
                ["totalFound"] = "number",
                ["entries"] = "array"
            }
        },
        new CapabilityContract
        {
            CapabilityId = "getUser",
            DisplayName = "Get User",
            Icon = "📄",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = Core.Connectors.SecurityLevel.Standard,
            CloudCompatible = false,
            IsSideEffectFree = true,
            Settings = ActiveDirectoryCapabilitySettings.Connection.Concat(
            [
                new SettingDefinition { Name = "userDn", Label = "User DN", Type = "text", Required = true },
                new SettingDefinition { Name = "attributes", Label = "Attributes (comma-separated)", Type = "text" },
            ]).ToArray(),
            OutputsSchema = new Dictionary<string, object?>
            {
                ["found"] = "boolean",
                ["user"] = "object"
            }
        },
        new CapabilityContract
        {
            CapabilityId = "searchGroups",
            DisplayName = "Search Groups",
            Icon = "👥",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = Core.Connectors.SecurityLevel.Standard,
            CloudCompatible = false,
            IsSideEffectFree = true,
            Settings = ActiveDirectoryCapabilitySettings.Search,
            OutputsSchema = new Dictionary<string, object?>
            {
                ["totalFound"] = "number",
                ["entries"] = "array"
            }
        },
        new CapabilityContract
        {
            CapabilityId = "getGroupMembers",
            DisplayName = "Get Group Members",
            Icon = "📋",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = Core.Connectors.SecurityLevel.Standard,
            CloudCompatible = false,
            IsSideEffectFree = true,
            Settings = ActiveDirectoryCapabilitySettings.Connection.Concat(
            [
                new SettingDefinition { Name = "groupDn", Label = "Group DN", Type = "text", Required = true },
            ]).ToArray(),
            OutputsSchema = new Dictionary<string, object?>
            {
                ["totalFound"] = "number",
                ["members"] = "array"
            }
        },
        new CapabilityContract
        {
            CapabilityId = "authenticateUser",
            DisplayName = "Authenticate User",
            Icon = "🔐",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = Core.Connectors.SecurityLevel.Standard,
            CloudCompatible = false,
            IsSideEffectFree = true,
            Description = "Validates user credentials (UPN, sAMAccountName@domain, or DN).",
            Settings = ActiveDirectoryCapabilitySettings.Connection.Concat(
            [
                new SettingDefinition { Name = "userIdentity", Label = "User identity (UPN or DN)", Type = "text", Required = true },
                new SettingDefinition { Name = "userPassword", Label = "Password", Type = "text", Required = true, IsSecret = true },
            ]).ToArray(),
            OutputsSchema = new Dictionary<string, object?>
            {
                ["authenticated"] = "boolean",
                ["error"] = "string"
            }
        },
        new CapabilityContract
        {
            CapabilityId = "enableUser",
            DisplayName = "Enable User",
            Icon = "✅",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = Core.Connectors.SecurityLevel.Admin,
            CloudCompatible = false,
            Settings = ActiveDirectoryCapabilitySettings.Connection.Concat(
            [
                new SettingDefinition { Name = "userDn", Label = "User DN", Type = "text", Required = true },
            ]).ToArray(),
            OutputsSchema = new Dictionary<string, object?>
            {
                ["ok"] = "boolean"
            }
        },
        new CapabilityContract
        {
            CapabilityId = "disableUser",
            DisplayName = "Disable User",
            Icon = "🚫",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = Core.Connectors.SecurityLevel.Admin,
            CloudCompatible = false,
            Settings = ActiveDirectoryCapabilitySettings.Connection.Concat(
            [
                new SettingDefinition { Name = "userDn", Label = "User DN", Type = "text", Required = true },
            ]).ToArray(),
            OutputsSchema = new Dictionary<string, object?>
            {
                ["ok"] = "boolean"
            }
        },
        new CapabilityContract
        {
            CapabilityId = "addUserToGroup",
            DisplayName = "Add User to Group",
            Icon = "➕",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = Core.Connectors.SecurityLevel.Admin,
            CloudCompatible = false,
            Settings = ActiveDirectoryCapabilitySettings.Connection.Concat(
            [
                new SettingDefinition { Name = "groupDn", Label = "Group DN", Type = "text", Required = true },
                new SettingDefinition { Name = "userDn", Label = "User DN", Type = "text", Required = true },
            ]).ToArray(),
            OutputsSchema = new Dictionary<string, object?>
            {
                ["ok"] = "boolean"
            }
        },
        new CapabilityContract
        {
            CapabilityId = "removeUserFromGroup",
            DisplayName = "Remove User from Group",
            Icon = "➖",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = Core.Connectors.SecurityLevel.Admin,
            CloudCompatible = false,
            Settings = ActiveDirectoryCapabilitySettings.Connection.Concat(
            [
                new SettingDefinition { Name = "groupDn", Label = "Group DN", Type = "text", Required = true },
                new SettingDefinition { Name = "userDn", Label = "User DN", Type = "text", Required = true },
            ]).ToArray(),
            OutputsSchema = new Dictionary<string, object?>
            {
                ["ok"] = "boolean"
            }
        },
        new CapabilityContract
        {
            CapabilityId = "createUser",
            DisplayName = "Create User",
            Icon = "➕",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = Core.Connectors.SecurityLevel.Admin,
            CloudCompatible = false,
            Settings = ActiveDirectoryCapabilitySettings.Connection.Concat(
            [
                new SettingDefinition { Name = "userDn", Label = "User DN (or use cn + parentOu)", Type = "text" },
                new SettingDefinition { Name = "cn", Label = "Common name", Type = "text" },
                new SettingDefinition { Name = "parentOu", Label = "Parent OU", Type = "text" },
                new SettingDefinition { Name = "sAMAccountName", Label = "sAMAccountName", Type = "text", Required = true },
                new SettingDefinition { Name = "password", Label = "Initial password", Type = "text", Required = true, IsSecret = true },
                new SettingDefinition { Name = "userPrincipalName", Label = "User principal name (UPN)", Type = "text" },
                new SettingDefinition { Name = "displayName", Label = "Display name", Type = "text" },
                new SettingDefinition { Name = "mail", Label = "Email", Type = "text" },
            ]).ToArray(),
            OutputsSchema = new Dictionary<string, object?>
            {
                ["ok"] = "boolean",
                ["userDn"] = "string"
            }
        },
        new CapabilityContract
        {
            CapabilityId = "updateUser",
            DisplayName = "Update User",
            Icon = "✏️",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = Core.Connectors.SecurityLevel.Admin,
            CloudCompatible = false,
            Settings = ActiveDirectoryCapabilitySettings.Connection.Concat(
            [
                new SettingDefinition { Name = "userDn", Label = "User DN", Type = "text", Required = true },
                new SettingDefinition { Name = "attributesJson", Label = "Attributes to replace (JSON)", Type = "textarea", Required = true },
            ]).ToArray(),
            OutputsSchema = new Dictionary<string, object?>
            {
                ["ok"] = "boolean",
                ["userDn"] = "string"
            }
        },
        new CapabilityContract
        {
            CapabilityId = "moveUser",
            DisplayName = "Move User",
            Icon = "📦",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = Core.Connectors.SecurityLevel.Admin,
            CloudCompatible = false,
            Settings = ActiveDirectoryCapabilitySettings.Connection.Concat(
            [
                new SettingDefinition { Name = "userDn", Label = "User DN", Type = "text", Required = true },
                new SettingDefinition { Name = "newParentDn", Label = "New parent OU DN", Type = "text", Required = true },
                new SettingDefinition { Name = "newCn", Label = "New CN (optional rename)", Type = "text" },
            ]).ToArray(),
            OutputsSchema = new Dictionary<string, object?>
            {
                ["ok"] = "boolean"
            }
        },
        new CapabilityContract
        {
            CapabilityId = "createGroup",
            DisplayName = "Create Group",
            Icon = "🆕",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = Core.Connectors.SecurityLevel.Admin,
            CloudCompatible = false,
            Settings = ActiveDirectoryCapabilitySettings.Connection.Concat(
            [
                new SettingDefinition { Name = "groupDn", Label = "Group DN (or use cn + parentOu)", Type = "text" },
                new SettingDefinition { Name = "cn", Label = "Common name", Type = "text" },
                new SettingDefinition { Name = "parentOu", Label = "Parent OU", Type = "text" },
                new SettingDefinition { Name = "description", Label = "Description", Type = "text" },
                new SettingDefinition { Name = "groupType", Label = "groupType (default global security)", Type = "number", DefaultValue = "-2147483646" },
            ]).ToArray(),
            OutputsSchema = new Dictionary<string, object?>
            {
                ["ok"] = "boolean",
                ["groupDn"] = "string"
            }
        },
        new CapabilityContract
        {
            CapabilityId = "userChanged",
            DisplayName = "User Changed",
            Icon = "🔔",
            Category = "trigger",
            CapabilityType = CapabilityType.Trigger,
            SecurityLevel = Core.Connectors.SecurityLevel.Standard,
            CloudCompatible = false,
            HasInput = false,
            HasOutput = true,
            Description = "Triggers when AD users change (polling whenChanged).",
            Settings = ActiveDirectoryCapabilitySettings.Connection.Concat(
            [
                new SettingDefinition { Name = "searchBase", Label = "Search base", Type = "text" },
                new SettingDefinition { Name = "ldapFilter", Label = "Extra LDAP filter (optional)", Type = "text" },
                new SettingDefinition { Name = "pollIntervalSeconds", Label = "Poll interval (seconds)", Type = "number", DefaultValue = "60" },
            ]).ToArray(),
            OutputsSchema = new Dictionary<string, object?>
            {
                ["user"] = "object",
                ["timestamp"] = "string"
            }
        },
        new CapabilityContract
        {
            CapabilityId = "groupChanged",
            DisplayName = "Group Changed",
            Icon = "🔔",
            Category = "trigger",
            CapabilityType = CapabilityType.Trigger,
            SecurityLevel = Core.Connectors.SecurityLevel.Standard,
            CloudCompatible = false,
            HasInput = false,
            HasOutput = true,
            Description = "Triggers when AD groups change (polling whenChanged).",
            Settings = ActiveDirectoryCapabilitySettings.Connection.Concat(
            [
                new SettingDefinition { Name = "searchBase", Label = "Search base", Type = "text" },
                new SettingDefinition { Name = "ldapFilter", Label = "Extra LDAP filter (optional)", Type = "text" },
                new SettingDefinition { Name = "pollIntervalSeconds", Label = "Poll interval (seconds)", Type = "number", DefaultValue = "60" },
            ]).ToArray(),
            OutputsSchema = new Dictionary<string, object?>
            {
                ["group"] = "object",
                ["timestamp"] = "string"
            }
        },
    ];
}
