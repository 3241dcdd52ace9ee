/*
 * Shared helpers for the Active Directory executors. They merge device configuration and node
 * settings into one case-insensitive dictionary and read typed values from it. They turn those
 * values into connection options, search bases, attribute lists and DNs, and shape client results
 * into step payloads. Missing required values raise InvalidOperationException, which the executors
 * turn into Fail outcomes when the call sits inside their try blocks. The class has no fields, so
 * each call works only on what is passed in.
 */
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.ActiveDirectory;

internal static class ActiveDirectoryExecutorHelpers
{
    public static Dictionary<string, object> MergeSettings(NodeInstance node, DeviceInstance device)
    {
        var merged = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        // Device values go in first and node settings overwrite them. For example, device port 389
        // with node PORT 636 gives 636 under the device's original key spelling.
        foreach (var kv in device.Configuration)
            merged[kv.Key] = kv.Value;
        foreach (var kv in node.Settings)
            merged[kv.Key] = kv.Value;
        return merged;
    }

    public static string Require(Dictionary<string, object> settings, string key)
    {
        // Blank and whitespace-only values count as missing; a present value is returned trimmed.
        var value = settings.GetValueOrDefault(key)?.ToString();
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidOperationException($"{key} is required.");
        return value.Trim();
    }

    public static string Get(Dictionary<string, object> settings, string key, string fallback = "")
        => settings.GetValueOrDefault(key)?.ToString() ?? fallback;

    public static bool GetBool(Dictionary<string, object> settings, string key, bool fallback = false)
        => bool.TryParse(Get(settings, key), out var b) && b;

    public static int GetInt(Dictionary<string, object> settings, string key, int fallback = 0)
        => int.TryParse(Get(settings, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : fallback;

    /// <summary>
    /// Host, bindDn and bindPassword are required in that order, so the first missing one names the
    /// error. BaseDn is optional and may come back as an empty string.
    /// </summary>
    public static ActiveDirectoryConnectionOptions BuildConnection(Dictionary<string, object> settings)
        => new()
        {
            Host = Require(settings, "host"),
            Port = GetInt(settings, "port", 389),
            BindDn = Require(settings, "bindDn"),
            BindPassword = Require(settings, "bindPassword"),
            UseSsl = GetBool(settings, "useSsl"),
            BaseDn = Get(settings, "baseDn")
        };

    /// <summary>
    /// Active Directory only accepts <c>unicodePwd</c> on password writes over LDAPS.
    /// Returns an operator-facing reason, or null when OK.
    /// </summary>
    public static string? ValidateLdapsForPasswordWrite(ActiveDirectoryConnectionOptions connection)
    {
        // Either condition is enough: port 636 passes with useSsl false, and useSsl true passes on
        // any port.
        if (connection.UseSsl || connection.Port == 636)
            return null;

        return "createUser requires LDAPS — set useSsl=true or port=636 "
               + "(unicodePwd is rejected on plain LDAP).";
    }

    public static string ResolveSearchBase(Dictionary<string, object> settings)
    {
        var searchBase = Get(settings, "searchBase");
        // A whitespace-only searchBase falls through to baseDn; the returned value is not trimmed.
        if (!string.IsNullOrWhiteSpace(searchBase))
            return searchBase;

        var baseDn = Get(settings, "baseDn");
        if (string.IsNullOrWhiteSpace(baseDn))
            throw new InvalidOperationException("searchBase or baseDn is required.");

        return baseDn;
    }

    public static string[] ParseAttributes(Dictionary<string, object> settings)
    {
        var raw = Get(settings, "attributes");
        if (string.IsNullOrWhiteSpace(raw))
        {
            return
            [
                "cn",
                "mail",
                "sAMAccountName",
                "userPrincipalName",
                "displayName",
                "department",
                "manager",
                "member",
                "memberOf",
                "userAccountControl",
                "objectGUID"
            ];
        }

        // Commas and semicolons both separate names, and empties are dropped, so "cn, mail;;sn "
        // gives cn, mail, sn. Input such as ", ;" is not blank and so yields an empty array rather
        // than the defaults.
        return raw.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    public static object ToEntryOutput(ActiveDirectoryEntryDto entry)
    {
        var attributes = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["dn"] = entry.DistinguishedName,
            ["enabled"] = entry.Enabled
        };

        foreach (var kv in entry.Attributes)
        {
            // Single-valued attributes collapse to a plain value and others become arrays, so one
            // mail value gives a string, and zero values give an empty array. An attribute named
            // dn or enabled, in any case, overwrites those entries.
            attributes[kv.Key] = kv.Value.Count == 1
                ? kv.Value[0]
                : kv.Value.ToArray();
        }

        return attributes;
    }

	public static object ToSearchOutput(ActiveDirectorySearchResult result)
		=> new
		{
			searchResultCount = result.TotalFound,
			found = result.Entries.Select(ToEntryOutput).ToArray()
		};

    public static StepOutcome Fail(NodeInstance node, string message)
        => StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, message);

    public static StepOutcome Ok(NodeInstance node, object payload)
        => StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, payload);

    /// <summary>
    /// Parses the <c>attributesJson</c> setting (a JSON object mapping attribute names to values)
    /// into a dictionary of attribute values.
    /// </summary>
    public static Dictionary<string, string[]> ParseAttributesJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        // JSON null deserializes to null and triggers this message; malformed JSON throws from the
        // deserializer itself.
        var parsed = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json)
                     ?? throw new InvalidOperationException("attributesJson is not valid JSON.");

        // Keys are case-insensitive here, so JSON keys that differ only in case collapse into one
        // entry.
        var attrs = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in parsed)
        {
            // Array elements become their string or raw text, booleans become TRUE or FALSE, and a
            // nested object becomes its raw JSON. For example, {"tags":["x",1],"flag":true} gives
            // tags x and 1, and flag TRUE.
            attrs[property.Key] = property.Value.ValueKind switch
            {
                JsonValueKind.Array => property.Value.EnumerateArray().Select(e => e.ToString()).ToArray(),
                JsonValueKind.String => [property.Value.GetString() ?? string.Empty],
                JsonValueKind.Number => [property.Value.ToString()],
                JsonValueKind.True => ["TRUE"],
                JsonValueKind.False => ["FALSE"],
                _ => [property.Value.ToString()]
            };
        }

        return attrs;
    }

    /// <summary>
    /// A direct userDn wins; otherwise the DN is composed as CN={cn},{parentOu} with cn escaped
    /// as an RDN value.
    /// </summary>
    public static string BuildUserDn(Dictionary<string, object> settings)
    {
        var direct = Get(settings, "userDn");
        if (!string.IsNullOrWhiteSpace(direct))
            return direct;

        var cn = Require(settings, "cn");
        var parentOu = Require(settings, "parentOu");
        // Only cn is escaped; parentOu is appended as given. For example, cn "Doe, Jane" under
        // OU=Staff,DC=corp,DC=local gives CN=Doe\, Jane,OU=Staff,DC=corp,DC=local.
        return $"CN={EscapeRdnValue(cn)},{parentOu}";
    }

    public static string BuildGroupDn(Dictionary<string, object> settings)
    {
        // As with users, a non-blank groupDn is returned untrimmed and unescaped; otherwise cn and
        // parentOu are both required.
        var direct = Get(settings, "groupDn");
        if (!string.IsNullOrWhiteSpace(direct))
            return direct;

        var cn = Require(settings, "cn");
        var parentOu = Require(settings, "parentOu");
        return $"CN={EscapeRdnValue(cn)},{parentOu}";
    }

    internal static string EscapeRdnValue(string value)
    {
        var sb = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            // Special characters are escaped anywhere, a space or # only at the start, and a space
            // at the end. For example, " #a " becomes "\ #a\ " and "#Ops" becomes "\#Ops".
            if (c is ',' or '+' or '"' or '\\' or '<' or '>' or ';' or '='
                || (i == 0 && (c == ' ' || c == '#'))
                || (i == value.Length - 1 && c == ' '))
                sb.Append('\\');
            sb.Append(c);
        }
        return sb.ToString();
    }
}
