/*
 * Describes an LDAP connector to the core connector framework purely as data. The class overrides
 * the base definition's metadata properties and returns sixteen capability contracts: fifteen
 * actions and one polling trigger. It has no execution logic of its own. Each contract's settings
 * start from a shared group in LdapCapabilitySettings (Connection, Search, LockSettings or
 * WriteConnection), and capability-specific fields are appended with Concat and ToArray, so the
 * shared fields always come first. Read-only capabilities are flagged side-effect free, writes are
 * raised to the Moderate security level, and every capability is marked not cloud compatible.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.Ldap;

/// <summary>
/// The class is sealed, so its overrides are final. Every property is expression-bodied, so each
/// getter rebuilds its value on every read instead of caching it. The class holds no fields and no
/// state.
/// </summary>
public sealed class LdapConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// This machine identifier is kept separate from the human-facing DisplayName on the next line.
    /// Editing the label leaves it alone, while editing this string changes the identity the
    /// definition reports.
    /// </summary>
    public override string     ConnectorId           => "ldap";
    public override string     DisplayName           => "LDAP";
    /// <summary>
    /// Icon is an emoji string rather than a file or resource path, the same convention each
    /// capability's Icon follows below.
    /// </summary>
    public override string     Icon                  => "🗂️";
    /// <summary>
    /// Color is a six-digit hex RGB string with a leading hash.
    /// </summary>
    public override string     Color                 => "#0d9488";
    /// <summary>
    /// Description is the only nullable string among these overrides. Its text names server
    /// families, but nothing in this class checks which server it talks to.
    /// </summary>
    public override string? Description       => "Search LDAP directories, look up entries, and validate credentials (OpenLDAP, 389 DS, generic LDAP).";
    /// <summary>
    /// This connector-wide false is matched by CloudCompatible = false on each of the sixteen
    /// contracts below. Letting one capability run in the cloud would mean changing both this flag
    /// and that contract's own CloudCompatible, or the two values would disagree.
    /// </summary>
    public override bool       SupportsCloudExecution => false;

    /// <summary>
    /// Because the property is expression-bodied, the list, every CapabilityContract and every
    /// Concat result are allocated anew on each read. Concat does not modify the shared
    /// LdapCapabilitySettings arrays; it yields a new sequence that ToArray copies. search,
    /// searchUsers and searchGroups share the same Settings and OutputsSchema and differ only in
    /// CapabilityId, DisplayName and Icon, with search alone having a Description. OutputsSchema
    /// maps each output name to a type name string such as boolean, number, array, object or
    /// string. Write capabilities set SecurityLevel.Moderate and leave IsSideEffectFree unset,
    /// unlike the read-only ones, which set it to true.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new()
        {
            // testConnection takes only the shared Connection settings and reports a single
            // boolean, ok. Several patterns below matter when editing. authenticateUser's
            // userPassword is the only setting defined in this file flagged IsSecret. createUser
            // requires attributesJson while createGroup does not. objectClasses defaults are
            // comma-separated strings; for example, top,groupOfNames names two classes. enableUser
            // and disableUser build on LockSettings, and the two group-membership actions build on
            // WriteConnection instead of Connection. The entryChanged trigger sets HasInput false
            // and HasOutput true. Its pollIntervalSeconds default is the string 60, since
            // DefaultValue holds text even for number-typed settings.
            CapabilityId = "testConnection", DisplayName = "Test Connection", Icon = "🔌",
            Category = "integration", CapabilityType = CapabilityType.Action, SecurityLevel = SecurityLevel.ReadOnly,
            CloudCompatible = false, IsSideEffectFree = true,
            Settings = LdapCapabilitySettings.Connection,
            OutputsSchema = new() { ["ok"] = "boolean" }
        },
        new()
        {
            CapabilityId = "search", DisplayName = "LDAP Search", Icon = "🔍",
            Category = "integration", CapabilityType = CapabilityType.Action, SecurityLevel = SecurityLevel.ReadOnly,
            CloudCompatible = false, IsSideEffectFree = true,
            Description = "Runs an LDAP search with a custom filter.",
            Settings = LdapCapabilitySettings.Search,
            OutputsSchema = new() { ["totalFound"] = "number", ["entries"] = "array" }
        },
        new()
        {
            CapabilityId = "getEntry", DisplayName = "Get Entry", Icon = "📄",
            Category = "integration", CapabilityType = CapabilityType.Action, SecurityLevel = SecurityLevel.ReadOnly,
            CloudCompatible = false, IsSideEffectFree = true,
            Description = "Reads a single LDAP entry by distinguished name.",
            Settings = LdapCapabilitySettings.Connection.Concat(
            [
                new SettingDefinition { Name = "distinguishedName", Label = "Distinguished name (DN)", Type = "text", Required = true },
                new SettingDefinition { Name = "attributes", Label = "Attributes (comma-separated)", Type = "text" },
            ]).ToArray(),
            OutputsSchema = new() { ["found"] = "boolean", ["entry"] = "object" }
        },
        new()
        {
            CapabilityId = "searchUsers", DisplayName = "Search Users", Icon = "👤",
            Category = "integration", CapabilityType = CapabilityType.Action, SecurityLevel = SecurityLevel.ReadOnly,
            CloudCompatible = false, IsSideEffectFree = true,
            Settings = LdapCapabilitySettings.Search,
            OutputsSchema = new() { ["totalFound"] = "number", ["entries"] = "array" }
        },
        new()
        {
            CapabilityId = "searchGroups", DisplayName = "Search Groups", Icon = "👥",
            Category = "integration", CapabilityType = CapabilityType.Action, SecurityLevel = SecurityLevel.ReadOnly,
            CloudCompatible = false, IsSideEffectFree = true,
            Settings = LdapCapabilitySettings.Search,
            OutputsSchema = new() { ["totalFound"] = "number", ["entries"] = "array" }
        },
        new()
        {
            CapabilityId = "getGroupMembers", DisplayName = "Get Group Members", Icon = "📋",
            Category = "integration", CapabilityType = CapabilityType.Action, SecurityLevel = SecurityLevel.ReadOnly,
            CloudCompatible = false, IsSideEffectFree = true,
            Settings = LdapCapabilitySettings.Connection.Concat(
            [
                new SettingDefinition { Name = "groupDn", Label = "Group DN", Type = "text", Required = true },
                new SettingDefinition { Name = "attributes", Label = "Member attributes (comma-separated)", Type = "text" },
            ]).ToArray(),
            OutputsSchema = new() { ["totalFound"] = "number", ["members"] = "array" }
        },
        new()
        {
            CapabilityId = "authenticateUser", DisplayName = "Authenticate User", Icon = "🔐",
            Category = "integration", CapabilityType = CapabilityType.Action, SecurityLevel = SecurityLevel.ReadOnly,
            CloudCompatible = false, IsSideEffectFree = true,
            Description = "Validates credentials by binding with the user's DN and password.",
            Settings = LdapCapabilitySettings.Connection.Concat(
            [
                new SettingDefinition { Name = "userDn", Label = "User DN", Type = "text", Required = true },
                new SettingDefinition { Name = "userPassword", Label = "User password", Type = "text", Required = true, IsSecret = true },
            ]).ToArray(),
            OutputsSchema = new() { ["authenticated"] = "boolean", ["error"] = "string" }
        },
        new()
        {
            CapabilityId = "createUser", DisplayName = "Create User", Icon = "➕",
            Category = "integration", CapabilityType = CapabilityType.Action, SecurityLevel = SecurityLevel.Moderate,
            CloudCompatible = false,
            Settings = LdapCapabilitySettings.Connection.Concat(
            [
                new SettingDefinition { Name = "entryDn", Label = "Entry DN", Type = "text", Required = true },
                new SettingDefinition { Name = "objectClasses", Label = "Object classes (comma-separated)", Type = "text", DefaultValue = "top,person,organizationalPerson,inetOrgPerson" },
                new SettingDefinition { Name = "attributesJson", Label = "Attributes (JSON)", Type = "textarea", Required = true },
            ]).ToArray(),
            OutputsSchema = new() { ["ok"] = "boolean", ["entryDn"] = "string" }
        },
        new()
        {
            CapabilityId = "updateUser", DisplayName = "Update User", Icon = "✏️",
            Category = "integration", CapabilityType = CapabilityType.Action, SecurityLevel = SecurityLevel.Moderate,
            CloudCompatible = false,
            Settings = LdapCapabilitySettings.Connection.Concat(
            [
                new SettingDefinition { Name = "entryDn", Label = "Entry DN", Type = "text", Required = true },
                new SettingDefinition { Name = "attributesJson", Label = "Attributes to replace (JSON)", Type = "textarea", Required = true },
            ]).ToArray(),
            OutputsSchema = new() { ["ok"] = "boolean", ["entryDn"] = "string" }
        },
        new()
        {
            CapabilityId = "moveEntry", DisplayName = "Move Entry", Icon = "📦",
            Category = "integration", CapabilityType = CapabilityType.Action, SecurityLevel = SecurityLevel.Moderate,
            CloudCompatible = false,
            Settings = LdapCapabilitySettings.Connection.Concat(
            [
                new SettingDefinition { Name = "entryDn", Label = "Entry DN", Type = "text", Required = true },
                new SettingDefinition { Name = "newParentDn", Label = "New parent DN", Type = "text", Required = true },
                new SettingDefinition { Name = "newRdn", Label = "New RDN (optional)", Type = "text" },
            ]).ToArray(),
            OutputsSchema = new() { ["ok"] = "boolean" }
        },
        new()
        {
            CapabilityId = "createGroup", DisplayName = "Create Group", Icon = "👥",
            Category = "integration", CapabilityType = CapabilityType.Action, SecurityLevel = SecurityLevel.Moderate,
            CloudCompatible = false,
            Settings = LdapCapabilitySettings.Connection.Concat(
            [
                new SettingDefinition { Name = "entryDn", Label = "Group DN", Type = "text", Required = true },
                new SettingDefinition { Name = "objectClasses", Label = "Object classes", Type = "text", DefaultValue = "top,groupOfNames" },
                new SettingDefinition { Name = "attributesJson", Label = "Attributes (JSON)", Type = "textarea" },
            ]).ToArray(),
            OutputsSchema = new() { ["ok"] = "boolean", ["entryDn"] = "string" }
        },
        new()
        {
            CapabilityId = "enableUser", DisplayName = "Enable User", Icon = "✅",
            Category = "integration", CapabilityType = CapabilityType.Action, SecurityLevel = SecurityLevel.Moderate,
            CloudCompatible = false,
            Settings = LdapCapabilitySettings.LockSettings.Concat([new SettingDefinition { Name = "entryDn", Label = "Entry DN", Type = "text", Required = true }]).ToArray(),
            OutputsSchema = new() { ["ok"] = "boolean" }
        },
        new()
        {
            CapabilityId = "disableUser", DisplayName = "Disable User", Icon = "🚫",
            Category = "integration", CapabilityType = CapabilityType.Action, SecurityLevel = SecurityLevel.Moderate,
            CloudCompatible = false,
            Settings = LdapCapabilitySettings.LockSettings.Concat([new SettingDefinition { Name = "entryDn", Label = "Entry DN", Type = "text", Required = true }]).ToArray(),
            OutputsSchema = new() { ["ok"] = "boolean" }
        },
        new()
        {
            CapabilityId = "addUserToGroup", DisplayName = "Add User to Group", Icon = "➕",
            Category = "integration", CapabilityType = CapabilityType.Action, SecurityLevel = SecurityLevel.Moderate,
            CloudCompatible = false,
            Settings = LdapCapabilitySettings.WriteConnection.Concat(
            [
                new SettingDefinition { Name = "groupDn", Label = "Group DN", Type = "text", Required = true },
                new SettingDefinition { Name = "memberDn", Label = "Member DN", Type = "text", Required = true },
            ]).ToArray(),
            OutputsSchema = new() { ["ok"] = "boolean" }
        },
        new()
        {
            CapabilityId = "removeUserFromGroup", DisplayName = "Remove User from Group", Icon = "➖",
            Category = "integration", CapabilityType = CapabilityType.Action, SecurityLevel = SecurityLevel.Moderate,
            CloudCompatible = false,
            Settings = LdapCapabilitySettings.WriteConnection.Concat(
            [
                new SettingDefinition { Name = "groupDn", Label = "Group DN", Type = "text", Required = true },
                new SettingDefinition { Name = "memberDn", Label = "Member DN", Type = "text", Required = true },
            ]).ToArray(),
            OutputsSchema = new() { ["ok"] = "boolean" }
        },
        new()
        {
            CapabilityId          = "entryChanged",
            DisplayName           = "Entry Changed",
            Icon                  = "🔔",
            Category              = "trigger",
            CapabilityType        = CapabilityType.Trigger,
            SecurityLevel         = SecurityLevel.ReadOnly,
            CloudCompatible       = false,
            HasInput              = false,
            HasOutput             = true,
            Description           = "Triggers when LDAP entries change (polling modifyTimestamp).",
            Settings              = LdapCapabilitySettings.Connection.Concat(
            [
                new SettingDefinition { Name = "searchBase", Label = "Search base", Type = "text" },
                new SettingDefinition { Name = "ldapFilter", Label = "Extra LDAP filter (optional)", Type = "text" },
                new SettingDefinition { Name = "pollIntervalSeconds", Label = "Poll interval (seconds)", Type = "number", DefaultValue = "60" },
            ]).ToArray(),
            OutputsSchema         = new() { ["entry"] = "object", ["timestamp"] = "string" }
        },
    ];
}
