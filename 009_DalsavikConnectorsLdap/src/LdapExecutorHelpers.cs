/*
 * Shared helpers for the LDAP executors: they merge node and device settings, read typed values
 * with fallbacks, and build connection options. They also convert LdapClient records into
 * anonymous result objects and wrap them in StepOutcome. Settings travel as a plain dictionary
 * produced by MergeSettings, and every reader goes through Convert.ToString with the invariant
 * culture, so strings, numbers and booleans are accepted interchangeably where parsing allows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Dalsavik.Core.Connectors;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Ldap;

internal static class LdapExecutorHelpers
{
    /// <summary>
    /// Node settings take precedence; a device value fills a key only when the node lacks it or
    /// holds null. Example: node {ldapPort: null}, device {ldapPort: 636} gives 636, while node
    /// {ldapPort: 10389} keeps 10389.
    /// </summary>
    public static Dictionary<string, object?> MergeSettings(NodeInstance node, DeviceInstance device)
    {
        var values = new Dictionary<string, object?>(node.Settings ?? new Dictionary<string, object?>());
        var deviceLevel = device.Configuration;
        if (deviceLevel is null) return values;
        foreach ((string key, object? value) in deviceLevel)
            if (!values.ContainsKey(key) || values[key] is null)
                values[key] = value;
        return values;
    }

    public static string Require(Dictionary<string, object?> settings, string key)
    {
        // A missing key and a null value both convert to an empty string, so absent, null, empty
        // and whitespace values all throw.
        string? value = Convert.ToString(settings.GetValueOrDefault(key), System.Globalization.CultureInfo.InvariantCulture);
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException("LDAP connector setting '" + key + "' is required.");
        return value;
    }

    public static string Get(Dictionary<string, object?> settings, string key, string fallback)
    {
        string? value = Convert.ToString(settings.GetValueOrDefault(key), System.Globalization.CultureInfo.InvariantCulture);
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    public static int GetInt(Dictionary<string, object?> settings, string key, int fallback)
    {
        // An int is returned as is; other values go through their invariant string form. "636"
        // gives 636, 5.0 gives 5, while 5.5 or "abc" give the fallback.
        if (!settings.TryGetValue(key, out object? value) || value is null) return fallback;
        if (value is int i) return i;
        return int.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), out int n) ? n : fallback;
    }

    public static string[]? ParseAttributes(Dictionary<string, object?> settings)
    {
        string raw = Get(settings, "attributes", "");
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // "cn, mail,,sn" becomes ["cn","mail","sn"]. A blank setting returns null, which
        // LdapClient treats as "all attributes".
        return raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Host, bind DN and bind password are required, so every live LDAP call fails fast when any of
    /// them is blank.
    /// </summary>
    public static LdapConnectionOptions BuildConnection(Dictionary<string, object?> s) => new()
    {
        Host = Require(s, "ldapHost"),
        Port = GetInt(s, "ldapPort", 389),
        BindDn = Require(s, "ldapBindDn"),
        BindPassword = Require(s, "ldapBindPassword"),
        UseSsl = GetBool(s, "ldapUseSsl", false),
        BaseDn = Get(s, "baseDn", "")
    };

    public static string ResolveSearchBase(Dictionary<string, object?> s)
    {
        // The bind DN is required even when baseDn is set, because Require runs first. A blank
        // baseDn with bind DN "cn=svc,dc=x" searches under "cn=svc,dc=x".
        var fallback = Require(s, "ldapBindDn");
        return Get(s, "baseDn", fallback);
    }

    public static object ToSearchOutput(LdapSearchResult result) => new
    {
        count = result.TotalFound,
        results = result.Entries.Select(e => ToEntryOutput(e)).ToArray()
    };

    public static object ToEntryOutput(LdapEntryDto entry) => new
    {
        distinguishedName = entry.DistinguishedName,
        attributes = entry.Attributes.ToDictionary(p => p.Key, p => p.Value)
    };

    public static bool GetBool(Dictionary<string, object?> settings, string key, bool fallback)
    {
        if (!settings.TryGetValue(key, out object? value) || value is null) return fallback;
        if (value is bool b) return b;
        // Only the text "true" in any letter case gives true; any other non-null, non-bool value
        // such as "1" or "yes" gives false, not the fallback.
        return string.Equals(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), "true", StringComparison.OrdinalIgnoreCase);
    }

    public static StepOutcome Ok(NodeInstance node, object result) =>
        StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, result);

    public static StepOutcome Fail(NodeInstance node, string error) =>
        StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, error);

    /// <summary>
    /// The objectClasses setting split on commas or semicolons, trimmed, blanks dropped; the
    /// default is the inetOrgPerson chain the definition declares.
    /// </summary>
    public static string[] ParseObjectClasses(Dictionary<string, object?> settings) =>
        Get(settings, "objectClasses", "top,person,organizationalPerson,inetOrgPerson")
            .Split(',', ';').Select(c => c.Trim()).Where(c => c.Length > 0).ToArray();

    /// <summary>
    /// attributesJson (a JSON object of attribute name to a value or an array of values) as
    /// attribute values; blank gives none. Same rules as ActiveDirectoryExecutorHelpers.ParseAttributesJson.
    /// </summary>
    public static Dictionary<string, string[]> ParseAttributesJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        // The deserializer throws on malformed text; a null result only arises for the JSON
        // literal null, which is turned into this exception.
        var parsed = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(json)
                     ?? throw new InvalidOperationException("attributesJson is not valid JSON.");
        var attrs = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        // Example: {"mail":"a@x","ok":true,"n":3,"tags":["a","b"]} gives mail ["a@x"], ok
        // ["TRUE"], n ["3"], tags ["a","b"]. Keys differing only in case overwrite earlier ones.
        foreach (var property in parsed)
            attrs[property.Key] = property.Value.ValueKind switch
            {
                System.Text.Json.JsonValueKind.Array => property.Value.EnumerateArray().Select(e => e.ToString()).ToArray(),
                System.Text.Json.JsonValueKind.String => [property.Value.GetString() ?? string.Empty],
                System.Text.Json.JsonValueKind.True => ["TRUE"],
                System.Text.Json.JsonValueKind.False => ["FALSE"],
                _ => [property.Value.ToString()]
            };
        return attrs;
    }
}
