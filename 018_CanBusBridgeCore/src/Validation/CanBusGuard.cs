/*
 * Static guard methods that throw when CAN request input is bad. Required strings and numeric
 * bounds raise standard argument exceptions, while out-of-range IDs and malformed or oversized
 * payload hex raise CanBusFrameValidationException. ParseDataHex both checks the payload and
 * returns the decoded bytes.
 */
using System.Globalization;
using CanBusBridge.Core.Exceptions;

namespace CanBusBridge.Core.Validation;

/// <summary>Shared argument validation helpers for CAN bus requests.</summary>
public static class CanBusGuard
{
    /// <summary>Ensures a string is not null/whitespace.</summary>
    public static void NotNullOrWhiteSpace(string value, string paramName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException($"{paramName} is required.", paramName);
        }
    }

    /// <summary>Ensures a value is positive.</summary>
    public static void Positive(int value, string paramName)
    {
        if (value <= 0)
        {
            throw new ArgumentOutOfRangeException(paramName, $"{paramName} must be positive.");
        }
    }

    /// <summary>Ensures a value is non-negative.</summary>
    public static void NonNegative(int value, string paramName)
    {
        if (value < 0)
        {
            throw new ArgumentOutOfRangeException(paramName, $"{paramName} must be non-negative.");
        }
    }

    /// <summary>Validates CAN ID range for standard/extended frames.</summary>
    public static void ValidCanId(uint id, bool isExtended)
    {
        // Standard IDs allow 11 bits (maximum 0x7FF) and extended IDs allow 29 bits. For example,
        // 0x800 passes as extended but throws as standard.
        var maxId = isExtended ? 0x1FFFFFFFu : 0x7FFu;
        if (id > maxId)
        {
            throw new CanBusFrameValidationException(
                $"CAN ID 0x{id:X} exceeds {(isExtended ? "29-bit" : "11-bit")} range.");
        }
    }

    /// <summary>Parses hex data into bytes; throws on invalid or too-large payload.</summary>
    public static byte[] ParseDataHex(string dataHex, int maxLength)
    {
        NotNullOrWhiteSpace(dataHex, nameof(dataHex));

        // Only spaces are stripped, so "01 A2" becomes "01A2"; tabs or dashes are left in and fail
        // the hex parse below.
        var normalized = dataHex.Replace(" ", string.Empty, StringComparison.Ordinal);
        if (normalized.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            // The prefix is checked after spaces are removed, so "0x 01" is accepted. A lone "0x"
            // leaves an empty string and returns an empty array.
            normalized = normalized[2..];
        }

        // An odd length such as "ABC" is rejected here, before any byte is parsed.
        if (normalized.Length % 2 != 0)
        {
            throw new CanBusFrameValidationException("dataHex must contain an even number of hex characters.");
        }

        // Each pair of characters becomes one byte, so "DEAD" yields 0xDE, 0xAD.
        var buffer = new byte[normalized.Length / 2];
        for (var i = 0; i < buffer.Length; i++)
        {
            if (!byte.TryParse(
                    normalized.AsSpan(i * 2, 2),
                    NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture,
                    out buffer[i]))
            {
                // The reported position is a character offset in the normalized string, after
                // spaces and the prefix are removed, so it can differ from the offset in the
                // caller's text.
                throw new CanBusFrameValidationException($"Invalid hex at position {i * 2} in dataHex.");
            }
        }

        // Length is checked only after the whole payload parses, so bad hex is reported ahead of
        // an oversized payload.
        if (buffer.Length > maxLength)
        {
            throw new CanBusFrameValidationException(
                $"dataHex length {buffer.Length} exceeds maximum {maxLength}.");
        }

        return buffer;
    }
}
