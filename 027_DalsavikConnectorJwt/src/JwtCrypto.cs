/*
 * Holds the byte-level steps of HMAC JWTs: unpadded base64url encoding, decoding that restores
 * padding, HMAC chosen by algorithm name, the fixed header JSON, and UTF-8 conversion.
 */
using System.Security.Cryptography;
using System.Text;

namespace Dalsavik.Connector.Jwt;

// Shared HMAC / Base64url primitives for JwtSignExecutor and JwtVerifyExecutor.
internal static class JwtCrypto
{
    public static string Base64UrlEncode(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Base64UrlDecode(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        // Restores padding from the remainder, e.g. a 6-character value gets "==" to reach 8; a
        // remainder of 1 stays unpadded, so FromBase64String throws FormatException.
        switch (padded.Length % 4)
        {
            case 2: padded += "=="; break;
            case 3: padded += "="; break;
        }
        return Convert.FromBase64String(padded);
    }

    /// <summary>
    /// Any name other than the three HS variants throws NotSupportedException, which both executors
    /// catch.
    /// </summary>
    public static byte[] Sign(string algorithm, byte[] key, byte[] data) => algorithm switch
    {
        "HS256" => HMACSHA256.HashData(key, data),
        "HS384" => HMACSHA384.HashData(key, data),
        "HS512" => HMACSHA512.HashData(key, data),
        _ => throw new NotSupportedException($"Unsupported algorithm '{algorithm}'.")
    };

    public static string HeaderJson(string algorithm) => $"{{\"alg\":\"{algorithm}\",\"typ\":\"JWT\"}}";

    public static byte[] Utf8(string value) => Encoding.UTF8.GetBytes(value);
}
