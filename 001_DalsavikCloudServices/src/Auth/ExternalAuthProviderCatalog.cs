/*
 * Reports which external sign-in providers are usable, based on ExternalAuthOptions, and works out
 * the public base URL. A provider counts as enabled only when its Enabled flag is set and both
 * ClientId and ClientSecret are non-blank. The same test drives both the provider lists and
 * IsProviderEnabled.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace Dalsavik.Cloud.Services.Auth;

public sealed record ExternalAuthProviderInfo(
    string Id,
    string Label,
    string ChallengePath,
    bool Enabled);

public sealed class ExternalAuthProviderCatalog(IOptions<ExternalAuthOptions> options)
{
    /// <summary>
    /// Options are read once, when the catalog is constructed.
    /// </summary>
    private readonly ExternalAuthOptions _options = options.Value;

    /// <summary>All configured providers regardless of credential completeness.</summary>
    public IReadOnlyList<ExternalAuthProviderInfo> GetAllProviders() =>
    [
        Build("google",    "Google",     IsConfigured(_options.Google)),
        Build("microsoft", "Microsoft",  IsConfigured(_options.Microsoft)),
        Build("linkedin",  "LinkedIn",   IsConfigured(_options.LinkedIn)),
        Build("azuread",   "Azure AD",   IsAzureConfigured(_options.AzureAd))
    ];

    public IReadOnlyList<ExternalAuthProviderInfo> GetEnabledProviders() =>
        GetAllProviders().Where(p => p.Enabled).ToList();

    /// <summary>
    /// The challenge path follows from the id, e.g. azuread gives
    /// /api/auth/external/azuread/challenge.
    /// </summary>
    private static ExternalAuthProviderInfo Build(string id, string label, bool enabled) =>
        new(id, label, $"/api/auth/external/{id}/challenge", enabled);

    public bool IsProviderEnabled(string providerId)
    {
        // Ids are trimmed and lower-cased first, so " Google " matches; any unknown id is reported
        // as disabled.
        providerId = ExternalAuthProviderIds.Normalize(providerId);
        return providerId switch
        {
            "google"    => IsConfigured(_options.Google),
            "microsoft" => IsConfigured(_options.Microsoft),
            "linkedin"  => IsConfigured(_options.LinkedIn),
            "azuread"   => IsAzureConfigured(_options.AzureAd),
            _           => false
        };
    }

    public string? ResolvePublicBaseUrl(HttpRequest request)
    {
        // A configured PublicBaseUrl takes precedence over the request, with trailing slashes
        // removed.
        if (!string.IsNullOrWhiteSpace(_options.PublicBaseUrl))
            return _options.PublicBaseUrl.TrimEnd('/');

        if (request is null)
            return null;

        // Otherwise the URL is built from the current request's scheme and host.
        return $"{request.Scheme}://{request.Host}".TrimEnd('/');
    }

    private static bool IsConfigured(ProviderOptions options) =>
        options.Enabled &&
        !string.IsNullOrWhiteSpace(options.ClientId) &&
        !string.IsNullOrWhiteSpace(options.ClientSecret);

    private static bool IsAzureConfigured(AzureAdOptions options) =>
        options.Enabled &&
        !string.IsNullOrWhiteSpace(options.ClientId) &&
        !string.IsNullOrWhiteSpace(options.ClientSecret);
}
