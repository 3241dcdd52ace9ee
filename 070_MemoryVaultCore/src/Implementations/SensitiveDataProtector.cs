using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MemoryVault.Core.Implementations;

/// <summary>
/// Encrypts the sensitive fields of item metadata (AES-GCM with the Base64 key from
/// MEMORYVAULT_SENSITIVE_KEY) and masks identifiers in log text. Without a key, values pass
/// through unchanged.
/// </summary>
public static partial class SensitiveDataProtector
{
    private const string Prefix = "enc:v1:";

    public static IReadOnlySet<string> SensitiveKeys { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "nationalId", "cnp", "iban", "documentNumber", "series", "dateOfBirth", "passportNumber" };

    public static string RedactForLog(string text)
    {
        text = IbanPattern().Replace(text, "[iban]");
        return LongNumberPattern().Replace(text, "[number]");
    }

    public static string? PrepareMetadataForStorage(string? metadataJson, string? keyBase64) =>
        ProtectMetadataJson(metadataJson, keyBase64);

    public static string? ProtectMetadataJson(string? metadataJson, string? keyBase64) =>
        Transform(metadataJson, keyBase64, (name, value, key) =>
            value.StartsWith(Prefix, StringComparison.Ordinal) ? value : Encrypt(value, key));

    public static string? UnprotectMetadataJson(string? metadataJson, string? keyBase64) =>
        Transform(metadataJson, keyBase64, (name, value, key) => UnprotectField(name, value, keyBase64));

    public static string UnprotectField(string name, string value, string? keyBase64)
    {
        var key = Key(keyBase64);
        if (key is null || !value.StartsWith(Prefix, StringComparison.Ordinal)) return value;
        var data = Convert.FromBase64String(value[Prefix.Length..]);
        var plain = new byte[data.Length - 28];
        using var aes = new AesGcm(key, 16);
        aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), plain);
        return Encoding.UTF8.GetString(plain);
    }

    private static string Encrypt(string value, byte[] key)
    {
        var plain = Encoding.UTF8.GetBytes(value);
        var data = new byte[28 + plain.Length];
        RandomNumberGenerator.Fill(data.AsSpan(0, 12));
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(data.AsSpan(0, 12), plain, data.AsSpan(28), data.AsSpan(12, 16));
        return Prefix + Convert.ToBase64String(data);
    }

    /// <summary>Applies <paramref name="map"/> to the sensitive string fields, top level and under "fields".</summary>
    private static string? Transform(string? json, string? keyBase64, Func<string, string, byte[], string> map)
    {
        var key = Key(keyBase64);
        if (key is null || string.IsNullOrWhiteSpace(json)) return json;
        JsonObject? root;
        try { root = JsonNode.Parse(json) as JsonObject; }
        catch (System.Text.Json.JsonException) { return json; }
        if (root is null) return json;

        void Apply(JsonObject obj)
        {
            foreach (var name in obj.Select(p => p.Key).ToList())
            {
                if (SensitiveKeys.Contains(name) && obj[name] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0)
                    obj[name] = map(name, s, key);
            }
        }

        Apply(root);
        if (root["fields"] is JsonObject fields) Apply(fields);
        return root.ToJsonString();
    }

    private static byte[]? Key(string? keyBase64)
    {
        keyBase64 ??= Environment.GetEnvironmentVariable("MEMORYVAULT_SENSITIVE_KEY");
        if (string.IsNullOrWhiteSpace(keyBase64)) return null;
        var raw = Convert.FromBase64String(keyBase64.Trim());
        return raw.Length is 16 or 24 or 32 ? raw : SHA256.HashData(raw);
    }

    [GeneratedRegex(@"\b[A-Z]{2}\d{2}(?:\s?[A-Z0-9]{4}){2,7}\s?[A-Z0-9]{1,4}\b")]
    private static partial Regex IbanPattern();

    [GeneratedRegex(@"\d{6,}")]
    private static partial Regex LongNumberPattern();
}
