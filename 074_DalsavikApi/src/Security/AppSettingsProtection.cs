/*
 * Keeps an encrypted copy of appsettings.json and feeds it back into configuration. Outside
 * Development, MigratePlaintextIfNeeded encrypts the whole plaintext file into the per-user path
 * once, and only when one of the listed secret keys holds a non-empty value. It leaves the
 * plaintext file in place. AddProtectedJsonOverlay calls TryLoadDecrypted, which tries the
 * per-user path before the file beside appsettings.json and returns the first that decrypts.
 * ProtectString and UnprotectString share a format in which a four-byte tag selects Windows DPAPI
 * (current-user scope) or ProtectedFilePackage.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Security;

namespace Dalsavik.Api.Security;

/// <summary>
/// Encrypts <c>appsettings.json</c> on shipped installs so mail tokens, cloud API keys, and
/// OAuth client secrets cannot be read with Notepad.
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item><b>Windows</b> – DPAPI (<see cref="ProtectedData"/>) under
///         <c>%LOCALAPPDATA%\Dalsavik\config\appsettings.nodcfg</c> plus a legacy path beside
///         <c>appsettings.json</c>.</item>
///   <item><b>Linux / container</b> – <see cref="ProtectedFilePackage"/> keyed by an app constant.</item>
/// </list>
/// </remarks>
public static class AppSettingsProtection
{
    /// <summary>Encrypted JSON overlay written next to the plaintext parent.</summary>
    public const string ProtectedFileName = "appsettings.nodcfg";

    /// <summary>
    /// These tags, the entropy and the key bytes must match what wrote an existing file. Changing
    /// any of them makes that file undecryptable, and TryLoadDecrypted then returns null, so the
    /// overlay is silently skipped.
    /// </summary>
    private static readonly byte[] DpapiEntropy = Encoding.UTF8.GetBytes("Dalsavik.Api.AppSettings.v1");
    private static ReadOnlySpan<byte> DpapiMagic => "NODW"u8;
    private static ReadOnlySpan<byte> AesMagic => "NODA"u8;
    private static ReadOnlySpan<byte> AesKeyMaterial => "Dalsavik.Api.AppSettings.v1"u8;

    /// <summary>
    /// Colon-separated configuration paths; migration happens only if at least one of them resolves
    /// to a non-empty string.
    /// </summary>
    private static readonly string[] SensitivePaths =
    [
        "MailerSend:ApiToken",
        "Cloud:ApiKey",
        "Cloud:ServiceApprovalKey",
        "Authentication:External:Google:ClientSecret",
        "Authentication:External:Microsoft:ClientSecret",
        "Authentication:External:LinkedIn:ClientSecret",
        "Authentication:External:AzureAd:ClientSecret",
    ];

    /// <summary>Installed runtime only — Development keeps plaintext beside the repo.</summary>
    public static void MigratePlaintextIfNeeded(
        string contentRoot,
        bool isDevelopment)
    {
        if (isDevelopment)
            return;

        try
        {
            // If either protected file already exists, migration stops, so it happens only once;
            // later edits to appsettings.json are not copied into the encrypted file.
            var target = GetUserProtectedPath();
            if (File.Exists(target))
                return;

            var legacy = Path.Combine(contentRoot, ProtectedFileName);
            if (File.Exists(legacy))
                return;

            var plainPath = Path.Combine(contentRoot, "appsettings.json");
            if (!File.Exists(plainPath))
                return;

            var json = File.ReadAllText(plainPath);
            if (!ContainsSensitiveValues(json))
                return;

            var dir = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // The entire JSON is written, not just the secret values, so the overlay repeats every
            // setting from the plaintext file.
            File.WriteAllBytes(target, ProtectString(json));
            TryHardenFile(target);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[AppSettingsProtection] MigratePlaintextIfNeeded failed (non-fatal).");
        }
    }

    /// <summary>Returns decrypted JSON when a profile file exists; otherwise <c>null</c>.</summary>
    public static string? TryLoadDecrypted(string contentRoot)
    {
        // The per-user path is tried first. A file that exists but fails to decrypt is logged, and
        // the next path is tried.
        foreach (var path in EnumerateProtectedPaths(contentRoot))
        {
            if (!File.Exists(path))
                continue;
            try
            {
                var package = File.ReadAllBytes(path);
                return UnprotectString(package);
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "[AppSettingsProtection] Failed to decrypt '{Path}'.", path);
            }
        }

        return null;
    }

    /// <summary>
    /// Adds the decrypted overlay as the <b>last</b> JSON configuration source (highest precedence).
    /// Silently skips when no protected file exists or decryption fails.
    /// </summary>
    public static void AddProtectedJsonOverlay(
        IConfigurationBuilder builder,
        string contentRoot)
    {
        var json = TryLoadDecrypted(contentRoot);
        if (json is null)
            return;

        // The stream becomes the newest source on the given builder; precedence depends on what
        // the caller adds after it.
        builder.AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(json)));
    }

    /// <summary>Where production brokers resolve the profile (per-user profile).</summary>
    public static string GetUserProtectedPath()
    {
        var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localApp, "Dalsavik", "config", ProtectedFileName);
    }

    private static IEnumerable<string> EnumerateProtectedPaths(string contentRoot)
    {
        yield return GetUserProtectedPath();
        yield return Path.Combine(contentRoot, ProtectedFileName);
    }

    private static bool ContainsSensitiveValues(string json)
    {
        try
        {
            // A root that is not an object, such as an array, counts as non-sensitive; text that
            // cannot be parsed counts as sensitive (see the catch).
            if (JsonNode.Parse(json) is not JsonObject root)
                return false;

            foreach (var path in SensitivePaths)
            {
                var value = TryGetString(root, path);
                if (!string.IsNullOrEmpty(value))
                    return true;
            }
        }
        catch (System.Text.Json.JsonException ex)
        {
            // Parse failure — treat as sensitive so the file is still encrypted.
            _log.LogDebug(ex, "[AppSettingsProtection] appsettings.json parse failed during sensitivity scan — treating as sensitive.");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Walks one object level per segment, so "Cloud:ApiKey" reads root["Cloud"]["ApiKey"]. A
    /// missing segment or a non-object in between returns null, and a JSON null leaf also yields
    /// null.
    /// </summary>
    private static string? TryGetString(JsonObject root, string path)
    {
        JsonNode? node = root;
        foreach (var segment in path.Split(':'))
        {
            if (node is not JsonObject obj || !obj.TryGetPropertyValue(segment, out node))
                return null;
        }

        return node?.GetValue<string>();
    }

    /// <summary>
    /// This is a no-op logger, so every LogDebug call in this class is discarded.
    /// </summary>
    private static readonly ILogger _log = Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;

    private static byte[] ProtectString(string plaintext)
    {
        var plain = Encoding.UTF8.GetBytes(plaintext);
        if (OperatingSystem.IsWindows())
        {
            var blob = ProtectedData.Protect(plain, DpapiEntropy, DataProtectionScope.CurrentUser);
            // The layout is bytes 0 to 3 for the tag, byte 4 for format version 1, then the DPAPI
            // blob, so a 200-byte blob gives a 205-byte file.
            var output = new byte[DpapiMagic.Length + 1 + blob.Length];
            DpapiMagic.CopyTo(output.AsSpan(0));
            output[4] = 1;
            blob.CopyTo(output.AsSpan(5));
            return output;
        }

        // Other platforms use the package format with its own tag and the fixed key material.
        return ProtectedFilePackage.Encrypt(AesKeyMaterial, AesMagic, plaintext);
    }

    private static string UnprotectString(byte[] package)
    {
        // Five bytes is the tag plus the version byte; anything shorter cannot hold a header.
        if (package.Length < 5)
            throw new InvalidOperationException("Protected appsettings file is corrupt.");

        if (package.AsSpan(0, 4).SequenceEqual(DpapiMagic))
        {
            // DPAPI files can be decrypted only on Windows, and only under the same user that
            // wrote them.
            if (!OperatingSystem.IsWindows())
                throw new InvalidOperationException("Windows-protected appsettings cannot be read on this OS.");

            // The blob starts after the tag and the version byte.
            var blob = package.AsSpan(5).ToArray();
            var plain = ProtectedData.Unprotect(blob, DpapiEntropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }

        if (package.AsSpan(0, 4).SequenceEqual(AesMagic))
            return ProtectedFilePackage.Decrypt(AesKeyMaterial, package, AesMagic);

        throw new InvalidOperationException("Protected appsettings file has an unknown format.");
    }

    private static void TryHardenFile(string path)
    {
        // On other platforms the file keeps its default permissions.
        if (!OperatingSystem.IsWindows())
            return;

        try
        {
            var info = new FileInfo(path);
            var security = info.GetAccessControl();
            // Grants the current user explicit full control, then drops inherited entries without
            // copying them, leaving only the file's explicit rules.
            var user = WindowsIdentity.GetCurrent().User;
            // Without a user SID, the file keeps its inherited permissions unchanged.
            if (user is null)
                return;
            security.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.FullControl, AccessControlType.Allow));
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            info.SetAccessControl(security);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[AppSettingsProtection] ACL hardening failed for '{Path}' (best effort).", path);
        }
    }
}
