namespace Dalsavik.Connector.Crypto;

/// <summary>
/// Shared helpers for formatting digest bytes.
/// </summary>
internal static class CryptoFormatHelper
{
    /// <summary>
    /// Converts digest bytes to the requested output format.
    /// "base64" → base64 string; everything else (including "hex") → lowercase hex string.
    /// </summary>
    public static string FormatBytes(byte[] bytes, string outputFormat)
        => outputFormat == "base64"
            ? Convert.ToBase64String(bytes)
            : Convert.ToHexString(bytes).ToLowerInvariant();
}
