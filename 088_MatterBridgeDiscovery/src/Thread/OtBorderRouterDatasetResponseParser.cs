/*
 * Turns a border router's dataset response body into raw TLV bytes. A body that starts with a
 * brace is parsed as JSON and searched for a hex string or byte array under well-known property
 * names; any other body is treated as bare hex. Every path ends in the same hex normaliser. Bad
 * input returns false with an empty array instead of throwing.
 */
using System.Text.Json;

namespace MatterBridge.Discovery.Thread;

/// <summary>
/// Parses ot-br-posix REST dataset responses (hex string or JSON blob).
/// </summary>
internal static class OtBorderRouterDatasetResponseParser
{
    public static bool TryParseDatasetTlv(string body, out byte[] dataset)
    {
        dataset = Array.Empty<byte>();
        // Null, empty and whitespace-only bodies fail here, before any parsing is attempted.
        if (string.IsNullOrWhiteSpace(body))
        {
            return false;
        }

        string trimmed = body.Trim();
        if (trimmed.StartsWith("{", StringComparison.Ordinal))
        {
            return TryParseJson(trimmed, out dataset);
        }

        return TryParseHex(trimmed, out dataset);
    }

    private static bool TryParseJson(string json, out byte[] dataset)
    {
        dataset = Array.Empty<byte>();
        // Malformed JSON is caught below and yields false; it is not retried as hex.
        try
        {
            using var document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;

            if (root.ValueKind == JsonValueKind.String)
            {
                return TryParseHex(root.GetString() ?? string.Empty, out dataset);
            }

            if (root.ValueKind == JsonValueKind.Array)
            {
                var list = new List<byte>(root.GetArrayLength());
                foreach (JsonElement element in root.EnumerateArray())
                {
                    if (element.TryGetByte(out byte b))
                    {
                        list.Add(b);
                    }
                }

                if (list.Count > 0)
                {
                    dataset = list.ToArray();
                    return true;
                }
            }

            if (root.ValueKind == JsonValueKind.Object)
            {
                // Keys are tried in this order, and the first one whose value yields at least one
                // byte wins. A present key with an unparsable string falls through to the next
                // key, so {"activeDataset":"zz","tlv":"0E08"} returns the two bytes taken from
                // "tlv".
                foreach (string key in new[] { "activeDataset", "ActiveDataset", "pendingDataset", "PendingDataset", "dataset", "tlv", "data" })
                {
                    if (root.TryGetProperty(key, out JsonElement prop))
                    {
                        if (prop.ValueKind == JsonValueKind.String && TryParseHex(prop.GetString() ?? string.Empty, out dataset))
                        {
                            return true;
                        }

                        if (prop.ValueKind == JsonValueKind.Array)
                        {
                            var list = new List<byte>();
                            foreach (JsonElement element in prop.EnumerateArray())
                            {
                                // Numbers outside 0–255 are skipped silently, so [14, 300, 8]
                                // yields two bytes.
                                if (element.TryGetByte(out byte b))
                                {
                                    list.Add(b);
                                }
                            }

                            if (list.Count > 0)
                            {
                                dataset = list.ToArray();
                                return true;
                            }
                        }
                    }
                }
            }
        }
        catch (JsonException)
        {
            return false;
        }

        return false;
    }

    private static bool TryParseHex(string value, out byte[] dataset)
    {
        dataset = Array.Empty<byte>();
        // Strips surrounding quotes, then a 0x prefix, then ':', '-' and ' ' separators. A quoted
        // 0x0E:08-00 01 becomes "0E080001", which is four bytes.
        string hex = value.Trim().Trim('"');
        if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            hex = hex[2..];
        }

        hex = hex.Replace(":", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal);

        // An odd digit count cannot form whole bytes, so it is rejected before conversion. Non-hex
        // characters surface as a FormatException below instead.
        if (hex.Length == 0 || hex.Length % 2 != 0)
        {
            return false;
        }

        try
        {
            dataset = Convert.FromHexString(hex);
            return dataset.Length > 0;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
