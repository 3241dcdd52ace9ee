/*
 * Canonical lower-case ids for external sign-in providers.
 */
namespace Dalsavik.Cloud.Services.Auth;

public static class ExternalAuthProviderIds
{
    public const string Google    = "google";
    public const string Microsoft = "microsoft";
    public const string LinkedIn  = "linkedin";
    public const string AzureAd   = "azuread";

    public static readonly IReadOnlyList<string> All = [Google, Microsoft, LinkedIn, AzureAd];

    /// <summary>
    /// Trims and lower-cases before matching, so " LinkedIn" is known; null or blank input is not.
    /// </summary>
    public static bool IsKnown(string? provider) =>
        !string.IsNullOrWhiteSpace(provider) && All.Contains(provider.Trim().ToLowerInvariant());

    /// <summary>
    /// Applies the same transform as IsKnown, so normalized ids compare equal to entries in All.
    /// </summary>
    public static string Normalize(string provider) => provider.Trim().ToLowerInvariant();
}
