/*
 * Describes the smart lock connector through its identity, display data and four capability
 * contracts, each with a settings form and an outputs schema. Two contracts change the lock and
 * carry SecurityLevel.Local; the other two are ReadOnly and flagged IsSideEffectFree. The setting
 * names are the keys the executors read from node.Settings, and the outputs schemas name the
 * properties of their result objects, so renaming on one side needs the same change on the other.
 */
using System.Collections.Generic;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Hospitality;

/// <summary>Smart lock connector — generate/revoke access codes, read logs, check lock state.</summary>
public sealed class SmartLockConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// GenerateAccessCodeExecutor and RevokeAccessCodeExecutor return this same ConnectorId, and
    /// their CapabilityIds equal the first two contracts' IDs, so keep these strings equal.
    /// </summary>
    public override string ConnectorId => "smartLock";
    public override string DisplayName => "Smart Lock";
    public override string Icon => "🔐";
    public override string Color => "#7c3aed";
    public override string Description =>
        "Control smart locks (Nuki, Yale, Aqara) — generate and revoke temporary access codes, read access logs, and check lock state. " +
        "Ideal for hospitality check-in/check-out automation.";

    /// <summary>
    /// The getter builds a new array of new contracts on every read, while the outputs schemas it
    /// points to are shared static dictionaries. In revokeAccessCode, codeId is not marked Required
    /// because the executor falls back to a codeId in its incoming payload. In getAccessLog,
    /// maxEntries defaults to the string "50".
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities => new[]
    {
        new CapabilityContract
        {
            // These settings line up with GenerateAccessCodeExecutor. The lockBrand default is the
            // value it falls back to, and codeLength defaults to "6" just as parsing does on
            // failure. guestName, validFrom and validUntil may be left empty because the payload's
            // guestName, checkInDate and checkOutDate fill them. apiEndpoint and lockId are
            // Required here and are also rejected when blank at run time outside dry run.
            CapabilityId = "generateAccessCode",
            DisplayName = "Generate Access Code",
            Icon = "🔑",
            Color = "#7c3aed",
            Category = "hospitality",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Local,
            HasInput = true,
            HasOutput = true,
            Description = "Generates a temporary PIN code for a smart lock, valid between specified dates. The code can be sent to a guest for self check-in.",
            Settings = new[]
            {
                new SettingDefinition { Name = "lockBrand",    Label = "Lock Brand",           Type = "select", DefaultValue = "nuki",
                    Options = new List<SettingOption> { new() { Value = "nuki", Label = "Nuki" }, new() { Value = "yale", Label = "Yale Linus" }, new() { Value = "aqara", Label = "Aqara" } } },
                new SettingDefinition { Name = "apiEndpoint",  Label = "API Endpoint / Bridge IP", Type = "text",   Required = true, Placeholder = "https://api.nuki.io or 192.168.1.x" },
                new SettingDefinition { Name = "apiToken",     Label = "API Token",            Type = "password",   IsSecret = true, Required = true },
                new SettingDefinition { Name = "lockId",       Label = "Lock ID",              Type = "text",       Required = true },
                new SettingDefinition { Name = "guestName",    Label = "Guest Name",           Type = "text",       Placeholder = "From booking payload" },
                new SettingDefinition { Name = "validFrom",    Label = "Valid From (ISO 8601)",Type = "text",       Placeholder = "2025-06-01T14:00:00Z" },
                new SettingDefinition { Name = "validUntil",   Label = "Valid Until (ISO 8601)", Type = "text",     Placeholder = "2025-06-05T11:00:00Z" },
                new SettingDefinition { Name = "codeLength",   Label = "PIN Length",           Type = "number",     DefaultValue = "6" }
            },
            OutputsSchema = GenerateCodeOutputs
        },
        new CapabilityContract
        {
            CapabilityId = "revokeAccessCode",
            DisplayName = "Revoke Access Code",
            Icon = "🚫",
            Color = "#dc2626",
            Category = "hospitality",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Local,
            HasInput = true,
            HasOutput = true,
            Description = "Deactivates a previously generated access code on a smart lock.",
            Settings = new[]
            {
                new SettingDefinition { Name = "lockBrand",    Label = "Lock Brand",           Type = "select", DefaultValue = "nuki",
                    Options = new List<SettingOption> { new() { Value = "nuki", Label = "Nuki" }, new() { Value = "yale", Label = "Yale Linus" }, new() { Value = "aqara", Label = "Aqara" } } },
                new SettingDefinition { Name = "apiEndpoint",  Label = "API Endpoint / Bridge IP", Type = "text",   Required = true },
                new SettingDefinition { Name = "apiToken",     Label = "API Token",            Type = "password",   IsSecret = true, Required = true },
                new SettingDefinition { Name = "lockId",       Label = "Lock ID",              Type = "text",       Required = true },
                new SettingDefinition { Name = "codeId",       Label = "Code ID (from generateAccessCode or pipeline)", Type = "text" }
            },
            OutputsSchema = RevokeCodeOutputs
        },
        new CapabilityContract
        {
            CapabilityId = "getAccessLog",
            DisplayName = "Get Access Log",
            Icon = "📋",
            Color = "#0ea5e9",
            Category = "hospitality",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.ReadOnly,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = true,
            Description = "Retrieves the recent access log from a smart lock — who opened/closed and when.",
            Settings = new[]
            {
                new SettingDefinition { Name = "lockBrand",    Label = "Lock Brand",      Type = "select", DefaultValue = "nuki",
                    Options = new List<SettingOption> { new() { Value = "nuki", Label = "Nuki" }, new() { Value = "yale", Label = "Yale Linus" }, new() { Value = "aqara", Label = "Aqara" } } },
                new SettingDefinition { Name = "apiEndpoint",  Label = "API Endpoint / Bridge IP", Type = "text", Required = true },
                new SettingDefinition { Name = "apiToken",     Label = "API Token",        Type = "password", IsSecret = true, Required = true },
                new SettingDefinition { Name = "lockId",       Label = "Lock ID",          Type = "text", Required = true },
                new SettingDefinition { Name = "maxEntries",   Label = "Max Entries",      Type = "number", DefaultValue = "50" }
            },
            OutputsSchema = AccessLogOutputs
        },
        new CapabilityContract
        {
            CapabilityId = "checkLockState",
            DisplayName = "Check Lock State",
            Icon = "🔒",
            Color = "#6366f1",
            Category = "hospitality",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.ReadOnly,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = true,
            Description = "Reads the current lock/unlock state and battery level of a smart lock.",
            Settings = new[]
            {
                new SettingDefinition { Name = "lockBrand",    Label = "Lock Brand",         Type = "select", DefaultValue = "nuki",
                    Options = new List<SettingOption> { new() { Value = "nuki", Label = "Nuki" }, new() { Value = "yale", Label = "Yale Linus" }, new() { Value = "aqara", Label = "Aqara" } } },
                new SettingDefinition { Name = "apiEndpoint",  Label = "API Endpoint / Bridge IP", Type = "text", Required = true },
                new SettingDefinition { Name = "apiToken",     Label = "API Token",          Type = "password", IsSecret = true, Required = true },
                new SettingDefinition { Name = "lockId",       Label = "Lock ID",            Type = "text", Required = true }
            },
            OutputsSchema = LockStateOutputs
        }
    };

    /// <summary>
    /// The keys match the properties of the generate step's success result, and each value is a
    /// description string stored as object; a dry run also returns a dryRun flag that is not listed
    /// here.
    /// </summary>
    private static readonly Dictionary<string, object> GenerateCodeOutputs = new()
    {
        ["accessCode"]  = "string — generated PIN code",
        ["codeId"]      = "string — unique identifier for the code (used by revokeAccessCode)",
        ["validFrom"]   = "string — ISO 8601 start of validity",
        ["validUntil"]  = "string — ISO 8601 end of validity",
        ["guestName"]   = "string — name associated with the code",
        ["ok"]          = "boolean — true if code was generated successfully"
    };

    /// <summary>
    /// codeId here is the value the generate step outputs and the revoke step reads from its
    /// payload; a dry run also returns a dryRun flag.
    /// </summary>
    private static readonly Dictionary<string, object> RevokeCodeOutputs = new()
    {
        ["codeId"]  = "string — identifier of the revoked code",
        ["revoked"] = "boolean — true if the code was successfully revoked",
        ["ok"]      = "boolean — true if operation succeeded"
    };

    /// <summary>
    /// Describes the getAccessLog result: each entries element is listed by its field names in one
    /// string, and entryCount counts the elements returned.
    /// </summary>
    private static readonly Dictionary<string, object> AccessLogOutputs = new()
    {
        ["entries"]    = "array — list of access events {timestamp, codeId, guestName, eventType, method}",
        ["entryCount"] = "number — total entries returned",
        ["ok"]         = "boolean — true if log was retrieved"
    };

    /// <summary>
    /// Describes the checkLockState result, where batteryLevel and lastActivity may be null and
    /// batteryLevel is a percentage from 0 to 100.
    /// </summary>
    private static readonly Dictionary<string, object> LockStateOutputs = new()
    {
        ["locked"]      = "boolean — true if the lock is currently locked",
        ["batteryLevel"]= "number | null — battery percentage 0-100",
        ["lastActivity"]= "string | null — ISO 8601 timestamp of last lock event",
        ["ok"]          = "boolean — true if state was read"
    };
}
